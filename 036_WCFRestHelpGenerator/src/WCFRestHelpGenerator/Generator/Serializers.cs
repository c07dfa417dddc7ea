using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace WCFRestHelpGenerator.Generator
{
	public class NewtonSoftJSONSerializer : ISerializer
	{
		public string Serialize(object instance)
		{
			return JsonConvert.SerializeObject(instance, Newtonsoft.Json.Formatting.Indented);
		}
	}

	/// <summary>
	/// This class allows serializing objects in JSON format.
	/// </summary>
	public class DotNetJSONSerializer : ISerializer
	{
		public string Serialize(object instance)
		{
			using (var stream = new MemoryStream())
			{
				// Writes indented output with a two-space indent. Passing true for ownsStream
				// makes disposing the writer also dispose the stream.
				using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, true, true, "  "))
				{
					// Every closed type in the instance's assembly is passed as a known type, so derived
					// types from that assembly can be written. The core library supplies none.
					var instanceType = instance.GetType();
					var knownTypes = instanceType.Assembly == typeof(object).Assembly
						? new System.Type[0]
						: Assembly.GetAssembly(instanceType).GetTypes().Where(t => !t.ContainsGenericParameters);
					var ser = new DataContractJsonSerializer(instanceType, knownTypes);
					ser.WriteObject(writer, instance);
					writer.Flush();

					// This read happens after Flush and inside the using block, so every written
					// byte is in the stream.
					return Encoding.UTF8.GetString(stream.ToArray());
				}
			}
		}

		public object DeSerialize(string json, System.Type type)
		{
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			{
				stream.Position = 0;
				var knownTypes = type.Assembly == typeof(object).Assembly
					? new System.Type[0]
					: Assembly.GetAssembly(type).GetTypes().Where(t => !t.ContainsGenericParameters);
				var ser = new DataContractJsonSerializer(type, knownTypes);
				return ser.ReadObject(stream);
			}
		}
	}
}
