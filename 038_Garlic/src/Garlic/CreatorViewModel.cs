using Mint.OpticalSystem;
using Mint.Services;
using PostSharp.Patterns.Xaml;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Creates calibration points: at the set wavelength, the motors' present positions become the
    /// points of the motor curves of the interaction that gives the output; then the next
    /// wavelength, one step on, is set.
    /// </summary>
    public class CreatorViewModel : ICreatorViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// A point closer than this to the wavelength is replaced instead of adding a second one.
        /// </summary>
        public const double SameWavelengthTolerance = 0.02;

        private double _WavelengthStep = 10;

        public CreatorViewModel(IAllMotorsViewModel allMotorsViewModel, ServicesProvider servicesProvider, IEditorViewModel editorViewModel, IOutputControlViewModel outputControlViewModel, IShowDialog showDialogProvider)
        {
            AllMotorsVM = allMotorsViewModel;
            ServicesProvider = servicesProvider;
            EditorVM = editorViewModel;
            OutputControlVM = outputControlViewModel;
            ShowDialogProvider = showDialogProvider;

            EditorVM.PropertyChanged += EditorVM_PropertyChanged;
            PostSharpCommandBinder.BindCommands(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IAllMotorsViewModel AllMotorsVM { get; }
        public ServicesProvider ServicesProvider { get; }
        public IEditorViewModel EditorVM { get; }
        public IOutputControlViewModel OutputControlVM { get; }
        public IShowDialog ShowDialogProvider { get; }

        /// <summary>
        /// Wavelength difference to the next point; negative to go down.
        /// </summary>
        public double WavelengthStep
        {
            get => _WavelengthStep;
            set
            {
                if (_WavelengthStep == value) return;
                _WavelengthStep = value;
                OnPropertyChanged();
            }
        }

        public OutputData CurrentOutput => EditorVM.OpticalOutput;

        private void EditorVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IEditorViewModel.OpticalOutput))
            {
                OnPropertyChanged(nameof(CurrentOutput));
            }
        }

        [Command]
        public ICommand SetPointCommand { get; private set; }

        public async void SetPoint()
        {
            await SetPointAsync();
        }

        [Command]
        public ICommand GoNextPointCommand { get; private set; }

        public async void GoNextPoint()
        {
            await GoNextPointAsync();
        }

        [Command]
        public ICommand SetAndGoNextPointCommand { get; private set; }

        /// <summary>
        /// The next wavelength is set only once the point is stored on the device.
        /// </summary>
        public async void SetAndGoNextPoint()
        {
            if (await SetPointAsync())
            {
                await GoNextPointAsync();
            }
        }

        /// <summary>
        /// Stores the point and uploads the optical configuration; false, after telling the user
        /// why, when nothing was stored.
        /// </summary>
        public async Task<bool> SetPointAsync()
        {
            if (!EditorVM.CanUserEdit)
            {
                await ShowDialogProvider.ShowErrorAsync("Creating calibration points needs a higher access level.");
                return false;
            }
            if (!ServicesProvider.IsConnected)
            {
                await ShowDialogProvider.ShowErrorAsync("The device is not connected.");
                return false;
            }
            OutputData output = EditorVM.OpticalOutput;
            if (output == null || output.IsUndefined)
            {
                await ShowDialogProvider.ShowErrorAsync("No wavelength is set, so there is no point to create.");
                return false;
            }
            Interaction interaction = FindOutputInteraction(EditorVM.OpticalConfiguration, output.Interaction);
            if (interaction == null)
            {
                await ShowDialogProvider.ShowErrorAsync($"Interaction {output.Interaction} is not in the optical configuration.");
                return false;
            }
            int changed = SetCalibrationPoint(interaction, output.Wavelength,
                                              index => AllMotorsVM.Motors.FirstOrDefault(d => d.Motor.Index == index)?.Motor.ActualPositionInUnits);
            if (changed == 0)
            {
                await ShowDialogProvider.ShowErrorAsync($"Interaction {interaction.Type} has no motor curve of the device's motors.");
                return false;
            }
            if (!await EditorVM.SaveOpticalConfigurationNowAsync())
            {
                await ShowDialogProvider.ShowErrorAsync("The calibration point could not be stored on the device.");
                return false;
            }
            return true;
        }

        public async Task GoNextPointAsync()
        {
            OutputData output = EditorVM.OpticalOutput;
            if (output == null || output.IsUndefined)
            {
                await ShowDialogProvider.ShowErrorAsync("No wavelength is set, so there is no next point.");
                return;
            }
            var next = new WavelengthDataSingleInteraction(output.Wavelength + WavelengthStep, output.Interaction);
            SetWavelengthAndWaitResult result = await OutputControlVM.SetWavelengthAndWaitTillCompletionAsync(next);
            if (!result.IsSuccess)
            {
                WavelengthCantBeSetMessage message = OutputControlVM.GenerateMessageAfterWavelengthSettingFailed(next.Wavelength, result.SettingResult, false);
                await ShowDialogProvider.ShowErrorAsync(message.Title + Environment.NewLine + message.Message);
            }
        }

        /// <summary>
        /// The interaction of the last optical device the full interaction uses: the one whose
        /// output is the device's output.
        /// </summary>
        public static Interaction FindOutputInteraction(OpticalDevicesConfiguration configuration, string fullInteraction)
        {
            int deviceIndex = fullInteraction.CalculateDeviceIndex();
            OpticalDevice device = configuration?.OpticalDevices.FirstOrDefault(d => d.Index == deviceIndex);
            return device?.FindInteraction(fullInteraction);
        }

        /// <summary>
        /// Each motor curve of the interaction whose motor has a position gets a point at the
        /// wavelength: the position less the curve's offset, replacing a point at the same
        /// wavelength. A new point takes the function of the nearest one (linear on an empty
        /// curve). Returns the number of curves changed.
        /// </summary>
        public static int SetCalibrationPoint(Interaction interaction, double wavelength, Func<int, double?> positionInUnits)
        {
            int changed = 0;
            foreach (MotorPositionCurve curve in interaction.MotorPositionCurves)
            {
                double? position = positionInUnits(curve.MotorIndex);
                if (position == null)
                {
                    continue;
                }
                double output = position.Value - curve.Offset;
                CurvePoint existing = curve.Points.FirstOrDefault(d => Math.Abs(d.Input - wavelength) < SameWavelengthTolerance);
                if (existing != null)
                {
                    existing.Output = output;
                }
                else
                {
                    CurvePoint nearest = curve.Points.OrderBy(d => Math.Abs(d.Input - wavelength)).FirstOrDefault();
                    curve.Points.Add(new CurvePoint(output, wavelength, nearest?.Function ?? CurveFunction.Linear));
                }
                changed++;
            }
            return changed;
        }

        public void Dispose()
        {
            EditorVM.PropertyChanged -= EditorVM_PropertyChanged;
        }
    }
}
