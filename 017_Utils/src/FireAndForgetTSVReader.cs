/*
 * Loads a text file of delimited numbers into column arrays, guessing the layout from the text
 * itself. readFile reads the whole file, and separateDataFromHeaders splits off leading header
 * lines and trailing lines that contain letters. The decimal separator is guessed before the field
 * separator, because the field-separator guess drops the decimal character from its candidates. An
 * optional callback may then change these settings before parseData turns each row into doubles.
 * The guessed separators and the number format are stored on the instance and overwritten by each
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Data;
using System.Text.RegularExpressions;

namespace Utils
{
    public class FireAndForgetTSVReader
    {
        /// <summary>
        /// Number of consecutive letter-free lines that must be seen to mark both the start and the
        /// end of the data block.
        /// </summary>
        public int MinDataLines { get; set; } = 5;
        public char decimalSeparator { get; set; }
        public string separator { get; set; }
        /// <summary>
        /// Only parseData reads this: when true, every occurrence of qoutesChar is deleted from a
        /// row before it is split.
        /// </summary>
        public bool qoutesInUse { get; set; }
        public string qoutesChar { get; set; }
        public NumberStyles numberStyle;
        public NumberFormatInfo nfi;

        public class FileReadResult
        {
            /// <summary>
            /// Indexed as Data[column][row].
            /// </summary>
            public double[][] Data { get; set; }
            public String[] Headers { get; set; }
        }
        public FireAndForgetTSVReader()
        {
            qoutesChar = "\"";
            qoutesInUse = false;
            // InvariantCulture's NumberFormat is read-only, so it is cloned to allow the
            // separators to be assigned here and in readFile.
            nfi = ((CultureInfo)CultureInfo.InvariantCulture.Clone()).NumberFormat;
            nfi.NumberGroupSeparator = "";
            numberStyle = NumberStyles.Float; //for parsing our numbers
        }

        public FileReadResult ReadFile(string filePath, Action<FireAndForgetTSVReader> beforeParseData = null)
        {
            string[] headers=null;
            var data=this.readFile(filePath, out headers, beforeParseData);
            return new FileReadResult() { Data= data, Headers = headers };
        }

        public double[][] readFile(string filePath, out string[] headers, Action<FireAndForgetTSVReader> beforeParseData = null)
        {
            // FileShare.ReadWrite allows reading a file another process still has open for
            // writing; the stream is disposed together with the StreamReader.
            var filestream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            filestream.Position = 0;
            using (var sr = new StreamReader(filestream))
            {
                string text = sr.ReadToEnd();
                string[] data;
                separateDataFromHeaders(text, out data, out headers);
                if(data.Length == 0)
                {
                    return new double[0][];
                }
                // Must run before decideSeparator, which removes the chosen decimal character from
                // its separator candidates.
                this.decimalSeparator = this.decideDecimalSeparator(data);
                this.separator = decideSeparator(data);
                nfi.NumberDecimalSeparator = this.decimalSeparator.ToString();
                if (beforeParseData != null)
                {
                    beforeParseData(this);
                    // Reapplied because the callback may have changed decimalSeparator; a changed
                    // separator needs nothing extra, since parseData reads it directly.
                    nfi.NumberDecimalSeparator = this.decimalSeparator.ToString();
                }
                var parsedData = parseData(data);
                if(headers == null)
                {
                    headers = new string[0];
                }
                if (parsedData == null)
                {
                    parsedData = new double[0][];
                }
                return parsedData;
            }
        }

        private List<string> SymbolsToClear
        {
            get
            {
                // A new list is built on every access; these characters are stripped from each
                // field before parsing.
                return new List<string>() { ";", "\r", "\n", "\"" };
            }
        }

        void separateDataFromHeaders(string text, out string[] dataSection, out string[] headers)
        {
            var minDataLines = MinDataLines;
            var lines1 = text.Split('\n');
            // Blank lines are dropped first, so every index below refers to non-blank lines only.
            var lines = lines1.Where(x => x.Trim().Length != 0).ToArray();

            int zeroDataLines = 0;
            int i = 0;
            for (i = 0; i < lines.Length; i++)
            {
                // The letter class omits 'e' so exponents such as 1.5e-3 count as numeric; the
                // second class also omits 'a' and 'n', so a line whose only letters are NaN is
                // still treated as data.
                var lettersCount = System.Text.RegularExpressions.Regex.Matches(lines[i], @"[qwrtyuiopasdfghjklzxcvbnm<>?]", RegexOptions.IgnoreCase).Count;
                var lettersWithoutNANcount = System.Text.RegularExpressions.Regex.Matches(lines[i], @"[qwrtyuiopsdfghjklzxcvbm<>?]", RegexOptions.IgnoreCase).Count;
                if (lines[i].ToUpperInvariant().Contains("NAN") && lettersWithoutNANcount == 0)
                {
                    lettersCount = 0;
                }
                if (lettersCount == 0)
                {
                    zeroDataLines++;
                    if (zeroDataLines >= minDataLines)
                    {
                        // Breaking leaves i on the last line of the first run of MinDataLines
                        // letter-free lines.
                        break;
                    }
                }
                else
                {
                    zeroDataLines = 0;
                }
            }
            var nonZeroheaderLines = 0;
            var lastDataRow = lines.Length - 1;
            // Same test scanning upward, stopping on the topmost line of the last such run, so
            // trailing text lines are excluded.
            for (; lastDataRow >= 0; lastDataRow--)
            {
                var lettersCount = System.Text.RegularExpressions.Regex.Matches(lines[lastDataRow], @"[qwrtyuiopasdfghjklzxcvbnm<>?]", RegexOptions.IgnoreCase).Count;
                var lettersWithoutNANcount = System.Text.RegularExpressions.Regex.Matches(lines[lastDataRow], @"[qwrtyuiopsdfghjklzxcvbm<>?]", RegexOptions.IgnoreCase).Count;
                if (lines[lastDataRow].ToUpperInvariant().Contains("NAN") && lettersWithoutNANcount == 0)
                {
                    lettersCount = 0;
                }
                if (lettersCount == 0)
                {
                    nonZeroheaderLines++;
                    if (nonZeroheaderLines >= minDataLines)
                    {
                        break;
                    }
                }
                else
                {
                    nonZeroheaderLines = 0;
                }
            }
            if(zeroDataLines != 0)
            {
                // After a break this makes i - zeroDataLines the first line of the run, i.e. where
                // the data starts.
                zeroDataLines--;
            }

            var length = (lines.Length - i + zeroDataLines) - (lines.Length - lastDataRow) + nonZeroheaderLines;
            if(length < 0)
            {
                length = 0;
            }
            dataSection = new string[length];
            headers = new string[i - zeroDataLines];
            Array.Copy(lines, i - zeroDataLines, dataSection, 0, length);
            Array.Copy(lines, 0, headers, 0, i - zeroDataLines);
            for (int j = 0; j < headers.Length; j++)
            {
                headers[j] = headers[j].TrimEnd();
            }
        }

        char decideDecimalSeparator(string[] data)
        {
            var seps = ",.";
            int[] countStorage = new int[seps.Length];
            // Counts come from the first of up to 50 lines that contains a ',' or '.'; "1.5,2.5"
            // gives ','=1, '.'=2, so '.' wins.
            for (int i = 0; i < Math.Min(50, data.Length); i++)
            {
                for (int j = 0; j < seps.Length; j++)
                {
                    countStorage[j] = data[i].Count(x => x == seps[j]);
                }
                if (countStorage.All(d => d == 0) == false)
                {
                    break;
                }
            }
            // IndexOf takes the first maximum, so a tie or a sample with neither character yields
            // ','.
            var maxIndex = Array.IndexOf(countStorage, countStorage.Max());
            return seps[maxIndex];
        }

        string decideSeparator(string[] data)
        {
            var firstString = data[0];
            List<string> seps = new List<string>();
            seps.Add(" ");
            seps.Add("\t");
            seps.Add(",");
            seps.Add(", ");
            seps.Add(";");
            seps.Add("; ");
            // Only the exact one-character candidate is removed; ", " stays even when ',' is the
            // decimal separator.
            seps.Remove(new string(new char[] { decimalSeparator }));
            var sepCount = new int[seps.Count];
            for (int i = 0; i < seps.Count; i++)
            {
                // The score is the number of matches plus the number of runs that begin at each
                // occurrence.
                sepCount[i] = System.Text.RegularExpressions.Regex.Matches(firstString, seps[i]).Count;
                for (int j = 0; j < firstString.Length - seps[i].Length + 1; j++)
                {
                    if (firstString.Substring(j, seps[i].Length) == seps[i])
                    {
                        if (j < seps[i].Length || firstString.Substring(j - seps[i].Length, seps[i].Length) != seps[i])
                        {
                            sepCount[i]++;
                        }
                    }
                }
            }
            // Ties go to the longer candidate: in "1.5, 2.5" the candidates " ", "," and ", " each
            // score 2, and ", " is chosen.
            return sepCount.Select((x, index) => Tuple.Create(seps[index], x)).ToList().OrderByDescending(x=>x.Item2).ThenByDescending(x=>x.Item1.Length).First().Item1;
        }


        double[][] parseData(string[] data)
        {
            var rowSplit0 = data[0].Split(new string[] { separator }, StringSplitOptions.None);
            // If splitting the first row yields empty pieces (repeated spaces, a trailing
            // separator), the count of non-empty pieces differs and every row is split with
            // empties dropped.
            var realSeparatorCount = rowSplit0.Length;
            var columnsCount = rowSplit0.Where(x => x.Trim().Length != 0).Count();
            double[][] result = new double[columnsCount][];
            for (int i = 0; i < columnsCount; i++)
            {
                // Rows with fewer fields than columnsCount leave their remaining cells at 0; extra
                // fields are ignored.
                result[i] = new double[data.Length];
            }
            for (int i = 0; i < data.Length; i++)
            {
                string rowToParse;
                if (qoutesInUse)
                {
                    rowToParse = data[i].Replace(qoutesChar, "");
                }
                else
                {
                    rowToParse = data[i];
                }
                string[] rowSplit;
                if (columnsCount == realSeparatorCount)
                {
                    rowSplit = rowToParse.Split(new string[] { separator }, StringSplitOptions.None);
                }
                else
                {
                    rowSplit = rowToParse.Split(new string[] { separator }, StringSplitOptions.None).Where(x => x.Trim().Count() != 0).ToArray();
                }
                for (int j = 0; j < rowSplit.Length && j < columnsCount; j++)
                {
                    foreach (var item in SymbolsToClear)
                    {
                        rowSplit[j] = rowSplit[j].Replace(item, "");
                    }
                    // NumberStyles.Float with nfi accepts a sign, the chosen decimal separator and
                    // an exponent; any field that fails to parse becomes NaN.
                    if (!double.TryParse(rowSplit[j], numberStyle, nfi, out result[j][i]))
                    {
                        result[j][i] = double.NaN;
                    }
                }
            }
            return result;
        }
    }
}
