/*
 * Sends and receives UDP datagrams through one socket that is bound only when first needed. Open,
 * Send, Broadcast and BeginReceive all go through Bind under _udpLock. Bind keeps the socket while
 * LocalEndPoint is unchanged; otherwise it closes the socket, which also stops the receive loop,
 * and binds a new one. Receiving runs on a background task that captures the socket and token it
 * started with and passes each datagram to the current _receiveAction. Failures from binding,
 * sending and the loop go through HandleResult, while Close and EndReceive always return Success.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// UDP channel bound to LocalEndPoint. Each call binds the socket first when it is not bound
    /// to the current LocalEndPoint. The socket and the receive loop are only swapped under
    /// _udpLock.
    /// </summary>
    internal class UdpCommunication : IDisposable
    {
        /// <summary>
        /// 65536 is at least the largest UDP payload, so a datagram is never cut short by the
        /// buffer.
        /// </summary>
        private const int BUFFERSIZE = 65536;

        private Socket _socket;
        /// <summary>
        /// Holds the endpoint the live socket was bound to; Bind compares it with LocalEndPoint, so
        /// changing LocalEndPoint makes the next call rebind.
        /// </summary>
        private IPEndPoint _boundEndPoint;
        /// <summary>
        /// Non-null while a loop has been started and not yet cancelled; BeginReceive starts a loop
        /// only when it is null.
        /// </summary>
        private CancellationTokenSource _receiveCancel;
        /// <summary>
        /// The loop reads this without the lock for each datagram, so a replacement applies from
        /// the next datagram on.
        /// </summary>
        private Action<byte[], IPEndPoint> _receiveAction;
        private object _udpLock = new object();

        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        public IPEndPoint LocalEndPoint { get; set; }

        public IPEndPoint RemoteEndPoint { get; set; }

        public CommunicationResult Open()
        {
            lock (_udpLock)
            {
                return HandleResult(Bind());
            }
        }

        /// <summary>
        /// Stops receiving and releases the socket; a later call binds again.
        /// </summary>
        public CommunicationResult Close()
        {
            lock (_udpLock)
            {
                // Cancelling first means the loop finds its token cancelled when the socket closes
                // under it, so it ends without raising ErrorOccurred.
                EndReceive();
                if (_socket != null)
                {
                    _socket.Close();
                    _socket = null;
                    // Clearing this makes the next Bind create and bind a new socket.
                    _boundEndPoint = null;
                    LogAccessor.Log.Info("<UDP>Closed socket");
                }
                return CommunicationResult.Success;
            }
        }

        public CommunicationResult Send(byte[] data, int size)
        {
            // RemoteEndPoint is read at call time, so changing it redirects the next Send.
            return SendTo(data, size, RemoteEndPoint, false);
        }

        public CommunicationResult Broadcast(byte[] data, int size, IPEndPoint endPoint)
        {
            return SendTo(data, size, endPoint, true);
        }

        /// <summary>
        /// Hands each datagram with its sender to action until EndReceive or Close. A call while
        /// receiving only replaces the action.
        /// </summary>
        public CommunicationResult BeginReceive(Action<byte[], IPEndPoint> action)
        {
            lock (_udpLock)
            {
                // If LocalEndPoint changed, Bind closes the old socket, and that Close clears
                // _receiveCancel, so a new loop starts below on the new socket.
                CommunicationResult result = Bind();
                if (!result)
                {
                    return HandleResult(result);
                }
                _receiveAction = action;
                if (_receiveCancel == null)
                {
                    _receiveCancel = new CancellationTokenSource();
                    // The loop uses these locals, not the fields, so it keeps its own socket and
                    // token after the fields are swapped.
                    Socket socket = _socket;
                    CancellationToken token = _receiveCancel.Token;
                    Task.Run(() => ReceiveLoop(socket, token));
                }
                return CommunicationResult.Success;
            }
        }

        public CommunicationResult EndReceive()
        {
            lock (_udpLock)
            {
                if (_receiveCancel != null)
                {
                    // Cancelling ends the pending ReceiveFromAsync with
                    // OperationCanceledException; nulling the field lets a later BeginReceive
                    // start a fresh loop.
                    _receiveCancel.Cancel();
                    _receiveCancel = null;
                    LogAccessor.Log.Info("<UDP>End Receive");
                }
                return CommunicationResult.Success;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Binds a new socket unless the current one is bound to LocalEndPoint already.
        /// </summary>
        private CommunicationResult Bind()
        {
            // IPEndPoint.Equals compares address and port; a null _boundEndPoint never matches,
            // which forces a bind.
            if (_socket != null && LocalEndPoint.Equals(_boundEndPoint))
            {
                return CommunicationResult.Success;
            }
            // Callers already hold _udpLock; the C# lock is reentrant, so Close can take it again
            // here.
            Close();
            Socket socket = new Socket(LocalEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(LocalEndPoint);
            }
            catch (SocketException e)
            {
                // A socket that failed to bind is closed at once, and the fields stay cleared by
                // Close, so the next call tries again.
                socket.Close();
                return new CommunicationResult((int)e.SocketErrorCode, LocalEndPoint.ToString());
            }
            _socket = socket;
            _boundEndPoint = LocalEndPoint;
            LogAccessor.Log.Info("<UDP>Bound to {0}", LocalEndPoint);
            return CommunicationResult.Success;
        }

        private CommunicationResult SendTo(byte[] data, int size, IPEndPoint endPoint, bool broadcast)
        {
            CommunicationResult result;
            try
            {
                lock (_udpLock)
                {
                    result = Bind();
                    if (result)
                    {
                        // This is set on every send because Send and Broadcast share one socket,
                        // and Send turns broadcast off again.
                        _socket.EnableBroadcast = broadcast;
                        _socket.SendTo(data, 0, size, SocketFlags.None, endPoint);
                        LogAccessor.Log.Verbose("<UDP>Sent to {0}: {1}", endPoint, BinaryTransformer.GetString(data, 0, size));
                    }
                }
            }
            catch (SocketException e)
            {
                result = new CommunicationResult((int)e.SocketErrorCode);
            }
            catch (ObjectDisposedException)
            {
                result = CommunicationResult.Closed;
            }
            catch (ArgumentException)
            {
                // Bad arguments, such as a size beyond the array or a null endpoint, raise
                // ArgumentException or one of its subclasses, and they are reported as SendFailed.
                result = CommunicationResult.SendFailed;
            }
            return HandleResult(result);
        }

        private async Task ReceiveLoop(Socket socket, CancellationToken token)
        {
            byte[] buffer = new byte[BUFFERSIZE];
            // ReceiveFromAsync needs an endpoint of the socket's own address family, so an IPv6
            // socket gets IPv6Any.
            EndPoint any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (!token.IsCancellationRequested)
            {
                CommunicationResult result;
                try
                {
                    SocketReceiveFromResult received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, token);
                    // The datagram is copied out so the shared buffer can take the next one while
                    // the handler keeps its own array.
                    byte[] data = new byte[received.ReceivedBytes];
                    Array.Copy(buffer, data, data.Length);
                    LogAccessor.Log.Verbose("<UDP>Received from {0}: {1}", received.RemoteEndPoint, BinaryTransformer.GetString(data, 0, data.Length));
                    // Reading the field once keeps the null check and the call on the same
                    // delegate even if BeginReceive replaces it meanwhile.
                    Action<byte[], IPEndPoint> action = _receiveAction;
                    if (!token.IsCancellationRequested && action != null)
                    {
                        action(data, (IPEndPoint)received.RemoteEndPoint);
                    }
                    continue;
                }
                catch (OperationCanceledException)
                {
                    // Only EndReceive or Close cancels the token, so this exit is silent.
                    return;
                }
                catch (ObjectDisposedException)
                {
                    result = CommunicationResult.Closed;
                }
                catch (SocketException e)
                {
                    result = new CommunicationResult((int)e.SocketErrorCode);
                }
                // A close of our own ends the loop quietly.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Any other failure is reported once, and then the loop stops.
                HandleResult(result);
                return;
            }
        }

        /// <summary>
        /// A failure is logged and raised on ErrorOccurred; a success passes through.
        /// </summary>
        private CommunicationResult HandleResult(CommunicationResult result)
        {
            // CommunicationResult converts to bool, true on success.
            if (result)
            {
                return result;
            }

            LogAccessor.Log.Info(result.GetDebugInfo());
            if (ErrorOccurred != null)
            {
                // This runs on the caller's thread. From Open and BeginReceive it runs while
                // _udpLock is held, and from ReceiveLoop it runs on the background task.
                ErrorOccurred(this, new CommunicationErrorEventArgs(CommunicationProtocol.Udp, result));
            }
            return result;
        }
    }
}
