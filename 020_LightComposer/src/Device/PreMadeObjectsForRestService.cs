/*
 * Supplies ready-made sample instances of device data types when asked for a given Type, through
 * the IPreMadeObjectFinder contract. FindInstanceIfAvailable compares the requested type against a
 * fixed list of types one after another. For a listed type it returns a populated object wrapped
 * in a successful PreMadeObjectResult; for any other type it returns the library's not-found
 * result. Private helpers build the shutter, beam and mirror samples, so composite objects such as
 * DeviceOutputData reuse the same shapes as the standalone answers. Beam and mirror coordinates
 * are random, so repeated calls give differing values, while every other field is fixed.
 */
using System;
using System.Collections.Generic;
using Mint.Abstractions;
using Newtonsoft.Json;
using WCFRestHelpGenerator.Generator;

namespace LightComposer.Device
{
    class PreMadeObjectsForRestService : IPreMadeObjectFinder
    {
        #region IPreMadeObjectFinder Members

        /// <summary>
        /// Matching is by exact Type equality, so a subclass of a listed type falls through to
        /// NotFoundResult. Every branch builds new objects on each call, so a caller can change a
        /// returned instance without affecting later results.
        /// </summary>
        public PreMadeObjectResult FindInstanceIfAvailable(Type type)
        {
            if (type == typeof(DeviceOutputData))
            {
                DeviceOutputData data = new DeviceOutputData();
                data.IsBeamSteeringActive = false;

                // Each list gets two entries, and each helper call draws its own random values, so
                // the two entries normally differ.
                data.BeamPositions = new List<ForwardedBeamPosition>()
                {
                    GetBeamPosition(),
                    GetBeamPosition(),
                };

                data.BeamMirrorTargetPositions = new List<BeamMirrorPosition>()
                {
                    GetBeamMirrorPosition(),
                    GetBeamMirrorPosition(),
                };

                // Actual positions come from separate helper calls, so they are not copies of the
                // target positions above.
                data.BeamMirrorActualPositions = new List<BeamMirrorPosition>()
                {
                    GetBeamMirrorPosition(),
                    GetBeamMirrorPosition(),
                };

                data.GDD = 12123;
                data.Shutters = GetShutterData();

                data.MeasuredWavelength = 1301.2;
                data.Power = 1.45;
                data.PulseDuration = 112.5;
                data.Wavelength = 1300;
                data.IsWavelengthSet = true;
                data.IsPumpLaserReady = true;
                data.PulsePickerDivider = 2;

                // Stored as the enum member's name text rather than its numeric value.
                data.WavelengthSettingState = WavelengthSetter.WavelengthSettingState.Success.ToString();

                return new PreMadeObjectResult(true, data);
            }

            // Returns the same shape that DeviceOutputData.Shutters carries, built fresh by
            // GetShutterData.
            if (type == typeof(ShutterData))
            {
                return new PreMadeObjectResult(true, GetShutterData());
            }

            if (type == typeof(CanSetOutputData))
            {
                return new PreMadeObjectResult(true, new CanSetOutputData() { CanSet = true });
            }

            if (type == typeof(WavelengthData))
            {
                return new PreMadeObjectResult(true,
                    new WavelengthData() { Interaction = "IDL", Wavelength = 1301.5 });
            }

            if (type == typeof(WavelengthAndDispersionData))
            {
                return new PreMadeObjectResult(true, new WavelengthAndDispersionData()
                {
                    GDD = -12000,
                    SpecificGDDOffset = "",
                    Interaction = "IDL",
                    Wavelength = 1301.5
                });
            }

            if (type == typeof(DispersionPresetSelectionData))
            {
                return new PreMadeObjectResult(true,
                    new DispersionPresetSelectionData() { GDDPresetCurve = "40X OBJECTIVE" });
            }

            if (type == typeof(WavelengthWithDispersionPresetData))
            {
                return new PreMadeObjectResult(true, new WavelengthWithDispersionPresetData()
                {
                    GDDPresetCurve = "40X OBJECTIVE",
                    Wavelength = 1700
                });
            }

            if (type == typeof(DispersionData))
            {
                return new PreMadeObjectResult(true, new DispersionData() { GDD = -12000 });
            }

            // ActionResult is returned with only the default values its constructor sets.
            if (type == typeof(ActionResult))
            {
                return new PreMadeObjectResult(true, new ActionResult());
            }

            if (type == typeof(DeviceGeneralInfo))
            {
                return new PreMadeObjectResult(true,
                    new DeviceGeneralInfo() { SN = "CTP19362", ApplicationVersion = "1.7.0", HasOutputBeamStabilization = true });
            }

            // IsEmpty is set to false explicitly, with Min below Max, so the sample describes a
            // non-empty range of 1120 to 1750.
            if (type == typeof(RangeData))
            {
                return new PreMadeObjectResult(true, new RangeData()
                {
                    IsEmpty = false,
                    Max = 1750,
                    Min = 1120
                });
            }

            if (type == typeof(ForwardedBeamPosition))
            {
                return new PreMadeObjectResult(true, GetBeamPosition());
            }

            if (type == typeof(BeamMirrorPosition))
            {
                return new PreMadeObjectResult(true, GetBeamMirrorPosition());
            }

            if (type == typeof(PumpLaserData))
            {
                return new PreMadeObjectResult(true, new PumpLaserData
                {
                    IsInTransitionalState = false,
                    IsPumpLaserReady = true,
                    PulsePickerDivider = 10,
                    State = "Operational"
                });
            }

            // Any unlisted type ends here, and so does a null argument, because null never equals
            // a typeof result.
            return PreMadeObjectResult.NotFoundResult;
        }

