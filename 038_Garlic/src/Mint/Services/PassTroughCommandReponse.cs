using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// The board's raw reply: its error code, then a space and a value when there is one.
    /// </summary>
    [DataContract]
    public class PassTroughCommandReponse
    {
        [DataMember]
        public string Response { get; set; }
    }
}
