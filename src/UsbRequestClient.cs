using System;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using Keyence.AR.SrSerialProtocolApi;
using Keyence.AR.SrUsbAdapterApi;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// Represents a client object that requests to Laser Marker.
    /// </summary>
    public class UsbRequestClient : ICancellableRequestClient
    {
        #region Member variables

        /// <summary>
        /// オブジェクト破棄済みか判定する
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Holds the most recent error recorded by UpdateState until ReportError hands it out once
        /// and clears it. Guarded by _errorLock.
        /// </summary>
        private CommunicationErrorEventArgs _error;

        /// <summary>
        /// Gets or sets USB Device type to use.
        /// You can connect to multiple devices simultaneously.
        /// Set a different value for each instance.
        /// </summary>
        public UsbDeviceType Device
        {
            get
            {
                return _usbCommandCommunication.Device;
            }
            set
            {
                // Both channels are set together so that command and data traffic go to the same
                // device. The getter reads only the command channel.
                _usbCommandCommunication.Device = value;
                _usbDataCommunication.Device = value;
            }
        }

        /// <summary>
        /// Gets or sets the value that specifies whether length specifier in MEPProtocol is enabled or not .
        /// If you do not connect to Keyence devices, set false.
        /// </summary>
        public bool UseFormatLength
        {
            get
            {
                return _usbDataCommunication.UseFormatLength;
            }
            set
            {
                _usbDataCommunication.UseFormatLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum size of received data.
        /// Normally, you do not need to change this value.
        /// </summary>
        public int MaxDataLength
        {
            get
            {
                return _usbDataCommunication.MaxDataLength;
            }
            set
            {
                _usbDataCommunication.MaxDataLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum size of received command.
        /// Normally, you do not need to change this value.
        /// </summary>
        public int MaxCommandDataLength
        {
            get
            {
                return _usbCommandCommunication.MaxDataLength;
            }
            set
            {
                _usbCommandCommunication.MaxDataLength = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to use check sum when performing communication
        /// </summary>
        public bool UseChecksum
        {
            get
            {
                return _usbDataCommunication.UseCheckSum;
            }
            set
            {
                _usbDataCommunication.UseCheckSum = value;
            }
        }

        /// <summary>
        /// Gets whether a port is open.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // Both channels must exist and be open. A half-open pair counts as closed.
                if (_usbCommandCommunication == null) return false;
                if (_usbDataCommunication == null) return false;
                return _usbCommandCommunication.IsOpen && _usbDataCommunication.IsOpen;
            }
        }

        /// <summary>
        /// Gets or sets whether to continue communication <br/>
        /// when a error cannot be corrected on timeout.
        /// </summary>
        public bool ContinueOnTimeout { get; set; }

        /// <summary>
        /// Gets whether the communication can be continued.
        /// </summary>
        public bool CanContinue { get; private set; }

        /// <summary>
        /// Gets or sets the amount of time before a command send request ends in timeout.
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                return _usbCommandCommunication.Timeout;
            }
            set
            {
                _usbCommandCommunication.Timeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the amount of time before a data receive request ends in timeout.
        /// </summary>
        public int DataTimeout
        {
            get
            {
                return _usbDataCommunication.Timeout;
            }
            set
            {
                _usbDataCommunication.Timeout = value;
            }
        }

        /// <summary>
        /// Gets the type of the error occurred last in command send/request.
        /// </summary>
        public CommunicationResult LastCommandError
        {
            get
            {
                return _usbCommandCommunication.LastError;
            }
        }

        /// <summary>
        /// Gets the type of the error occurred last in async data receive
        /// </summary>
        public CommunicationResult LastDataError
        {
            get
            {
                return _usbDataCommunication.LastError;
            }
        }

        /// <summary>
        /// Gets communication option type.
        /// </summary>
        public CommunicationType CommunicationType
        {
            get { return CommunicationType.Usb; }
        }


        /// <summary>
        /// Occurs when a error occurs in asynchronous communication.
        /// </summary>
        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;


        #endregion

        /// <summary>
        /// These header and terminator byte pairs are registered on both channels in the
        /// constructor.
        /// </summary>
        private static readonly Byte[] BYTES_CR = new byte[] { 0x0d };
        private static readonly Byte[] BYTES_STX = new byte[] { 0x02 };
        private static readonly Byte[] BYTES_ETX = new byte[] { 0x03 };
        private static readonly Byte[] BYTES_FF = new byte[] { 0xFF };

        /// <summary>
        /// The command channel serves Send, Request and ReceiveAsync. The data channel serves
        /// BeginReceiveData and EndReceiveData, and owns the format, checksum and data-size
        /// settings.
        /// </summary>
        private UsbCommunication _usbCommandCommunication = new UsbCommunication();
        private UsbCommunication _usbDataCommunication = new UsbCommunication();
        /// <summary>
        /// _connectionLock serializes Open and Close. _requestLock keeps command traffic from
        /// interleaving. _errorLock guards only _error.
        /// </summary>
        private Object _connectionLock = new object();
        private Object _requestLock = new object();
        private Object _errorLock = new object();

        /// <summary>
        /// Class constructor
        /// </summary>
        public UsbRequestClient()
        {
            // A command-channel error is only recorded here and is raised by the finally block of
            // the public call in progress. A data-channel error is raised at once.
            _usbCommandCommunication.ErrorOccurred += _usbCommandCommunication_ErrorOccurred;
            _usbDataCommunication.ErrorOccurred += _usbDataCommunication_ErrorOccurred;
            // By default each channel accepts frames delimited by either pair.
            // SetDataHeaderTerminator replaces the pairs on the data channel only.
            _usbCommandCommunication.AddHeaderTerminator(BYTES_FF, BYTES_CR);
            _usbCommandCommunication.AddHeaderTerminator(BYTES_STX, BYTES_ETX);
            _usbDataCommunication.AddHeaderTerminator(BYTES_FF, BYTES_CR);
            _usbDataCommunication.AddHeaderTerminator(BYTES_STX, BYTES_ETX);
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="deviceType">set target USB device type</param>
        public UsbRequestClient(UsbDeviceType deviceType)
            : this()
        {
            this.Device = deviceType;
        }

        /// <summary>
        /// Opens a port. <br/>
        /// To connect to a new device, please close port before open.
        /// </summary>
        /// <returns>
        /// Returns results of connection processes. <br/>
        /// If port is already open, it returns CommunicationResult.AlreadyOpen <br/>
        /// To connect, returns CommunicationResult.Succss. <br/>
        /// When failure to connect, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult Open()
        {
            try
            {
                lock (_connectionLock)
                {
                    // AlreadyOpen is returned only when both channels are open. If just one is
                    // open, the code falls through and opens only the missing one.
                    if (_usbCommandCommunication.IsOpen && _usbDataCommunication.IsOpen)
                    {
                        return CommunicationResult.AlreadyOpen;
                    }
                    // Stays false unless both channels end up open.
                    CanContinue = false;

                    // Set Port
                    _usbCommandCommunication.Port = SrUsbOpenType.SR_USB_OPEN_HISPEED_1;
                    _usbDataCommunication.Port = SrUsbOpenType.SR_USB_OPEN_HISPEED_2;

                    // Open command port
                    if (!_usbCommandCommunication.IsOpen)
                    {
                        var result = _usbCommandCommunication.Open();
                        // AlreadyOpen is not treated as fatal here. UpdateState also keeps
                        // CanContinue true for it.
                        if (!result && result != CommunicationResult.AlreadyOpen)
                        {
                            // InnerClose closes both channels, so a failure on the data port also
                            // closes the command port opened just before it.
                            InnerClose();
                            return result;
                        }
                    }

                    // Open data port
                    if (!_usbDataCommunication.IsOpen)
                    {
                        var result = _usbDataCommunication.Open();
                        if (!result && result != CommunicationResult.AlreadyOpen)
                        {
                            InnerClose();
                            return result;
                        }
                    }

                    CanContinue = true;
                    return CommunicationResult.Success;
                }
            }
            finally
            {
                // Runs after the lock is released, so ErrorOccurred handlers never execute while
                // holding _connectionLock. It also runs when an exception propagates.
                ReportError();
            }
        }

        /// <summary>
        /// Closes a port.
        /// </summary>
        /// <returns>
        /// Returns results of disconnection processes. <br/>
        /// When closed, returns CommunicationResult.Success.<br/>
        /// When failure to close, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult Close()
        {
            try
            {
                lock (_connectionLock)
                {
                    // Shares _connectionLock with Open, so a close cannot interleave with a
                    // half-finished open.
                    return InnerClose();
                }
            }
            finally
            {
                ReportError();
            }
        }


        /// <summary>
        /// Sends buffered data asynchronously. <br/>
        /// If the device is ready, sends data and returns CommunicationResult.Success. <br/>
        /// On overall system, it must not be executed in parallel.
        /// </summary>
        /// <param name="requestData">send request data</param>
        /// <param name="requestDataSize">size of send request data</param>
        /// <returns>
        /// Returns results of transmission processes. <br/>
        /// When succeeding in a data transfer, returns CommunicationResult.Success. <br/>
        /// When failure to send, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult Send(Byte[] requestData, Int32 requestDataSize)
        {
            try
            {
                // Sharing _requestLock with Request keeps a bare Send from landing between a
                // Request's send and its receive.
                lock (_requestLock)
                {
                    return _usbCommandCommunication.Send(requestData, requestDataSize);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Receives buffered data asynchronously.
        /// The buffering performs by check response-terminator automatically when received data. 
        /// Rreceived data are pushed into the buffer, and triggers receiving data-event. <br/>
        /// If data is received, performs receiveAction, If it is not received, performs timeoutAction. <br/>
        /// On overall system, it must not be executed in parallel. <br/>
        /// </summary>
        /// <param name="receiveAction">Action to be performed when data is received</param>
        /// <param name="timeoutAction">Action to be performed when a timeout occurred</param>
        /// <param name="expectResponse">Specified whether expected response-data is or not</param>
        /// <returns>
        /// Returns results of reception processes. <br/>
        /// When succeeding in received, returns CommunicationResult.Success. <br/>
        /// When failure to received, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult ReceiveAsync(Action<Byte[], IPEndPoint> receiveAction, Action<IPEndPoint> timeoutAction, Boolean expectResponse)
        {
            try
            {
                lock (_requestLock)
                {
                    return _usbCommandCommunication.ReceiveAsync(receiveAction, timeoutAction, expectResponse);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Receives buffered data asynchronously.
        /// The buffering performs by check response-terminator automatically when received data. 
        /// Rreceived data are pushed into the buffer, and triggers receiving data-event. <br/>
        /// If data is received, performs action. If it is not received, performs timeoutAction. <br/>
        /// On overall system, it must not be executed in parallel. <br/>
        /// </summary>
        /// <param name="exitAction">Action to be performed when received</param>
        /// <param name="cancelRequested">Check whether canceling or not</param>
        /// <param name="expectResponse">Specified whether expected response-data is or not</param>
        /// <returns>
        /// Returns results of reception processes. <br/>
        /// When succeeding in received, returns CommunicationResult.Success. <br/>
        /// When failure to received, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult ReceiveAsync(Action<ExitStatus, Byte[], IPEndPoint> exitAction, Func<Boolean> cancelRequested, Boolean expectResponse)
        {
            try
            {
                lock (_requestLock)
                {
                    return _usbCommandCommunication.ReceiveAsync(exitAction, cancelRequested, expectResponse);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Executes a command with send-request processing. <br/>
        /// This function containes send-request and received process.
        /// If a response is received, None-Terminator data is output. <br/>
        /// On overall system, it must not be executed in parallel.
        /// </summary>
        /// <param name="requestData">Send request data</param>
        /// <param name="requestDataSize">Size of send request data</param>
        /// <param name="responseData">Response None-Terminator data</param>
        /// <returns>
        /// Returns results of send processes. <br/>
        /// When succeeding in received, and returns CommunicationResult.Success. <br/>
        /// When failure to received and send, and returns CommunicationResult of failure-reason.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        public CommunicationResult Request(Byte[] requestData, Int32 requestDataSize, out Byte[] responseData)
        {
            try
            {
                lock (_requestLock)
                {
                    // Drops stale bytes left from earlier traffic, so they cannot be taken as the
                    // reply to this request.
                    _usbCommandCommunication.ClearBuffer();
                    // Stays null when the send fails.
                    responseData = null;
                    CommunicationResult result = _usbCommandCommunication.Send(requestData, requestDataSize);
                    // On a send failure, no receive is attempted.
                    if (!result)
                    {
                        return result;
                    }

                    var receivedResult = _usbCommandCommunication.Receive(out responseData);
                    if (!receivedResult)
                    {
                        return receivedResult;
                    }

                    return CommunicationResult.Success;
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Executes a command with send-request processing. <br/>
        /// This function container send-request and received process. <br/>
        /// If a response is received, None-Terminator data is output. <br/>
        /// On overall system, it must not be executed in parallel.
        /// </summary>
        /// <param name="requestData">Send-request data</param>
        /// <param name="requestDataSize">Size of send-request data</param>
        /// <param name="responseData">Response None-Terminator data</param>
        /// <param name="expectedResponseSize">size of response data</param>
        /// <returns>
        /// Returns results of send processes. <br/>
        /// When succeeding in received, returns CommunicationResult.Success. <br/>
        /// When failure to received and send, returns CommunicationResult of failure-reason.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        public CommunicationResult Request(Byte[] requestData, Int32 requestDataSize, out Byte[] responseData, Int32 expectedResponseSize)
        {
            try
            {
                lock (_requestLock)
                {
                    // Stale bytes are cleared first, as in the other Request overload.
                    _usbCommandCommunication.ClearBuffer();
                    responseData = null;
                    CommunicationResult result = _usbCommandCommunication.Send(requestData, requestDataSize);
                    if (!result)
                    {
                        return result;
                    }

                    // The expected size is passed on to the receive call.
                    var receivedResult = _usbCommandCommunication.Receive(out responseData, expectedResponseSize);
                    if (!receivedResult)
                    {
                        return receivedResult;
                    }

                    return CommunicationResult.Success;
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// On receiving data, starts preparing to execute specified action.
        /// Needs EndReceiveData after this communication. <br/>
        /// On overall system, it must not be executed in parallel. <br/>
        /// </summary>
        /// <param name="action">Action to be executed the data is received</param>
        /// <returns>
        /// Returns results of reception processes. <br/>
        /// When succeeding in received, returns CommunicationResult.Success. <br/>
        /// When failure to received, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult BeginReceiveData(Action<Byte[]> action)
        {
            try
            {
                // Not under _requestLock. Data reception runs independently of command requests.
                return _usbDataCommunication.BeginReceive(action);
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Ends receive data from BeginReceiveData. <br/>
        /// On overall system, it must not be executed in parallel. <br/>
        /// </summary>
        /// <returns>
        /// Returns results of reception processes. <br/>
        /// When succeeding in received, returns CommunicationResult.Success. <br/>
        /// When failure to received, returns CommunicationResult of failure-reason.
        /// </returns>
        public CommunicationResult EndReceiveData()
        {
            try
            {
                return _usbDataCommunication.EndReceive();
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Clear buffers of received data.
        /// </summary>
        public void ClearDataBuffer()
        {
            _usbDataCommunication.ClearBuffer();
        }

        /// <summary>
        /// The number of an arbitrary USB-Device
        /// </summary>
        /// <returns>The number of connected USB-Device</returns>
        public Int32 GetDeviceCount()
        {
            // Uses the device type read from the command channel.
            return UsbCommunication.GetDeviceCount(Device);
        }

        /// <summary>
        /// The number of an arbitrary USB-Device
        /// </summary>
        /// <returns>The number of connected USB-Device</returns>
        public static Int32 GetDeviceCount(UsbDeviceType device)
        {
            return UsbCommunication.GetDeviceCount(device);
        }

        /// <summary>
        /// The number of all USB-Device
        /// </summary>
        /// <returns>The number of all connected USB-Device</returns>
        public static Int32 GetAllDeviceCount()
        {
            return UsbCommunication.GetAllDeviceCount();
        }

        /// <summary>
        /// Specify the header and terminator of the data you want to receive. <br/>
        /// It supports two headers to terminators. you can specify multi header/terminator. <br/>
        /// </summary>
        /// <param name="header">the header of the data you want to receive.</param>
        /// <param name="terminator">the terminator of the data you want to receive.</param>
        public void SetDataHeaderTerminator(Byte[] header, Byte[] terminator)
        {
            // Removes every pair, including the two defaults set in the constructor. After this
            // call, only the given pair is recognised on the data channel.
            _usbDataCommunication.CleanHeaderTermiators();
            _usbDataCommunication.AddHeaderTerminator(header, terminator);
        }

        /// <summary>
        /// Converts a Raw-data to a Data-Payload.
        /// </summary>
        public byte[] GetRawData(byte[] data, int dataSize)
        {
            return _usbDataCommunication.GetRawData(data, dataSize);
        }

       /// <summary>
        /// オブジェクトの破棄
        /// 実体の破棄はDisposable(bool)に移譲している
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 非Public関数で実際に破棄が行われる
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (this._disposed)
            {
                return;
            }

            // On the finalizer path, the channel objects are left untouched.
            if (disposing)
            {
                // The disposing parameter should be false when called from a finalizer
                // ファイナライザから呼ばれた場合はオブジェクト変数のアクセスをしない

                if(this._usbCommandCommunication != null)
                {
                    this._usbCommandCommunication.Dispose();
                }

                if (this._usbDataCommunication != null)
                {
                    this._usbDataCommunication.Dispose();
                }
            }

            // Set on both paths, so a later Dispose(true) after finalization does nothing.
            this._disposed = true;
        }

        ~UsbRequestClient()
        {
            Dispose(false);
        }

        #region Implemented private methods

        private CommunicationResult InnerClose()
        {
            // Both channels are closed before either result is checked, so a failure on the
            // command side still closes the data side. If both fail, the command result is
            // returned.
            var commandCommunicationResult = _usbCommandCommunication.Close();
            var dataCommunicationResult = _usbDataCommunication.Close();
            // Cleared whether or not the close succeeded.
            CanContinue = false;
            if (!commandCommunicationResult)
            {
                return commandCommunicationResult;
            }
            if (!dataCommunicationResult)
            {
                return dataCommunicationResult;
            }
            return CommunicationResult.Success;
        }

        private void UpdateState(CommunicationErrorEventArgs e)
        {
            // Error code ranges decide CanContinue. Codes 0 and 1 continue. Code 4 follows
            // ContinueOnTimeout. Any other code up to 99, including negative codes, stops. Codes
            // 100 to 999 continue. Codes 1000 and up stop. For example, 150 continues, while 2000
            // and -1 stop.
            int code = e.Detail.ErrorCode;
            switch (code)
            {
                case 0:
                    CanContinue = true;
                    break;
                case 1:
                    CanContinue = true;
                    break;
                case 4:
                    CanContinue = ContinueOnTimeout;
                    break;
                default:
                    if (code <= 99)
                    {
                        CanContinue = false;
                    }
                    else if (code <= 999)
                    {
                        CanContinue = true;
                    }
                    else
                    {
                        CanContinue = false;
                    }
                    break;
            }
            // Only the latest error is kept. If two errors occur during one call, only the second
            // reaches ErrorOccurred.
            lock (_errorLock)
            {
                _error = e;
            }
        }

        private void ReportError()
        {
            // The error is taken and cleared under the lock, so each error is raised at most once
            // even when a data-channel event and a request finish at the same time. The event
            // itself is raised outside the lock.
            CommunicationErrorEventArgs ev = null;
            lock (_errorLock)
            {
                ev = _error;
                _error = null;
            }
            if (ev != null && ErrorOccurred != null)
            {
                ErrorOccurred(this, ev);
            }
        }

        #endregion

        #region Event handlers

        private void _usbCommandCommunication_ErrorOccurred(object sender, CommunicationErrorEventArgs e)
        {
            UpdateState(e);
        }

        private void _usbDataCommunication_ErrorOccurred(object sender, CommunicationErrorEventArgs e)
        {
            UpdateState(e);
            // データ受信処理のみReportErrorを呼び出す。
            // データ受信処理のエラーはイベントでしか現れないため、ここで報告を行う
            ReportError();
        }

        #endregion
    }

}
