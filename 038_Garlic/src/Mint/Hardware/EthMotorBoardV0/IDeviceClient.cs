/*
 * Request/response client for a device at an IP address and port, with separate read, I2C, CAN and
 * write timeouts; results carry an enum-typed error code. SendAndReceive takes a retry index,
 * which defaults to 0.
 */
using System;
using System.Net;

namespace Mint.Hardware.EthMotorBoardV0
{
    public interface IDeviceClient<TError> where TError : System.Enum
    {
        int ReadTimeout { get; set; }
        int I2CReadTimeout { get; set; }
        int CanReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        int Port { get; }
        IPAddress IpAddress { get; }

        /// <summary>
        /// Can throw TimeoutException and SocketException;
        /// </summary>
        /// <param name="message"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        MessageResult<TError> SendAndReceiveWithRetries(string message, int retries);

        MessageResult<TError> SendAndReceive(string message, int retryIndex = 0);
    }

}
