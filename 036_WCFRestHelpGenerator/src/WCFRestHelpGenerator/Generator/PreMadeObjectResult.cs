/*
 * Carries a premade example object and whether it is final. A null instance means none was found.
 */
namespace WCFRestHelpGenerator.Generator
{
	public class PreMadeObjectResult
	{
		public static PreMadeObjectResult NotFoundResult => new PreMadeObjectResult(false, null);

		public bool IsFinal { get; }
		public object Instance { get; }
		public bool HasInstance => Instance != null;

		public PreMadeObjectResult(bool isFinal, object instance)
		{
			IsFinal = isFinal;
			Instance = instance;
		}
	}
}
