/*
 * Declares what every request channel offers: open and close, send, a blocking receive of one
 * message, and a callback-based receive with separate actions for data and for a timeout.
 */
using System;
using System.Net;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// The operations every request channel offers.
    /// </summary>
    internal interface ICommunication
    {
        bool IsOpen { get; }

        CommunicationResult Open();

        CommunicationResult Close();

        CommunicationResult Send(byte[] data, int size);

        CommunicationResult Receive(out byte[] data);

        CommunicationResult ReceiveAsync(Action<byte[], IPEndPoint> receiveAction, Action<IPEndPoint> timeoutAction, bool expectResponse);
    }
}
