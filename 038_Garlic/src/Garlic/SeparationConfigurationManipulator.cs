/*
 * Edits the separation-device configuration the delegate returns, calling it afresh on each
 * operation, and uses the dialog provider to confirm deletions and merges. Devices move in and out
 * as indented JSON files; imports pass through AddSeparationDeviceAsnync, which appends a new
 * index or merges only motor curves and messengers whose indexes are not yet present.
 * ConvertMotorCurveToSeparation turns an optical motor curve into separation points under the
 * device with the same index, storing each position as a named motor position where one matches
 * and otherwise as a step count. Sanity checking is passed to Mint's separation checker.
 */
using Mint;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Mint.Abstractions;

namespace Garlic {
    public class SeparationConfigurationManipulator {
        private Func<SeparationDevicesConfiguration> GetConf { get; }
        private IShowDialog ShowDialogProvider { get; }

        public SeparationConfigurationManipulator(Func<SeparationDevicesConfiguration> getConf, IShowDialog showDialogProvider) {
            GetConf = getConf;
            ShowDialogProvider = showDialogProvider;
        }
        public async Task DeleteSeparationDeviceAsync(SeparationDevice dev) {
            if (dev == null) throw new ArgumentNullException(nameof(dev), $"{nameof(dev)} is null.");
            string couldBeMessageAboutAnotherItems = "";
            // AllItems counts motor curves and messengers together, e.g. 2 curves and 1 messenger
            // give "3 MotorCurves/Messengers".
            if (dev.AllItems.Count == 1) couldBeMessageAboutAnotherItems = "This will delete one MotorCurve/Messenger too.";
            if (dev.AllItems.Count > 1) couldBeMessageAboutAnotherItems = $"This will delete {dev.AllItems.Count.ToString()} MotorCurves/Messengers too.";
            if (!(await ShowDialogProvider.AskForConfirmationAsync("Remove?", $"Are you sure you want to remove separation device #{dev.Index}? " + couldBeMessageAboutAnotherItems))) return;
            GetConf().SeparationDevices.Remove(dev);
        }

        public async Task ExportSeparationDeviceToLocalFileAsync(SeparationDevice dev) {
            if (dev == null) throw new ArgumentNullException(nameof(dev), $"{nameof(dev)} is null.");
            // The suggested name comes from the index, e.g. index 3 gives
            // "sep_3.separationDevice".
            await GlobalStuff.SaveSomethingToFileAsync("SeparationDevice|*.separationDevice", $"sep_{dev.Index}.separationDevice", ToFileText(dev));
        }

        /// <summary>
        /// The text of an exported separation device file, as the importer reads it.
        /// </summary>
        public static string ToFileText(SeparationDevice dev) {
            return JsonConvert.SerializeObject(dev, Formatting.Indented);
        }

        /// <summary>
        /// The new device takes the index after the highest one in use.
        /// </summary>
        public void AddNewEmptySeparationDevice() {
            // Indexes 0 and 2 give 3, so gaps are never filled; an empty configuration gives 0.
            int index = GetConf().SeparationDevices.Select(x => x.Index + 1).DefaultIfEmpty(0).Max();
            GetConf().SeparationDevices.Add(new SeparationDevice() { Index = index, Title = SeparationDevice.GenerateDefaultNameFromIndex(index) });
        }

        /// <summary>
        /// Mint's separation checker, with the images the device holds.
        /// </summary>
        public SanityCheckResultClass CheckSanity(IEnumerable<string> availableImages) {
            return new Mint.Configuration.SeparationConfigurationChecker().CheckSanity(GetConf(), availableImages);
        }
        public async Task AddNewSeparationDevicesFromLocalFilesAsync() {
            OpenFileDialog openFileDialog = new OpenFileDialog {
                Filter = "SeparationDevice|*.separationDevice",
                Multiselect = true,
                CheckPathExists = true
            };
            if (openFileDialog.ShowDialog() != true) return;
            if (openFileDialog.FileNames == null) return;
            await AddSeparationDevicesFromFilesAsync(openFileDialog.FileNames);
        }

        public async Task AddSeparationDevicesFromFilesAsync(IEnumerable<string> fileNames) {
            foreach (string fileName in fileNames) {
                // Missing files are skipped without notice, and null results never reach the
                // merge.
                if (File.Exists(fileName)) {
                    var separationDevice = await GlobalStuff.DeserializeObjectShowUserErrorAsync<SeparationDevice>(File.ReadAllText(fileName));
                    if (separationDevice != null) {
                        await AddSeparationDeviceAsnync(separationDevice);
                    }
                }
            }
        }

