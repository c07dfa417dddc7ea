using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyviMex
{
    /// <summary>
    /// Writes one device's values into the log archive that SylosLogFileReader reads: a line
    /// "yyyy-MM-dd HH:mm:ss.fff,0D,value" per measurement in root/device/yyyy-MM/dd/name.txt.
    /// The data types given up front get today's file at once; any other name gets its file on its
    /// first value. A new file's name is added to its month's stored type list when there is one.
    /// </summary>
    public class SylosLogHandler : IDisposable
    {
        private readonly object sync = new object();

        private readonly string root;
        private readonly string device;

        public SylosLogHandler(string root, string device) : this(root, device, new string[0])
        {
        }

        public SylosLogHandler(string root, string device, IEnumerable<string> dataTypes)
        {
            this.root = root;
            this.device = device;
            var now = DateTime.Now;
            foreach (var name in dataTypes)
                GetWriter(name, now).Dispose();
        }

        public void LogMeasurementMaybeNewDataType(string name, DateTime dateTime, double value)
        {
            lock (sync)
            using (var writer = GetWriter(name, dateTime))
            {
                writer.WriteLine(dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + ",0D," + value.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        private StreamWriter GetWriter(string name, DateTime dateTime)
        {
            var monthDir = Path.Combine(root, device, dateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            var file = Path.Combine(monthDir, dateTime.ToString("dd", CultureInfo.InvariantCulture), name + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (!File.Exists(file))
                AddToStoredDataTypes(monthDir, Path.GetFileName(file));
            return new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        private static void AddToStoredDataTypes(string monthDir, string fileName)
        {
            var metadataFile = Path.Combine(monthDir, ".metadata", "devices_d0.json");
            if (!File.Exists(metadataFile))
                return;
            var stored = JsonConvert.DeserializeObject<List<SylosLogFileReader.parameterDataView>>(File.ReadAllText(metadataFile));
            if (stored.Any(x => x.filename == fileName))
                return;
            stored.Add(new SylosLogFileReader.parameterDataView() { filename = fileName });
            File.WriteAllText(metadataFile, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }

        public void Dispose()
        {
        }
    }
}
