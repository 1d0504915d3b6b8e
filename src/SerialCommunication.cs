/*
 * Wraps a serial port, opened and closed through SrSerialProtocol, as an ICommunication. It offers
 * blocking send and receive, polling receives on their own threads, and a chain of BeginRead calls
 * that passes framed packets to a callback. _serialLock guards the handle, the stream, the reader
 * and the pending-read state. _actionLock pairs callback replacement with frame delivery.
 * _beginEvent is set while no BeginRead callback is outstanding: BeginReceive waits on it before
 * starting a read, and Close and EndReceive wait on it after stopping one. Each failure passes
 * through HandleResult, which stores LastError, logs it and raises ErrorOccurred.
 */
using Keyence.AR.DiagnosticsLog;
using Keyence.AR.SrSerialProtocolApi;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Keyence.AR.Communication
{
    internal class SerialCommunication : ICommunication, IDisposable
    {
        #region Constants

        /// <summary>
        /// Size of the buffer given to each BeginRead and of the scratch buffer ClearBuffer drains
        /// into.
        /// </summary>
        private const int BUFFERSIZE = 1024;

        /// <summary>
        /// Poll period in milliseconds of both ReceiveAsync loops, and the step by which their
        /// remaining timeout is counted down.
        /// </summary>
        private const int TIMEOUT_CHECK_INTERVAL = 10;

        // Timeout for BeginReceive\EndReceive command waits until previous BeginReceive is done.
        private const int TIMEOUT_BEGIN_TRIAL = 2000;

        /// <summary>
        /// Longest wait, in milliseconds, in Close and EndReceive for a pending read's callback to
        /// set _beginEvent; on expiry Close only logs and EndReceive returns Timeout.
        /// </summary>
        private const int TIMEOUT_END_TRIAL = 5000;

        #endregion Constants

        #region Fields

        /// <summary>
        /// -1 means no port is open; IsOpen, ReceiveBase and Close all test this value.
        /// </summary>
        private int _serialHandle = -1;

        /// <summary>
        /// Stream over the open handle, or null when closed; Send, Receive and the receive loops
        /// treat null as Closed.
        /// </summary>
        private Stream _serialStream;

        /// <summary>
        /// Frames incoming bytes and keeps data between calls, so a frame can already be waiting
        /// before the port has new bytes.
        /// </summary>
        private CommunicationReader _reader = new CommunicationReader();

        /// <summary>
        /// Held around every use of the handle, the stream, the reader, _receiving and _readResult;
        /// Monitor locks are reentrant, so DataAvailable and ReceiveBase can take it again while a
        /// caller holds it.
        /// </summary>
        private object _serialLock = new object();

        /// <summary>
        /// Taken by BeginReceive to swap the callback and by ReadBuffer around each frame it
        /// delivers, so a frame goes wholly to one callback.
        /// </summary>
        private object _actionLock = new object();

        /// <summary>
        /// Callback set by BeginReceive and cleared by InnerEndReceive; while it is null, completed
        /// reads are not passed to the reader and their bytes are dropped.
        /// </summary>
        private Action<byte[]> _actionCallBack;

        /// <summary>
        /// The pending BeginRead, or null when none was started since Open or InnerEndReceive
        /// dropped it.
        /// </summary>
        private IAsyncResult _readResult;

        /// <summary>
        /// True from the start of a BeginRead until its completion callback runs, or until a start
        /// attempt throws.
        /// </summary>
        private bool _receiving;

        private bool _disposed;

        /// <summary>
        /// Milliseconds; a negative value makes the ReceiveAsync loops wait without limit.
        /// </summary>
        private int _timeout;

        // Handle asyn reception end synchronization
        private ManualResetEvent _beginEvent = new ManualResetEvent(false);

        #endregion Fields

        #region events

        /// <summary>
        /// Raised by HandleResult for each failed result, on whatever thread produced it: a caller,
        /// a ReceiveAsync thread or a read completion.
        /// </summary>
        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        #endregion events

        #region Constructor

        // Constructor
        public SerialCommunication()
        {
            // With -1, ReceiveAsync waits for data without limit.
            this.Timeout = -1;
            this.LastError = CommunicationResult.Success;
        }
        #endregion

        #region Properties
        public bool IsOpen
        {
            // Only the handle is tested, so a port whose stream could not be created after a
            // successful open still counts as open.
            get { return this._serialHandle != -1; }
        }

        // Port number (COM1, COM2, ...)
        public string Port { set; get; }

        // Endpoint (D-sub)
        public SrSerialOpenType EndPoint { set; get; }

        // Get Stream(Writer/Reader) for test(unit test)
        public Stream Stream { get { return _serialStream; } }

        // Timeout [msec]
        public int Timeout
        {
            // The value is kept even when no stream exists yet; Open copies it onto the stream it
            // creates.
            set
            {
                this._timeout = value;

                // If the stream is disposed or refuses the setting, the exception is swallowed and
                // the stored value still stands.
                lock (this._serialLock)
                {
                    try
                    {
                        if (this._serialStream != null)
                        {
                            this._serialStream.WriteTimeout = this._timeout;
                            this._serialStream.ReadTimeout = this._timeout;
                        }
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (InvalidOperationException) { return; }
                }
            }
            get { return _timeout; }
        }

        /// <summary>
        /// This property and the four below only forward to the reader, so they change how
        /// ReadStream, RegisterBuffer and ReadBuffer frame data; nothing here checks their values.
        /// </summary>
        internal bool UseFormatLength
        {
            set
            {
                _reader.UseFormatLength = value;
            }
            get
            {
                return _reader.UseFormatLength;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal int FormatLengthBlockSize
        {
            set
            {
                _reader.FormatLengthBlockSize = value;
            }
            get
            {
                return _reader.FormatLengthBlockSize;
            }
        }

        internal bool UseCheckSum
        {
            set
            {
                _reader.UseCheckSum = value;
            }
            get
            {
                return _reader.UseCheckSum;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal int CheckSumBlockSize
        {
            set
            {
                _reader.CheckSumBlockSize = value;
            }
            get
            {
                return _reader.CheckSumBlockSize;
            }
        }

        internal int MaxDataLength
        {
            set
            {
                _reader.MaxDataLength = value;
            }
            get
            {
                return _reader.MaxDataLength;
            }
        }

        public CommunicationResult LastError { get; private set; }

        /// <summary>
        /// True when the reader already holds data, otherwise when ReadWait, called with 0 as its
        /// second argument, returns 0; both receive loops and ClearBuffer rely on it.
        /// </summary>
        private bool DataAvailable
        {
            get
            {
                lock (this._serialLock)
                {
                    if (_reader.BufferAvailable)
                    {
                        return true;
                    }
                    // This is reached only when the reader has nothing buffered, so buffered
                    // frames are served without touching the port.
                    return SrSerialProtocol.ReadWait(this._serialHandle, 0) == 0;
                }
            }
        }

        #endregion Properties

        #region Public methods

        public CommunicationResult Open()
        {
            // Checked under the lock so a second Open on an open port returns AlreadyOpen without
            // touching the handle.
            lock (this._serialLock)
            {
                if (this.IsOpen)
                {
                    return CommunicationResult.AlreadyOpen;
                }
            }

            // Stays OpenFailed unless SrSerialProtocol.Open returns a handle other than -1.
            CommunicationResult result = CommunicationResult.OpenFailed;

            try
            {
                lock (this._serialLock)
                {
                    // A new connection starts with no recorded error and no pending read from the
                    // old one.
                    this.LastError = CommunicationResult.Success;

                    this._readResult = null;
                    this._serialHandle = SrSerialProtocol.Open(this.Port, this.EndPoint);

                    if (this._serialHandle != -1)
                    {
                        result = CommunicationResult.Success;
                    }
                }
            }
            finally
            {
                // CommunicationResult tests true on success; HandleResult relies on the same test.
                if (result)
                {
                    try
                    {
                        this._serialStream = new SerialStream(this._serialHandle);

                        if (this._serialStream != null)
                        {
                            // Applies a Timeout set before the port was opened.
                            this._serialStream.WriteTimeout = this.Timeout;
                            this._serialStream.ReadTimeout = this.Timeout;
                        }

                        // Set here so the first BeginReceive after Open does not wait for a read
                        // that never started.
                        this._beginEvent.Set();
                    }
                    catch (ObjectDisposedException) { result = CommunicationResult.Closed; }
                    catch (InvalidOperationException) { result = CommunicationResult.Closed; }
                }
                else
                {
                    // Resets the handle and reports OpenFailed through HandleResult; a stream
                    // failure after a successful open is returned as Closed.
                    this._serialHandle = -1;
                    this.HandleResult(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Close COM port
        /// </summary>
        /// <returns>(Success/Failed)</returns>
        public CommunicationResult Close()
        {
            // Read before closing so the wait below happens only when a port was open; closing an
            // already closed port returns at once.
            bool isopen = this._serialHandle != -1;
            try
            {
                lock (this._serialLock)
                {
                    // A plain Close flushes pending output first; the forced overload skips that.
                    return this.Close(false);
                }
            }
            finally
            {
                // Make sure to finish closing BeginReceive before allowing reconnects.
                if (isopen && !this._beginEvent.WaitOne(TIMEOUT_END_TRIAL))
                {
                    LogAccessor.Log.Verbose("<RS-232C> EndReceive Failed on Close");
                }
            }
        }

        /// <summary>
        /// Stops receiving, closes the stream, then closes the handle; the handle becomes -1
        /// whatever SrSerialProtocol.Close returns.
        /// </summary>
        internal CommunicationResult Close(bool force)
        {
            // Cleared first so a later BeginReceive is not skipped as already receiving.
            this._receiving = false;

            if (this._serialHandle != -1)
            {
                if (!force)
                {
                    try
                    {
                        // A flush failure is only logged; closing continues.
                        this._serialStream.Flush();
                    }
                    catch (IOException e)
                    {
                        LogAccessor.Log.Warn("<RS-232C>Failed flushing before close. {0}", e.ToString());
                    }
                }

                // Detaches the callback and stops any pending read from re-arming before the
                // stream it uses is closed.
                this.InnerEndReceive();

                if (this._serialStream != null)
                {
                    this._serialStream.Close();
                    this._serialStream = null;
                }

                SrSerialReturnType result = (SrSerialReturnType)SrSerialProtocol.Close(this._serialHandle);

                this._serialHandle = -1;

                // Only Disconnect changes the result, to Closed; IllegalOperation and OtherError
                // are logged and still return Success.
                switch (result)
                {
                    case 0:
                        {
                            LogAccessor.Log.Info("<RS-232C>Closed connection");
                            break;
                        }
                    case SrSerialReturnType.Disconnect:
                        {
                            return CommunicationResult.Closed;
                        }
                    case SrSerialReturnType.IllegalOperation:
                    case SrSerialReturnType.OtherError:
                        {
                            LogAccessor.Log.Warn("<RS-232C>Failed closing");
                            break;
                        }
                }
            }

            return CommunicationResult.Success;
        }

        /// <summary>
        /// Writes size bytes from the start of data under the lock and flushes them at once.
        /// </summary>
        public CommunicationResult Send(byte[] data, int size)
        {
            CommunicationResult result = CommunicationResult.Success;

            try
            {
                lock (this._serialLock)
                {
                    // A closed port gives Closed without writing anything.
                    if (this.Stream != null)
                    {
                        this.Stream.Write(data, 0, size);
                        this.Stream.Flush();
                    }
                    else
                    {
                        result = CommunicationResult.Closed;
                    }
                }

                if (result)
                {
                    // Logged only after a write and flush that did not throw.
                    LogAccessor.Log.Verbose("<RS-232C>Sent: {0}", BinaryTransformer.GetString(data, 0, size));
                }
            }
            catch (ArgumentNullException)
            {
                return this.HandleResult(CommunicationResult.SendFailed);
            }
            catch (ArgumentOutOfRangeException)
            {
                return this.HandleResult(CommunicationResult.SendFailed);
            }
            catch (ArgumentException)
            {
                return this.HandleResult(CommunicationResult.SendFailed);
            }
            catch (NotSupportedException)
            {
                return this.HandleResult(CommunicationResult.SendFailed);
            }
            catch (ObjectDisposedException)
            {
                return this.HandleResult(CommunicationResult.Closed);
            }
            catch (IOException)
            {
                return this.HandleResult(CommunicationResult.Closed);
            }

            return this.HandleResult(result);
        }

        public CommunicationResult Receive(out byte[] data)
        {
            // One frame through ReceiveBase; unlike ReceiveBase, a failure here is reported
            // through HandleResult.
            return this.HandleResult(this.ReceiveBase(out data));
        }

        /// <summary>
        /// Reads expectedSize bytes through the reader; it neither tests the handle nor catches
        /// exceptions, so those from ReadStream reach the caller.
        /// </summary>
        public CommunicationResult Receive(out byte[] data, int expectedSize)
        {
            CommunicationResult result = CommunicationResult.ReceiveFailed;

            lock (this._serialLock)
            {
                result = this._reader.ReadStream(this.Stream, out data, expectedSize);
            }

            if (result)
            {
                // Logs the bytes only when the read succeeds; a failure is reported through
                // HandleResult.
                LogAccessor.Log.Verbose("<RS-232C>Received: {0}", BinaryTransformer.GetString(data, 0, data.Length));
                return result;
            }

            return this.HandleResult(result);
        }

        /// <summary>
        /// Polls on a new thread and returns Success once the thread starts; the outcome arrives
        /// only through the two callbacks.
        /// </summary>
        public CommunicationResult ReceiveAsync(Action<byte[], IPEndPoint> receiveAction, Action<IPEndPoint> timeoutAction, bool expectResponse)
        {
            // The thread keeps the default foreground setting; with a negative Timeout it runs
            // until data arrives or the stream is gone.
            ThreadStart receiveThreadStart = new ThreadStart(() =>
              {
                  byte[] resultData = null;
                  CommunicationResult result = CommunicationResult.ReceiveFailed;

                  // Snapshot of Timeout; a change after the call does not affect this wait.
                  int remainingTimeout = this.Timeout;

                  while (true)
                  {
                      lock (this._serialLock)
                      {
                          // Checked on every pass, so a Close on another thread ends the loop with
                          // Closed.
                          if (this.Stream == null)
                          {
                              result = CommunicationResult.Closed;
                              break;
                          }

                          // Availability test and read happen under one lock, so no other reader
                          // or Close can take the data in between.
                          if (this.DataAvailable)
                          {
                              result = this.ReceiveBase(out resultData);
                              break;
                          }
                      }

                      // Tested after the data check, so a Timeout of 0 gives exactly one check
                      // before timing out.
                      if (remainingTimeout == 0)
                      {
                          result = CommunicationResult.Timeout;
                          break;
                      }

                      // A negative Timeout waits without limit: it is never counted down.
                      Thread.Sleep(remainingTimeout < 0 ? TIMEOUT_CHECK_INTERVAL : Math.Min(TIMEOUT_CHECK_INTERVAL, remainingTimeout));

                      // Example with Timeout 25: it sleeps 10, 10 and 5 ms, counting 25, 15, 5 and
                      // then 0, and the fourth check reports Timeout if nothing arrived.
                      remainingTimeout = remainingTimeout < 0 ? remainingTimeout : Math.Max(remainingTimeout - TIMEOUT_CHECK_INTERVAL, 0);
                  }

                  if (result)
                  {
                      // A serial port has no IP endpoint, so the endpoint is always null.
                      receiveAction.Invoke(resultData, null);
                  }
                  else
                  {
                      // Both timeout values count; other failures such as Closed call neither
                      // callback.
                      if (result == CommunicationResult.Timeout ||
                          result == CommunicationResult.Timeout_)
                      {
                          timeoutAction.Invoke(null);
                      }

                      // Failures are logged and raised only when a response is expected.
                      if (expectResponse)
                      {
                          this.HandleResult(result);
                      }
                  }
              });

            try
            {
                Thread thread = new Thread(receiveThreadStart);
                thread.Start();
            }
            catch (ArgumentNullException)
            {
                return this.HandleResult(CommunicationResult.ReceiveFailed);
            }
            catch (ThreadStateException)
            {
                return this.HandleResult(CommunicationResult.ReceiveFailed);
            }

            return CommunicationResult.Success;
        }

        /// <summary>
        /// Start receiving a request asynchronously
        /// </summary>
        /// <param name="exitAction">Notifier for exited status and received data when an error occurs or data are received</param>
        /// <param name="cancelRequested">Event triggering interruption of waiting to receive</param>
        /// <param name="expectResponse">Expects to receive a response. If not, errors are not outputted</param>
        /// <returns></returns>
        public CommunicationResult ReceiveAsync(Action<ExitStatus, byte[], IPEndPoint> exitAction, Func<bool> cancelRequested, bool expectResponse)
        {
            ThreadStart receiveThreadStart = new ThreadStart(() =>
              {
                  byte[] resultData = null;
                  CommunicationResult result = CommunicationResult.ReceiveFailed;

                  int remainingTimeout = this.Timeout;

                  while (true)
                  {
                      // Polled before the lock on each pass, so a cancel takes effect within one
                      // poll period; a cancel is not reported through HandleResult.
                      if (cancelRequested())
                      {
                          exitAction(ExitStatus.Canceled, null, null);
                          return;
                      }

                      lock (this._serialLock)
                      {
                          if (this.Stream == null)
                          {
                              result = CommunicationResult.Closed;
                              break;
                          }

                          if (this.DataAvailable)
                          {
                              result = this.ReceiveBase(out resultData);
                              break;
                          }
                      }

                      if (remainingTimeout == 0)
                      {
                          result = CommunicationResult.Timeout;
                          break;
                      }

                      // A negative Timeout waits without limit: it is never counted down.
                      Thread.Sleep(remainingTimeout < 0 ? TIMEOUT_CHECK_INTERVAL : Math.Min(TIMEOUT_CHECK_INTERVAL, remainingTimeout));

                      remainingTimeout = remainingTimeout < 0 ? remainingTimeout : Math.Max(remainingTimeout - TIMEOUT_CHECK_INTERVAL, 0);
                  }

                  if (result)
                  {
                      // Success delivers the frame with a null endpoint.
                      exitAction(ExitStatus.Received, resultData, null);
                  }
                  else
                  {
                      if (result == CommunicationResult.Timeout ||
                          result == CommunicationResult.Timeout_)
                      {
                          // A timeout is reported as ExitStatus.Timeout and never also as Error.
                          exitAction(ExitStatus.Timeout, null, null);
                      }

                      if (expectResponse)
                      {
                          this.HandleResult(result);
                      }

                      // A timeout was reported as Timeout above; every other failure is reported
                      // as Error, so exitAction runs once.
                      if (result != CommunicationResult.Timeout &&
                          result != CommunicationResult.Timeout_)
                      {
                          exitAction(ExitStatus.Error, null, null);
                      }
                  }
              });

            try
            {
                Thread thread = new Thread(receiveThreadStart);
                thread.Start();
            }
            catch (ArgumentNullException)
            {
                return this.HandleResult(CommunicationResult.ReceiveFailed);
            }
            catch (ThreadStateException)
            {
                return this.HandleResult(CommunicationResult.ReceiveFailed);
            }

            return CommunicationResult.Success;
        }

        /// <summary>
        /// Starts one asynchronous read whose completion registers data with the reader, delivers
        /// complete frames and re-arms itself; it returns once the read is started, not when data
        /// arrives.
        /// </summary>
        public CommunicationResult BeginReceive(Action<byte[]> action)
        {
            try
            {
                // waiting end of previous BeginReceive
                if (!this._beginEvent.WaitOne(TIMEOUT_BEGIN_TRIAL))
                {
                    return this.HandleResult(CommunicationResult.ReceiveFailed);
                }
                lock (this._actionLock)
                {
                    // Replaced under _actionLock so ReadBuffer never hands a frame to a callback
                    // that is half swapped.
                    this._actionCallBack = action;
                }
                // Frames the reader already holds are delivered next, to the new callback, before
                // any new read is started.
                LogAccessor.Log.Verbose("<RS-232C> Begin Receive");

                // Read Buffer if already received packets are exist
                this.ReadBuffer();

                CommunicationResult result = CommunicationResult.Success;

                lock (this._serialLock)
                {
                    // A read still in progress is left alone, and the call returns Success without
                    // starting another.
                    if (this._receiving || (this._readResult != null && !this._readResult.IsCompleted))
                    {
                        LogAccessor.Log.Verbose("<RS-232C> Already Receiving=>Skip Begin Receive");
                    }
                    else if (this.Stream == null)
                    {
                        result = CommunicationResult.Closed;
                        LogAccessor.Log.Verbose("<RS-232C> Connection is Closed=>Skip Begin Receive");
                    }
                    else
                    {
                        // Each read gets a fresh buffer, which the state object carries to the
                        // completion callback.
                        byte[] buffer = new byte[SerialCommunication.BUFFERSIZE];

                        SerialCommunicationState state = new SerialCommunicationState(buffer);

                        this._receiving = true;

                        // _receiving is set before the call, so the exception handlers below can
                        // clear it when the read cannot start.
                        this._readResult = this.Stream.BeginRead(
                            buffer,
                            0,
                            buffer.Length,
                            this._serialStream_Received,
                            state);

                        // set handshake endhandle
                        this._beginEvent.Reset();
                    }
                }
                return this.HandleResult(result);
            }
            catch (IOException)
            {
                this._receiving = false;
                return this.HandleResult(CommunicationResult.Closed);
            }
            catch (ObjectDisposedException)
            {
                this._receiving = false;
                return this.HandleResult(CommunicationResult.Closed);
            }
            catch (ArgumentException)
            {
                this._receiving = false;
                return this.HandleResult(CommunicationResult.ReceiveFailed);
            }
            catch (NotSupportedException)
            {
                this._receiving = false;
                return this.HandleResult(CommunicationResult.Closed);
            }
            catch (InvalidOperationException)
            {
                this._receiving = false;
                return this.HandleResult(CommunicationResult.Closed);
            }
        }

        /// <summary>
        /// Forwards to the reader, which uses these pairs to delimit frames.
        /// </summary>
        public void AddHeaderTerminator(byte[] header, byte[] terminator)
        {
            _reader.AddHeaderTerminator(header, terminator);
        }

        public void CleanHeaderTermiators()
        {
            _reader.CleanHeaderTermiators();
        }

        /// <summary>
        /// Completion of a BeginRead started in BeginReceive. It registers the bytes read, delivers
        /// complete frames and, unless InnerEndReceive cleared Continue, starts the next read.
        /// </summary>
        private void _serialStream_Received(IAsyncResult result)
        {
            CommunicationResult communicationresult = CommunicationResult.Success;
            SerialCommunicationState state = (SerialCommunicationState)result.AsyncState;

            try
            {
                try
                {
                    int bytesread = 0;
                    lock (this._serialLock)
                    {
                        // Cleared before anything else so the BeginReceive at the end can start a
                        // new read.
                        this._receiving = false;
                        if (this.Stream == null)
                        {
                            // The stream was closed meanwhile; this return reports nothing, as the
                            // result is still Success.
                            return;
                        }
                        bytesread = this.Stream.EndRead(result);
                        // A read of 0 bytes is taken as the link closing and reported as Closed by
                        // the outer finally.
                        if (bytesread == 0)
                        {
                            LogAccessor.Log.Verbose("<RS-232C>Connection closed by remote device");
                            communicationresult = CommunicationResult.Closed;
                            return;
                        }

                        if (this._actionCallBack != null)
                        {
                            byte[] buffer = state.GetData();
                            LogAccessor.Log.Verbose("<RS-232C>Packet: {0}", BinaryTransformer.GetString(buffer, 0, bytesread, Encoding.ASCII));

                            // A failed registration is kept as the result, and the check after
                            // this try then returns without delivering frames or re-arming.
                            communicationresult = this._reader.RegisterBuffer(buffer, bytesread);
                        }
                    }
                }
                catch (ArgumentNullException)
                {
                    communicationresult = CommunicationResult.ReceiveFailed;
                    return;
                }
                catch (ArgumentException)
                {
                    communicationresult = CommunicationResult.ReceiveFailed;
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                finally
                {
                    // Runs on every way out of the inner try, including its returns and an
                    // IOException from EndRead, so code waiting on _beginEvent is released before
                    // frames are delivered.
                    this._beginEvent.Set();
                }
                if (!communicationresult)
                {
                    return;
                }

                // Delivered outside _serialLock; ReadBuffer takes _actionLock for each frame.
                this.ReadBuffer();

                // Continue async receive
                if (state.Continue)
                {
                    // Uses the callback current at this point, which BeginReceive may have
                    // replaced since the read started.
                    this.BeginReceive(this._actionCallBack);
                }
            }
            catch (IOException)
            {
                // Continue async receive
                if (state.Continue)
                {
                    this.BeginReceive(this._actionCallBack);
                }
                else
                {
                    communicationresult = CommunicationResult.Closed;
                }
            }
            finally
            {
                // Reports any failure set above; a Success result passes through unreported.
                this.HandleResult(communicationresult);
            }
        }

        /// <summary>
        /// Stops the receive loop, then waits up to 5000 ms for a pending read's callback; if
        /// nothing was pending since Open or the last completion, the event is already set and it
        /// returns at once.
        /// </summary>
        public CommunicationResult EndReceive()
        {
            CommunicationResult result = this.InnerEndReceive();

            if (!this._beginEvent.WaitOne(TIMEOUT_END_TRIAL))
            {
                LogAccessor.Log.Verbose("<RS-232C> End Receive Failed");
                return CommunicationResult.Timeout;
            }

            return result;
        }

        /// <summary>
        /// Detaches the callback and marks any pending read not to continue, without calling
        /// EndRead or waiting; Close and EndReceive call it.
        /// </summary>
        internal CommunicationResult InnerEndReceive()
        {
            try
            {
                lock (_serialLock)
                {
                    this._actionCallBack = null;

                    // If asynchronous receiving is paused, don't execute stream.EndRead.
                    // When executed, it doesn't return until sudden receiving of data.
                    if (this._readResult == null)
                    {
                        return CommunicationResult.Success;
                    }
                    // A read whose wait handle is null is just forgotten.
                    if (this._readResult.AsyncWaitHandle == null)
                    {
                        this._readResult = null;
                        return CommunicationResult.Success;
                    }

                    ((SerialCommunicationState)_readResult.AsyncState).Continue = false;
                    // The read's state object keeps Continue false, so its callback, if it still
                    // runs, does not start another read.
                    this._readResult.AsyncWaitHandle.Close();
                    this._readResult = null;
                }

                LogAccessor.Log.Verbose("<RS-232C> End Receive");
                return CommunicationResult.Success;
            }
            catch (ObjectDisposedException)
            {
                // Since the connection is already closed, you don't have to execute stream.EndRead.
                return CommunicationResult.Success;
            }
        }

        /// <summary>
        /// Forwards to the reader with the same arguments.
        /// </summary>
        public byte[] GetRawData(byte[] data, int dataSize)
        {
            return _reader.GetRawData(data, dataSize);
        }

        /// <summary>
        /// Empties the reader's buffers, then drains whatever the port currently reports as
        /// available; a frame the reader held therefore does not start a read that waits for more.
        /// The loop body is empty because the condition does the reading. It stops when no data is
        /// available or a read returns 0. Exceptions only end the draining.
        /// </summary>
        public void ClearBuffer()
        {
            // Holds _serialLock throughout, so no receive can take bytes between clearing the
            // reader and draining the port.
            lock (this._serialLock)
            {
                _reader.CleanBuffers();
                if (this.Stream != null)
                {
                    byte[] buffer = new byte[SerialCommunication.BUFFERSIZE];

                    try
                    {
                        do
                        {
                            // do nothing
                        } while (this.DataAvailable &&
                            this.Stream.Read(buffer, 0, SerialCommunication.BUFFERSIZE) != 0);
                    }
                    catch (ArgumentNullException) { }
                    catch (ArgumentOutOfRangeException) { }
                    catch (ArgumentException) { }
                    catch (IOException) { }
                    catch (NotSupportedException) { }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                    catch (NullReferenceException) { }
                }
            }
        }

        /// <summary>
        /// Fills list through SrSerialProtocol.GetComList; any negative return counts as failure.
        /// </summary>
        public static bool GetAvailablePorts(ICollection<string> list)
        {
            return 0 <= SrSerialProtocol.GetComList(list);
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Passes false, so a finalizer only marks the object disposed and never closes the port.
        /// </summary>
        ~SerialCommunication()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Closes the port once; repeated calls do nothing after the first.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
        protected void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                // Close can block for up to 5000 ms while waiting for a pending read's callback.
                this.Close();
            }

            this._disposed = true;
        }
        #endregion IDisposable Support

        #region Private methods

        /// <summary>
        /// Reads one frame through the reader. It returns failures without HandleResult, and maps a
        /// SocketException to a result built from its error code.
        /// </summary>
        private CommunicationResult ReceiveBase(out byte[] data)
        {
            CommunicationResult result = CommunicationResult.ReceiveFailed;
            data = null;

            try
            {
                lock (this._serialLock)
                {
                    // A closed handle gives Closed without touching the reader or stream.
                    if (this._serialHandle == -1)
                    {
                        result = CommunicationResult.Closed;
                    }
                    else
                    {
                        result = this._reader.ReadStream(this.Stream, out data);
                    }
                }
            }
            catch (SocketException e)
            {
                result = new CommunicationResult(e.ErrorCode);
            }
            catch (ObjectDisposedException)
            {
                result = CommunicationResult.Closed;
            }

            if (result)
            {
                LogAccessor.Log.Verbose("<RS-232C>Received: {0}", BinaryTransformer.GetString(data, 0, data.Length));
                return result;
            }

            // Don't use HandleResult : Since errors are not normally created, there is no need to log.
            return result;
        }

        /// <summary>
        /// Delivers every complete frame the reader holds until its ReadBuffer returns false; a
        /// null frame is skipped and the loop goes on.
        /// </summary>
        private void ReadBuffer()
        {
            while (true)
            {
                // Taken once per frame, so BeginReceive can swap the callback between two frames;
                // the callback runs under this lock.
                lock (_actionLock)
                {
                    byte[] data;
                    if (!_reader.ReadBuffer(out data))
                    {
                        break;
                    }
                    if (data != null)
                    {
                        LogAccessor.Log.Verbose("<RS-232C>Received: {0}", BinaryTransformer.GetString(data, 0, data.Length));
                        try
                        {
                            if (this._actionCallBack != null)
                            {
                                this._actionCallBack(data);
                            }
                        }
                        // Catch because of dipose error occurred contingently when disconnection?
                        catch (NullReferenceException)
                        {
                            LogAccessor.Log.Verbose("<RS-232C>ReadBuffer aborted (null action)");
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
        /// Success passes through untouched; a failure becomes LastError, is logged at Info level
        /// and raises ErrorOccurred on the calling thread before it is returned.
        /// </summary>
        private CommunicationResult HandleResult(CommunicationResult result)
        {
            if (result)
            {
                return result;
            }

            this.LastError = result;

            LogAccessor.Log.Info(result.GetDebugInfo());
            if (this.ErrorOccurred != null)
            {
                this.ErrorOccurred(this, new CommunicationErrorEventArgs(CommunicationProtocol.SerialPort, result));
            }

            return result;
        }
        #endregion Private methods

        /// <summary>
        /// State passed through BeginRead: the read buffer and whether the completion callback
        /// should start another read.
        /// </summary>
        private class SerialCommunicationState
        {
            private byte[] _data;
            /// <summary>
            /// True when created; only InnerEndReceive sets it false, which ends the read chain at
            /// its next completion.
            /// </summary>
            public bool Continue { get; set; }

            public SerialCommunicationState(byte[] data)
            {
                this._data = data;
                this.Continue = true;
            }

            public byte[] GetData()
            {
                return this._data;
            }
        }
    }
}
