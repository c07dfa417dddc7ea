/*
 * Edits the optical-device configuration that the supplied delegate returns, calling the delegate
 * again on every operation rather than keeping the result. Devices and interactions come in from
 * JSON files or Topas3 calibration curves, go out as indented JSON, and are deleted only after the
 * dialog provider gets a confirmation. Every imported device passes through
 * AddOpticalDeviceAsnync, which either appends it or, after a prompt, merges its interactions into
 * the existing device with the same index. CheckSanity gathers faults as SanityCheckItem entries,
 * and GenerateIdlerFromSignalExplicitInteraction derives a mirrored interaction from a device-0
 * interaction and files it under device 0.
 */
using Mint.OpticalSystem;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Mint.Abstractions.Generic;
using Mint.Hardware.Topas3;

namespace Garlic {
    public class OpticalConfigurationManipulator {
        /// <summary>
        /// Invoked on each use, so each operation acts on whatever configuration the delegate
        /// returns at that moment.
        /// </summary>
        private Func<OpticalDevicesConfiguration> GetConf { get; }
        private IShowDialog ShowDialogProvider { get; }
        public OpticalConfigurationManipulator(Func<OpticalDevicesConfiguration> getConf, IShowDialog showDialogProvider) {
            GetConf = getConf;
            ShowDialogProvider = showDialogProvider;
        }

        public async Task DeleteOpticalDeviceAsync(OpticalDevice dev) {
            string interactionsNote = "";
            // With no interactions the note stays empty; with 3 it reads "This will delete 3
            // interactions too."
            if (dev.Interactions.Count == 1) interactionsNote = "This will delete one interaction too.";
            if (dev.Interactions.Count > 1) interactionsNote = $"This will delete {dev.Interactions.Count.ToString()} interactions too.";
            // Declining returns before the removal, leaving the configuration unchanged.
            if (!(await ShowDialogProvider.AskForConfirmationAsync("Remove?", "Are you sure you want to remove \"" + dev.Title + "\" optical device? " + interactionsNote))) return;
            GetConf().OpticalDevices.Remove(dev);
        }

        public async Task AddNewInteractionsFromLocalFilesAsync() {
            OpenFileDialog openFileDialog = new OpenFileDialog {
                Filter = "Interactions|*.interaction;",
                Multiselect = true,
                CheckPathExists = true
            };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // aborts the import.
            if (openFileDialog.ShowDialog() != true) return;
            if (openFileDialog.FileNames == null) return;
            await AddInteractionsFromFilesAsync(openFileDialog.FileNames);
        }

        /// <summary>
        /// Each interaction goes to the device its type names, which is created when missing.
        /// </summary>
        public async Task AddInteractionsFromFilesAsync(IEnumerable<string> fileNames) {
            foreach (string fileName in fileNames) {
                if (File.Exists(fileName)) {
                    // Missing files are skipped without notice; a null result from the helper is
                    // also skipped, so only deserialized interactions reach AddInteraction.
                    var interaction = await GlobalStuff.DeserializeObjectShowUserErrorAsync<Interaction>(File.ReadAllText(fileName));
                    if (interaction != null) {
                        GetConf().AddInteraction(interaction);
                    }
                }
            }
        }
        public void CreateNewEmptyInteraction(OpticalDevice parentOpticalDevice) {
            // One "NON" part per device up to and including this one, e.g. three parts for device
            // index 2, which is the part count CheckSanity reads back from the type.
            string name = InteractionSH.JointInteractions(Enumerable.Range(0, parentOpticalDevice.Index + 1).Select(x => "NON"));
            var newInt = new Interaction() { Type = name };
            parentOpticalDevice.Interactions.Add(newInt);
        }
        public async Task ExportOpticalDeviceToLocalFileAsync(OpticalDevice dev) {
            // The suggested file name is the device title plus the extension, and the text is the
            // same JSON that ToFileText returns.
            await GlobalStuff.SaveSomethingToFileAsync("OpticalDevice|*.opticalDevice", dev.Title + ".opticalDevice", ToFileText(dev));
        }

