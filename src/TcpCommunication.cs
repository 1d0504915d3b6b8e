using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// TCP channel to one remote end point. The socket and the stream are only swapped under
    /// _tcpLock; Receive reads outside it, through the reader's own lock. FtpRequestClient uses one
    /// for its control connection, read through the reader, and one for each data connection, read
    /// through Stream.
    /// </summary>
    internal class TcpCommunication : IDisposable
    {
        private const int BUFFERSIZE = 1024;

        private Socket _socket;
        private NetworkStream _stream;
        private CommunicationReader _reader = new CommunicationReader();
        private object _tcpLock = new object();
        private int _tcpTimeout;

        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        public TcpCommunication()
        {
            // -1 waits without limit, as the other channels' Timeout.
            TcpTimeout = -1;
        }

        public IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// Bounds the connect and every read and write, in ms; 0 or less waits without limit. A
        /// new value also applies to an open connection.
        /// </summary>
        public int TcpTimeout
        {
            get
            {
                return _tcpTimeout;
            }
            set
            {
                _tcpTimeout = value;
                lock (_tcpLock)
                {
                    try
                    {
                        if (_stream != null)
                        {
                            _stream.ReadTimeout = StreamTimeout;
                            _stream.WriteTimeout = StreamTimeout;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        public bool IsOpen
        {
            get { return _stream != null; }
        }

        /// <summary>
        /// The connection's stream while open, else null.
        /// </summary>
        public Stream Stream
        {
            get { return _stream; }
        }

        private int StreamTimeout
        {
            get { return _tcpTimeout > 0 ? _tcpTimeout : System.Threading.Timeout.Infinite; }
        }

        public void AddHeaderTerminator(byte[] header, byte[] terminator)
        {
            _reader.AddHeaderTerminator(header, terminator);
        }

        public CommunicationResult Open()
        {
            CommunicationResult result = CommunicationResult.OpenFailed;
            lock (_tcpLock)
            {
                if (IsOpen)
                {
                    return CommunicationResult.AlreadyOpen;
                }

                Socket socket = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    IAsyncResult connect = socket.BeginConnect(RemoteEndPoint, null, null);
                    if (connect.AsyncWaitHandle.WaitOne(StreamTimeout))
                    {
                        socket.EndConnect(connect);
                        _reader.CleanBuffers();
                        _socket = socket;
                        _stream = new NetworkStream(socket, true);
                        _stream.ReadTimeout = StreamTimeout;
                        _stream.WriteTimeout = StreamTimeout;
                        LogAccessor.Log.Info("<TCP>Connected to {0}", RemoteEndPoint);
                        return CommunicationResult.Success;
                    }
                }
                catch (SocketException e)
                {
                    result = new CommunicationResult((int)e.SocketErrorCode, RemoteEndPoint.ToString());
                }
                socket.Close();
            }
            return HandleResult(result);
        }

        public CommunicationResult Close()
        {
            return Close(false);
        }

        /// <summary>
        /// Sends the end of the data, so the server sees end of file, and releases the socket.
        /// force skips reading what is left.
        /// </summary>
        public CommunicationResult Close(bool force)
        {
            return InnerClose(force, false);
        }

        /// <summary>
        /// Unlike Close, waits for the device to close its side (or TcpTimeout) before releasing,
        /// so the device has taken the whole image before its completion reply is read.
        /// </summary>
        public CommunicationResult CloseForFirmwareUpdate()
        {
            return InnerClose(false, true);
        }

        public CommunicationResult Send(byte[] data, int size)
        {
            CommunicationResult result = CommunicationResult.Success;
            try
            {
                lock (_tcpLock)
                {
                    if (_stream != null)
                    {
                        _stream.Write(data, 0, size);
                    }
                    else
                    {
                        result = CommunicationResult.Closed;
                    }
                }

                if (result)
                {
                    LogAccessor.Log.Verbose("<TCP>Sent: {0}", BinaryTransformer.GetString(data, 0, size));
                }
            }
            catch (ArgumentException)
            {
                result = CommunicationResult.SendFailed;
            }
            catch (ObjectDisposedException)
            {
                result = CommunicationResult.Closed;
            }
            catch (IOException e)
            {
                SocketException socketException = e.InnerException as SocketException;
                result = socketException != null ? new CommunicationResult((int)socketException.SocketErrorCode) : CommunicationResult.Closed;
            }
            return HandleResult(result);
        }

        /// <summary>
        /// Receives one framed message; no message within TcpTimeout gives a timeout result.
        /// </summary>
        public CommunicationResult Receive(out byte[] data)
        {
            // Read outside _tcpLock, so a close from another thread (ForceClose) ends the wait.
            Stream stream;
            lock (_tcpLock)
            {
                stream = _stream;
            }
            CommunicationResult result = _reader.ReadStream(stream, out data);

            if (result)
            {
                LogAccessor.Log.Verbose("<TCP>Received: {0}", BinaryTransformer.GetString(data, 0, data.Length));
            }
            return HandleResult(result);
        }

        /// <summary>
        /// Drops the unread bytes of the socket and of the reader.
        /// </summary>
        public void ClearBuffer()
        {
            lock (_tcpLock)
            {
                try
                {
                    if (_socket != null)
                    {
                        Drain();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                _reader.CleanBuffers();
            }
        }

        public void Dispose()
        {
            Close();
        }

        private CommunicationResult InnerClose(bool force, bool waitForRemote)
        {
            lock (_tcpLock)
            {
                if (_socket == null)
                {
                    return CommunicationResult.Success;
                }
                try
                {
                    _socket.Shutdown(SocketShutdown.Send);
                    if (waitForRemote)
                    {
                        byte[] buffer = new byte[BUFFERSIZE];
                        while (_stream.Read(buffer, 0, buffer.Length) != 0)
                        {
                        }
                    }
                    else if (!force)
                    {
                        Drain();
                    }
                }
                catch (SocketException e)
                {
                    LogAccessor.Log.Warn("<TCP>Failed shutting down before close. {0}", e.ToString());
                }
                catch (IOException e)
                {
                    LogAccessor.Log.Warn("<TCP>Failed shutting down before close. {0}", e.ToString());
                }
                catch (ObjectDisposedException)
                {
                }
                // Closing the socket, not the stream, makes a read still running on another
                // thread (Cancel during a transfer) fail as an IOException.
                _socket.Close();
                _stream = null;
                _socket = null;
                _reader.CleanBuffers();
                LogAccessor.Log.Info("<TCP>Closed connection");
            }
            return CommunicationResult.Success;
        }

        private void Drain()
        {
            byte[] buffer = new byte[BUFFERSIZE];
            while (_socket.Available > 0)
            {
                _socket.Receive(buffer);
            }
        }

        /// <summary>
        /// A failure is logged and raised on ErrorOccurred; a success passes through.
        /// </summary>
        private CommunicationResult HandleResult(CommunicationResult result)
        {
            if (result)
            {
                return result;
            }

            LogAccessor.Log.Info(result.GetDebugInfo());
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new CommunicationErrorEventArgs(CommunicationProtocol.Tcp, result));
            }
            return result;
        }
    }
}
