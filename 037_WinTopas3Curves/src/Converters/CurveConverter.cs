/*
 * Builds an OpticalDevice from a parsed TOPAS3 curve and a device INI file. The string overload
 * parses both files first, then hands off to the object overload. That overload maps the stage
 * name to a device index and turns each curve interaction into an Interaction: an input curve plus
 * one position curve per motor. It then adds neutral positions for motors that the INI file
 * enables. A private helper converts a position in units to motor steps using per-motor INI
 * values.
 */
using System;
using System.Linq;

namespace WinTopas3Curves.Converters
{
    /// <summary>
    /// Converts curves from TOPAS3.
    /// </summary>
    public class CurveConverter
    {
        /// <summary>
        /// Loads TOPAS3 curave into WinTopas3 format.
        /// </summary>
        /// <param name="topas3Curve">Topas3 curve object (crv file usually).</param>
        /// <param name="deviceConfigurationFile">Configuration ini file.</param>
        /// <returns>WinTopas3 <see cref="OpticalDevice"/>.</returns>
        public static OpticalDevice LoadTopas3Curve(Topas3Curve topas3Curve, IniFile deviceConfigurationFile)
        {
            int deviceIndex;
            // The stage name must match one of these four strings exactly and case-sensitively;
            // anything else, such as trailing text, throws.
            switch (topas3Curve.stageName)
            {
                case "OPA/NOPA":
                    deviceIndex = 0;
                    break;
                case "MIXER1":
                    deviceIndex = 1;
                    break;
                case "MIXER2":
                    deviceIndex = 2;
                    break;
                case "MIXER3":
                    deviceIndex = 3;
                    break;
                default:
                    throw new Exception("Wrong device index");
            }

            var device = new OpticalDevice(deviceIndex);
            device.Title = topas3Curve.stageName;
            device.Description = "Convererted from TOPAS3 using curve: \"" + topas3Curve.Path + "\" and device configuration: \"" + deviceConfigurationFile.Path + "\"";

            foreach (var curveInteraction in topas3Curve.Interactions)
            {
                // Process Inteaction: name.
                var interaction = new Interaction(curveInteraction.InteractionName.Replace("NON-", ""));
                // The range is taken from the first and last points as stored, so this needs at
                // least one point; an empty Points array throws here.
                interaction.OutputRange = new OutputRange(curveInteraction.Points[0].OutputWavelength, curveInteraction.Points[curveInteraction.Points.Length - 1].OutputWavelength);

                // Process Inteaction: Input.
                var inputPoints = new Point[curveInteraction.Points.Length];

                // Indexed [motor][point], this transposes the per-point position lists into one
                // curve per motor.
                var pointsOld = new Point[curveInteraction.MotorCount][];
                for (int i = 0; i < curveInteraction.MotorCount; i++)
                {
                    pointsOld[i] = new Point[curveInteraction.Points.Length];
                }

                for (int i = 0; i < curveInteraction.Points.Length; i++)
                {
                    // Each input point maps output wavelength (x) to input wavelength,
                    // interpolated linearly.
                    inputPoints[i] = new Point(curveInteraction.Points[i].OutputWavelength, curveInteraction.Points[i].InputWavelength, PointFunction.Linear);

                    // Prepare for motor positions
                    for (int j = 0; j < curveInteraction.MotorCount; j++)
                    {
                        // The interaction offset is added into each position, e.g. 12.5 + (-0.5)
                        // gives 12.0, which is why each MotorPosition's Offset is set to 0 below.
                        // Every point needs at least MotorCount positions.
                        pointsOld[j][i] = new Point(curveInteraction.Points[i].OutputWavelength, curveInteraction.Points[i].Positions[j] + curveInteraction.Offsets[j], PointFunction.Linear);
                    }
                }

                interaction.SetInputPoints(inputPoints, false);

                // Motor positions
                var motorPositions = new MotorPosition[curveInteraction.MotorCount];
                for (int i = 0; i < curveInteraction.MotorCount; i++)
                {
                    // Motor column i of the interaction is paired with the curve-level
                    // MotorIndexes[i], so the interaction's MotorCount must not exceed that
                    // array's length.
                    motorPositions[i] = new MotorPosition(topas3Curve.MotorIndexes[i]);
                    motorPositions[i].ConflictOption = PositionConflictOption.None;
                    motorPositions[i].Offset = 0;
                    motorPositions[i].SetPoints(pointsOld[i], false);
                    interaction.AddMotorPosition(motorPositions[i]);
                }

                device.AddInteraction(interaction);
            }

            // Only the exact INI value "1" enables a neutral position. The position value is read
            // with int.Parse under the current culture, so a non-integer throws.
            foreach (var motorIndex in topas3Curve.MotorIndexes)
            {
                if (deviceConfigurationFile.IniReadValue("Motors logical parameters", "Use neutral position " + motorIndex) == "1")
                {
                    device.AddNeutralPosition(new NeutralPosition(motorIndex)
                    {
                        PositionIfUnused = int.Parse(deviceConfigurationFile.IniReadValue("Motors logical parameters", "Neutral position " + motorIndex))
                    });
                }
            }

            return device;
        }

        /// <summary>
        /// Loads TOPAS3 curave into WinTopas3 format.
        /// </summary>
        /// <param name="iniFilePath">Configuration ini file path.</param>
        /// <param name="crvFilePath">Curve .crv file path.</param>
        /// <returns>WinTopas3 <see cref="OpticalDevice"/>.</returns>
        public static OpticalDevice LoadTopas3Curve(string iniFilePath, string crvFilePath)
        {
            var iniFile = new IniFile(iniFilePath);
            // The curve file is parsed completely here, before any conversion starts.
            var topas3Curve = Topas3Curve.Parse(crvFilePath);
            return LoadTopas3Curve(topas3Curve, iniFile);
        }

        /// <summary>
        /// Computes factor * 2^usrs * (X - affix), reading all three values from the INI file with
        /// the invariant culture. For example, factor 4, usrs 3, affix 10 and X 12.5 give 4 * 8 *
        /// 2.5 = 80 steps.
        /// </summary>
        private static double ConverTopas3PositionToSteps(IniFile iniFile, int motorIndex, double positionInUnits)
        {
            // U= microstepsInStep * (2^resolution) *( X - affix)
            // src: phytecClo_help_en.pdf (page 66)
            var microstepsInStep = double.Parse(iniFile.IniReadValue("Motors logical parameters", "Factor " + motorIndex), System.Globalization.CultureInfo.InvariantCulture);
            var resolution = double.Parse(iniFile.IniReadValue("USB Motors physical parameters", "usrs " + motorIndex), System.Globalization.CultureInfo.InvariantCulture);
            var affix = double.Parse(iniFile.IniReadValue("Motors logical parameters", "Affix " + motorIndex), System.Globalization.CultureInfo.InvariantCulture);

            return microstepsInStep * Math.Pow(2, resolution) * (positionInUnits - affix);
        }
    }
}
