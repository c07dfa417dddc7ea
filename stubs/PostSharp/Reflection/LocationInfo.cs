// Stand-in for PostSharp (not served): PostSharp.Reflection.LocationInfo, a field or a property.
using System;
using System.Reflection;

namespace PostSharp.Reflection
{
    public enum LocationKind
    {
        Field,
        Property
    }

    public class LocationInfo
    {
        public LocationInfo(PropertyInfo property)
        {
            PropertyInfo = property;
        }

        public LocationInfo(FieldInfo field)
        {
            FieldInfo = field;
        }

        public PropertyInfo PropertyInfo { get; }
        public FieldInfo FieldInfo { get; }

        public LocationKind LocationKind => PropertyInfo != null ? LocationKind.Property : LocationKind.Field;

        MemberInfo Member => (MemberInfo)PropertyInfo ?? FieldInfo;

        public string Name => Member.Name;

        public Type DeclaringType => Member.DeclaringType;

        public bool IsStatic => PropertyInfo != null ? PropertyInfo.GetAccessors(true)[0].IsStatic : FieldInfo.IsStatic;

        /// <summary>
        /// Only setting is offered here; PostSharp's LocationInfo can also read the value.
        /// </summary>
        public void SetValue(object instance, object value)
        {
            if (PropertyInfo != null)
            {
                PropertyInfo.SetValue(instance, value);
            }
            else
            {
                FieldInfo.SetValue(instance, value);
            }
        }

        public override string ToString()
        {
            return DeclaringType.FullName + "." + Name;
        }
    }
}
