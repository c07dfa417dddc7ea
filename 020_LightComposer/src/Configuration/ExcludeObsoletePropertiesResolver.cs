/*
 * A Json.NET contract resolver that leaves any member marked [Obsolete], including an inherited
 * marking, out of serialized output.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LightComposer.Configuration
{
    public class ExcludeObsoletePropertiesResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            if (prop.AttributeProvider.GetAttributes(inherit: true).OfType<ObsoleteAttribute>().Any())
            {
                // ShouldSerialize only gates writing, so older files that still carry the property
                // are read into it normally.
                prop.ShouldSerialize = obj => false;
            }

            return prop;
        }
    }
}
