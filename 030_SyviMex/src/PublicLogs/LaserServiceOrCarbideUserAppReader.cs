/*
 * Shared reader for Laser Service App and Carbide User App state logs. These are tab separated
 * with two header lines and are kept under serial-number and date subfolders as State.<device>
 * <yyyy-MM-dd>.txt. Subclasses only set AppName, which adds to the guess score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SyviMex.PublicLogs
{
    /// <summary>
    /// Flint has V2_App_service_log_autoExport.log
    /// </summary>
    internal abstract class LaserServiceOrCarbideUserAppReader : AppLogReader // V2_App app - state
    {
        protected override int NumberOfHeadersLines => 2;

        protected override string DataSeparator => "\t";

        public override bool LogsHasSNSubFolders => true;

        public override bool ContainsDateSubFolders => true;

        public override string LogsFilePattern => "State.*.txt";

        protected override bool CheckIsDataTypesHeaderLine(string line)
        {
            // Only the #-prefixed tab header is accepted.
            return line.StartsWith("#Time (absolute)\tTime (relative)") ;
        }

        protected override DateTime ReadTime(string[] lineSplit, int lineIndex)
        {
            return ReadTimeExact_V0(lineSplit, lineIndex);
        }

        protected override string GetDataTypePrepend(string fullFileName)
        {
            // Takes the part of the name before the first space, so State.General yyyy-MM-dd gives
            // General, which maps to no prefix.
            var withoutExtension = Path.GetFileNameWithoutExtension(fullFileName).Replace("State.","").Split(' ')[0];
            if (withoutExtension == "General")
            {
                return "";
            }

            return withoutExtension;
        }

        protected override List<string> ResolvePossibleFileNames(string target, DateTime date)
        {
            return new List<string> { ResolveFileName(target, date) };
        }

        protected override string ResolveFileName(string target, DateTime date)
        {
            var device = target.Split(new string[] { DataTypeSeparator }, StringSplitOptions.None).First();
            // A target without DataTypeSeparator splits to itself and is read from the General
            // file.
            if (device == target)
            {
                device = "General";
            }
            return "State."+device + " " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt";
        }

        protected override int _GuessThisIsMyFileScale100(string file, List<string> firstLines)
        {
            var firstLine = firstLines.FirstOrDefault();
            if (!CheckIsDataTypesHeaderLine(firstLine) && !CheckIsDataTypesHeaderLine(firstLines[1]))
            {
                return 0;
            }
            if (!Path.GetFileNameWithoutExtension(file).StartsWith("State."))
            {
                return 0;
            }
            if (!file.EndsWith(".txt"))
            {
                return 0;
            }
            var lastLineSplit = firstLines.Last().Split(new string[] { DataSeparator }, StringSplitOptions.None);
            if (lastLineSplit.Count() < 2)
            {
                return 0;
            }
            int confidence = 0;
            // This pattern begins with a space, so it matches only a first line that the header
            // check rejects. Such a file scores only if its second line is the header.
            if (firstLine.StartsWith(" #Time (absolute)\tTime (relative)\tOSC PD\tRA PD"))
            {
                confidence += 50;
            }


            // A path containing AppName adds the other 50, so a file needs both bonuses to reach
            // 100.
            if (file.Contains(AppName))
            {
                confidence += 50;
            }

            return confidence;
        }
    }
}
