/*
 * View-model contract for one device's motors: identity strings, an observable collection of motor
 * view models, and named positions grouped by integer key.
 */
using Mint.Abstractions;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Garlic
{
    public interface IAllMotorsViewModel : INotifyPropertyChanged, IDisposable
    {
        string SerialNumber { get; }
        string DeviceModel { get; }
        Utils.FullyObservableCollection<IMotorClientViewModel> Motors { get; }
        Dictionary<int, List<NamedMotorPosition>> GetNamedPositions();
    }
}
