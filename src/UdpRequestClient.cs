#define CODE_ANALYSIS

using System;
using System.Net;
using System.Threading;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// Sends UDP requests to devices and receives their responses.
    /// </summary>
    public class UdpRequestClient : IDisposable
    {
        /// <summary>
        /// Default port value (UDP)
        /// </summary>
        private const int DEFAULT_PORT_UDP = 9015;

        /// <summary>
        /// The inner errors are not raised directly. The handler only stores them in _error, and
        /// each public call raises them afterwards through ReportError.
        /// </summary>
        private UdpCommunication _udpCommunication = new UdpCommunication();
        /// <summary>
        /// Timer changes, receive start and disposal all run under this lock. When _disposed is
        /// read here as false, _timer has not yet been set to null.
        /// </summary>
        private object _timerLock = new object();
        private object _errorLock = new object();
        private bool _disposed = false;
        private Timer _timer;
        private Action<IPAddress> _timeoutAction;
        /// <summary>
        /// Holds the latest error from the inner communication during the current call. Each call
        /// clears it first and ReportError takes it, so an error is raised at most once.
        /// </summary>
        private CommunicationErrorEventArgs _error;

        /// <summary>
        /// Common Constructor
        /// </summary>
        public UdpRequestClient()
        {
            LocalIPAddress = IPAddress.Any;
            RemoteIPAddress = IPAddress.Any;
            RemotePort = DEFAULT_PORT_UDP;
            // By default BeginReceive arms a timer that never fires.
            ReceiveTimeout = Timeout.Infinite;
            _udpCommunication.ErrorOccurred += new EventHandler<CommunicationErrorEventArgs>(_communication_ErrorOccurred);

            // No due time is given, so the timer stays idle until BeginReceive arms it.
            _timer = new Timer(new TimerCallback(_timer_Timeout));
        }

        /// <summary>
        /// Broadcast/Receive Constructor
        /// </summary>
        /// <param name="remoteAddress">
        /// For Broadcast, specify the broadcast address.
        /// </param>
        /// <remarks>LocalAddress is set to IPAddress.Any</remarks>
        public UdpRequestClient(IPAddress remoteAddress)
            : this()
        {
            RemoteIPAddress = remoteAddress;
        }

        /// <summary>
        /// Unicast Constructor
        /// </summary>
        /// <param name="localAddress">
        /// Local address of the unicast sender
        /// </param>
        /// <param name="remoteAddress">
        /// Destination IP address of the unicast packet
        /// </param>
        public UdpRequestClient(IPAddress localAddress, IPAddress remoteAddress)
            : this(remoteAddress)
        {
            LocalIPAddress = localAddress;
        }

        /// <summary>
        /// Gets or sets the local IP address of the socket
        /// </summary>
        public IPAddress LocalIPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the remote IP address of the socket
        /// </summary>
        public IPAddress RemoteIPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the peer port of the socket
        /// </summary>
        public int RemotePort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the local port of the socket
        /// </summary>
        public int LocalPort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the timeout value in ms while receiving packets
        /// </summary>
        public int ReceiveTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Occurs when an error occurred. Notify the error state of the connection.
        /// </summary>
        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Destructor of the instance
        /// </summary>
        ~UdpRequestClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Opens the socket
        /// </summary>
        public CommunicationResult Open()
        {
            try
            {
                lock (_errorLock)
                {
                    _error = null;
                }
                // The endpoint is rebuilt on every call, so address and port changes made after
                // construction take effect. LocalPort is never set by a constructor and stays 0 unless
                // assigned.
                _udpCommunication.LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);

                return _udpCommunication.Open();
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Closes the socket
        /// </summary>
        public CommunicationResult Close()
        {
            try
            {
                lock (_timerLock)
                {
                    if (!_disposed)
                    {
                        // Disarms any pending receive timeout before the socket closes.
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                        return _udpCommunication.Close();
                    }
                    else
                    {
                        return CommunicationResult.Closed;
                    }
                }
            }
            finally
            {
                // This runs in finally and outside _timerLock, so recorded errors reach
                // subscribers without the lock being held.
                ReportError();
            }
        }

        /// <summary>
        /// Sends unicast datagram using UDP
        /// </summary>
        /// <param name="data">
        /// The data to be sent.
        /// </param>
        /// <param name="size">
        /// Specifies the length of the packet being sent
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Unicast")]
        public CommunicationResult Unicast(byte[] data, int size)
        {
            try
            {
                lock (_errorLock)
                {
                    _error = null;
                }
                _udpCommunication.LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);
                _udpCommunication.RemoteEndPoint = new IPEndPoint(RemoteIPAddress, RemotePort);
                return _udpCommunication.Send(data, size);
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Sends Broadcast datagram using UDP
        /// </summary>
        /// <param name="data">
        /// The data to be sent.
        /// </param>
        /// <param name="size">
        /// Specifies the length of the packet being sent
        /// </param>
        /// <param name="broadcastAddress">
        /// The Address to send.
        /// </param>
        public CommunicationResult Broadcast(byte[] data, int size, IPAddress broadcastAddress)
        {
            try
            {
                lock (_errorLock)
                {
                    _error = null;
                }
                _udpCommunication.LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);
                // The destination is the address argument with RemotePort. RemoteIPAddress is not
                // used here.
                return _udpCommunication.Broadcast(data, size, new IPEndPoint(broadcastAddress, RemotePort));
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Receives the response from the device
        /// </summary>
        public CommunicationResult BeginReceive(Action<byte[], IPEndPoint> responseAction)
        {
            _udpCommunication.LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);
            // No timeout action is given, so on timeout only EndReceive runs.
            return BeginReceive(responseAction, null);
        }

        /// <summary>
        /// Receives the response from the device
        /// </summary>
        public CommunicationResult BeginReceive(Action<byte[], IPEndPoint> responseAction, Action<IPAddress> timeoutAction)
        {
            try
            {
                lock (_timerLock)
                {
                    _udpCommunication.LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);
                    var result = _udpCommunication.BeginReceive(responseAction);
                    // The timer is armed only when the receive actually started and the client is
                    // not disposed.
                    if (!_disposed && result)
                    {
                        _timeoutAction = timeoutAction;
                        LogAccessor.Log.Info("<UDP> Begin Receive");
                        // This is a one-shot timer. For example, with ReceiveTimeout 3000 it fires
                        // once after 3 s, and with -1 it never fires.
                        _timer.Change(ReceiveTimeout, Timeout.Infinite);
                    }

                    return result;
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Receives the response from the device
        /// </summary>
        public CommunicationResult BeginReceive(Action<UdpRequestClient, byte[], IPEndPoint> responseAction)
        {
            return BeginReceive(responseAction, null);
        }

        /// <summary>
        /// Receives the response from the device
        /// </summary>
        public CommunicationResult BeginReceive(Action<UdpRequestClient, byte[], IPEndPoint> responseAction, Action<IPAddress> timeoutAction)
        {
            // Adapts the three-argument callback so this client is passed as the first argument.
            Action<byte[], IPEndPoint> receiveAction = (data, endPoint) => responseAction(this, data, endPoint);
            try
            {
                lock (_timerLock)
                {
                    _udpCommunication.LocalEndPoint = new IPEndPoint(LocalIPAddress, LocalPort);
                    var result = _udpCommunication.BeginReceive(receiveAction);
                    if (!_disposed && result)
                    {
                        _timeoutAction = timeoutAction;
                        LogAccessor.Log.Info("<UDP> Begin Receive");
                        _timer.Change(ReceiveTimeout, Timeout.Infinite);
                    }

                    return result;
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Finishes the operation
        /// </summary>
        public CommunicationResult EndReceive()
        {
            try
            {
                lock (_timerLock)
                {
                    if (!_disposed)
                    {
                        // Disarms the timer so a timeout cannot fire after an explicit end.
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                        return _udpCommunication.EndReceive();
                    }
                    else
                    {
                        return CommunicationResult.Closed;
                    }
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Releases resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the objects
        /// </summary>
        /// <param name="disposing">True for called from Dispose() or False for called from Finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            // From the finalizer only the flag is set. The timer and inner communication are left
            // alone because they may already be finalized.
            if (disposing)
            {
                lock (_timerLock)
                {
                    if (_timer != null)
                    {
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                        _timer.Dispose();
                        _timer = null;
                    }

                    if (_udpCommunication != null)
                    {
                        _udpCommunication.Dispose();
                    }
                    _disposed = true;
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Takes and clears the error under the lock, then raises the event outside it.
        /// </summary>
        private void ReportError()
        {
            CommunicationErrorEventArgs error;
            lock (_errorLock)
            {
                error = _error;
                _error = null;
            }

            if (error != null && ErrorOccurred != null)
            {
                ErrorOccurred(this, error);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. EndReceive stops the timer and the receive, and raises any
        /// error, before the timeout action sees RemoteIPAddress.
        /// </summary>
        private void _timer_Timeout(object obj)
        {
            LogAccessor.Log.Info("<UDP> Timed out");
            EndReceive();
            if (_timeoutAction != null)
            {
                _timeoutAction(RemoteIPAddress);
            }
        }

        private void _communication_ErrorOccurred(object sender, CommunicationErrorEventArgs e)
        {
            lock (_errorLock)
            {
                // Only the last error of a call is kept. An earlier one is overwritten.
                _error = e;
            }
        }
    }
}
