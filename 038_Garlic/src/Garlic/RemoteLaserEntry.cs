/*
 * Bindable description of a remote laser controller: its address, controller type and display
 * name. Each setter raises PropertyChanged only when the value actually changes. The configuration
 * constructor copies the address and type, and names the laser after the type's string form.
 */
using System;
using Mint.Laser;
using System.ComponentModel;
using WinTopas4;

namespace Garlic
{
    public class RemoteLaserEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Leaves the address and name null and the type at its default value.
        /// </summary>
        public RemoteLaserEntry()
        { }
        public RemoteLaserEntry(LaserControlConfiguration controlConfiguration) {
            // controlConfiguration must not be null, since its members are read directly.
            IPAddress = controlConfiguration.Address;
            LaserControllerType = controlConfiguration.Type;
            // The name is set only here. Changing LaserControllerType later does not update it.
            LaserName = controlConfiguration.Type.ToString();
        }

        #region INotifyPropertyChanged Members    
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
        #endregion


        LaserControllerType pp_LaserControllerType;
        public LaserControllerType LaserControllerType
        {
            get { return pp_LaserControllerType; }
            set
            {
                // Uses == on the type, so reassigning an equal value raises no notice.
                if (pp_LaserControllerType == value)
                    return;
                pp_LaserControllerType = value;
                RaisePropertyChanged(PropertyChangeNotices.LaserControllerType);
            }
        }

        string pp_IPAddress;
        public string IPAddress
        {
            get { return pp_IPAddress; }
            set
            {
                // Ordinal, case-sensitive comparison, so a change in letter case alone counts as a
                // change.
                if (String.Equals(pp_IPAddress, value, StringComparison.Ordinal))
                    return;
                pp_IPAddress = value;
                RaisePropertyChanged(PropertyChangeNotices.IPAddress);
            }
        }

        string pp_LaserName;
        public string LaserName
        {
            get { return pp_LaserName; }
            set
            {
                if (String.Equals(pp_LaserName, value, StringComparison.Ordinal))
                    return;
                pp_LaserName = value;
                RaisePropertyChanged(PropertyChangeNotices.LaserName);
            }
        }
    }
}
