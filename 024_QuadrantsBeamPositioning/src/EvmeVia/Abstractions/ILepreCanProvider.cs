using System;

namespace EvmeVia.Abstractions
{
    /// <summary>
    /// Register access to the boards on a CAN bus: each board answers reads and writes of its
    /// numbered registers, some of which hold several values under a subindex. Reads give
    /// whether the board answered and the value; writes wait for the board's acknowledgement.
    /// </summary>
    public interface ILepreCanProvider
    {
        /// <summary>
        /// How many times a read or a write is tried again after the board did not answer.
        /// </summary>
        int GetRegisterRetries { get; set; }
        int SetRegisterRetries { get; set; }

        Tuple<bool, int> GetRegisterAsInt(int canId, int register, int? subIndex);
        Tuple<bool, float> GetRegisterAsFloat(int canId, int register, int? subIndex);

        bool SetRegisterAndWaitForResponseAsInteger(int canId, int register, int? subIndex, int value);
        bool SetRegisterAndWaitForResponseAsFloat(int canId, int register, int? subIndex, float value);
    }
}
