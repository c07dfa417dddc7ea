using System.IO;

namespace LightComposer.ExternalServices.Models.Resources
{
    /// <summary>
    /// Resources of the v0 REST services, embedded in the assembly.
    /// </summary>
    internal static class ExternalServices
    {
        /// <summary>
        /// The v0 help page; its ###main###, ###beam### and ###pumplaser### marks stand for the
        /// addresses of the generated help of each service.
        /// </summary>
        internal static byte[] ExternalServiceHelpDescription => ReadResource("LightComposer.ExternalServices.Models.Resources.ExternalServiceHelpDescription.html");

        private static byte[] ReadResource(string name)
        {
            using (var stream = typeof(ExternalServices).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
