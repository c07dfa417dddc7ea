/*
 * Serialisable container of log-file checking components; the list starts empty when constructed
 * in code.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SyviMex
{
    [DataContract]
    public class LogFileCheckersDesciption
    {
        [DataMember]
        public List<LogFileCheckingComponent> Components { get; set; } = new List<LogFileCheckingComponent>();
    }
}
