/*
 * Contract for one motor's view model: the wrapped MotorClient, an adjustable step size, focus
 * control and focus state, and a configuration-error flag.
 */
using Mint;
using Mint.Abstractions;
using System;
using System.ComponentModel;

namespace Garlic
{
    public interface IMotorClientViewModel : IDisposable, INotifyPropertyChanged
    {
        MotorClient Motor { get; }
        double StepSize { get; set; }
        void SetFocusOnControl();
        bool CanSetFocus { get; }
        bool IsControlFocused { get; }
        bool HasConfigurationErrors { get; }
    }
}
