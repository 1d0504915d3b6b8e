using System;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// The failed result of a channel or client, with the protocol it came from.
    /// </summary>
    public class CommunicationErrorEventArgs : EventArgs
    {
        public CommunicationErrorEventArgs(CommunicationProtocol protocol, CommunicationResult detail)
        {
            Protocol = protocol;
            Detail = detail;
        }

        public CommunicationProtocol Protocol { get; private set; }

        public CommunicationResult Detail { get; private set; }
    }
}
