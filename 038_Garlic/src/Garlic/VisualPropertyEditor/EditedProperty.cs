using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VisualPropertyEditor
{
    /// <summary>
    /// One property of an edited copy. A simple value (text, number, switch, choice) is edited as
    /// its invariant text, an object in place through its own rows (Children), anything else
    /// (lists, dictionaries, an empty object) as JSON.
    /// </summary>
    public class EditedProperty : INotifyPropertyChanged
    {
        private static readonly IContractResolver Contracts = JsonSerializer.CreateDefault().ContractResolver;

        private readonly object owner;
        private readonly JsonProperty property;
        private readonly TypeConverter converter;
        private readonly string originalText;
        private string text;

        private EditedProperty(object owner, JsonProperty property, string path)
        {
            this.owner = owner;
            this.property = property;
            Name = property.UnderlyingName;
            Path = path + Name;
            object value = property.ValueProvider.GetValue(owner);
            var contract = Contracts.ResolveContract(property.PropertyType);
            var typeConverter = TypeDescriptor.GetConverter(property.PropertyType);

            if (contract is JsonObjectContract && value != null)
            {
                Children = ListFor(value, Path + ".");
                return;
            }
            Children = new List<EditedProperty>();
            HasText = true;
            if (contract is JsonPrimitiveContract && typeConverter.CanConvertFrom(typeof(string)))
            {
                converter = typeConverter;
                text = converter.ConvertToInvariantString(value) ?? "";
                Type nullableOf = Nullable.GetUnderlyingType(property.PropertyType);
                Type valueType = nullableOf ?? property.PropertyType;
                IEnumerable<string> choices = null;
                if (valueType.IsEnum)
                    choices = Enum.GetNames(valueType);
                else if (valueType == typeof(bool))
                    choices = new[] { bool.FalseString, bool.TrueString };
                if (choices != null)
                    Choices = (nullableOf != null ? new[] { "" }.Concat(choices) : choices).ToList();
            }
            else
            {
                IsJson = true;
                text = JsonConvert.SerializeObject(value, Formatting.Indented);
            }
            originalText = text;
        }

        /// <summary>
        /// The rows of the properties that the object's JSON form holds: those that can be read,
        /// and written unless they hold an object edited in place.
        /// </summary>
        internal static IReadOnlyList<EditedProperty> ListFor(object target, string path)
        {
            if (!(Contracts.ResolveContract(target.GetType()) is JsonObjectContract contract))
                return new List<EditedProperty>();
            return contract.Properties
                .Where(d => !d.Ignored && d.Readable && d.UnderlyingName != null)
                .Select(d => new EditedProperty(target, d, path))
                .Where(d => d.Children.Count > 0 || d.property.Writable)
                .ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Name { get; }

        /// <summary>
        /// The names from the edited object down to this property, joined by dots.
        /// </summary>
        public string Path { get; }

        public IReadOnlyList<EditedProperty> Children { get; }

        /// <summary>
        /// False for an object edited through its Children.
        /// </summary>
        public bool HasText { get; }

        /// <summary>
        /// The text is the property's value as JSON.
        /// </summary>
        public bool IsJson { get; }

        /// <summary>
        /// The texts an enum or a switch can take, with an empty one for null where the property
        /// may be null; null for free text.
        /// </summary>
        public IReadOnlyList<string> Choices { get; }

        public string Text
        {
            get => text;
            set
            {
                if (string.Equals(text, value, StringComparison.Ordinal))
                    return;
                text = value;
                OnPropertyChanged();
            }
        }

        internal void Write()
        {
            if (!HasText || string.Equals(text, originalText, StringComparison.Ordinal))
                return;
            try
            {
                object value = IsJson
                    ? JsonConvert.DeserializeObject(text, property.PropertyType)
                    : converter.ConvertFromInvariantString(text);
                property.ValueProvider.SetValue(owner, value);
            }
            catch (Exception e)
            {
                throw new FormatException($"{Path}: \"{text}\" is no {property.PropertyType.Name}. {e.Message}", e);
            }
        }
    }
}
