/*
 * Loads per-device settings from the JSON files directly inside <logsRoot>/.metadata/Devices, one
 * file per device, naming each entry after its file. A missing folder yields an empty list, and a
 * file that cannot be read or parsed is traced and skipped.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SyviMex.Metadata
{
    public class DeviceMetadata
    {
        public string Device { get; set; }

        /// <summary>
        /// Used when the JSON omits this property.
        /// </summary>
        public double MaxSecondsBetweenMeasurements { get; set; } = 80;
    }

    public static class MetaDataReader
    {
        public static string MetadataFolder => ".metadata";

        public static List<DeviceMetadata> ReadDevices(string logsRoot)
        {
            var metadataFile=  Path.Combine(logsRoot, MetadataFolder, "Devices");
            var ret = new List<DeviceMetadata>();
            if (!Utils.FileSystemHelpers.DirectoryExists(metadataFile)) 
                return ret; 

            foreach (var file in Directory.EnumerateFiles(metadataFile, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var thisDevice = JsonConvert.DeserializeObject<DeviceMetadata>(File.ReadAllText(file));
                    // Overwrites any Device value from the JSON; a file whose content deserializes
                    // to null throws here and is skipped by the catch.
                    thisDevice.Device = Path.GetFileNameWithoutExtension(file);
                    ret.Add(thisDevice);

                }
                catch (Exception e)
                {
                    Trace.WriteLine($"exception while reading device metadata file {file} {e.Message}");
                }
            }

            return ret;

        }



    }
}
