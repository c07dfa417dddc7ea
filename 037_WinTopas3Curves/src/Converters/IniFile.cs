/*
 * Reads WinTOPAS 3 settings from the ini file, the registry and any given ini file. Curve paths
 * and the serial number come from a line scan of the ini file. The active configuration index and
 * the configuration file paths come from the current user's registry hive, and
 * readWinTOPAS3ConfPath() feeds the active index into the indexed lookup. Instances bind one file
 * path and write keys through the Windows profile API. They read through that API on Windows NT
 * and by their own line parse elsewhere.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace WinTopas3Curves.Converters {
    // Create an INI file for use
    public class IniFile {
        /// <summary>
        /// The file every instance read and write goes to; it is public and can be changed between
        /// calls.
        /// </summary>
        public string Path;

        // Create signatures
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /**
         * Get a curve path from Curve x = <path> within a WinTOPAS 3 ini file
         * @param iniFilePath The path to the ini file
         * @param zeroBasedMixerIndex -1 for the third harmonic generator, otherwise 0 for the first mixer, etc
         */
        public static string getWinTOPAS3CurvePath(string iniFilePath, int zeroBasedMixerIndex) {
            using (TextReader fileReader = File.OpenText(iniFilePath)) {
                string line;
                bool lineFound = false;
                while ((line = fileReader.ReadLine()) != null) {
                    // Only the first line starting with this prefix counts: index -1 looks for
                    // "Curve 0", index 0 for "Curve 1".
                    if (line.StartsWith("Curve " + (zeroBasedMixerIndex + 1).ToString())) {
                        lineFound = true;
                        break;
                    }
                }
                // A missing line and a line without '=' both give an empty string.
                if (lineFound) {
                    int equalIndex = line.IndexOf("=");
                    if (equalIndex == -1) {
                        return "";
                    } else {
                        // Only leading spaces, tabs and quotes after the first '=' are dropped;
                        // the rest of the line is returned as it stands.
                        return line.Substring(equalIndex + 1).TrimStart(' ', '\t', '"');
                    }
                } else {
                    return "";
                }
            }
        }

        public static string getWinTOPAS3SerialNumber(string iniFilePath) {
            using (TextReader fileReader = File.OpenText(iniFilePath)) {
                string line;
                bool lineFound = false;
                while ((line = fileReader.ReadLine()) != null) {
                    // Uses the same first-prefix-match scan as the curve reader, with the same
                    // empty-string results.
                    if (line.StartsWith("Serial number")) {
                        lineFound = true;
                        break;
                    }
                }
                if (lineFound) {
                    int equalIndex = line.IndexOf("=");
                    if (equalIndex == -1) {
                        return "";
                    } else {
                        return line.Substring(equalIndex + 1).TrimStart(' ', '\t', '"');
                    }
                } else {
                    return "";
                }
            }
        }

        public static int readWinTOPAS3ActiveConfiguration() {
            // The user SID of the current identity names this user's hive under HKEY_USERS.
            string mySID = WindowsIdentity.GetCurrent().User.Value;

            RegistryKey baseKey;
            // The registry view follows the OS bitness, so a 32-bit process on 64-bit Windows
            // still reads the 64-bit view.
            if (Environment.Is64BitOperatingSystem) {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            } else {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry32);
            }
            var rkTOPASKey = baseKey.OpenSubKey(mySID + "\\Software\\EvmeVia Ltd\\WinTOPAS 3");
            if (rkTOPASKey == null) {
                // The message joins the hive's name with the relative path, leaving out the SID.
                throw new KeyNotFoundException(baseKey + "\\Software\\EvmeVia Ltd\\WinTOPAS 3");
            }
            var cfg = rkTOPASKey.GetValue("ActiveConfiguration");
            if (cfg == null) {
                throw new KeyNotFoundException("ActiveConfiguration in \\Software\\EvmeVia Ltd\\WinTOPAS 3");
            }
            // The cast needs the value stored as a DWORD; any other type throws
            // InvalidCastException.
            return (int)cfg;
        }

        public static string readWinTOPAS3ConfPath() {
            int cfgIndex = readWinTOPAS3ActiveConfiguration();
            // -1 is taken as no active configuration and gives null without a registry lookup.
            if (cfgIndex == -1) {
                return null;
            } else {
                return readWinTOPAS3ConfPath(cfgIndex);
            }
        }

        public static string readWinTOPAS3ConfPath(int index) {
            // There are five slots, named Conf_0 to Conf_4.
            if (index < 0 || index > 4) {
                throw new ArgumentException("index should be in range [0-4]");
            }

            string mySID = WindowsIdentity.GetCurrent().User.Value;

            RegistryKey baseKey;
            if (Environment.Is64BitOperatingSystem) {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            } else {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry32);
            }
            var rkTOPASKey = baseKey.OpenSubKey(mySID + "\\Software\\EvmeVia Ltd\\WinTOPAS 3");
            var ret = rkTOPASKey.GetValue("Conf_" + index);
            if (ret == null) {
                throw new KeyNotFoundException("Conf_" + index.ToString() + " in \\Software\\EvmeVia Ltd\\WinTOPAS 3");
            }
            // The value must be stored as a string, or the cast throws.
            return (string)ret;
        }

        public static List<string> readWinTOPAS3ConfPaths() {
            // A missing slot throws, so the caller gets either all five paths in index order or an
            // exception.
            return Enumerable.Range(0, 5).Select(x => readWinTOPAS3ConfPath(x)).ToList();
        }

        // Constructor
        public IniFile(string filePath) {
            Path = filePath;
        }

        // Write Data to the INI File
        public void IniWriteValue(string section, string key, string value) {
            // The Windows API creates the file, section and key as needed.
            WritePrivateProfileString(section, key, value, Path);
        }

        // Read Data Value From the Ini File
        public string IniReadValue(string section, string key) {
            // Both reads drop a value's enclosing quotes, and a missing key reads as an empty
            // string; on Windows values longer than the buffer are cut short.
            StringBuilder temp = new StringBuilder(255);
            // On Windows the profile API fills the 255-character buffer, and "" is its default for
            // a missing key.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                GetPrivateProfileString(section, key, "", temp, 255, Path);
                return temp.ToString();
            }
            string currentSection = null;
            // A missing file reads as no lines, so the result is an empty string.
            foreach (var line in (File.Exists(Path) ? File.ReadAllLines(Path) : new string[0]).Select(x => x.Trim())) {
                int equalIndex = line.IndexOf('=');
                // A bracketed line switches the current section. Section and key compare without
                // case. The key is the text before the first '=', and equalIndex > 0 skips lines
                // that start with '='. Lines before any header match only when section is null.
                // The regex strips one matching pair of quotes: "abc" or 'abc' gives abc, but
                // "abc' is kept whole.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                else if (string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) && equalIndex > 0 && string.Equals(line.Substring(0, equalIndex).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return temp.Append(Regex.Replace(line.Substring(equalIndex + 1).Trim(), "^([\"'])(.*)\\1$", "$2")).ToString();
            }
            // No matching key in the section leaves the builder empty, so "" is returned.
            return temp.ToString();
        }
    }
}