        /// <summary>
        /// Static because it uses no instance state. It describes an overall open shutter plus two
        /// indexed shutters: index 0 is open with an empty UntilNoticeCloseIDs list, and index 1 is
        /// closed with one entry in that list.
        /// </summary>
        private static ShutterData GetShutterData()
        {
            return new ShutterData
            {
                IsShutterOpen = true,
                Shutters = new List<IndexedShutterState>
                {
                    new IndexedShutterState
                    {
                        Index = 0,
                        IsClosedUntilNotice = false,
                        IsHidden = false,
                        IsShutterOpen = true,
                        Name = "",
                        StateExceptUntilNotice = true,
                        UntilNoticeCloseIDs = new List<string>()
                    },
                    new IndexedShutterState
                    {
                        Index = 1,
                        IsClosedUntilNotice = false,
                        IsHidden = false,
                        IsShutterOpen = false,
                        Name = "Output",
                        StateExceptUntilNotice = true,
                        UntilNoticeCloseIDs = new List<string>() { "SettingWavelength" }
                    }
                }
            };
        }

        /// <summary>
        /// X falls in [0, 1). Y falls in (-0.5, 0], because a value in [0, 0.5) is negated.
        /// Intensity falls in [0.5, 0.7). Distance is set after construction because it needs X and
        /// Y: for X 0.3 and Y -0.4 it is sqrt(0.09 + 0.16) = 0.5.
        /// </summary>
        private ForwardedBeamPosition GetBeamPosition()
        {
            Random rand = new Random();
            var result = new ForwardedBeamPosition
                {X = rand.NextDouble(), Y = -(rand.NextDouble() * 0.5), Intensity = 0.5 + (rand.NextDouble() / 5)};
            result.Distance = Math.Sqrt(result.X * result.X + result.Y * result.Y);
            return result;
        }

        /// <summary>
        /// Uses the same X and Y ranges as GetBeamPosition but has no intensity or distance.
        /// </summary>
        private BeamMirrorPosition GetBeamMirrorPosition()
        {
            Random rand = new Random();

            return new BeamMirrorPosition() {X = rand.NextDouble(), Y = -(rand.NextDouble() * 0.5)};
        }

        #endregion
    }
}
