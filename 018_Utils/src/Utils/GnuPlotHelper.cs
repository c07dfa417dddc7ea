/*
 * Prepares and runs gnuplot. It escapes label text, blends colours onto white, writes data files,
 * picks file names that do not collide, starts the gnuplot executable and loads the resulting
 * image. The generated names feed the data writers, LaunchGnuplot and LoadImageFromFile; no method
 * here writes the .plt script itself. Every data writer formats numbers through
 * ConvertdoubleA2String with the shared nfi and the G13 format. Instance members share only that
 * number format and the exe path; the special-character tables are static.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Utils
{
    /// <summary>
    /// Selects a marker token that survives the escaping in ReplaceSpecialCharacters and then
    /// becomes gnuplot's raw superscript or subscript operator.
    /// </summary>
    public enum SpecialCharacters { Superscript, Subscript };


    public class GnuPlotHelper
    {

        /// <summary>
        /// Maps each special character to its marker string, and builds a new dictionary on every
        /// access. The markers contain none of the escaped characters, so the escaping pass leaves
        /// them intact.
        /// </summary>
        private static Dictionary<SpecialCharacters, string> _SpecialCharactersReplacement {
            get {
                return new Dictionary<SpecialCharacters, string>()
                {
                    { SpecialCharacters.Superscript, "UP+f20ced5a-d7d6-4bbc-a8b1-38594da27e88" },
                    { SpecialCharacters.Subscript, "LO+be718584-b079-4936-9bff-9a3e7b77a6da"  }
                };
            }
        }
        private static Dictionary<SpecialCharacters, string> _SpecialCharactersGnuPlotRepresentation
        {
            get
            {
                return new Dictionary<SpecialCharacters, string>()
                {
                    { SpecialCharacters.Superscript, "^" },
                    { SpecialCharacters.Subscript, "_"  }
                };
            }
        }


        /// <summary>
        /// Callers embed this marker where they want a real exponent or index. For example, "m" +
        /// marker(Superscript) + "2" becomes m^2 after ReplaceSpecialCharacters, while a literal ^
        /// in the text is escaped.
        /// </summary>
        public static string GetSpecialCharacterRepresentation(SpecialCharacters character)
        {
            return _SpecialCharactersReplacement[character];
        }
        private string GetSpecialCharacterGnuPlotRepresentation(SpecialCharacters character)
        {
            return _SpecialCharactersGnuPlotRepresentation[character];
        }


        public static BitmapImage LoadImageFromFile(string file)
        {
            // new Uri(file) needs an absolute path; a relative string throws UriFormatException.
            var imgUri = new Uri(file);
            var result = new BitmapImage();

            result.BeginInit();
            result.UriSource = imgUri;
            result.CacheOption = BitmapCacheOption.None;
            result.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            // OnLoad caching, the cache-bypass policy and IgnoreImageCache make the bitmap read
            // the file fully during EndInit. A picture regenerated under the same name is
            // therefore loaded fresh, and the stream is closed afterwards.
            result.CacheOption = BitmapCacheOption.OnLoad;
            result.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            result.EndInit();
            return result;
        }


        /// <summary>
        /// Ten colours as hex strings that the string overload of RGBWithAlphaOnWhiteToRGB can
        /// parse.
        /// </summary>
        public List<string> NiceColors { get; } = new List<string>
        {
            "#003A7E", "#EA8C00", "#46A455", "#CC2F1D", "#5B2283", "#0093CD", "#C7007F", "#797E83", "#EABF3F", "#00A49D"
        };

        public List<string> NicePointTypes { get; } = new List<string> { "7", "5", "9", "11", "13" };

        /// <summary>
        /// Point sizes paired by index with NicePointTypes; both lists hold five entries.
        /// </summary>
        public List<string> NicePointTypesRecPointSize { get; } = new List<string> { "4", "4", "5", "5", "5" };



        /// <summary>
        /// gnuplot's enhanced text mode treats these characters as markup, so each one is escaped
        /// with a backslash.
        /// </summary>
        private readonly string[] specialCharacters = new string[] { "^", "_", "@", "&", "~" };

        public GnuPlotHelper()
        {
            // A cloned invariant culture is writable, so the separators can change without
            // touching the shared instance. A '.' decimal separator and no grouping keep the
            // numbers readable by gnuplot.
            this.nfi = (CultureInfo.InvariantCulture.Clone() as CultureInfo).NumberFormat;

            nfi.NumberGroupSeparator = "";
            nfi.NumberDecimalDigits = 4;
            nfi.NumberDecimalSeparator = ".";

            // A relative path, resolved against the application base directory in LaunchGnuplot;
            // the setter can replace it.
            GnuPlotExePath = @"Resources\gnuplotPortable\App\gnuplot\bin\gnuplot.exe";
            
        }

        private readonly NumberFormatInfo nfi;
        /// <summary>
        /// Gives up to 13 significant digits: 0.1 is written as 0.1 and 1e20 as 1E+20.
        /// </summary>
        private readonly string formatString = "G13";

        public string GnuPlotExePath { get; set; }


        /// <summary>
        /// Escaping runs before the markers are replaced, so the ^ and _ produced from markers stay
        /// unescaped. Inside double-quoted gnuplot strings the backslash itself needs doubling:
        /// "a_b" becomes a\\_b when isInDoubleQoutes is true, otherwise a\_b.
        /// </summary>
        public string ReplaceSpecialCharacters(string text, bool isInDoubleQoutes)
        {
            string result = text;
            foreach (string s in specialCharacters)
            {
                result =
                  result.Replace(s, (isInDoubleQoutes ? @"\\" : @"\") + s);
            }
            foreach (var item in _SpecialCharactersReplacement.Keys)
            {
                result = result.Replace(GetSpecialCharacterRepresentation(item), GetSpecialCharacterGnuPlotRepresentation(item));
            }
            return result;
        }



        /// <summary>
        /// Writes one block per series, each headed by a # comment line. Blank lines between blocks
        /// make them separate gnuplot data sets that index can address. x, y and comments are read
        /// by the same index, so y and comments need at least x.Count entries. Any existing file is
        /// overwritten.
        /// </summary>
        public void WriteGnuPlotDataFile(string fileName, List<Double[]> x, List<Double[]> y, List<string> comments, int leaveEveryNthPoint = 1)
        {
            string text = "";
            for (int i = 0; i < x.Count; ++i)
            {
                var tmp = new List<double[]>();
                tmp.Add(x[i]);
                tmp.Add(y[i]);
                text +=
                    "#" + comments[i] + "\r\n" +

                    ConvertdoubleA2String(tmp, formatString, nfi, leaveEveryNthPoint) + "\r\n\r\n";
            }
            text = text + "\r\n\r\n";

            using (StreamWriter sw = new StreamWriter(fileName))
            {
                sw.Write(text);
            }
        }

        /// <summary>
        /// Accepts any string that ColorConverter parses, such as #RRGGBB or a colour name; a
        /// string it cannot parse throws.
        /// </summary>
        public string RGBWithAlphaOnWhiteToRGB(string color, double opacity)
        {
            var System_Windows_Media_Color_color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color);
            System.Windows.Media.Color destColor = RGBWithAlphaOnWhiteToRGB(System_Windows_Media_Color_color, opacity);
            return destColor.ToHexString();
        }

        public System.Windows.Media.Color RGBWithAlphaOnWhiteToRGB(System.Windows.Media.Color color, double opacity0to1)
        {
            double o = opacity0to1;
            var backgroundColor = System.Windows.Media.Colors.White;


            // Blends linearly over white, and the byte cast truncates. Opacity is expected in
            // 0..1. For example, #003A7E at 0.5 gives R 127.5→127, G 156.5→156 and B 190.5→190.
            return System.Windows.Media.Color.FromRgb((byte)((1 - o) * backgroundColor.R + o * color.R), (byte)((1 - o) * backgroundColor.G + o * color.G), (byte)((1 - o) * backgroundColor.B + o * color.B));
        }

        /// <summary>
        /// With append true, repeated calls add blocks to one file; the two trailing blank lines
        /// keep each block a separate gnuplot data set.
        /// </summary>
        public void WriteGnuplotDataFile(string fileName, Double[] x, Double[] y, bool append = false, int leaveEveryNthPoint = 1)
        {
            string text = "";

            List<double[]> tmp = new List<double[]>();
            tmp.Add(x);
            tmp.Add(y);
            text = text + ConvertdoubleA2String(tmp, formatString, nfi, leaveEveryNthPoint) + "\r\n\r\n" + "\r\n\r\n";


            using (StreamWriter sw = new StreamWriter(fileName, append))
            {
                sw.Write(text);
            }
        }

        /// <summary>
        /// Works like WriteGnuplotDataFile with a third column; NaN filtering checks only x and y,
        /// not y2.
        /// </summary>
        public void WriteGnuplotDataFileDoubleY(string fileName, Double[] x, Double[] y, Double[] y2, bool append = false, int leaveEveryNthPoint = 1)
        {
            string text = "";

            List<double[]> tmp = new List<double[]>();
            tmp.Add(x);
            tmp.Add(y);
            tmp.Add(y2);
            text = text + ConvertdoubleA2String(tmp, formatString, nfi, leaveEveryNthPoint) + "\r\n\r\n" + "\r\n\r\n";


            using (StreamWriter sw = new StreamWriter(fileName, append))
            {
                sw.Write(text);
            }
        }



        public void LaunchGnuplot(string pltFileName)
        {
            // A relative GnuPlotExePath is resolved from the application base directory.
            var app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GnuPlotExePath);
            Process proc = new Process();

            ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The working directory is the script's folder, so relative file names inside the
            // script resolve next to it.
            startInfo.WorkingDirectory = Path.GetDirectoryName(pltFileName);
            startInfo.FileName = app;
            // Quoting keeps a path with spaces as a single argument.
            startInfo.Arguments = "\"" + pltFileName + "\"";

            proc.StartInfo = startInfo;
            proc.Start();
            // Blocks the calling thread until gnuplot exits, so callers can read its output once
            // this returns.
            proc.WaitForExit();
        }


        public GnuplotTempFiles GenerateTempFiles(string folder, string name, bool add00, string extension = "png")
        {
            // Drops a leading dot because GenerateBasename inserts its own; ".svg" and "svg" give
            // the same names.
            if (extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }


            GnuplotTempFiles ret = new GnuplotTempFiles();

            var t = GenerateBasename(folder, name, add00, false, extension);
            ret.BaseName = t[0];
            ret.DataFile = t[1];
            ret.CommandFilePLT = t[2];
            ret.PictureFilePNG = t[3];

            return ret;
        }
        /// <summary>
        /// Puts a GUID prefix on the name, and no _NN marker is added on the first try.
        /// </summary>
        public GnuplotTempFiles GenerateTempFilesGUID(string folder, string name, string extension = "png")
        {
            if (extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }


            GnuplotTempFiles ret = new GnuplotTempFiles();

            var t = GenerateBasename(folder, name, false, true, extension);
            ret.BaseName = t[0];
            ret.DataFile = t[1];
            ret.CommandFilePLT = t[2];
            ret.PictureFilePNG = t[3];

            return ret;
        }


        /// <returns>baseName, dataName, commandName, pictureName</returns>
        private string[] GenerateBasename(string folder, string name, bool add00, bool addGUID, string extension = "png")
        {
            // Index 0 is a placeholder; indexes 1 to 3 are the suffixes put after the dot, the
            // last being the picture extension.
            string[] ret = { "", "gnuplot_data.dat", "gnuplot.plt", extension };

            string baseStripped = (addGUID ? Guid.NewGuid().ToString() + "---" : "" ) + Regex.Replace(name, @"[^\u0020-\u007E]+", string.Empty); //strips non ASCII and japanese characters

            string baseName = System.IO.Path.Combine(folder, baseStripped);

            // Tries candidate names until none of the three files exists. With add00 false the
            // first try has no marker, then come _01, _02 and so on. For example, if
            // C:\t\plot.gnuplot.plt exists, name plot yields C:\t\plot_01.gnuplot_data.dat,
            // C:\t\plot_01.gnuplot.plt and C:\t\plot_01.png.
            int counter = 0;
            bool isUnique;
            var arr = new string[ret.Length];
            do
            {
                isUnique = true;
                string marker = "_" + counter.ToString("D2");
                if (!add00 && counter == 0)
                {
                    marker = "";
                }
                for (int i = 1; i < arr.Length; i++)
                {
                    arr[i] = baseName + marker + "." + ret[i];
                    if (File.Exists(arr[i]))
                    {
                        isUnique = false;
                    }
                }
                // Unlike the three file paths, the base name carries no folder.
                arr[0] = baseStripped + marker;
                counter++;
            } while (isUnique == false && counter < 98);

            return arr;
        }
        /// <summary>
        /// Takes the column count from the list and the row count from the first array. So x needs
        /// at least one array, and every array needs at least as many entries as the first. Rows
        /// whose index divides by leaveEveryNthPoint are kept; a value of 3 keeps rows 0, 3 and 6.
        /// </summary>
        public string ConvertdoubleA2String(List<Double[]> x, string formatString, NumberFormatInfo numberFormatInfo, int leaveEveryNthPoint = 1)
        {
            int columns = x.Count;
            int rows = x[0].Length;

            if (leaveEveryNthPoint < 1)
            {
                leaveEveryNthPoint = 1;
            }
            int numRows = (rows - 1) - (columns % leaveEveryNthPoint);

            var text = new StringBuilder(4096);
            bool lastWasNaN = false;
            for (int j = 0; j < rows; j++)
            {
                if (j % leaveEveryNthPoint == 0)
                {
                    // A NaN in the first two columns writes a blank line instead of values, which
                    // breaks a gnuplot line. Further NaN rows in the same run are skipped, so only
                    // one break is written.
                    if (Double.IsNaN(x[0][j]) || (columns > 1 && Double.IsNaN(x[1][j])))
                    {
                        if (lastWasNaN)
                        {
                            continue;
                        }
                        else
                        {
                            lastWasNaN = true;
                        }
                    }
                    else
                    {
                        lastWasNaN = false;
                        for (int i = 0; i < columns; i++)
                        {
                            text.Append(x[i][j].ToString(formatString, numberFormatInfo));
                            if (i + 1 != columns)
                            {
                                text.Append("\t");
                            }
                        }
                    }
                    // The row whose index equals numRows gets no line break. With
                    // leaveEveryNthPoint 1 that is the last row, so 5 rows end after row 4.
                    if (j != numRows)
                    {
                        text.Append("\r\n");
                    }
                }
            }
            return text.ToString();
        }
    }
}
