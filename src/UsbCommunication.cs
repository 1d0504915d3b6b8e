/*
 * Wraps a USB adapter port, opened through SrUsbAdapter, as a stream-based link. Open gets a port
 * handle and builds a UsbStream over it, and Send writes and flushes that stream. Three receive
 * paths parse frames through one shared CommunicationReader: the blocking Receive overloads, the
 * polling ReceiveAsync worker threads, and BeginReceive's chain of asynchronous reads, each of
 * whose completions may start the next. _usbLock guards the port, stream, reader and pending read,
 * and _actionLock orders frame delivery to the callback. Failures pass through HandleResult, which
 * stores LastError and raises ErrorOccurred.
 */
#define CODE_ANALYSIS

using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Net;

using Keyence.AR.SrUsbAdapterApi;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// Open must succeed before the receive and send paths find a stream. Close, EndReceive and
    /// Dispose end any pending chained read, and they may block for a few seconds while its
    /// completion runs.
    /// </summary>
    internal class UsbCommunication : ICommunication, IDisposable
    {
        /// <summary>
        /// Buffer size
        /// </summary>
        private const int BUFFERSIZE = 1024;

        /// <summary>
        /// Polling step in ms for the ReceiveAsync worker loops, and the upper bound on how long
        /// each sleep lasts.
        /// </summary>
        private const int TIMEOUT_CHECK_INTERVAL = 10;
        /// <summary>
        /// Time in ms that BeginReceive waits for _beginEvent before it gives up with
        /// ReceiveFailed.
        /// </summary>
        private const int TIMEOUT_BEGIN_TRIAL = 2000;
        /// <summary>
        /// Time in ms that EndReceive and Close wait for a pending read's completion to set
        /// _beginEvent.
        /// </summary>
        private const int TIMEOUT_END_TRIAL = 5000;

        /// <summary>
        /// Adapter handle; -1 means no port is open, which IsOpen, Close(bool) and ReceiveBase all
        /// test.
        /// </summary>
        private int _usbPort = -1;
        private Stream _usbStream;
        /// <summary>
        /// Holds partly received bytes, header and terminator pairs and framing settings. Every
        /// receive path reads from this same instance.
        /// </summary>
        private CommunicationReader _reader = new CommunicationReader();
        private object _usbLock = new object();
        private object _actionLock = new object();
        /// <summary>
        /// Target of the BeginReceive chain. InnerEndReceive clears it, and a completion that finds
        /// it null registers no bytes with the reader.
        /// </summary>
        private Action<byte[]> _actionCallBack = null;
        /// <summary>
        /// The pending BeginRead. While it is non-null and not completed, BeginReceive starts no
        /// second read.
        /// </summary>
        private IAsyncResult _readResult = null;
        /// <summary>
        /// Starts unset, is set by a successful Open and by the end of every read completion, and
        /// is reset right after each BeginRead. A set event therefore means no chained read is in
        /// flight.
        /// </summary>
        private ManualResetEvent _beginEvent = new ManualResetEvent(false);
        /// <summary>
        /// True from BeginRead until its completion starts; Close(bool) and a failed BeginReceive
        /// also clear it.
        /// </summary>
        private bool _receiving = false;
        private bool _disposed = false;
        private int _timeout;

        public UsbCommunication()
        {
            // A negative Timeout makes the ReceiveAsync loops wait without limit. Open copies this
            // value onto each new stream.
            Timeout = -1;
            // LastError reads Success until HandleResult stores a failure; Open resets it.
            LastError = CommunicationResult.Success;
        }

        public bool IsOpen
        {
            get
            {
                return _usbPort != -1;
            }
        }

        public UsbDeviceType Device
        {
            get;
            set;
        }

        public SrUsbOpenType Port
        {
            get;
            set;
        }

        public Stream Stream
        {
            get
            {
                return _usbStream;
            }
        }

        /// <summary>
        /// Gets or sets the timeout value in ms while sending or receiving packets
        /// </summary>
        public int Timeout
        {
            get
            {
                return _timeout;
            }

            set
            {
                _timeout = value;
                // The value is stored even while no stream exists, and Open applies it later. If
                // the stream is already disposed or refuses the change, the error is ignored but
                // the stored value stays.
                lock (_usbLock)
                {
                    try
                    {
                        if (_usbStream != null)
                        {
                            _usbStream.WriteTimeout = _timeout;
                            _usbStream.ReadTimeout = _timeout;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// These framing options are only forwarded to the reader, so they act on every later parse
        /// done by any receive path.
        /// </summary>
        internal bool UseFormatLength
        {
            get
            {
                return _reader.UseFormatLength;
            }

            set
            {
                _reader.UseFormatLength = value;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal int FormatLengthBlockSize
        {
            get
            {
                return _reader.FormatLengthBlockSize;
            }

            set
            {
                _reader.FormatLengthBlockSize = value;
            }
        }

        internal bool UseCheckSum
        {
            get
            {
                return _reader.UseCheckSum;
            }

            set
            {
                _reader.UseCheckSum = value;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal int CheckSumBlockSize
        {
            get
            {
                return _reader.CheckSumBlockSize;
            }

            set
            {
                _reader.CheckSumBlockSize = value;
            }
        }

        internal int MaxDataLength
        {
            get
            {
                return _reader.MaxDataLength;
            }

            set
            {
                _reader.MaxDataLength = value;
            }
        }

        public CommunicationResult LastError
        {
            get;
            private set;
        }

        private bool DataAvailable
        {
            get
            {
                // Callers already hold _usbLock, and Monitor locks can be re-entered by the same
                // thread. Bytes the reader still buffers count as available without asking the
                // port.
                lock (_usbLock)
                {
                    if (_reader.BufferAvailable)
                    {
                        return true;
                    }

                    // ReadWait is asked with a wait of 0, and the code treats a return of 0 as
                    // data being ready on the port.
                    return SrUsbAdapter.ReadWait(_usbPort, 0) == 0;
                }
            }
        }

        /// <summary>
        /// Occurs when an error occurred. Notify the error state of the connection.
        /// </summary>
        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Opens the connection
        /// </summary>
        /// <returns>Communication Result</returns>
        public CommunicationResult Open()
        {
            lock (_usbLock)
            {
                // A second Open on an open port returns AlreadyOpen and leaves the port, stream
                // and LastError unchanged.
                if (IsOpen)
                {
                    return CommunicationResult.AlreadyOpen;
                }
            }

            // Starts as OpenFailed. If the adapter returns -1 or throws, the finally block sees a
            // failure, resets the handle and reports it, and any exception then still propagates.
            var result = CommunicationResult.OpenFailed;
            try
            {
                lock (_usbLock)
                {
                    LastError = CommunicationResult.Success;
                    _readResult = null;
                    // Any handle other than -1 counts as success.
                    _usbPort = SrUsbAdapter.Open(Device, Port);
                    if (_usbPort != -1)
                    {
                        result = CommunicationResult.Success;
                    }
                }
            }
            finally
            {
                // The stream is built in the finally block only after success. The stored Timeout
                // is applied to it for reads and writes.
                if (result)
                {
                    try
                    {
                        _usbStream = new UsbStream(_usbPort);
                        if (_usbStream != null)
                        {
                            _usbStream.WriteTimeout = Timeout;
                            _usbStream.ReadTimeout = Timeout;
                        }
                        // Marks that no read is pending, so the first BeginReceive after Open can
                        // proceed at once.
                        _beginEvent.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        // A failure while building the stream returns Closed without going through
                        // HandleResult.
                        result = CommunicationResult.Closed;
                    }
                    catch (InvalidOperationException)
                    {
                        result = CommunicationResult.Closed;
                    }
                }
                else
                {
                    _usbPort = -1;
                    HandleResult(result);
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the connection
        /// </summary>
        /// <returns>Communication Result</returns>
        public CommunicationResult Close()
        {
            // Read before Close(false) resets the handle. Only a port that was open makes Close
            // wait for a read completion; a timeout just logs and the return value stays the same.
            bool readAvailable = _usbPort != -1;
            try
            {
                lock (_usbLock)
                {
                    return Close(false);
                }
            }
            finally
            {
                if (readAvailable && !_beginEvent.WaitOne(TIMEOUT_END_TRIAL))
                {
                    LogAccessor.Log.Verbose("<USB> EndReceive Failed on Close");
                }
            }
        }

        /// <summary>
        /// Callers hold _usbLock. With force the flush is skipped. The handle becomes -1 whatever
        /// the adapter's close returns.
        /// </summary>
        internal CommunicationResult Close(bool force)
        {
            _receiving = false;

            if (_usbPort != -1)
            {
                if (!force)
                {
                    try
                    {
                        _usbStream.Flush();
                    }
                    catch (IOException exc)
                    {
                        LogAccessor.Log.Warn("<USB>Failed flushing before close. {0}", exc.ToString());
                    }
                }

                // The pending read is detached before the stream closes. Its completion then finds
                // Stream null and returns without chaining another read.
                InnerEndReceive();
                if (_usbStream != null)
                {
                    _usbStream.Close();
                    _usbStream = null;
                }
                // A return of 0 means Success and ErrorInvalidSerialNumber means Closed. The other
                // listed codes only log, and they, like any unlisted code, end as Success.
                SrUsbReturnType result = (SrUsbReturnType)SrUsbAdapter.Close(_usbPort);
                _usbPort = -1;                
                switch (result)
                {
                    case 0:
                        LogAccessor.Log.Info("<USB>Closed connection");
                        return CommunicationResult.Success;
                    case SrUsbReturnType.ErrorInvalidSerialNumber:
                        return CommunicationResult.Closed;
                    case SrUsbReturnType.ErrorNotOpened:
                    case SrUsbReturnType.ErrorNotInitialized:
                        LogAccessor.Log.Warn("<USB>Failed closing");
                        break;
                }
            }
            return CommunicationResult.Success;
        }

        /// <summary>
        /// Sends packet
        /// </summary>
        /// <param name="data">The data to be sent.</param>
        /// <param name="size">Specifies the length of the packet being sent</param>
        /// <returns>Communication Result</returns>
        public CommunicationResult Send(byte[] data, int size)
        {
            // With no stream the result is Closed. Argument and NotSupported exceptions map to
            // SendFailed, and disposed or IO exceptions map to Closed, each reported through
            // HandleResult.
            var result = CommunicationResult.Success;
            try
            {
                lock (_usbLock)
                {
                    if (Stream != null)
                    {
                        Stream.Write(data, 0, size);
                        Stream.Flush();
                    }
                    else
                    {
                        result = CommunicationResult.Closed;
                    }
                }

                if (result)
                {
                    // Logged after the lock is released, and only on success.
                    LogAccessor.Log.Verbose("<USB>Sent: {0}",
                        BinaryTransformer.GetString(data, 0, size));
                }
            }
            catch (ArgumentNullException) //packet == null
            {
                return HandleResult(CommunicationResult.SendFailed);
            }
            catch (ArgumentOutOfRangeException)//size must be >= 0 and <= packet.Length 
            {
                return HandleResult(CommunicationResult.SendFailed);
            }
            catch (ArgumentException)
            {
                return HandleResult(CommunicationResult.SendFailed);
            }
            catch (NotSupportedException)
            {
                return HandleResult(CommunicationResult.SendFailed);
            }
            catch (ObjectDisposedException)// This object was closed
            {
                return HandleResult(CommunicationResult.Closed);
            }
            catch (IOException)
            {
                return HandleResult(CommunicationResult.Closed);
            }
            return HandleResult(result);
        }

        /// <summary>
        /// Receives packet
        /// </summary>
        /// <param name="data">An array of type Byte that is to store received a packet.</param>
        /// <returns>Communication Result</returns>
        public CommunicationResult Receive(out byte[] data)
        {
            // Unlike the next overload, this one reports through HandleResult only on failure,
            // with ReceiveBase handling a closed port and socket or disposal exceptions.
            return HandleResult(ReceiveBase(out data));
        }

        /// <summary>
        /// Receives packet
        /// </summary>
        /// <param name="data">An array of type Byte that is to store received a packet.</param>
        /// <param name="expectedSize">Expected response size</param>
        /// <returns>Communication Result</returns>
        public CommunicationResult Receive(out byte[] data, int expectedSize)
        {
            // Unlike the overload above, this does not check the handle or catch exceptions, so a
            // null Stream reaches the reader as it is. Success returns without HandleResult, and a
            // failure is reported.
            var result = CommunicationResult.ReceiveFailed;
            lock (_usbLock)
            {
                result = _reader.ReadStream(Stream, out data, expectedSize);
            }

            if (result)
            {
                LogAccessor.Log.Verbose("<USB>Received: {0}",
                         BinaryTransformer.GetString(data, 0, data.Length));
                return result;
            }
            else
            {
                return HandleResult(result);
            }
        }

        /// <summary>
        /// Asynchronous receives the command response packet
        /// </summary>
        /// <param name="receiveAction">receive action</param>
        /// <param name="timeoutAction">timeout action</param>
        /// <param name="expectResponse">the expected response</param>
        /// <returns>Communication Result</returns>
        public CommunicationResult ReceiveAsync(Action<byte[], IPEndPoint> receiveAction, Action<IPEndPoint> timeoutAction, bool expectResponse)
        {
            // The work runs on a new thread, and this method returns Success as soon as that
            // thread starts. The real outcome arrives only through the callbacks.
            ThreadStart receiveThreadStart = new ThreadStart(() =>
            {
                byte[] data = null;
                var result = CommunicationResult.ReceiveFailed;
                int remainingTimeout = Timeout;
                while (true)
                {
                    // The stream check, the data check and the read share one lock acquisition, so
                    // no other path can take the data between check and read. Sleeping happens
                    // outside the lock.
                    lock (_usbLock)
                    {
                        if (Stream == null)
                        {
                            result = CommunicationResult.Closed;
                            break;
                        }
                        if (DataAvailable)
                        {
                            result = ReceiveBase(out data);
                            break;
                        }
                    }

                    // Example: with Timeout 35 the loop sleeps 10, 10, 10 and 5 ms, checks once
                    // more at 0 and then times out. A Timeout of zero checks once and then times
                    // out; a negative one waits without limit, so it is never counted down.
                    if (remainingTimeout == 0)
                    {
                        result = CommunicationResult.Timeout;
                        break;
                    }
                    Thread.Sleep(remainingTimeout < 0 ? TIMEOUT_CHECK_INTERVAL : Math.Min(TIMEOUT_CHECK_INTERVAL, remainingTimeout));
                    remainingTimeout = remainingTimeout < 0 ? remainingTimeout : Math.Max(remainingTimeout - TIMEOUT_CHECK_INTERVAL, 0);
                }

                // On Timeout or Timeout_ the timeoutAction gets null, since USB has no endpoint.
                // HandleResult runs only when expectResponse is true, so with false a failure
                // other than a timeout reaches neither callback.
                if (!result)
                {
                    if (result == CommunicationResult.Timeout ||
                        result == CommunicationResult.Timeout_)
                    {
                        timeoutAction(null);
                    }
                    if (expectResponse)
                    {
                        HandleResult(result);
                    }
                    return;
                }
                // The endpoint is null because a USB link has no IP peer.
                receiveAction(data, null);
            });

            try
            {
                Thread thread = new Thread(receiveThreadStart);
                thread.Start();
            }
            catch (ArgumentNullException)
            {
                return HandleResult(CommunicationResult.ReceiveFailed);
            }
            catch (System.Threading.ThreadStateException)
            {
                return HandleResult(CommunicationResult.ReceiveFailed);
            }
            return CommunicationResult.Success;
        }

        /// <summary>
        /// Asynchronous receives the command response packet
        /// </summary>
        /// <param name="exitAction">action to call upon exit</param>
        /// <param name="cancelRequested">callback to signal when cancellation is requested</param>
        /// <param name="expectResponse">the expected response</param>
        /// <returns>Communication Result</returns>
        public CommunicationResult ReceiveAsync(Action<ExitStatus, byte[], IPEndPoint> exitAction, Func<bool> cancelRequested, bool expectResponse)
        {
            // Same polling as the overload above, but every result goes through the single
            // exitAction, and cancelRequested is checked at the top of each pass, so about every
            // 10 ms.
            ThreadStart receiveThreadStart = new ThreadStart(() =>
            {
                byte[] data = null;
                var result = CommunicationResult.ReceiveFailed;
                int remainingTimeout = Timeout;

                while (true)
                {
                    // A cancel exits at once with Canceled and reports nothing through
                    // HandleResult.
                    if (cancelRequested())
                    {
                        exitAction(ExitStatus.Canceled, null, null);
                        return;
                    }

                    lock (_usbLock)
                    {
                        if (Stream == null)
                        {
                            result = CommunicationResult.Closed;
                            break;
                        }
                        if (DataAvailable)
                        {
                            result = ReceiveBase(out data);
                            break;
                        }
                    }

                    if (remainingTimeout == 0)
                    {
                        result = CommunicationResult.Timeout;
                        break;
                    }
                    Thread.Sleep(remainingTimeout < 0 ? TIMEOUT_CHECK_INTERVAL : Math.Min(TIMEOUT_CHECK_INTERVAL, remainingTimeout));
                    remainingTimeout = remainingTimeout < 0 ? remainingTimeout : Math.Max(remainingTimeout - TIMEOUT_CHECK_INTERVAL, 0);
                }

                if (!result)
                {
                    if (result == CommunicationResult.Timeout ||
                        result == CommunicationResult.Timeout_)
                    {
                        // A timeout is reported as Timeout alone; any other failure as Error
                        // below.
                        exitAction(ExitStatus.Timeout, null, null);
                    }
                    if (expectResponse)
                    {
                        HandleResult(result);
                    }

                    // Each worker thread thus calls exitAction once: Canceled, Timeout, Error or
                    // Received.
                    if (result != CommunicationResult.Timeout &&
                        result != CommunicationResult.Timeout_)
                    {
                        exitAction(ExitStatus.Error, null, null);
                    }
                    return;
                }
                exitAction(ExitStatus.Received, data, null);
            });

            try
            {
                Thread thread = new Thread(receiveThreadStart);
                thread.Start();
            }
            catch (ArgumentNullException)
            {
                return HandleResult(CommunicationResult.ReceiveFailed);
            }
            catch (System.Threading.ThreadStateException)
            {
                return HandleResult(CommunicationResult.ReceiveFailed);
            }
            return CommunicationResult.Success;
        }

        /// <summary>
        /// Receives the response from the device
        /// </summary>
        public CommunicationResult BeginReceive(Action<byte[]> action)
        {
            try
            {
                // Waits until no earlier read is in flight. Before any successful Open the event
                // is unset, so this waits the full 2 s and fails.
                if (!_beginEvent.WaitOne(TIMEOUT_BEGIN_TRIAL))
                {
                    return HandleResult(CommunicationResult.ReceiveFailed);
                }

                lock (_actionLock)
                {
                    // The callback is replaced on every call, even while a read is pending, so
                    // that read's frames go to the newest callback.
                    _actionCallBack = action;
                }
                LogAccessor.Log.Verbose("<USB> Begin Receive");
                // Frames the reader already holds are delivered before any new read starts.
                ReadBuffer();

                var result = CommunicationResult.Success;
                lock (_usbLock)
                {
                    // When a read is already pending the call is skipped and still returns
                    // Success.
                    if (_receiving || (_readResult != null && !_readResult.IsCompleted))
                    {
                        LogAccessor.Log.Verbose("<USB> Already Receiving=>Skip Begin Receive");
                    }
                    else if (Stream == null)
                    {
                        result = CommunicationResult.Closed;
                        LogAccessor.Log.Verbose("<USB> Connection is Closed=>Skip Begin Receive");
                    }
                    else
                    {
                        // A fresh 1024-byte buffer is used for each read. The state object carries
                        // it and the Continue flag to the completion.
                        var receiveData = new byte[BUFFERSIZE];
                        var state = new UsbCommunicationState(receiveData);
                        _receiving = true;
                        _readResult = Stream.BeginRead(receiveData, 0, receiveData.Length, _usbStream_Received, state);
                        // Marks a read as pending until _usbStream_Received sets the event again.
                        _beginEvent.Reset();
                    }
                }

                return HandleResult(result);
            }
            catch (IOException)
            {
                // Each failure clears _receiving so a later BeginReceive can start a new read.
                _receiving = false;
                return HandleResult(CommunicationResult.Closed);
            }
            catch (ObjectDisposedException)
            {
                _receiving = false;
                return HandleResult(CommunicationResult.Closed);
            }
            catch (ArgumentException)
            {
                _receiving = false;
                return HandleResult(CommunicationResult.ReceiveFailed);
            }
            catch (NotSupportedException)
            {
                _receiving = false;
                return HandleResult(CommunicationResult.Closed);
            }
            catch (InvalidOperationException)
            {
                _receiving = false;
                return HandleResult(CommunicationResult.Closed);
            }
        }

        /// <summary>
        /// Get the device count
        /// </summary>
        public static int GetDeviceCount(UsbDeviceType device)
        {
            return SrUsbAdapter.GetDeviceCount(device);
        }

        /// <summary>
        /// Get the device count
        /// </summary>
        public static int GetAllDeviceCount()
        {
            int count = 0;
            // Sums the count over every value defined in UsbDeviceType.
            foreach (UsbDeviceType device in Enum.GetValues(typeof(UsbDeviceType)))
            {
                count += GetDeviceCount(device);
            }
            return count;
        }

        /// <summary>
        /// Sets the header terminator pair used for reading packets
        /// </summary>
        /// <param name="header">Header</param>
        /// <param name="terminator">Terminator</param>
        public void AddHeaderTerminator(byte[] header, byte[] terminator)
        {
            _reader.AddHeaderTerminator(header, terminator);
        }

        /// <summary>
        /// Cleans all the header terminators
        /// </summary>
        public void CleanHeaderTermiators()
        {
            _reader.CleanHeaderTermiators();
        }

        /// <summary>
        /// Completion of a chained read. It ends the read under _usbLock, registers the bytes with
        /// the reader, delivers finished frames, and starts the next read while the state's
        /// Continue flag is still true.
        /// </summary>
        private void _usbStream_Received(IAsyncResult result)
        {
            var communicationResult = CommunicationResult.Success;

            var state = (UsbCommunicationState)result.AsyncState;
            try
            {
                try
                {
                    int size = 0;
                    lock (_usbLock)
                    {
                        _receiving = false;
                        if (Stream == null)
                        {
                            // After Close the stream is null. This return still sets the event,
                            // and the outer finally reports Success, which does nothing.
                            return;
                        }

                        size = Stream.EndRead(result);
                        // A read of 0 bytes is treated as the remote side closing, and the outer
                        // finally reports Closed.
                        if (size == 0)
                        {
                            LogAccessor.Log.Verbose("<USB>Connection closed by remote device");
                            communicationResult = CommunicationResult.Closed;
                            return;
                        }

                        // After EndReceive has cleared the callback, the received bytes are
                        // dropped rather than buffered.
                        if (_actionCallBack != null)
                        {
                            var receiveData = state.GetData();
                            LogAccessor.Log.Verbose("<USB>Packet: {0}",
                                BinaryTransformer.GetString(receiveData, 0, size, System.Text.Encoding.ASCII));

                            communicationResult = _reader.RegisterBuffer(receiveData, size);
                        }
                    }
                }
                catch (ArgumentNullException)
                {
                    communicationResult = CommunicationResult.ReceiveFailed;
                    return;
                }
                catch (ArgumentException)
                {
                    communicationResult = CommunicationResult.ReceiveFailed;
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                finally
                {
                    // Runs on every exit from the inner block, so Close, EndReceive and
                    // BeginReceive waiting on the event always wake.
                    _beginEvent.Set();
                }

                if (!communicationResult)
                {
                    return;
                }
                // Frames are delivered outside _usbLock, so a callback that sends or receives on
                // this object does not block that lock while it runs.
                ReadBuffer();

                if (state.Continue)
                {
                    // Re-arms through the public BeginReceive. The event is already set, so it
                    // does not wait, and any failure is reported there.
                    BeginReceive(_actionCallBack);
                }
            }
            catch (IOException)
            {
                // An IOException from EndRead re-arms the read while Continue holds; otherwise it
                // ends the chain as Closed.
                if (state.Continue)
                {
                    BeginReceive(_actionCallBack);
                }
                else
                {
                    communicationResult = CommunicationResult.Closed;
                }
            }
            finally
            {
                // Reports Closed or ReceiveFailed; a Success result passes through HandleResult
                // without any effect.
                HandleResult(communicationResult);
            }
        }

        /// <summary>
        /// Finishes the operation
        /// </summary>
        public CommunicationResult EndReceive()
        {
            // The wait lets a running completion finish. If it lasts past 5 s the result is
            // Timeout, which is not sent through HandleResult.
            var result = InnerEndReceive();
            if (!_beginEvent.WaitOne(TIMEOUT_END_TRIAL))
            {
                LogAccessor.Log.Verbose("<USB> End Receive Failed");
                return CommunicationResult.Timeout;
            }
            return result;
        }

        /// <summary>
        /// Detaches the pending read without waiting for it. Clearing Continue stops its completion
        /// from chaining a new read. Every path, including disposal, returns Success.
        /// </summary>
        internal CommunicationResult InnerEndReceive()
        {
            try
            {
                lock (_usbLock)
                {
                    _actionCallBack = null;
                    if (_readResult == null)
                    {
                        return CommunicationResult.Success;
                    }
                    if (_readResult.AsyncWaitHandle == null)
                    {
                        _readResult = null;
                        return CommunicationResult.Success;
                    }
                    ((UsbCommunicationState)_readResult.AsyncState).Continue = false;
                    _readResult.AsyncWaitHandle.Close();
                    _readResult = null;
                }
                LogAccessor.Log.Verbose("<USB> End Receive");
                return CommunicationResult.Success;
            }
            catch (ObjectDisposedException)
            {
                return CommunicationResult.Success;
            }
       }

        /// <summary>
        /// Gets the raw data from the given data
        /// </summary>
        public byte[] GetRawData(byte[] data, int dataSize)
        {
            return _reader.GetRawData(data, dataSize);
        }

        /// <summary>
        /// Clears the receive buffer
        /// </summary>
        public void ClearBuffer()
        {
            // _usbLock is held for the whole drain, so the receive paths wait until it ends.
            lock (_usbLock)
            {
                // The reader buffers are cleared first, so DataAvailable reports only the port and
                // a frame the reader held does not start a read that waits for more.
                _reader.CleanBuffers();
                if (Stream != null)
                {
                    byte[] data = new byte[BUFFERSIZE];

                    // Drains until no data is ready or a read returns 0. Every failure is ignored.
                    try
                    {
                        while (DataAvailable && Stream.Read(data, 0, BUFFERSIZE) != 0) ;
                    }
                    catch (ArgumentNullException)
                    {
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                    catch (NotSupportedException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Destructor of the instance
        /// </summary>
        ~UsbCommunication()
        {
            // The finalizer only marks the object disposed; it does not close the port.
            Dispose(false);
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
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
        protected void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Close may block for up to 5 s while a pending read completes.
                Close();
            }
            _disposed = true;
        }

        /// <summary>
        /// Shared by Receive and the ReceiveAsync workers. It does not call HandleResult, so each
        /// caller decides whether to report. A SocketException becomes a result built from its
        /// error code.
        /// </summary>
        private CommunicationResult ReceiveBase(out byte[] data)
        {
            var result = CommunicationResult.ReceiveFailed;
            data = null;
            try
            {
                lock (_usbLock)
                {
                    if (_usbPort == -1)
                    {
                        result = CommunicationResult.Closed;
                    }
                    else
                    {
                        result = _reader.ReadStream(Stream, out data);
                    }
                }
            }
            catch (System.Net.Sockets.SocketException exc)//thrown when shutting down client
            {
                result = new CommunicationResult(exc.ErrorCode);
            }
            catch (ObjectDisposedException)// This object was closed
            {
                result = CommunicationResult.Closed;
            }
            if (result)
            {
                LogAccessor.Log.Verbose("<USB>Received: {0}",
                   BinaryTransformer.GetString(data, 0, data.Length));
                return result;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Pulls complete frames from the reader until it reports none left. A true return with
        /// null data is skipped without delivery. Each frame is delivered inside _actionLock, so
        /// deliveries from different threads do not interleave and a callback swap in BeginReceive
        /// waits for the one running.
        /// </summary>
        private void ReadBuffer()
        {
            while (true)
            {
                lock (_actionLock)
                {
                    byte[] data;
                    if (!_reader.ReadBuffer(out data))
                    {
                        break;
                    }
                    if (data != null)
                    {
                        LogAccessor.Log.Verbose("<USB>Received: {0}",
                        BinaryTransformer.GetString(data, 0, data.Length));

                        try
                        {
                            if (_actionCallBack != null)
                            {
                                _actionCallBack(data);
                            }
                        }
                        catch (NullReferenceException)
                        {
                            LogAccessor.Log.Verbose("<USB>ReadBuffer aborted (null action)");
                            // A NullReferenceException or ObjectDisposedException from delivery
                            // ends the loop, so any later frames stay buffered for the next call.
                            break;
                        }
                        catch (ObjectDisposedException)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Success passes through untouched. A failure is stored in LastError, logged and raised
        /// through ErrorOccurred on the calling thread, which may be a worker or a read completion.
        /// The same result is returned so callers can return this call directly.
        /// </summary>
        private CommunicationResult HandleResult(CommunicationResult result)
        {
            if (result)
            {
                return result;
            }
            LastError = result;

            LogAccessor.Log.Info(result.GetDebugInfo());

            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new CommunicationErrorEventArgs(CommunicationProtocol.Usb, result));
            }
            return result;
        }

        /// <summary>
        /// State for one chained read: its buffer and the Continue flag. The flag starts true, and
        /// InnerEndReceive sets it to false.
        /// </summary>
        private class UsbCommunicationState
        {
            private byte[] _data;

            public bool Continue
            {
                get;
                set;
            }

            public UsbCommunicationState(byte[] data)
            {
                _data = data;
                Continue = true;
            }

            public byte[] GetData()
            {
                return _data;
            }
        }
    }
}
