using BasicLaserInterface;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The laser's state as the server reports it, with whether the server is connected to the
    /// laser at all; the other values are meaningful only while it is.
    /// </summary>
    [DataContract]
    public class FullLaserState : BasicLaserData
    {
        private bool isConnected;

        [DataMember]
        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected == value)
                    return;
                isConnected = value;
                OnPropertyChanged();
            }
        }
    }
}
