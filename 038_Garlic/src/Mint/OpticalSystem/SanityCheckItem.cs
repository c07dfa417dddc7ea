using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// One fault a sanity check found: an error makes the configuration unusable, otherwise it is
    /// a warning.
    /// </summary>
    [DataContract]
    public class SanityCheckItem
    {
        public SanityCheckItem()
        {
        }

        public SanityCheckItem(string description, bool isError)
        {
            Description = description;
            IsError = isError;
        }

        [DataMember]
        public string Description { get; set; } = "";

        [DataMember]
        public bool IsError { get; set; }

        public override string ToString()
        {
            return (IsError ? "Error: " : "Warning: ") + Description;
        }
    }
}
