namespace WCFRestHelpGenerator.Generator
{
	/// <summary>
	/// This class keeps the options for the generated HTML help page
	/// </summary>
	public class HelpGeneratorOptions
	{
		/// <summary>
		/// The empty defaults keep Run from calling Contains on a null URL.
		/// </summary>
		public string ServiceName { get; set; } = "";
		public string ServiceFullUrl { get; set; } = "";
	}
}
