/*
 * Carries one messenger's message for a separation device, identified by SeparationDeviceIndex and
 * MessengerIndex, with Text and Image as data members. IsSelected is not a data member, so it
 * never travels and stays false on a deserialized object. Only IsSelected raises PropertyChanged;
 * the other properties are plain auto-properties that raise nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// A message a separation device's messenger gives for the set output: its Text and the Image
    /// to show.
    /// </summary>
    [DataContract]
    public class MessageData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MessageData()
        {
        }

        public MessageData(int separationDeviceIndex, int messengerIndex, string text, string image, bool isSelected)
        {
            SeparationDeviceIndex = separationDeviceIndex;
            MessengerIndex = messengerIndex;
            Text = text;
            Image = image;
            IsSelected = isSelected;
        }

        [DataMember]
        public int SeparationDeviceIndex { get; set; }

        [DataMember]
        public int MessengerIndex { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public string Image { get; set; }

        /// <summary>
        /// Compares before storing, so setting the current value raises no event. The second
        /// constructor sets it before any handler can subscribe, so no one sees that change.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }
        private bool _isSelected;
    }
}
