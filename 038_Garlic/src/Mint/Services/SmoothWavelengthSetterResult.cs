using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class SmoothWavelengthSetterResult
    {
        [DataMember]
        public bool IsSuccess { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// True when the scan failed because some of its wavelengths cannot be set at all, so no
        /// other speed would help.
        /// </summary>
        [DataMember]
        public bool CantSetWavelength { get; set; }
    }
}
