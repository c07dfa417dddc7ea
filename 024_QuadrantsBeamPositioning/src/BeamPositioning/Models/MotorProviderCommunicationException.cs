using System;

namespace BeamPositioning.Models
{
    /// <summary>
    /// Thrown by a motor provider when its motor cannot be reached.
    /// </summary>
    public class MotorProviderCommunicationException : Exception
    {
        public MotorProviderCommunicationException()
            : base("The motor cannot be reached.")
        {
        }
    }
}