        public async Task AddSeparationDeviceAsnync(SeparationDevice device) {
            int ndx = device.Index;
            SeparationDevice sameNdxExistingDevice = GetConf().SeparationDevices.FirstOrDefault(x => x.Index == ndx);
            if (sameNdxExistingDevice == null) {
                GetConf().SeparationDevices.Add(device);
            } else {
                if (await ShowDialogProvider.AskForConfirmationAsync("Separation device with the same index already exists. Do you want to add all messengers and motors to it?", "")) {
                    foreach (var interaction in device.MotorPositionCurves) {
                        // Existing entries win: an imported curve whose Index is already present
                        // is dropped rather than replacing it.
                        if (sameNdxExistingDevice.MotorPositionCurves.Count(x=>x.Index == interaction.Index) == 0)
                            sameNdxExistingDevice.MotorPositionCurves.Add(interaction);
                    }
                    foreach (var interaction in device.Messengers) {
                        // Messengers follow the same rule, matched by Index.
                        if (sameNdxExistingDevice.Messengers.Count(x => x.Index == interaction.Index) == 0)
                            sameNdxExistingDevice.Messengers.Add(interaction);
                    }
                }
            }
        }
        public bool ConvertMotorCurveToSeparation(MotorPositionCurve curve, MotorClient motor) {
            if (curve == null) throw new ArgumentNullException(nameof(curve), "curve is null.");

            // Each entry pairs an input range (Item1) with a motor position in units (Item2); an
            // empty list means the curve cannot be converted, nothing changes and false is
            // returned.
            var ranges = curve.CheckIfCanBeConvertedToWavelengthRangePositons();


            if (ranges.Any()) {
                // The curve must have a parent interaction attached to an optical device, whose
                // index selects the separation device.
                int deviceIndex = curve.ParentInteraction.ParentOpticalDevice.Index;
                string interactionType = curve.ParentInteraction.Type;

                SeparationDevice? device = GetConf().SeparationDevices.FirstOrDefault(x => x.Index == deviceIndex);

                if (device == null) {
                    device = new SeparationDevice() { Index = deviceIndex, Title = SeparationDevice.GenerateDefaultNameFromIndex(deviceIndex) };
                    GetConf().SeparationDevices.Add(device);
                }
                // Motor curves are matched by motor index and created with the optical curve's
                // motor title when absent.
                SeparationMotorPositionCurve motorCurve = device.MotorPositionCurves.FirstOrDefault(x => x.Index == curve.MotorIndex);
                if (motorCurve == null) {
                    motorCurve = new SeparationMotorPositionCurve() { Index = curve.MotorIndex, MotorTitle = curve.MotorTitle };
                    device.MotorPositionCurves.Add(motorCurve);
                }
                foreach (var rangeAnPos in ranges) {
                    SeparationCurveMotorPoint? newPoint = new SeparationCurveMotorPoint() {
                        Input = ranges.Count == 1 ? new DoubleRange(0, 1000000) : rangeAnPos.Item1,
                        InteractionType = interactionType
                    };
                    SetPositionForSeparationPoint(newPoint, motor, rangeAnPos.Item2);
                    // Points are compared by their JSON text, so an identical point already on the
                    // curve is not added again.
                    if (motorCurve.Points.FirstOrDefault(x => JsonConvert.SerializeObject(x) == JsonConvert.SerializeObject(newPoint)) == null)
                        motorCurve.Points.Add(newPoint);
                }
            }
            return ranges.Any();
        }

        void SetPositionForSeparationPoint(SeparationCurveMotorPoint target, MotorClient? motor, double positionInUnits) {
            var np = FindNamedPositionForMotor(motor, positionInUnits);
            // A non-blank name sets NamedPosition; otherwise the step count goes to Output.
            if (string.IsNullOrWhiteSpace(np.Item1))
                target.Output = np.Item2;
            else
                target.NamedPosition = np.Item1;
        }

        Tuple<string, int> FindNamedPositionForMotor(MotorClient? motor, double positionInUnits) {
            if (motor == null)
                return Tuple.Create(string.Empty, 1234567890);
            // The int cast truncates toward zero, e.g. 12.7 steps becomes 12, and a named position
            // must then match that step value exactly.
            int positionInSteps = (int)motor.ConvertUnitsToStepsNoRangeCheck(positionInUnits);
            NamedMotorPosition? namPos = motor.NamedPositions.FirstOrDefault(x => x.Position == positionInSteps);
            // If the matched name is blank, SetPositionForSeparationPoint falls back to Output and
            // stores 0.
            if (namPos == null)
                return Tuple.Create(string.Empty, positionInSteps);
            else
                return Tuple.Create(namPos.Name, 0);
        }
    }
}
