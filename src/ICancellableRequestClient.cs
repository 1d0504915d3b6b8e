/*
 * Declares a request client that talks over a command channel with Send, Request and ReceiveAsync,
 * and collects data separately between BeginReceiveData and EndReceiveData. Timeouts, last errors
 * and framing options are kept apart for the command side and the data side. Calls report failures
 * as CommunicationResult values, and ErrorOccurred exposes failures as events.
 */
using System;
using System.Net;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// A request client with a command channel and a data channel (RS-232C, USB).
    /// </summary>
    public interface ICancellableRequestClient : IDisposable
    {
        bool UseFormatLength { get; set; }

        int MaxDataLength { get; set; }

        int MaxCommandDataLength { get; set; }

        bool UseChecksum { get; set; }

        bool IsOpen { get; }

        bool ContinueOnTimeout { get; set; }

        bool CanContinue { get; }

        int CommandTimeout { get; set; }

        int DataTimeout { get; set; }

        /// <summary>
        /// The command channel and the data channel each keep their own last error, so a failure on
        /// one does not hide the state of the other.
        /// </summary>
        CommunicationResult LastCommandError { get; }

        CommunicationResult LastDataError { get; }

        CommunicationType CommunicationType { get; }

        event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        CommunicationResult Open();

        CommunicationResult Close();

        CommunicationResult Send(byte[] requestData, int requestDataSize);

        CommunicationResult ReceiveAsync(Action<byte[], IPEndPoint> receiveAction, Action<IPEndPoint> timeoutAction, bool expectResponse);

        CommunicationResult ReceiveAsync(Action<ExitStatus, byte[], IPEndPoint> exitAction, Func<bool> cancelRequested, bool expectResponse);

        CommunicationResult Request(byte[] requestData, int requestDataSize, out byte[] responseData);

        CommunicationResult Request(byte[] requestData, int requestDataSize, out byte[] responseData, int expectedResponseSize);

        CommunicationResult BeginReceiveData(Action<byte[]> action);

        CommunicationResult EndReceiveData();

        void ClearDataBuffer();

        void SetDataHeaderTerminator(byte[] header, byte[] terminator);

        byte[] GetRawData(byte[] data, int dataSize);
    }
}
