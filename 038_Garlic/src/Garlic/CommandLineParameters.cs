/*
 * Holds the options that the CommandLine library parses from the program's arguments.
 */
using CommandLine;

namespace Garlic
{
    public class CommandLineParameters
    {
        /// <summary>
        /// Optional switch; the property stays false when it is not given.
        /// </summary>
        [Option("NoAutoLaunch", Required = false, HelpText = "Prevent self hosts to be launched on startupt")]
        public bool NoAutoLaunch { get; set; }
    }
}
