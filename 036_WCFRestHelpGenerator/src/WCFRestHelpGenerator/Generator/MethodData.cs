using System.Collections.Generic;
using System.Reflection;

namespace WCFRestHelpGenerator.Generator
{
	/// <summary>
	/// This class keeps the required info for each service method in order to apply it in the help builder.
	/// </summary>
	public class MethodData
	{
		public System.Type ReturnType { get; set; }
		public string MethodName { get; set; }
		public string Description { get; set; }
		public string Uri { get; set; }
		public string HttpMethod { get; set; }
		public bool IsObsolete { get; set; }
		public string ObsoleteMessage { get; set; }
		/// <summary>
		/// The parameters are split into URI and body parameters by matching "{name}" placeholders
		/// in Uri.
		/// </summary>
		public List<ParameterInfo> Parameters { get; } = new List<ParameterInfo>();
		/// <summary>
		/// These three are filled by GenerateExamples. They hold an empty string when there is no
		/// return value or no body.
		/// </summary>
		public string ReturnTypeMockJson { get; set; }
		public string RequestMockJson { get; set; }
		public string RequestUriMock { get; set; }
        
	}
}
