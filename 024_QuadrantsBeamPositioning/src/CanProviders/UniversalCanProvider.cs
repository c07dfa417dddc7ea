using System;
using EvmeVia.Abstractions;

namespace CanProviders
{
    /// <summary>
    /// Register reads and writes over any CAN access, one request frame and one answer frame each:
    /// CANopen expedited SDO transfers, the register being the object's index. The request goes to
    /// the board's identifier with 8 bytes: the command (0x40 read, 0x23 write of 4 bytes), the
    /// register (2 bytes, low byte first), the subindex (0 when there is none) and the value (4
    /// bytes, low byte first: an integer or the bits of a float; 0 for a read). The board answers
    /// from the same identifier with the same register and subindex: 0x4n and the value for a
    /// read, 0x60 for a write, 0x80 and an abort code when it refuses.
    /// </summary>
    public class UniversalCanProvider : ILepreCanProvider
    {
        public const byte ReadRequest = 0x40;
        public const byte WriteRequest = 0x23;
        public const byte WriteAnswer = 0x60;

        private readonly object sync = new object();

        private ICanHardwareAccess Hardware { get; }

        public int GetRegisterRetries { get; set; }
        public int SetRegisterRetries { get; set; }

        public UniversalCanProvider(ICanHardwareAccess hardware)
        {
            Hardware = hardware;
        }

        public Tuple<bool, int> GetRegisterAsInt(int canId, int register, int? subIndex)
        {
            var answer = Transfer(canId, ReadRequest, register, subIndex, new byte[4], GetRegisterRetries);
            return answer == null ? Tuple.Create(false, 0) : Tuple.Create(true, BitConverter.ToInt32(Value(answer), 0));
        }

        public Tuple<bool, float> GetRegisterAsFloat(int canId, int register, int? subIndex)
        {
            var answer = Transfer(canId, ReadRequest, register, subIndex, new byte[4], GetRegisterRetries);
            return answer == null ? Tuple.Create(false, 0f) : Tuple.Create(true, BitConverter.ToSingle(Value(answer), 0));
        }

        public bool SetRegisterAndWaitForResponseAsInteger(int canId, int register, int? subIndex, int value)
        {
            return Transfer(canId, WriteRequest, register, subIndex, LittleEndian(BitConverter.GetBytes(value)), SetRegisterRetries) != null;
        }

        public bool SetRegisterAndWaitForResponseAsFloat(int canId, int register, int? subIndex, float value)
        {
            return Transfer(canId, WriteRequest, register, subIndex, LittleEndian(BitConverter.GetBytes(value)), SetRegisterRetries) != null;
        }

        private static CanFrame Request(int canId, byte command, int register, int? subIndex, byte[] value)
        {
            var data = new byte[8];
            data[0] = command;
            data[1] = (byte)(register & 0xFF);
            data[2] = (byte)((register >> 8) & 0xFF);
            data[3] = (byte)(subIndex ?? 0);
            Array.Copy(value, 0, data, 4, 4);
            return new CanFrame(canId, data);
        }

        /// <summary>
        /// The answer frame, or null when no answer came in 1 + retries tries or the answer does
        /// not belong to the request.
        /// </summary>
        private CanFrame Transfer(int canId, byte command, int register, int? subIndex, byte[] value, int retries)
        {
            var request = Request(canId, command, register, subIndex, value);
            lock (sync)
            {
                for (int attempt = 0; attempt <= Math.Max(0, retries); attempt++)
                {
                    var answer = Hardware.SendAndReceive(request);
                    if (IsAnswerTo(request, answer))
                        return answer;
                }
            }
            return null;
        }

        private static bool IsAnswerTo(CanFrame request, CanFrame answer)
        {
            if (answer == null || answer.Id != request.Id || answer.Data.Length != 8 ||
                answer.Data[1] != request.Data[1] || answer.Data[2] != request.Data[2] || answer.Data[3] != request.Data[3])
                return false;
            return request.Data[0] == ReadRequest ? (answer.Data[0] & 0xE0) == ReadRequest : answer.Data[0] == WriteAnswer;
        }

        private static byte[] Value(CanFrame answer)
        {
            var value = new byte[4];
            Array.Copy(answer.Data, 4, value, 0, 4);
            return LittleEndian(value);
        }

        /// <summary>
        /// The frame's values are low byte first whatever the machine's order.
        /// </summary>
        private static byte[] LittleEndian(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
