/*
 * Shared reader for Flint and Pharos user-app state logs. These are separated by a comma and a
 * space, have two header lines, and keep one State.<device>.txt file per device inside date
 * subfolders. Subclasses only supply AppName, which the guess score uses to tell the two apps
 * apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyviMex.PublicLogs
{
    internal abstract class FlintUserOrPharosUserAppReader : AppLogReader // V2_App app - state
    {
        protected override int NumberOfHeadersLines => 2;

        public override bool LogsHasSNSubFolders => false;

        public override bool ContainsDateSubFolders => true;

        public override string LogsFilePattern => "State.*.txt";

        protected override string DataSeparator => ", ";

        protected override bool CheckIsDataTypesHeaderLine(string line)
        {
            // Accepts the header with or without a leading #.
            if (line.StartsWith("#Time (absolute), Time (relative),"))
            {
                return true;
            }

            if (line.StartsWith("Time (absolute), Time (relative),"))
            {
                return true;
            }
        
            return false;
        }

        protected override string GetDataTypePrepend(string fullFileName)
        {
            return Path.GetFileNameWithoutExtension(fullFileName).Replace("State.", "");
        }

        protected override DateTime ReadTime(string[] lineSplit, int lineIndex)
        {
            return ReadTimeExact_V0(lineSplit, lineIndex);
        }

        protected override List<string> ResolvePossibleFileNames(string target, DateTime date)
        {
            return new List<string> { ResolveFileName(target, date) };
        }

        protected override string ResolveFileName(string target, DateTime date)
        {
            // The device is the part of target before DataTypeSeparator, or the whole target if
            // there is none. The date does not appear in the name.
            var device = target.Split(new string[] { DataTypeSeparator }, StringSplitOptions.None).First();
            return "State." + device + ".txt";
        }

        protected override int _GuessThisIsMyFileScale100(string file, List<string> firstLines)
        {
            var firstLine = firstLines.FirstOrDefault();
            // If the first line is not a header, firstLines must hold at least two entries.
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
            // The format checks alone give 50. A path containing AppName, such as a folder named
            // Flint User App, adds 50 to reach 100.
            int confidence = 50;


            if (file.Contains(AppName))
            {
                confidence += 50;
            }

            return confidence;
        }
    }
}
