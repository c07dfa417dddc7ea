/*
 * Builds the application's folder paths under the shared Common Documents folder, nested as vendor
 * name, then executing assembly name, then Logs or Configuration, and creates the marked folders
 * when an instance is constructed. Construction reads each marked string property by reflection
 * and creates it as a directory. A separate trace listener forwards Trace and Debug text to the
 * static Serilog logger at Debug level.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LightComposer.Logging
{
    public class ApplicationFolders
    {
        /// <summary>
        /// Not to forget to call!
        /// </summary>
        public ApplicationFolders()
        {
            CreateDirsOnStartup();
        }

        void CreateDirsOnStartup()
        {
            // GetProperties without binding flags returns only public properties, so the private
            // CommonDocumentsFolder is not among them; GetValue ignores the instance for these
            // static getters.
            foreach (var folder in typeof(ApplicationFolders).GetProperties()
                                                             .Where(p => p.PropertyType == typeof(string) && p.IsDefined(typeof(CreateDirOnStartupAttribute)))
                                                             .Select(p => p.GetValue(this) as string))
            {
                var folder1 = folder;
                // A path whose last segment has an extension is treated as a file, e.g.
                // ...\Logs\App.txt makes ...\Logs be created instead.
                if (Path.GetExtension(folder1) != "")
                    folder1 = Path.GetDirectoryName(folder1);

                // GetDirectoryName yields null for a root path or a null value, and such entries
                // are skipped.
                if (folder1 != null)
                    Directory.CreateDirectory(folder1);
            }
        }

        static string CompanyName => "Example Vendor";
        /// <summary>
        /// The executing assembly is the one containing this class, so its name sets both the data
        /// subfolder and the log file name.
        /// </summary>
        static string ApplicationName => Assembly.GetExecutingAssembly().GetName().Name;

        [CreateDirOnStartup]
        static string CommonDocumentsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), CompanyName);
        static string ApplicationDataFolder => Path.Combine(CommonDocumentsFolder, ApplicationName);

        [CreateDirOnStartup]
        public static string LogsFolder => ApplicationFolderForConfigurations("Logs");
        /// <summary>
        /// Resolves to CommonDocuments\&lt;vendor&gt;\&lt;assembly name&gt;\Logs\&lt;assembly
        /// name&gt;.txt.
        /// </summary>
        public static string LogsFile => Path.Combine(LogsFolder, ApplicationName + ".txt");

        [CreateDirOnStartup]
        public static string ConfigurationFolder => ApplicationFolderForConfigurations("Configuration");

        static string ApplicationFolderForConfigurations(string folder)
            => Path.Combine(ApplicationDataFolder, folder);

        class CreateDirOnStartupAttribute : Attribute
        {
        }
    }

    /// <summary>
    /// Bind Trace to Serilog
    /// </summary>
    /// <seealso cref="Trace" />
    /// <example>
    /// Add Trace listener.<br />
    ///         Debug.Listeners.Add(new TraceListenerToSerilog());
    /// </example>
    public class TraceListenerToSerilog : TraceListener
    {
        public override void Write(string message)
        {
            // The text is passed to Serilog as a message template, not as a plain string.
            if (message != null)
                Log.Debug(message);
        }

        public override void WriteLine(string message)
        {
            // A null message becomes just the newline, so it still reaches the logger.
            Write(message + Environment.NewLine);
        }
    }
}
