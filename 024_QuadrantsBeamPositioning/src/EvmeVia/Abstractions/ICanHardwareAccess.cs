namespace EvmeVia.Abstractions
{
    /// <summary>
    /// A way onto a CAN bus: sends one frame and gives the frame that answers it.
    /// </summary>
    public interface ICanHardwareAccess
    {
        bool IsConnected { get; }

        /// <summary>
        /// Null when no answer came.
        /// </summary>
        CanFrame SendAndReceive(CanFrame request);
    }
}
