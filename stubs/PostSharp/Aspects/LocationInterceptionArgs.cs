// Stand-in for PostSharp (not served): PostSharp.Aspects.LocationInterceptionArgs.
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    public class LocationInterceptionArgs
    {
        public LocationInterceptionArgs(object instance, LocationInfo location, object value)
        {
            Instance = instance;
            Location = location;
            Value = value;
        }

        public object Instance { get; }
        public LocationInfo Location { get; }
        public object Value { get; set; }

        /// <summary>
        /// Stores Value in the intercepted field or property.
        /// </summary>
        public void ProceedSetValue()
        {
            Location.SetValue(Instance, Value);
        }
    }
}
