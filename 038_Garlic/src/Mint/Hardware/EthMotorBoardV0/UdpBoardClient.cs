/*
 * Sends text commands to a motor board over UDP and parses each reply into a MessageResult. Every
 * call first sets the transport's read timeout from the command's prefix. Timeout properties
 * changed between calls therefore take effect on the next send. A missing reply becomes a
 * TimeoutException, which SendAndReceiveWithRetries catches to send the same command again.
 */
using EvmeVia.Software.Networking;
using System;
using System.Net;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// One text command per datagram over 013's UdpDeviceClient. The command's first word picks
    /// the timeout: SET... waits WriteTimeout, I2C... I2CReadTimeout, CAN... CanReadTimeout, any
    /// other ReadTimeout (ms).
    /// </summary>
    public class UdpBoardClient<TError> : IDeviceClient<TError> where TError : Enum
    {
        /// <summary>
        /// Shared by all calls; its ReadTimeout is rewritten before every send.
        /// </summary>
        private readonly UdpDeviceClient transport;

        public int ReadTimeout { get; set; } = 1000;
        public int I2CReadTimeout { get; set; } = 2000;
        public int CanReadTimeout { get; set; } = 2000;
        public int WriteTimeout { get; set; } = 1000;
        public int Port => transport.Port;
        public IPAddress IpAddress { get; }

        public UdpBoardClient(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            transport = new UdpDeviceClient(ipAddress.ToString(), port);
        }

        public MessageResult<TError> SendAndReceiveWithRetries(string message, int retries)
        {
            // retries counts extra attempts: with retries = 2 up to three sends are made
            // (retryIndex 0, 1, 2) and the third timeout reaches the caller; other exceptions,
            // such as parse failures, are not retried.
            for (int retryIndex = 0; ; retryIndex++)
            {
                try
                {
                    return SendAndReceive(message, retryIndex);
                }
                catch (TimeoutException) when (retryIndex < retries)
                {
                    continue;
                }
            }
        }

        public MessageResult<TError> SendAndReceive(string message, int retryIndex = 0)
        {
            transport.ReadTimeout = TimeoutFor(message);
            // When no reply arrives, whatever the transport put in response is still included in
            // the exception message.
            if (!transport.SendAndReceive(message, out _, out string response))
            {
                throw new TimeoutException("No reply from " + IpAddress + ":" + Port + " to \"" + message + "\" (attempt " + (retryIndex + 1) + "): " + response);
            }
            return MessageResult<TError>.Parse(response);
        }

        private int TimeoutFor(string message)
        {
            // Prefixes are tested in this order and ignoring case, so "set..." also waits
            // WriteTimeout.
            if (message.StartsWith("SET", StringComparison.OrdinalIgnoreCase))
            {
                return WriteTimeout;
            }
            if (message.StartsWith("I2C", StringComparison.OrdinalIgnoreCase))
            {
                return I2CReadTimeout;
            }
            if (message.StartsWith("CAN", StringComparison.OrdinalIgnoreCase))
            {
                return CanReadTimeout;
            }
            return ReadTimeout;
        }
    }
}
