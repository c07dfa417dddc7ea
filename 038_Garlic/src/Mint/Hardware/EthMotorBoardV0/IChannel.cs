/*
 * Channel contract: it receives through BeginReceive and then EndReceive with that IAsyncResult
 * and a ref endpoint, sends bytes to an endpoint, tracks the last send time, and closes.
 */
using System;
using System.Net;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// Obtains appropriate Channel.
    /// </summary>
    
    interface IChannel
    {
        void BeginReceive(AsyncCallback asyncCallback, object state);
        byte[] EndReceive(IAsyncResult asyncCallback, ref IPEndPoint endpoint);
        int Send(byte[] data, IPEndPoint endpoint);

        DateTime LastMessageSent { get; }
        void Close();
    }

}
