using EvmeVia.Hardware;
using System;
using System.Net;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// An Ethernet motor board, commanded by text over UDP on Port. Each command is tried
    /// 1 + Retries times; a board that does not answer or refuses throws EthMotorBoardException.
    /// </summary>
    public class EthTopasBoard
    {
        public static int Port { get; set; } = 7417;

        private const int Retries = 2;

        public IDeviceClient<EthTopasBoardError> Client { get; }

        public EthTopasBoard(IPAddress address)
        {
            Client = new UdpBoardClient<EthTopasBoardError>(address, Port);
        }

        /// <summary>
        /// The board keeps the name and reports it in its discovery reply; NAME_TOO_LONG when it
        /// does not fit.
        /// </summary>
        public void SetBoardName(string name)
        {
            Command("SET_BOARD_NAME " + name);
        }

        private void Command(string message)
        {
            MessageResult<EthTopasBoardError> result;
            try
            {
                result = Client.SendAndReceiveWithRetries(message, Retries);
            }
            catch (Exception e) when (e is TimeoutException || e is FormatException)
            {
                throw new EthMotorBoardException("Board " + Client.IpAddress + ": \"" + message + "\" failed.", e);
            }
            if (!result.IsOk)
            {
                throw new EthMotorBoardException("Board " + Client.IpAddress + " refused \"" + message + "\": " + result.Error + ".");
            }
        }
    }
}
