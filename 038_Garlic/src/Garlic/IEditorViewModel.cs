/*
 * Editor view-model contract over a device's optical and separation configurations: an async save
 * returning a bool, idler generation from a signal interaction, async motor-curve-to-separation
 * conversion, and pump wavelength changes. CanUserEdit is Obsolete, so code that uses it gets a
 * compiler warning.
 */
using Mint.Abstractions;
using Mint.OpticalSystem;
using Mint.Services;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Garlic
{
    public interface IEditorViewModel : System.IDisposable, INotifyPropertyChanged
    {
        OpticalDevicesConfiguration OpticalConfiguration { get; }
        SeparationDevicesConfiguration SeparationConfiguration { get; }
        Task<bool> SaveOpticalConfigurationNowAsync();

        [System.Obsolete]
        bool CanUserEdit { get; }

        void GenerateIdlerFromSignal(Interaction signal);
        Task ConvertMotorCurveToSeparationAsync(MotorPositionCurve curve);
        OutputData OpticalOutput { get; }
        string SerialNumber { get; }
        string DeviceModel { get; }

        void ChangePumpWavelength(Interaction interaction, double newPump, InteractionTypeEnum relationship, bool keepInputStable);
    }
}
