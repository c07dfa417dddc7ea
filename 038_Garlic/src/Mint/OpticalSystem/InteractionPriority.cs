using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Preference of an interaction type when several can give the requested output; the higher
    /// Priority wins.
    /// </summary>
    [DataContract]
    public class InteractionPriority
    {
        /// <summary>
        /// Priority of an interaction no entry names.
        /// </summary>
        public const int FallbackPriority = 0;

        [DataMember]
        public string Type { get; set; } = "";

        [DataMember]
        public int Priority { get; set; } = FallbackPriority;
    }
}
