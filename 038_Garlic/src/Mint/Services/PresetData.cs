using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A wavelength and interaction to output; once saved on the device as a preset it has a
    /// GUID and a name.
    /// </summary>
    [DataContract]
    public class PresetData : WavelengthDataSingleInteraction, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string guid;
        [DataMember]
        public string GUID
        {
            get { return guid; }
            set
            {
                if (string.Equals(guid, value, StringComparison.Ordinal))
                    return;
                guid = value;
                OnPropertyChanged(nameof(IsSaved));
                OnPropertyChanged();
            }
        }

        private string name;
        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;
                name = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only a preset saved on the device has a GUID.
        /// </summary>
        public bool IsSaved => !string.IsNullOrEmpty(GUID);
    }
}
