/*
 * Plain model of a device's name, address, connection flag and firmware details, with property
 * changes observable by bindings.
 */
namespace Garlic
{
    using PostSharp.Patterns.Model;
    using PropertyChanged;

    /// <summary>
    /// Two attributes apply change notification here, so setters raise PropertyChanged without any
    /// hand-written event code.
    /// </summary>
    [NotifyPropertyChanged]
    [AddINotifyPropertyChangedInterface]
    public class CanConnectedDevice
    {
        public string Name { get; set; }

        public int Address { get; set; }

        public bool IsConnected { get; set; }

        public int FirmwareRegister { get; set; } = 2;
        
        public string Version { get; set; } = "";
    }
}