        /// <summary>
        /// The text of an exported device file, as the device importers read it.
        /// </summary>
        public static string ToFileText(OpticalDevice dev) {
            return JsonConvert.SerializeObject(dev, Formatting.Indented);
        }

        public async Task AddNewOpticalDevicesFromLocalFilesAsync() {
            OpenFileDialog openFileDialog = new OpenFileDialog {
                Filter = "OpticalDevice|*.opticalDevice",
                Multiselect = true,
                CheckPathExists = true
            };
            if (openFileDialog.ShowDialog() != true) return;
            if (openFileDialog.FileNames == null) return;
            await AddOpticalDevicesFromFilesAsync(openFileDialog.FileNames);
        }

        public async Task AddOpticalDevicesFromFilesAsync(IEnumerable<string> fileNames) {
            foreach (string fileName in fileNames) {
                if (!File.Exists(fileName)) continue;
                var opticalDevice = await GlobalStuff.DeserializeObjectShowUserErrorAsync<OpticalDevice>(File.ReadAllText(fileName));
                // Devices without a usable title are dropped along with null results.
                if (opticalDevice == null || string.IsNullOrWhiteSpace(opticalDevice.Title)) continue;
                // Routed through AddOpticalDeviceAsnync so an index clash prompts instead of
                // adding a second device with that index.
                await AddOpticalDeviceAsnync(opticalDevice);
            }
        }
        public async Task AddNewOpticalDevicesFromTopas3LocalFilesAsync() {
            OpenFileDialog openFileDialog = new OpenFileDialog {
                Filter = "calibration file|*.crv",
                Multiselect = true,
                CheckPathExists = true
            };
            if (openFileDialog.ShowDialog() != true) return;
            if (openFileDialog.FileNames == null) return;
            await AddOpticalDevicesFromTopas3FilesAsync(openFileDialog.FileNames);
        }

        public async Task AddOpticalDevicesFromTopas3FilesAsync(IEnumerable<string> fileNames) {
            foreach (string fileName in fileNames) {
                if (!File.Exists(fileName)) continue;
                // Each .crv file becomes at most one device; a null or untitled result is skipped
                // the same way as the JSON import.
                OpticalDevice? opticalDevice = Topas3ToTopas4ConfigurationConverter.ConvertSingleCurve(fileName);
                if (opticalDevice == null || string.IsNullOrWhiteSpace(opticalDevice.Title)) continue;
                await AddOpticalDeviceAsnync(opticalDevice);
            }
        }


        public async Task AddOpticalDeviceAsnync(OpticalDevice device) {
            if (device == null) throw new ArgumentNullException(nameof(device), $"{nameof(device)} is null.");

            int ndx = device.Index;
            // Index is the only match key; if several devices share it, only the first is
            // considered for merging.
            OpticalDevice sameNdxExistingDevice = GetConf().OpticalDevices.FirstOrDefault(x => x.Index == ndx);
            if (sameNdxExistingDevice == null) {
                GetConf().OpticalDevices.Add(device);
            } else {
                // On yes, the imported interactions are appended without any duplicate-type check
                // and nothing else of the imported device is kept; on no, the imported device is
                // discarded entirely.
                if (await ShowDialogProvider.AskForConfirmationAsync("Optical device with the same index already exists. Do you want to add all interactions to it? Neutral positions won't be imported.", "")) {
                    foreach (var interaction in device.Interactions) {
                        sameNdxExistingDevice.Interactions.Add(interaction);
                    }
                }
            }
        }

