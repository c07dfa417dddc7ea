using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace VisualPropertyEditor
{
    /// <summary>
    /// A copy of an object, made through its JSON form, with one editable row for each property
    /// its JSON form holds; the original is never changed.
    /// </summary>
    public class EditedCopy
    {
        public EditedCopy(object original)
        {
            if (original == null)
                throw new ArgumentNullException(nameof(original));
            Copy = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(original), original.GetType());
            Properties = EditedProperty.ListFor(Copy, "");
        }

        public object Copy { get; }

        public IReadOnlyList<EditedProperty> Properties { get; }

        /// <summary>
        /// Writes the rows whose text was changed into the copy and hands the copy back. A text
        /// that does not parse as its property's type throws a FormatException naming the
        /// property; the rows before it are written already.
        /// </summary>
        public object WriteProperties()
        {
            foreach (var property in Flatten(Properties))
            {
                property.Write();
            }
            return Copy;
        }

        private static IEnumerable<EditedProperty> Flatten(IEnumerable<EditedProperty> properties)
        {
            return properties.SelectMany(d => new[] { d }.Concat(Flatten(d.Children)));
        }
    }
}
