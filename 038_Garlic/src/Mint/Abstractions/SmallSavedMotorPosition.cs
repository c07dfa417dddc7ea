/*
 * Holds the name and folder of a saved motor position, both serialized, and SavedMotorPosition
 * builds on it. Each setter compares ordinally and raises PropertyChanged only on a change.
 * OnPropertyChanged is protected, so the derived class notifies through the same event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    /// <summary>
    /// Name and folder under which motor positions are saved.
    /// </summary>
    [DataContract]
    public class SmallSavedMotorPosition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string name;
        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                // Null and empty are different values here, so switching between them raises a
                // notice.
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;
                name = value;
                OnPropertyChanged();
            }
        }

        private string folder;
        [DataMember]
        public string Folder
        {
            get { return folder; }
            set
            {
                if (string.Equals(folder, value, StringComparison.Ordinal))
                    return;
                folder = value;
                OnPropertyChanged();
            }
        }
    }
}
