using CommandLine;

namespace LightComposer
{
    public class CommandLineParameters
    {
        /// <summary>
        /// Dialogs are not shown; they are traced and answered with their default.
        /// </summary>
        [Option("MockUI", Required = false, HelpText = "Do not show dialogs, answer them with their defaults")]
        public bool MockUI { get; set; }

        [Option("ConfigurationFolder", Required = false, HelpText = "Folder holding Devices\\<serial number> configurations")]
        public string ConfigurationFolder { get; set; }

        [Option("SelfHostedServersFolder", Required = false, HelpText = "Folder of the installed device servers, one folder per serial number")]
        public string SelfHostedServersFolder { get; set; }
    }
}
