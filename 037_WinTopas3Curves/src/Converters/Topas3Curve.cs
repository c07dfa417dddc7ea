using System;
using System.Linq;
using System.IO;

namespace WinTopas3Curves.Converters
{
    /// <summary>
    /// Represents a curve which works with TOPAS3.
    /// </summary>
    public class Topas3Curve
    {
        private StringReader _reader;

        /// <summary>
        /// Path of curve file.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Curve version.
        /// </summary>
        public string Version { get; private set; }

        public string stageName { get; private set; }

        public int stageIndex { get; private set; }

        /// <summary>
        /// Number of motors which position that is controlled by this curve.
        /// </summary>
        public int MotorCount { get; private set; }

        /// <summary>
        /// Indexes of motors with positions controlled from this curve.
        /// </summary>
        public int[] MotorIndexes { get; private set; }

        /// <summary>
        /// Number of interaction defined in this curve.
        /// </summary>
        public int InteractionCount { get; private set; }

        public bool IsOpa { get; private set; }

        public bool IsNopa { get; private set; }

        /// <summary>
        /// Array of interactions.
        /// </summary>
        public Topas3CurveInteraction[] Interactions { get; private set; }


        /// <summary>
        /// Trims untile the line is not empty.
        /// </summary>
        private string ReadLineExceptEmpty()
        {
            // Starting from an empty string forces at least one read; blank lines are skipped, and
            // reading past the end returns null.
            string result = "";
            while (result != null && String.IsNullOrWhiteSpace(result))
            {
                result = _reader.ReadLine();
            }

            return result;
        }

        /// <summary>
        /// Stage indexes count down from this value: the OPA/NOPA stage gets 3 and MIXERn gets 3 -
        /// n.
        /// </summary>
        private int maxNumberOfMixers = 3; //this could be per laser type specific, IR maybe 4

        private Topas3Curve(string filePath)
        {
            Path = filePath;
            _reader = new StringReader(File.ReadAllText(Path));
        }

        /// <summary>
        /// Builds a curve with no motors or interactions for a stage index from 0 to 3, naming it
        /// in the same numbering that parsing uses.
        /// </summary>
        private Topas3Curve(int stageIndex)
        {
            if (stageIndex < 0 || stageIndex > maxNumberOfMixers)
            {
                throw new ArgumentOutOfRangeException();
            }

            Path = null;
            _reader = null;

            MotorIndexes = new int[] { };

            InteractionCount = 0;
            this.stageIndex = stageIndex;

            Interactions = new Topas3CurveInteraction[]{};

            if (stageIndex == maxNumberOfMixers)
            {
                stageName = "OPA/NOPA";
            }
            else
            {
                // Index 2 gives "MIXER1" and index 0 gives "MIXER3".
                stageName = "MIXER" + (maxNumberOfMixers - stageIndex); //this could be per laser type specific, IR maybe 4
            }


        }

        /// <summary>
        /// Parses a curve file.
        /// </summary>
        public static Topas3Curve Parse(string filePath)
        {
            var curve = new Topas3Curve(filePath);
            curve.Parse();
            return curve;
        }
        public static Topas3Curve getEmptyCurve(int stageIndex)
        {
            return new Topas3Curve(stageIndex);
        }



        /// <summary>
        /// Reads the file in a fixed order: version, stage name, stage-specific lines, motor count,
        /// motor indexes, interaction count, then the interactions.
        /// </summary>
        private void Parse()
        {
            Version = ReadLineExceptEmpty();
            stageName = ReadLineExceptEmpty();
            stageIndex = 0;
            if (stageName.StartsWith("OPA/NOPA"))
            {
                stageIndex = maxNumberOfMixers;
                // 0 marks OPA and 1 marks NOPA; any other value leaves both flags false.
                var opanopa = Int32.Parse(ReadLineExceptEmpty());
                if (opanopa == 0)
                {
                    IsOpa = true;
                }
                if (opanopa == 1)
                {
                    IsNopa = true;
                }
                // Four lines following the OPA/NOPA flag are skipped unread; each call consumes
                // exactly one line, blank or not.
                _reader.ReadLine();
                _reader.ReadLine();
                _reader.ReadLine();
                _reader.ReadLine();
            }
            else
            {
                // Takes the single digit after "MIXER" in the stage name, so "MIXER2" gives 1.
                stageIndex = maxNumberOfMixers - Int32.Parse(stageName.Substring(5,1)); //this could be per laser type specific, IR maybe 4
            }

            MotorCount = Int32.Parse(ReadLineExceptEmpty());
            MotorIndexes = new int[MotorCount];
            // Empty fields are dropped so repeated tabs do not shift indexes; fewer entries than
            // the motor count makes the loop below throw.
            var motorIndexesStrings = ReadLineExceptEmpty().Split('\t').Where(x => !String.IsNullOrWhiteSpace(x)).ToArray();
            for (int i = 0; i < MotorCount; i++)
            {
                MotorIndexes[i] = Int32.Parse(motorIndexesStrings[i]);
            }

            InteractionCount = Int32.Parse(ReadLineExceptEmpty());
            Interactions = new Topas3CurveInteraction[InteractionCount];
            for (int i = 0; i < InteractionCount; i++)
            {
                Interactions[i] = Topas3CurveInteraction.Parse(_reader, stageIndex);
            }
        }
    }
}
