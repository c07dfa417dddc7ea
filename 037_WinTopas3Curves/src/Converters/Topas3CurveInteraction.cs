/*
 * Parses one interaction block from a reader shared with the caller, leaving the reader just past
 * the block so that repeated Parse calls consume consecutive blocks. Fields are read in a fixed
 * order: name, comment line count and lines, polarization, pump, motor count, offsets line, point
 * count, then one line per point. The dash-separated name becomes a list of TopasInteraction
 * values, and the stage number picks one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using static System.Linq.Enumerable;
using static WinTopas3Curves.Converters.TopasInteractionHelper;

namespace WinTopas3Curves.Converters
{
    public class Topas3CurveInteraction
    {
        /// <summary>
        /// The caller's reader, so every read here moves the caller's position too.
        /// </summary>
        private readonly StringReader _reader;

        public string InteractionName { get; private set; }
        public int stageNumberFromM3 { get; private set; }

        public List<TopasInteraction> interactions { get; private set; }

        public TopasInteraction interaction {
            // Selects by stage number; for example, "NON-NON-SH-SIG" with stage 3 yields SIG. The
            // list must have more entries than the stage number, or indexing throws.
            get { return interactions[stageNumberFromM3]; }
        }

        /// <summary>
        /// Trims untile the line is not empty.
        /// </summary>
        private string ReadLineExceptEmpty()
        {
            // At end of input this returns null, and the Trim or Parse call that follows then
            // throws.
            string result = "";
            while (result != null && String.IsNullOrWhiteSpace(result))
            {
                result = _reader.ReadLine();
            }

            return result;
        }

        public string Comment { get; private set; }

        public int Polarization { get; private set; }

        public double Pump { get; private set; }

        public double[] Offsets { get; private set; }

        /// <summary>
        /// Number of motor positions defined in this interactions:
        /// </summary>
        public int MotorCount { get; private set; }

        public Topas3CurvePoint[] Points { get; private set; }

        private Topas3CurveInteraction(StringReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Parses a curve interaction.
        /// </summary>
        public static Topas3CurveInteraction Parse(StringReader reader, int stageNumber)
        {
            var interaction = new Topas3CurveInteraction(reader);
            interaction.Parse();
            // The stage number is set only after parsing, so the interaction property is usable
            // only once Parse returns.
            interaction.stageNumberFromM3 = stageNumber;
            return interaction;
        }

        private void Parse()
        {
            InteractionName = ReadLineExceptEmpty().Trim();
            var letters = InteractionName.Split('-').ToList();
            interactions = new List<TopasInteraction>();
            foreach (var l in letters)
            {
                // Each dash segment is upper-cased and parsed by name, so "non-idl" gives NON and
                // IDL. An unknown name throws.
                interactions.Add((TopasInteraction)Enum.Parse(typeof(TopasInteraction), l.ToUpperInvariant()));
            }
            var numberOfCommentLines = Int32.Parse(ReadLineExceptEmpty());
            Comment = "";
            for (int i = 0; i < numberOfCommentLines; i++)
            {
                // Comment lines are read raw, so blank lines count toward the total and are kept.
                // They are joined with CRLF and no trailing separator.
                var line = _reader.ReadLine();
                Comment += line;
                if (i < numberOfCommentLines - 1)
                {
                    Comment += "\r\n";                    
                }
            }
            Polarization = Int32.Parse(ReadLineExceptEmpty());
            Pump = Double.Parse(ReadLineExceptEmpty(), System.Globalization.CultureInfo.InvariantCulture);
            MotorCount = Int32.Parse(ReadLineExceptEmpty());
            Offsets = new double[MotorCount];
            // Empty entries are kept, so values must be separated by exactly one tab. Values
            // beyond MotorCount are ignored.
            var offsets = ReadLineExceptEmpty().Split('\t');
            for (int i = 0; i < MotorCount; i++)
            {
                Offsets[i] = Double.Parse(offsets[i], System.Globalization.CultureInfo.InvariantCulture);
            }
            var numberOfPoints = Int32.Parse(ReadLineExceptEmpty());
            Points = new Topas3CurvePoint[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                // Each point is built from the next non-blank line.
                Points[i] = new Topas3CurvePoint(ReadLineExceptEmpty());
            }
        }
    }
}
