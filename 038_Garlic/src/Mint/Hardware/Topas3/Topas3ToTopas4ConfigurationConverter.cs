/*
 * Imports an old device's setup. ConvertFromTopas3IniFile reads the serial number and up to five
 * curve paths from the ini file. Each curve becomes an optical device through CurveConverter and
 * ConvertDevice. A hardware configuration is then derived with one motor board and one motor for
 * every motor index the curves use, scaled from ini values read by ReadDouble. The separation
 * configuration is returned empty, only named after the serial number, and ConvertSingleCurve
 * applies the same device conversion to a lone curve file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mint.Configuration;
using Mint.OpticalSystem;
using WinTopas3Curves.Converters;

namespace Mint.Hardware.Topas3
{
    /// <summary>
    /// Turns an old device's ini file and the curve files it names into the hardware, optical and
    /// separation configurations of a server. Curve positions stay in units; each motor gets the
    /// ini's units conversion (steps = Factor * (units - Affix)).
    /// </summary>
    public static class Topas3ToTopas4ConfigurationConverter
    {
        /// <summary>
        /// Section holding each motor's Factor and Affix keys.
        /// </summary>
        private const string LogicalParameters = "Motors logical parameters";

        public class ConversionResult
        {
            public string SerialNumber { get; set; }

            public HardwareConfiguration HardwareConfiguration { get; set; }

            public OpticalDevicesConfiguration OpticalDevicesConfiguration { get; set; }

            public SeparationDevicesConfiguration SeparationDevicesConfiguration { get; set; }
        }

        public static ConversionResult ConvertFromTopas3IniFile(string iniFilePath)
        {
            var iniFile = new IniFile(iniFilePath);
            // Trailing spaces, tabs and quotes are trimmed from values taken from the ini.
            string serialNumber = IniFile.getWinTOPAS3SerialNumber(iniFilePath).TrimEnd(' ', '\t', '"');
            string folder = Path.GetDirectoryName(Path.GetFullPath(iniFilePath));

            var optical = new OpticalDevicesConfiguration { Name = serialNumber };
            // Curve slots -1 through 3 are asked for; a slot without a path is skipped.
            for (int mixerIndex = -1; mixerIndex < 4; mixerIndex++)
            {
                string curvePath = IniFile.getWinTOPAS3CurvePath(iniFilePath, mixerIndex).TrimEnd(' ', '\t', '"');
                if (string.IsNullOrWhiteSpace(curvePath))
                {
                    continue;
                }
                // Relative paths are resolved against the ini's folder, not the current directory;
                // Path.Combine keeps an absolute path unchanged.
                curvePath = Path.Combine(folder, curvePath);
                if (!File.Exists(curvePath))
                {
                    throw new FileNotFoundException("The curve file named in " + iniFilePath + " is missing.", curvePath);
                }
                var device = ConvertDevice(CurveConverter.LoadTopas3Curve(Topas3Curve.Parse(curvePath), iniFile));
                // When two curve files yield the same device index, the first one stays and later
                // ones are dropped without notice.
                if (optical.OpticalDevices.All(d => d.Index != device.Index))
                {
                    optical.OpticalDevices.Add(device);
                }
            }

            var hardware = new HardwareConfiguration();
            hardware.MotorBoards.Add(new MotorBoardConfiguration { Index = 0, Address = serialNumber });
            // Indexes come from every motor curve and every neutral position, deduplicated and
            // sorted, so each motor appears once in ascending order.
            var motorIndexes = optical.OpticalDevices.SelectMany(d => d.Interactions)
                                      .SelectMany(d => d.MotorPositionCurves)
                                      .Select(d => d.MotorIndex)
                                      .Concat(optical.OpticalDevices.SelectMany(d => d.NeutralPositions).Select(d => d.MotorIndex))
                                      .Distinct()
                                      .OrderBy(d => d);
            foreach (int motorIndex in motorIndexes)
            {
                // Factor multiplies the logical factor by 2 to the power usrs: Factor 10 with usrs
                // 3 gives 10 * 8 = 80; missing keys default to factor 1, usrs 0 and affix 0.
                hardware.Motors.Add(new MotorConfiguration
                {
                    Index = motorIndex,
                    Title = "Motor " + motorIndex,
                    HardwareType = MotorsHardwareType.Topas3_V0,
                    MotorBoardIndex = 0,
                    Factor = ReadDouble(iniFile, LogicalParameters, "Factor " + motorIndex, 1) *
                             Math.Pow(2, ReadDouble(iniFile, "USB Motors physical parameters", "usrs " + motorIndex, 0)),
                    Affix = ReadDouble(iniFile, LogicalParameters, "Affix " + motorIndex, 0)
                });
            }

            return new ConversionResult
            {
                SerialNumber = serialNumber,
                HardwareConfiguration = hardware,
                OpticalDevicesConfiguration = optical,
                SeparationDevicesConfiguration = new SeparationDevicesConfiguration { Name = serialNumber }
            };
        }

        /// <summary>
        /// One old curve file as an optical device; with no ini beside it (the curve file is read as
        /// one, and holds no sections) it has no neutral positions. Null when the file can't be read.
        /// </summary>
        public static OpticalDevice ConvertSingleCurve(string crvFilePath)
        {
            try
            {
                // The curve path is passed as the ini path too, so no separate ini is read.
                return ConvertDevice(CurveConverter.LoadTopas3Curve(crvFilePath, crvFilePath));
            }
            catch (Exception ex)
            {
                // Any failure is logged and becomes null, so callers must check the result.
                Utils.exceptionLogger.logException(ex);
                return null;
            }
        }

        private static OpticalDevice ConvertDevice(WinTopas3Curves.OpticalDevice oldDevice)
        {
            var device = new OpticalDevice { Index = oldDevice.Index, Title = oldDevice.Title };
            foreach (WinTopas3Curves.Interaction oldInteraction in oldDevice.Interactions)
            {
                var interaction = new OpticalSystem.Interaction
                {
                    Type = WinTopas3Curves.InteractionStringHelper.ShrinkForSpecificDevice(oldInteraction.Type, oldDevice.Index),
                    Description = oldDevice.Description
                };
                foreach (var point in oldInteraction.InputPoints)
                {
                    // The constructor takes output first, so the old Output becomes Output and the
                    // old Value becomes Input.
                    interaction.InputPoints.Add(new CurvePoint(point.Output, point.Value, ToCurveFunction(point.Function)));
                }
                foreach (WinTopas3Curves.MotorPosition oldCurve in oldInteraction.MotorPositions)
                {
                    var curve = new MotorPositionCurve { MotorIndex = oldCurve.MotorIndex, Offset = oldCurve.Offset };
                    foreach (var point in oldCurve.Points)
                    {
                        // Swapped against input points: the old Output becomes the Input (x) and
                        // the old Value becomes the motor position Output.
                        curve.Points.Add(new CurvePoint(point.Value, point.Output, ToCurveFunction(point.Function)));
                    }
                    interaction.MotorPositionCurves.Add(curve);
                }
                device.Interactions.Add(interaction);
            }
            foreach (WinTopas3Curves.NeutralPosition neutral in oldDevice.NeutralPositions)
            {
                // Only PositionIfUnused is carried over as the neutral position.
                device.NeutralPositions.Add(new NeutralMotorPosition { MotorIndex = neutral.MotorIndex, Position = neutral.PositionIfUnused });
            }
            return device;
        }

        private static CurveFunction ToCurveFunction(WinTopas3Curves.PointFunction function)
        {
            // Every old function other than None becomes Linear.
            return function == WinTopas3Curves.PointFunction.None ? CurveFunction.None : CurveFunction.Linear;
        }

        private static double ReadDouble(IniFile iniFile, string section, string key, double defaultValue)
        {
            string value = iniFile.IniReadValue(section, key);
            // Parsed with the invariant culture so "1.5" reads the same on any locale; a blank
            // value gives the default and a malformed one throws FormatException.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : double.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
