/*
 * Fills a MethodData's three example strings: the serialized return type, the serialized body
 * parameter, and the URI template with each {name} placeholder replaced by a sample value.
 * Parameters are split by whether their name appears in braces in the URI, and every sample value
 * comes from the injected creator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WCFRestHelpGenerator.Generator
{
	/// <summary>
	/// This class generates example JSON code for output (return) type and input (paramter) type.
	/// </summary>
	public class ExampleCodeGenerator
	{
		private IExampleObjectCreator Creator { get; }
		private ISerializer Serializer { get; }

		public ExampleCodeGenerator(IExampleObjectCreator creator, ISerializer serializer)
		{
			Creator = creator;
			Serializer = serializer;
		}

		public void GenerateExamples(MethodData md)
		{
			md.ReturnTypeMockJson = GenerateExampleJson(md.ReturnType);
			md.RequestMockJson = GenerateParametersMockJson(GetBodyParameters(md).ToList());
			md.RequestUriMock = GenerateMockUri(md.Uri, GetUriParameters(md));
		}

		private IEnumerable<ParameterInfo> GetBodyParameters(MethodData md)
		{
			return md.Parameters.Where(x => !md.Uri.Contains("{" + x.Name + "}"));
		}

		public IEnumerable<ParameterInfo> GetUriParameters(MethodData md)
		{
			return md.Parameters.Where(x => md.Uri.Contains("{" + x.Name + "}"));
		}

		private string GenerateExampleJson(Type type)
		{
			// Void methods yield an empty example and Stream bodies a fixed note, so neither type
			// reaches the creator or serializer.
			if (type == typeof(void))
			{
				return "";
			}

			if (type == typeof(Stream))
			{
				return "Body is raw stream";
			}
			var instance = Creator.CreateInstanceOfType(type);
			return Serializer.Serialize(instance);
		}

		private string GenerateMockUri(string uri, IEnumerable<ParameterInfo> uriParameters)
		{
			var withExamples = uri;
			foreach (var param in uriParameters)
			{
				// The sample's ToString text is substituted, so the template items/{id} with an
				// int sample of 42 becomes items/42.
				var paramMock = Creator.CreateInstanceOfType(param.ParameterType).ToString();
				withExamples = withExamples.Replace("{" + param.Name + "}", paramMock);
			}
			return withExamples;
		}



		private string GenerateParametersMockJson(List<ParameterInfo> bodyParameters)
		{
			if (bodyParameters.Count == 0)
			{
				return string.Empty;
			}

			// More than one body parameter throws ArgumentException, because only one example body
			// is produced.
			if (bodyParameters.Count > 1)
			{
				throw new ArgumentException();
			}

			var p = bodyParameters.Single();

			return GenerateExampleJson(p.ParameterType);
		}
	}
}
