using System;
using System.Globalization;
using System.Linq;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using Mint.Hardware.EthMotorBoardV0;

namespace CanProviders.Topas4
{
    /// <summary>
    /// The CAN bus behind one of the device's motor boards, reached through the device server's
    /// motor-board pass-through. A frame goes as the board command "CAN_SEND id b0 ... b7", the
    /// identifier and the data bytes in hexadecimal; the board replies with its error code and,
    /// when it is 0, the answering frame the same way: "0 180 43 01 02 00 00 00 20 41".
    /// </summary>
    public class EthBoardViaTopas4 : ICanHardwareAccess
    {
        public const string SendReceiveCommand = "CAN_SEND";
        public const string BoardNameCommand = "GET_BOARD_NAME";

        /// <summary>
        /// Sends a command to the board of the given index and gives its reply, or null when the
        /// board could not be reached.
        /// </summary>
        private Func<int, string, string> SendCommand { get; }

        public int BoardIndex { get; private set; }

        public bool IsConnected { get; private set; }

        public EthBoardViaTopas4(int boardIndex, Func<int, string, string> sendCommand)
        {
            BoardIndex = boardIndex;
            SendCommand = sendCommand;
        }

        /// <summary>
        /// Any reply of the board counts: the device server has the board and passes commands on.
        /// </summary>
        public bool Connect(int boardIndex)
        {
            BoardIndex = boardIndex;
            return Send(BoardNameCommand) != null;
        }

        public CanFrame SendAndReceive(CanFrame request)
        {
            var reply = Send(SendReceiveCommand + " " + request.Id.ToString("X3") + " " + string.Join(" ", request.Data.Select(d => d.ToString("X2"))));
            if (reply == null || !reply.IsOk)
                return null;

            var numbers = reply.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (numbers.Length < 1 || numbers.Length > 9 || !int.TryParse(numbers[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var id))
                return null;

            var data = new byte[numbers.Length - 1];
            for (int i = 0; i < data.Length; i++)
            {
                if (!byte.TryParse(numbers[i + 1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
                    return null;
            }
            return new CanFrame(id, data);
        }

        /// <summary>
        /// The board's reply, or null when there was none or it does not start with an error code;
        /// IsConnected tells which of the two the last command got.
        /// </summary>
        private MessageResult<EthTopasBoardError> Send(string command)
        {
            MessageResult<EthTopasBoardError> result = null;
            var reply = SendCommand(BoardIndex, command);
            if (reply != null)
            {
                try
                {
                    result = MessageResult<EthTopasBoardError>.Parse(reply);
                }
                catch (FormatException)
                {
                }
            }
            IsConnected = result != null;
            return result;
        }
    }
}
