/*
 * Stores and reads per-stage X and Y beam offsets as wavelength curves inside the optical devices
 * configuration. Both public methods find an interaction whose Type starts with "BMO" plus the
 * given name. Each axis is a curve keyed by a serial number such as "X0" or "Y0". GetOffset
 * interpolates those curves and falls back to zero wherever data is missing. SetOffset creates the
 * interaction and curves as needed, sets one point per axis, then writes the whole configuration
 * back through the injected inputs. Nothing is cached: each call fetches the configuration again.
 */
using Mint.OpticalSystem;
using MoreLinq;
using System;
using System.Linq;

namespace QuadrantsBeamPositioning.Calibration
{
    class OffsetCalibrationCalculator : IOffsetCalibrationCalculator
    {
        IOffsetCalibrationCalculatorInputs Injected { get; }
        /// <summary>
        /// Both creation and lookup put this prefix and a space before the name, so the two strings
        /// must keep being built the same way.
        /// </summary>
        public static string OffsetInteractionPrefix => "BMO";

        public OffsetCalibrationCalculator(IOffsetCalibrationCalculatorInputs injected)
        {
            Injected = injected;
        }

        /// <summary>
        /// Returns (0, 0) when no interaction matches or the wavelength is outside its output
        /// range. Otherwise each axis is read on its own and can still be 0 when its curve is
        /// missing or out of range.
        /// </summary>
        public Tuple<double, double> GetOffset(int stageindex, double wavelength, string offsetInteractionName)
        {
            Interaction interaction = GetOffsetCalibration(Injected.GetOpticalConfiguration(), offsetInteractionName);
            if (interaction == null)
            {
                return Tuple.Create(0.0, 0.0);
            }

            if (!interaction.OutputRange.IsValueInRange(wavelength))
            {
                return Tuple.Create(0.0, 0.0);
            }

            double offsetX = GetOffsetForSpecificMotor(stageindex, false, interaction, wavelength);
            double offsetY = GetOffsetForSpecificMotor(stageindex, true, interaction, wavelength);

            return Tuple.Create(offsetX, offsetY);
        }

        /// <summary>
        /// Changes are made on the fetched configuration object and are persisted only by the final
        /// SetOpticalConfiguration call, so that call must follow both axis updates.
        /// </summary>
        public void SetOffset(int stageIndex, double wavelength, string offsetInteractionName, Tuple<double, double> offset)
        {
            OpticalDevicesConfiguration conf = Injected.GetOpticalConfiguration();
            Interaction interaction = GetOffsetCalibration(conf, offsetInteractionName);
            if (interaction == null)
            {
                interaction = CreateAndAddOffsetInteraction(offsetInteractionName, conf);
            }

            SetOffsetForOneMotor(stageIndex, false, wavelength, interaction, offset.Item1);
            SetOffsetForOneMotor(stageIndex, true, wavelength, interaction, offset.Item2);

            Injected.SetOpticalConfiguration(conf);
        }

        private static Interaction CreateAndAddOffsetInteraction(string offsetInteractionName, OpticalDevicesConfiguration conf)
        {
            Interaction newInteraction;
            // If the configuration has no devices, maxDevice is null and the lines below throw.
            OpticalDevice maxDevice = conf.OpticalDevices.MaxBy(d => d.Index).FirstOrDefault();
            string type = $"{OffsetInteractionPrefix} " + offsetInteractionName;
            // Adds one "-@" per index below the highest device index, e.g. index 3 gives "BMO
            // name-@-@-@". Lookup compares only the first split part, so this suffix does not
            // matter there.
            type += string.Join("", Enumerable.Range(0, maxDevice.Index).Select(_ => "-@"));
            newInteraction = new Interaction
            {
                Type = type,
                IsForIndirectUseOnly = true,

            };

            // The input curve maps 200 to 200 and 20000 to 20000 linearly, an identity line
            // between those two values.
            int lowValue = 200;
            int highValue = 20000;
            newInteraction.InputPoints.Add(new CurvePoint(lowValue, lowValue, CurveFunction.Linear));
            newInteraction.InputPoints.Add(new CurvePoint(highValue, highValue, CurveFunction.Linear));

            maxDevice.Interactions.Add(newInteraction);
            return newInteraction;
        }

        private static void SetOffsetForOneMotor(int stageIndex, bool isY, double wavelength, Interaction offsetInteraction, double offset)
        {
            // For example, stage 2 on the Y axis gives "Y2".
            string pseudoDeviceName = GeneratePseudoDeviceSN(stageIndex, isY);
            DeviceOutputCurve curve = offsetInteraction.OtherDevicesOutputCurves.FirstOrDefault(d => d.TargetDeviceSerialNumber == pseudoDeviceName);
            if (curve == null)
            {
                curve = new DeviceOutputCurve
                {
                    TargetDeviceInteractionToUse = "*",
                    TargetDeviceSerialNumber = pseudoDeviceName,
                };

                offsetInteraction.OtherDevicesOutputCurves.Add(curve);
            }

            // Points are matched by exact double equality. Setting the same wavelength again
            // replaces the output, but a wavelength that differs only slightly adds a new point.
            CurvePoint point = curve.Points.FirstOrDefault(d => d.Input == wavelength);
            if (point == null)
            {
                point = new CurvePoint(offset, wavelength, CurveFunction.SmoothStep);

                curve.Points.Add(point);
            }
            else
            {
                point.Output = offset;
            }
        }

        private static string GeneratePseudoDeviceSN(int stageIndex, bool isY)
        {
            return (isY ? "Y" : "X") + stageIndex.ToString();
        }

        /// <summary>
        /// Interpolates the curve points at the wavelength and adds the curve's own Offset. Returns
        /// 0 when this axis has no curve or the wavelength is outside the curve's range.
        /// </summary>
        private double GetOffsetForSpecificMotor(int stageIndex, bool isY, Interaction interaction, double wavelength)
        {
            string pseudoDeviceName = GeneratePseudoDeviceSN(stageIndex, isY);
            DeviceOutputCurve curve = interaction.OtherDevicesOutputCurves.FirstOrDefault(d => d.TargetDeviceSerialNumber == pseudoDeviceName);
            if (curve == null || !curve.Range.IsValueInRange(wavelength))
            {
                return 0.0;
            }

            return CurvePointHelpers.CalculateOutputAtSpecificWavelength(wavelength, curve.Points) + curve.Offset;

        }

        /// <summary>
        /// Returns the first match or null; both public methods handle null.
        /// </summary>
        private static Interaction GetOffsetCalibration(OpticalDevicesConfiguration conf, string offsetName)
        {
            // Compares only the first part of the split Type, so the "-@" suffix added on creation
            // does not affect lookup. The split trims its parts, so the name is trimmed too (an
            // empty name is the curve "BMO").
            return conf.AllInteractions
                .Where(d => InteractionSH.SplitFullInteraction(d.Type).First() == ($"{OffsetInteractionPrefix} " + offsetName).Trim())
                .FirstOrDefault();
        }
    }
}
