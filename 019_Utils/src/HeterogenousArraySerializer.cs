/*
 * Reads JSON holding one object or an array of objects into instances of a base type T, choosing
 * the concrete class of each object from a name stored in one of its properties. Subclasses supply
 * that property name and a name-to-type map, or, through the derived class, just a list of types
 * from which the map is built. ReadJson loads each object, looks its name up in the map, creates
 * an empty instance of the matching type and then lets the serializer fill in its properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Utils
{
    // Overwrite this in a derived class - at this moment I don't see a scenario where I could offer an implementation at this level
    public abstract class HeterogenousArraySerializer<T> : HeterogenousArraySerializerExplicit<T>
    {
        private Dictionary<string, Type> _Types;
        protected abstract List<Type> PossibleTypesList { get; }
        protected override Dictionary<string, Type> PossibleTypes
        {
            get
            {
                return _Types;
            }
        }

        public HeterogenousArraySerializer()
        {
            // Keys are the short class name of an instance made from each listed type, so every
            // type needs a public parameterless constructor, and two types sharing a short name
            // make ToDictionary throw.
            _Types = PossibleTypesList.ToDictionary(x => System.Activator.CreateInstance(x).GetType().Name, x => x);
        }
    }

    public abstract class HeterogenousArraySerializerExplicit<T> : CustomCreationConverter<T>
    {
        protected abstract Dictionary<string, Type> PossibleTypes { get; }
        protected abstract string TypePropertyName { get; }

        public HeterogenousArraySerializerExplicit()
        {
        }

        public override T Create(Type objectType)
        {
            throw new NotImplementedException();
        }

        public T Create(Type objectType, JObject jObject)
        {
            string TypeName = (string)jObject.Property(TypePropertyName);
            Type IndividualType;

            // An unlisted name ends in the ArgumentException below.
            if (PossibleTypes.TryGetValue(TypeName, out IndividualType))
            {
                // The instance is created empty; ReadJson fills its properties afterwards through
                // serializer.Populate.
                return (T)Activator.CreateInstance(IndividualType);
            }

            throw new ArgumentException(string.Format("The type {0} is not supported!", TypeName));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load JObject from stream
            object target = new object();

            if (reader.TokenType == JsonToken.StartObject)
            {
                JObject jObject = JObject.Load(reader);

                // Create target object based on JObject
                target = Create(objectType, jObject);

                // Populate the object properties
                serializer.Populate(jObject.CreateReader(), target);
            } 
            else if (reader.TokenType == JsonToken.StartArray)
            {
                // Load JArray from stream
                JToken jArray = JToken.ReadFrom(reader);
                List<T> List = new List<T>();

                // Each array element is cast to JObject, so a scalar or nested array element
                // throws InvalidCastException.
                foreach(JObject jObject in jArray.AsEnumerable())
                {
                    // Create target object based on JObject
                    var target1 = Create(objectType, jObject);

                    // Populate the object properties
                    serializer.Populate(jObject.CreateReader(), target1);

                    List.Add(target1);
                }

                // For arrays the result is a List<T> whatever objectType was requested.
                return List;
            }
            else if (reader.TokenType == JsonToken.Null)
            {
                // A JSON null gives null instead of an empty object.
                return null;
            }
            else
            {
                // Scalars at this position are not handled.
                throw new NotImplementedException();
            }

            return target;
        }
    }
}