        /// <summary>
        /// Faults that keep a wavelength from being set are errors, the rest warnings. Motor curves
        /// are checked against the device's motors only when motorIndexes holds any.
        /// </summary>
        public SanityCheckResultClass CheckSanity(IEnumerable<int> motorIndexes) {
            var items = new List<SanityCheckItem>();
            // Materialized once because it is searched for every curve below.
            List<int> motors = motorIndexes.ToList();
            OpticalDevicesConfiguration conf = GetConf();
            // Two devices with index 1 give "2 optical devices have index 1."
            foreach (var sameIndex in conf.OpticalDevices.GroupBy(x => x.Index).Where(x => x.Count() > 1)) {
                items.Add(new SanityCheckItem($"{sameIndex.Count()} optical devices have index {sameIndex.Key}.", true));
            }
            foreach (OpticalDevice device in conf.OpticalDevices) {
                // Types are compared upper-cased, so "sig" and "SIG" count as duplicates and the
                // key is reported in upper case.
                foreach (var sameType in device.Interactions.GroupBy(x => x.Type.ToUpperInvariant()).Where(x => x.Count() > 1)) {
                    items.Add(new SanityCheckItem($"Optical device {device.Index} has {sameType.Count()} interactions {sameType.Key}.", true));
                }
                foreach (Interaction interaction in device.Interactions) {
                    string owner = $"Interaction {interaction.Type} of optical device {device.Index}";
                    // The type has one part per device up to its own, so its part count tells the
                    // device the wavelength calculation looks for it in.
                    int namedDevice = interaction.Type.SplitFullInteraction().Count - 1;
                    // E.g. a three-part type on device 1 names device 2 and is reported as an
                    // error.
                    if (namedDevice != device.Index) {
                        items.Add(new SanityCheckItem($"{owner} names optical device {namedDevice}.", true));
                    }
                    DoubleRange outputRange = interaction.OutputRange;
                    if (outputRange.IsEmpty) {
                        items.Add(new SanityCheckItem($"{owner} has no output range.", true));
                    }
                    // Explicit and parametric curves are pooled, so a motor with one curve of each
                    // kind is also reported as duplicated.
                    foreach (var sameMotor in interaction.MotorPositionCurves.Concat(interaction.ParametricMotorPositionCurves).GroupBy(x => x.MotorIndex).Where(x => x.Count() > 1)) {
                        items.Add(new SanityCheckItem($"{owner} has {sameMotor.Count()} curves of motor {sameMotor.Key}.", true));
                    }
                    foreach (MotorPositionCurve curve in interaction.MotorPositionCurves) {
                        // An empty motorIndexes disables this check, because Any() is false.
                        if (motors.Any() && !motors.Contains(curve.MotorIndex)) {
                            items.Add(new SanityCheckItem($"{owner} has a curve of motor {curve.MotorIndex}, which the device does not have.", true));
                        }
                        DoubleRange curveRange = curve.Range;
                        if (curveRange.IsEmpty) {
                            items.Add(new SanityCheckItem($"{owner}: the curve of motor {curve.MotorIndex} has no points.", true));
                        } else if (!outputRange.IsEmpty && (curveRange.From > outputRange.From || curveRange.To < outputRange.To)) {
                            // The false flag makes this the warning kind.
                            items.Add(new SanityCheckItem($"{owner}: the curve of motor {curve.MotorIndex} covers {curveRange.From} to {curveRange.To} nm of the output range {outputRange.From} to {outputRange.To} nm.", false));
                        }
                    }
                }
            }
            return new SanityCheckResultClass(items);
        }

        public void GenerateIdlerFromSignalExplicitInteraction(Interaction interaction) {
            if (interaction == null) throw new ArgumentNullException(nameof(interaction), $"{nameof(interaction)} is null.");
            // Only interactions whose type resolves to device 0 are handled; any other type
            // returns without change.
            if (InteractionSH.CalculateDeviceIndex(interaction.Type) != 0) return;
            var idler = new Interaction() { Type = InteractionSH.Idl };
            foreach (var inputPoint in interaction.InputPoints) {
                // Each signal input point becomes an idler point whose input is CalculateDiffFreq
                // of the old input and output, with the old input as its output.
                idler.InputPoints.Add(new Mint.OpticalSystem.CurvePoint(Interaction.CalculateDiffFreq(inputPoint.Input, inputPoint.Output), inputPoint.Input, inputPoint.Function));
            }
            foreach (MotorPositionCurve motorPositionCurve in interaction.MotorPositionCurves) {
                var newMotorPositionCurve = new MotorPositionCurve() {ConflictOption = motorPositionCurve.ConflictOption, MotorTitle = motorPositionCurve.MotorTitle, MotorIndex = motorPositionCurve.MotorIndex};
                // Sorted by input in descending order, so prev and next below are neighbours in
                // that order.
                var pointList = motorPositionCurve.Points.OrderBy(x => x.Input).Reverse().ToList();
                foreach (CurvePoint point in pointList) {
                    int i = pointList.IndexOf(point);
                    CurvePoint? nextPoint = null;
                    CurvePoint? prevPoint = null;
                    if (point != pointList.Last()) nextPoint = pointList[i + 1];
                    // The first point has no previous neighbour and the last has no next one.
                    if (point != pointList.First()) prevPoint = pointList[i - 1];
                    // The idler wavelength matching this point's input, taken from the
                    // interaction's input-point curve.
                    double idlerWavelength = CurvePointHelpers.CalculateWavelengthAtSpecificOutput(point.Input, interaction.InputPoints);
                    // Each new point takes the function of the preceding point in descending
                    // order; only the first keeps its own.
                    CurveFunction newPrevPointFunction = prevPoint == null ? point.Function : prevPoint.Function;

                    // The new point keeps the motor output and moves to the idler-side input
                    // CalculateDiffFreq gives.
                    newMotorPositionCurve.Points.Add(new Mint.OpticalSystem.CurvePoint(point.Output, Interaction.CalculateDiffFreq(idlerWavelength, point.Input), newPrevPointFunction));
                    // For a None-function point, a second point 0.001 above the same input carries
                    // the next point's output, giving a near-vertical step there.
                    if (nextPoint != null && point.Function == CurveFunction.None)
                        newMotorPositionCurve.Points.Add(new Mint.OpticalSystem.CurvePoint(nextPoint.Output, Interaction.CalculateDiffFreq(idlerWavelength, point.Input) + 0.001, CurveFunction.None));
                }

                newMotorPositionCurve.MaybeSimplifyPointsCurve(true);
                idler.MotorPositionCurves.Add(newMotorPositionCurve);
                // Links the new curve back to the idler interaction that holds it.
                newMotorPositionCurve.ParentInteraction = idler;
            }
            OpticalDevice couldBeDevice0 = GetConf().OpticalDevices.FirstOrDefault(d => d.Index == 0);
            // Device 0 is created with a default title when absent, so the idler always has a
            // place to go.
            if (couldBeDevice0 == null) {
                couldBeDevice0 = new OpticalDevice() { Index = 0, Title = "Optical device 0" };
                GetConf().OpticalDevices.Add(couldBeDevice0);
            }
            // The type is upper-cased first, so the replacements below match any casing.
            string t = interaction.Type.ToUpperInvariant();
            bool replaceIdlWithSig = t.Contains("IDL");
            string newInteractionType = "No name";
            if (replaceIdlWithSig) {
                newInteractionType = t.Replace("IDL", "SIG");
            } else {
                newInteractionType = t.Replace("SIG", "IDL");
                // If neither IDL nor SIG appears, " IDL" is appended, e.g. "ABC" becomes "ABC
                // IDL"; this overwrites the initial InteractionSH.Idl type set above.
                if (newInteractionType == t) newInteractionType += " IDL";
            }
            idler.Type = newInteractionType;
            couldBeDevice0.Interactions.Add(idler);
        }
    }
}
