/*
 * Drives a controller over one serial port through two channels: a command channel for request and
 * reply, and a data channel opened in monitor mode for asynchronous reception. Opening first uses
 * the port directly. If AutoConnectMode is set, it searches baud rate, data bits and parity by
 * sending a probe command and scanning the reply. It then sends a start command and only after
 * that opens the two channels. AbortOpen works with a running Open through the shared _abortOpen
 * flag and a manual-reset event. Errors from either channel are stored by UpdateState, which also
 * decides CanContinue, and ReportError passes them to ErrorOccurred in the finally block of each
 * public operation.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using Keyence.AR.SrSerialProtocolApi;

#endregion

namespace Keyence.AR.Communication
{
    /// <summary>
    /// コントローラとのRS-232C通信に関する機能を提供します。
    /// </summary>
    public class SerialRequestClient : ICancellableRequestClient
    {
        /// <summary>
        /// Carries command requests and their replies; Port, CommandTimeout, MaxCommandDataLength
        /// and LastCommandError map to this channel, and each command-side call runs under
        /// _requestLock.
        /// </summary>
        private SerialCommunication _serialCommandCommunication = new SerialCommunication();
        /// <summary>
        /// Receives monitored data asynchronously; format length, checksum, data timeout and the
        /// header/terminator set by SetDataHeaderTerminator apply only to this channel.
        /// </summary>
        private SerialCommunication _serialDataCommunication = new SerialCommunication();
        /// <summary>
        /// Passed to SendTry in two roles: as the ReadWait limit after the fixed sleep, and as the
        /// total window, counted from the start of the try, for gathering extra reply chunks; 0
        /// turns the extra gathering off.
        /// </summary>
        private int _additionalTimeout = 0;
        /// <summary>
        /// Serializes Open and Close against each other; AbortOpen does not take this lock, so it
        /// can run while Open holds it.
        /// </summary>
        readonly object _connectionLock = new object();
        /// <summary>
        /// Serializes the command-channel operations Send, ReceiveAsync and both Request overloads,
        /// so one request's send and receive are not interleaved with another's.
        /// </summary>
        readonly object _requestLock = new object();
        /// <summary>
        /// Guards _error, which UpdateState writes and ReportError reads and clears, possibly on
        /// different threads.
        /// </summary>
        readonly object _errorLock = new object();
        /// <summary>
        /// Starts signaled, so AbortOpen returns at once when no open is running; InnerOpen resets
        /// it and Open's finally sets it again, so AbortOpen blocks until the current attempt has
        /// finished.
        /// </summary>
        ManualResetEvent _abortOpenResetEvent = new ManualResetEvent(true);
        /// <summary>
        /// Keeps AbortOpen calls one at a time, so a second caller cannot clear _abortOpen while
        /// the first is still waiting.
        /// </summary>
        readonly object _abortOpenLock = new object();

        /// <summary>
        /// Frame bytes that the constructor registers as header/terminator pairs: 0xFF with CR, and
        /// STX with ETX.
        /// </summary>
        private static readonly byte[] BYTES_CR = { 0x0D };
        private static readonly byte[] BYTES_STX = { 0x02 };
        private static readonly byte[] BYTES_ETX = { 0x03 };
        private static readonly byte[] BYTES_FF = { 0xFF };
        /// <summary>
        /// Size of the reply buffer in SendTry; bytes beyond it are not gathered, and the same
        /// number is reused as TRANSFER_OVERHEAD in milliseconds.
        /// </summary>
        private const int SENDTRY_BUFFERSIZE = 256;
        private const int TRANSFERBITS_PER_DATABYTE = 12;
        private const int MILLISECONDS_PER_SECOND = 1000;
        /// <summary>
        /// Milliseconds added to every SendTry sleep to give the controller time to answer.
        /// </summary>
        private const int RESPONSE_DELAY = 30;
        private const int TRANSFER_OVERHEAD = SENDTRY_BUFFERSIZE; // [Waiting time] must be [Transfer time] + [Response delay] or more. 
        /// <summary>
        /// Search order for automatic detection: 115200 first, then ascending from 9600. With two
        /// data bit values and three parity values this gives 30 combinations, all with one stop
        /// bit.
        /// </summary>
        private static readonly SrBaudRate[] AUTO_BAUDRATE = 
            { SrBaudRate.BaudRate115200, 
              SrBaudRate.BaudRate9600, 
              SrBaudRate.BaudRate19200, 
              SrBaudRate.BaudRate38400, 
              SrBaudRate.BaudRate57600 };
        private static readonly SrDataBit[] AUTO_DATABIT = 
            { SrDataBit.DataBit8, 
              SrDataBit.DataBit7 };
        private static readonly SrParity[] AUTO_PARITY = 
            { SrParity.Even, 
              SrParity.None, 
              SrParity.Odd };
        /// <summary>
        /// Each pair of tables is indexed by (int)ConnectMode, so ConnectMode must map to 0 or 1;
        /// index 1 is the variant with '%' after the escape character.
        /// </summary>
        private static readonly byte[][] COMMAND_KEYENCE = { Encoding.ASCII.GetBytes("\x1BKEYENCE\r"), Encoding.ASCII.GetBytes("\x1B%KEYENCE\r") };
        private static readonly byte[][] RESPONSE_KEYENCE = { Encoding.ASCII.GetBytes("OK,KEYENCE,"), Encoding.ASCII.GetBytes("OK,%KEYENCE,") };
        /// <summary>
        /// Expected reply sizes; they only set the SendTry sleep through CalcSendTryTimeout and are
        /// never checked against how many bytes arrived.
        /// </summary>
        private static readonly int[] COMMANDRESPONSESIZE_KEYENCE = { 31, 33 };
        private static readonly byte[][] COMMAND_RSSTART = { Encoding.ASCII.GetBytes("\x1BRSSTART\r"), Encoding.ASCII.GetBytes("\x1B%RSSTART\r") };
        private static readonly byte[][] RESPONSE_RSSTART = { Encoding.ASCII.GetBytes("OK,RSSTART"), Encoding.ASCII.GetBytes("OK,%RSSTART") };
        /// <summary>
        /// Evaluates to 20 and 22 bytes, which again only feed the sleep length.
        /// </summary>
        private static readonly int[] COMMANDRESPONSESIZE_RSSTART = { 8 + 11 + 1, 9 + 12 + 1 };
        private bool _disposed = false;
        /// <summary>
        /// The latest error recorded by UpdateState and not yet delivered; only one is kept, so a
        /// newer error replaces an older one that was not reported.
        /// </summary>
        private CommunicationErrorEventArgs _error;
        /// <summary>
        /// True only while AbortOpen is waiting. CheckSerialProtocolSettings reads it before each
        /// try, so it shortens the automatic search but not the fixed-settings path.
        /// </summary>
        private Boolean _abortOpen;

        /// <summary>
        /// ポートを取得または設定します。
        /// </summary>
        public string Port
        {
            get
            {
                // Reads the command channel only; the setter keeps both channels on the same port.
                return _serialCommandCommunication.Port;
            }
            set
            {
                _serialCommandCommunication.Port = value;
                _serialDataCommunication.Port = value;
            }
        }

        /// <summary>
        /// ポートを文字列として取得します。
        /// </summary>
        public string PortText
        {
            get
            {
                string p = _serialCommandCommunication.Port;
                // Removes at most one kind of prefix, the first found in this order, and Replace
                // drops every occurrence of it; for example "USB_CMD@X" gives "X", and a port with
                // none of the prefixes is returned unchanged.
                if (p.Contains("ETH@"))
                {
                    p = p.Replace("ETH@", "");
                }
                else if (p.Contains("USB@"))
                {
                    p = p.Replace("USB@", "");
                }
                else if (p.Contains("ETH_CMD@"))
                {
                    p = p.Replace("ETH_CMD@", "");
                }
                else if (p.Contains("USB_CMD@"))
                {
                    p = p.Replace("USB_CMD@", "");
                }
                return p;
            }
        }

        /// <summary>
        /// ボーレートを取得または設定します。
        /// </summary>
        public SerialBaudRate BaudRate
        {
            get;
            set;
        }

        /// <summary>
        /// データビットを取得または設定します。
        /// </summary>
        public SerialDataBit DataBit
        {
            get;
            set;
        }

        /// <summary>
        /// パリティを取得または設定します。
        /// </summary>
        public SerialParity Parity
        {
            get;
            set;
        }

        /// <summary>
        /// ストップビットを取得または設定します。
        /// </summary>
        public SerialStopBit StopBit
        {
            get;
            set;
        }

        /// <summary>
        /// 自動接続モードの設定値を取得または設定します。
        /// </summary>
        public bool AutoConnectMode
        {
            get;
            set;
        }

        /// <summary>
        /// 接続モードの設定値を取得または設定します。
        /// </summary>
        public SerialConnectMode ConnectMode
        {
            get;
            set;
        }

        /// <summary>
        /// 固定長通信モードの設定値を取得または設定します。
        /// </summary>
        public bool UseFormatLength
        {
            get
            {
                // Applies to the data channel only; command replies are not affected.
                return _serialDataCommunication.UseFormatLength;
            }
            set
            {
                _serialDataCommunication.UseFormatLength = value;
            }
        }

        /// <summary>
        /// データ受信モードの最大データ長を取得、または設定します。
        /// </summary>
        public int MaxDataLength
        {
            get
            {
                return _serialDataCommunication.MaxDataLength;
            }
            set
            {
                _serialDataCommunication.MaxDataLength = value;
            }
        }

        /// <summary>
        /// コマンド通信モードの最大データ長を取得、または設定します。
        /// </summary>
        public int MaxCommandDataLength
        {
            get
            {
                return _serialCommandCommunication.MaxDataLength;
            }
            set
            {
                _serialCommandCommunication.MaxDataLength = value;
            }
        }

        /// <summary>
        /// チェックサムの有無を取得、または設定します。
        /// </summary>
        public bool UseChecksum
        {
            get
            {
                return _serialDataCommunication.UseCheckSum;
            }
            set
            {
                _serialDataCommunication.UseCheckSum = value;
            }
        }

        /// <summary>
        /// 接続が確立されているか示す値を取得します。
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // Both channels must be open; if only one is, this reports false, and InnerOpen
                // reruns the start sequence and opens the other.
                if (_serialCommandCommunication == null)
                {
                    return false;
                }
                if (_serialDataCommunication == null)
                {
                    return false;
                }
                return _serialCommandCommunication.IsOpen && _serialDataCommunication.IsOpen;
            }
        }

        /// <summary>
        /// タイムアウト時に接続を保持するか示す値を取得または設定します。
        /// </summary>
        public bool ContinueOnTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// 追加タイムアウト時間 (ms単位) を取得または設定します。
        /// </summary>
        public int AdditionalTimeout
        {
            get
            {
                return _additionalTimeout;
            }
            set
            {
                _additionalTimeout = value;
            }
        }

        /// <summary>
        /// 接続が継続中か示す値を取得します。
        /// </summary>
        public bool CanContinue
        {
            // Set by InnerOpen, InnerClose and UpdateState; false from the start of an open
            // attempt until both channels are open.
            get;
            private set;
        }

        /// <summary>
        /// コマンドタイムアウト時間 (ms) を取得、または設定します。0以下が入力された場合は無限待機とします。
        /// </summary>
        public Int32 CommandTimeout
        {
            get
            {
                return _serialCommandCommunication.Timeout;
            }
            set
            {
                _serialCommandCommunication.Timeout = value;
            }
        }

        /// <summary>
        /// データタイムアウト時間 (ms) を取得、または設定します。0以下が入力された場合は無限待機とします。
        /// </summary>
        public Int32 DataTimeout
        {
            get
            {
                return _serialDataCommunication.Timeout;
            }
            set
            {
                _serialDataCommunication.Timeout = value;
            }
        }

        /// <summary>
        /// コマンド通信から返された最後のエラー結果を取得します。
        /// </summary>
        public CommunicationResult LastCommandError
        {
            get
            {
                return _serialCommandCommunication.LastError;
            }
        }

        /// <summary>
        /// データ通信から返された最後のエラー結果を取得します。
        /// </summary>
        public CommunicationResult LastDataError
        {
            get
            {
                return _serialDataCommunication.LastError;
            }
        }

        /// <summary>
        /// 最後のエラー結果を取得します。
        /// </summary>
        public CommunicationResult LastError
        {
            // Reset to Success at the start of each InnerOpen and overwritten by every UpdateState
            // call from either channel.
            get;
            private set;
        }

        /// <summary>
        /// 通信タイプを取得します。
        /// </summary>
        public virtual CommunicationType CommunicationType
        {
            // Virtual, so a derived client can override it to report another communication type.
            get { return CommunicationType.Rs232C; }
        }

        /// <summary>
        /// エラー発生時に発生するイベント。
        /// </summary>
        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public SerialRequestClient()
        {
            // Command-channel errors are only recorded and wait for the ReportError of the public
            // call that caused them; the data-channel handler reports them at once.
            _serialCommandCommunication.ErrorOccurred += new EventHandler<CommunicationErrorEventArgs>(_serialCommandCommunication_ErrorOccurred);
            _serialDataCommunication.ErrorOccurred += new EventHandler<CommunicationErrorEventArgs>(_serialDataCommunication_ErrorOccurred);
            // Both channels start with the same two frame pairs; SetDataHeaderTerminator later
            // replaces only the data channel's pairs.
            _serialCommandCommunication.AddHeaderTerminator(BYTES_FF, BYTES_CR);
            _serialCommandCommunication.AddHeaderTerminator(BYTES_STX, BYTES_ETX);
            _serialDataCommunication.AddHeaderTerminator(BYTES_FF, BYTES_CR);
            _serialDataCommunication.AddHeaderTerminator(BYTES_STX, BYTES_ETX);
            // Defaults used for a direct open and as the first candidate in the automatic search.
            BaudRate = SerialBaudRate.BaudRate115200;
            DataBit = SerialDataBit.DataBit8;
            Parity = SerialParity.Even;
            StopBit = SerialStopBit.StopBit1;
            LastError = CommunicationResult.Success;
        }

        /// <summary>
        /// コントローラとのAI-COM通信を開始します。
        /// </summary>
        /// <returns>操作の成否を示すオブジェクト</returns>
        private CommunicationResult StartAICom()
        {
            LogAccessor.Log.Verbose("<RS-232C> Start RS-232C communication");
            // The port is opened directly here, apart from the two channels, only to set the line
            // and send the start command; the finally closes this handle before the channels are
            // opened.
            int serialHandle = SrSerialProtocol.OpenDirect(this.Port);
            if (serialHandle == -1)
            {
                // PortText is used so the error carries the port without its prefix.
                return new CommunicationResult(CommunicationResult.OpenFailedErrorCode, this.PortText);
            }
            try
            {
                SrSerialProtocolSettings settings = new SrSerialProtocolSettings();
                // These casts from the Serial* enums to the Sr* enums rely on both having the same
                // numeric values.
                settings.BaudRate = (SrBaudRate)this.BaudRate;
                settings.DataBit = (SrDataBit)this.DataBit;
                settings.Parity = (SrParity)this.Parity;
                settings.StopBit = (SrStopBit)this.StopBit;
                // In automatic mode the current properties are only the first candidate; a
                // different match found by the search is written back, so later opens start from
                // it.
                if (this.AutoConnectMode)
                {
                    LogAccessor.Log.Verbose("<RS-232C> Searching communication parameter");
                    settings = this.CheckSerialProtocolSettings(serialHandle, settings);
                    if (settings == null)
                    {
                        // Covers both an aborted search and no match among all combinations; the
                        // finally still closes the handle.
                        return CommunicationResult.OpenFailed;
                    }
                    this.BaudRate = (SerialBaudRate)settings.BaudRate;
                    this.DataBit = (SerialDataBit)settings.DataBit;
                    this.Parity = (SerialParity)settings.Parity;
                    this.StopBit = (SerialStopBit)settings.StopBit;
                }
                LogAccessor.Log.Verbose("<RS-232C> Start AI-COM communication");
                CommunicationResult result;
                // The start command is sent with the resulting settings, whether they were given
                // or found by the search; ConnectMode chooses the plain or '%' variant of command,
                // reply and size.
                result = SendTry(serialHandle, settings, COMMAND_RSSTART[(int)this.ConnectMode], RESPONSE_RSSTART[(int)this.ConnectMode], COMMANDRESPONSESIZE_RSSTART[(int)this.ConnectMode], this._additionalTimeout);
                if (!result)
                {
                    // Any failure of the start command, including a write or wait failure inside
                    // SendTry, is reported as HeadFailed rather than OpenFailed.
                    result = CommunicationResult.HeadFailed;
                }
                return result;
            }
            finally
            {
                SrSerialProtocol.Close(serialHandle);
            }
        }

        /// <summary>
        /// 現在のシリアル設定で通信が可能かどうか確認します。閉域通信が可能な場合は対応設定を返却します。
        /// 通信不可期には null を返却します。
        /// </summary>
        /// <param name="serialHandle">シリアルオブジェクト</param>
        /// <param name="settings">確認対象となるシリアル通信設定</param>
        /// <returns>通信可能なシリアル設定</returns>
        private SrSerialProtocolSettings CheckSerialProtocolSettings(int serialHandle, SrSerialProtocolSettings settings)
        {
            CommunicationResult result;
            // An abort requested before the search begins returns null, which StartAICom reports
            // as OpenFailed.
            if (this._abortOpen)
            {
                return null;
            }
            // The given settings are tried first, so a known configuration connects with one probe
            // instead of a full scan.
            if (settings != null)
            {
                LogAccessor.Log.Verbose("<RS-232C> Trying recorded communication parameter");
                result = SendTry(serialHandle, settings, COMMAND_KEYENCE[(int)this.ConnectMode], RESPONSE_KEYENCE[(int)this.ConnectMode], COMMANDRESPONSESIZE_KEYENCE[(int)this.ConnectMode], this._additionalTimeout);
                if (result)
                {
                    return settings;
                }
            }
            // One object is reused and changed for each candidate; it is returned as soon as a
            // probe succeeds, so the caller gets the matching values.
            SrSerialProtocolSettings test = new SrSerialProtocolSettings();
            test.StopBit = SrStopBit.StopBit1;
            foreach (SrBaudRate baudRate in AUTO_BAUDRATE)
            {
                test.BaudRate = baudRate;
                foreach (SrDataBit dataBit in AUTO_DATABIT)
                {
                    test.DataBit = dataBit;
                    foreach (SrParity parity in AUTO_PARITY)
                    {
                        test.Parity = parity;
                        // Checked before every probe, so an abort takes effect within one SendTry,
                        // which lasts its sleep plus the ReadWait limit.
                        if (this._abortOpen)
                        {
                            return null;
                        }
                        // Skips a candidate that == reports equal to the settings already tried
                        // above.
                        if (test == settings)
                        {
                            continue;
                        }
                        LogAccessor.Log.Verbose("<RS-232C> Trying new communication parameter");
                        result = SendTry(serialHandle, test, COMMAND_KEYENCE[(int)this.ConnectMode], RESPONSE_KEYENCE[(int)this.ConnectMode], COMMANDRESPONSESIZE_KEYENCE[(int)this.ConnectMode], this._additionalTimeout);
                        if (result)
                        {
                            LogAccessor.Log.Verbose("<RS-232C> Matching communication parameter found");
                            return test;
                        }
                    }
                }
            }
            LogAccessor.Log.Verbose("<RS-232C> Matching communication parameter not found");
            return null;
        }

        /// <summary>
        /// 受信用のバイトデータのなかに特定バイトデータが含まれるか判定します。
        /// </summary>
        /// <param name="pattern">検索対象となる特定バイトデータ</param>
        /// <param name="target">探索対象となる受信用バイトデータ</param>
        /// <param name="targetSize">探索対象のサイズ</param>
        /// <returns>含まれているか否かを返却</returns>
        private static bool ByteArrayContains(byte[] pattern, byte[] target, int targetSize)
        {
            // A target shorter than the pattern cannot contain it; an empty pattern also returns
            // false, because the inner loop never reaches the match test.
            if (targetSize < pattern.Length)
            {
                return false;
            }
            // Tries every start position where the pattern still fits; for a 3-byte pattern in 5
            // bytes that is starts 0, 1 and 2, and a mismatch moves on to the next start.
            for (int i = 0; i <= targetSize - pattern.Length; i++)
            {
                int pi = 0;
                int ti = i;
                while (pi < pattern.Length)
                {
                    if (pattern[pi] != target[ti])
                    {
                        break;
                    }
                    // A match is reported only on the last pattern byte, so a partial match at
                    // some start is never accepted.
                    if (pi == pattern.Length - 1)
                    {
                        return true;
                    }
                    pi++;
                    ti++;
                }
            }
            return false;
        }

        /// <summary>
        /// シリアル通信の接続が確立されているか試験します。
        /// </summary>
        /// <param name="serialHandle">シリアルオブジェクトのハンドル</param>
        /// <param name="settings">確認対象となるシリアル通信設定</param>
        /// <param name="command">KEYENCEコマンド</param>
        /// <param name="expectedResponse">接続確立時の応答 "OK,KEYENCE" ほか</param>
        /// <param name="dataSize">通信時における想定データ量</param>
        /// <param name="additionalTimeout">追加のタイムアウト時間(ms)</param>
        /// <returns>通信可能かどうかを返却</returns>
        private static CommunicationResult SendTry(int serialHandle, SrSerialProtocolSettings settings, byte[] command, byte[] expectedResponse, int dataSize, int additionalTimeout)
        {
            // Start time for the extra-read window; it is taken before SetSettings, so the sleep
            // below counts against additionalTimeout.
            int start = Environment.TickCount;
            // Every failure, whether setting the line, writing, waiting or reading, returns
            // OpenFailed, so the automatic search simply moves on to the next candidate.
            if(SrSerialProtocol.SetSettings(serialHandle, settings) != 0)
            {
                return CommunicationResult.OpenFailed;
            }
            if (SrSerialProtocol.Write(serialHandle, command, command.Length) <= 0)
            {
                return CommunicationResult.OpenFailed;
            }
            // Sleeps for the time the command and reply need to cross the line at this baud rate,
            // so the reply can arrive before reading.
            Thread.Sleep(CalcSendTryTimeout(settings, dataSize));
            // Then waits up to additionalTimeout for bytes to be readable; a non-zero status
            // counts as no reply.
            if (SrSerialProtocol.ReadWait(serialHandle, (uint)additionalTimeout) != 0)
            {
                return CommunicationResult.OpenFailed;
            }
            // The reply is collected in a 256-byte buffer; the first Read may return only part of
            // it.
            byte[] response = new byte[SENDTRY_BUFFERSIZE];
            Int32 responseSize = SrSerialProtocol.Read(serialHandle, response, SENDTRY_BUFFERSIZE);
            if (responseSize <= 0)
            {
                return CommunicationResult.OpenFailed;
            }
            // With a positive additionalTimeout, more chunks are appended until the time since
            // start reaches it, a read returns nothing, or a chunk would overflow the buffer. For
            // example, 500 ms with a 289 ms sleep leaves about 211 ms for extra reads; with 200 ms
            // the window has already passed.
            if (additionalTimeout > 0)
            {
                while (Environment.TickCount - start < additionalTimeout)
                {
                    byte[] tryData = new byte[SENDTRY_BUFFERSIZE];
                    Int32 trySize = SrSerialProtocol.Read(serialHandle, tryData, SENDTRY_BUFFERSIZE);
                    if (trySize <= 0 || (responseSize + trySize) > SENDTRY_BUFFERSIZE)
                    {
                        break;
                    }
                    Array.Copy(tryData, 0, response, responseSize, trySize);
                    responseSize += trySize;                
                }
            }
            // The expected text may appear anywhere in the gathered bytes, so leading noise or a
            // longer reply still counts as a match.
            if (ByteArrayContains(expectedResponse, response, responseSize))
            {
                return CommunicationResult.Success;
            }
            return CommunicationResult.OpenFailed;
        }

        /// <summary>
        /// 送修信を試す際のタイムアウト時間を算出します。
        /// </summary>
        /// <param name="settings">接続確認対象となるシリアル通信設定</param>
        /// <param name="dataSize">データのサイズ</param>
        /// <returns>[伝送遅延=8bit受信2回分(送信1回目は無視可) + 応答遅延=30ms + 前処理=コマンド応答バッファの全送信]</returns>
        private static int CalcSendTryTimeout(SrSerialProtocolSettings settings, int dataSize)      // 1byte送るのにスタートビット等も含めた12bitが必要
        {
            int sendTryTransferCount = dataSize * TRANSFERBITS_PER_DATABYTE;
            // The line time is computed in whole milliseconds, using the enum's numeric value as
            // bits per second. If that value is 115200, a 31-byte reply is 372 bits, and
            // 1000*372/115200 = 3 by integer division; adding 30 and 256 gives 289 ms. At 9600 the
            // same reply gives 38 + 286 = 324 ms.
            return (MILLISECONDS_PER_SECOND * sendTryTransferCount / (int)settings.BaudRate) + RESPONSE_DELAY + TRANSFER_OVERHEAD; // XX bps = YY byte/ms
        }

        /// <summary>
        /// 接続確立への試行を中止します。
        /// </summary>
        public void AbortOpen()
        {
            LogAccessor.Log.Verbose("<RS-232C> AbortOpen() called");

            lock (_abortOpenLock)
            {
                LogAccessor.Log.Verbose("<RS-232C> Start AbortOpen()");

                try
                {
                    LogAccessor.Log.Verbose("<RS-232C> Aborting...");
                    // The flag stops CheckSerialProtocolSettings at its next check. The wait then
                    // blocks until the running Open sets the event in its finally, or returns at
                    // once if no open is in progress.
                    _abortOpen = true;
                    _abortOpenResetEvent.WaitOne();
                }
                finally
                {
                    // Cleared after the wait, so a later Open is not aborted by this request.
                    _abortOpen = false;
                    LogAccessor.Log.Verbose("<RS-232C> Aborted");
                }
            }
        }

        /// <summary>
        /// 上位通信の接続を確立します。
        /// </summary>
        /// <returns>操作の成否を示すオブジェクト</returns>
        public CommunicationResult Open()
        {
            try
            {
                LogAccessor.Log.Verbose("<RS-232C> Open() called");

                // Open and Close take the same lock, so a Close waits for an open attempt in
                // progress, including a long automatic search.
                lock (_connectionLock)
                {
                    return InnerOpen();
                }
            }
            finally
            {
                // Set on every exit, whether success, failure or exception, so an AbortOpen
                // waiting on the event is released. ReportError then delivers any error that
                // InnerOpen recorded.
                _abortOpenResetEvent.Set();
                ReportError();
            }
        }

        /// <summary>
        /// 上位通信の接続を切断します。
        /// </summary>
        /// <returns>処理の成否を示すCommunicationResult構造体</returns>
        /// <remarks>
        /// すでに切断されている場合は正常終了とみなす。
        /// </remarks>
        public CommunicationResult Close()
        {
            try
            {
                LogAccessor.Log.Verbose("<RS-232C> Close() called");

                lock (_connectionLock)
                {
                    LogAccessor.Log.Verbose("<RS-232C> Start Close()");
                    return InnerClose();
                }
            }
            finally
            {
                // Delivers any error the channels recorded while closing.
                ReportError();
            }
        }

        /// <summary>
        /// コマンドデータを送信します。
        /// </summary>
        /// <param name="requestData">送信データ</param>
        /// <param name="requestDataSize">送信データサイズ</param>
        /// <returns>操作の成否を示すオブジェクト</returns>
        public CommunicationResult Send(byte[] requestData, Int32 requestDataSize)
        {
            try
            {
                lock (_requestLock)
                {
                    // Sends on the command channel only; a reply must be read separately, for
                    // example with ReceiveAsync.
                    return _serialCommandCommunication.Send(requestData, requestDataSize);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// 現在の通信ポートから1回分の応答データを非同期に取得します。
        /// </summary>
        /// <param name="receiveAction">受信成功時の処理</param>
        /// <param name="timeoutAction">データ受信タイムアウト時の処理</param>
        /// <param name="expectResponse">応答データを期待するか</param>
        /// <returns>操作の成否を示すオブジェクト。受信完了は成功時に receiveAction によって返却。</returns>
        public CommunicationResult ReceiveAsync(Action<byte[], System.Net.IPEndPoint> receiveAction, Action<System.Net.IPEndPoint> timeoutAction, bool expectResponse)
        {
            try
            {
                lock (_requestLock)
                {
                    return _serialCommandCommunication.ReceiveAsync(receiveAction, timeoutAction, expectResponse);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// 現在の通信ポートから1回分の応答データを非同期に取得します。
        /// </summary>
        /// <param name="exitAction">収受処理成功時・失敗時の終了時処理</param>
        /// <param name="cancelRequested">中止要求発生を確認する処理</param>
        /// <param name="expectResponse">応答データを期待するか</param>
        /// <returns>操作の成否を示すオブジェクト。受信完了は成功時に exitAction によって返却。</returns>
        public CommunicationResult ReceiveAsync(Action<ExitStatus, byte[], System.Net.IPEndPoint> exitAction, Func<Boolean> cancelRequested, bool expectResponse)
        {
            try
            {
                lock (_requestLock)
                {
                    return _serialCommandCommunication.ReceiveAsync(exitAction, cancelRequested, expectResponse);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// コマンドデータを送信し、応答データを受信します。
        /// </summary>
        /// <param name="requestData">送信データ</param>
        /// <param name="requestDataSize">送信データサイズ</param>
        /// <param name="responseData">受信データ</param>
        /// <returns>操作の成否を示すオブジェクト</returns>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        public CommunicationResult Request(byte[] requestData, Int32 requestDataSize, out byte[] responseData)
        {
            try
            {
                lock (_requestLock)
                {
                    // Stale bytes from an earlier reply are discarded first, so Receive returns
                    // the reply to this request.
                    _serialCommandCommunication.ClearBuffer();

                    // Assigned before any early return, so the out value is null when Send fails.
                    responseData = null;

                    CommunicationResult result = _serialCommandCommunication.Send(requestData, requestDataSize);
                    if (!result)
                    {
                        return result;
                    }

                    // The channel's Receive decides where the reply ends; this overload passes no
                    // expected size.
                    result = _serialCommandCommunication.Receive(out responseData);
                    if (!result)
                    {
                        return result;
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
        /// コマンドデータを送信し、応答データを受信します。
        /// </summary>
        /// <param name="requestData">送信データ</param>
        /// <param name="requestDataSize">送信データサイズ</param>
        /// <param name="responseData">受信データ</param>
        /// <param name="expectedResponseSize">応答データサイズ</param>
        /// <returns>操作の成否を示すオブジェクト</returns>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        public CommunicationResult Request(byte[] requestData, Int32 requestDataSize, out byte[] responseData, Int32 expectedResponseSize)
        {
            try
            {
                lock (_requestLock)
                {
                    _serialCommandCommunication.ClearBuffer();

                    responseData = null;

                    CommunicationResult result = _serialCommandCommunication.Send(requestData, requestDataSize);
                    if (!result)
                    {
                        return result;
                    }

                    // The expected size is handed to the channel's Receive.
                    result = _serialCommandCommunication.Receive(out responseData, expectedResponseSize);
                    if (!result)
                    {
                        return result;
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
        /// 非同期にデータの受信を開始します。
        /// </summary>
        /// <param name="action">データの受信時に呼び出される処理</param>
        /// <returns>操作の成否を示すオブジェクト</returns>
        public CommunicationResult BeginReceiveData(Action<byte[]> action)
        {
            try
            {
                // Data reception uses the data channel and does not take _requestLock, so it can
                // run alongside command requests.
                return _serialDataCommunication.BeginReceive(action);
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// 非同期のデータ受信を停止します。
        /// </summary>
        /// <returns>操作の成否を示すオブジェクト</returns>
        public CommunicationResult EndReceiveData()
        {
            try
            {
                return _serialDataCommunication.EndReceive();
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// 受信バッファに格納されているデータを削除します。
        /// </summary>
        public void ClearDataBuffer()
        {
            // Clears the data channel only; Request clears the command channel itself.
            _serialDataCommunication.ClearBuffer();
        }

        /// <summary>
        /// 利用可能なポートを取得します。
        /// </summary>
        /// <param name="list">利用可能なポートの追加先</param>
        /// <returns>RS-232C対応ポートが存在する場合は true</returns>
        public static bool GetAvailablePorts(ICollection<string> list)
        {
            return SerialCommunication.GetAvailablePorts(list);
        }

        /// <summary>
        /// ヘッダー・ターミネータを設定します。
        /// ヘッダー・ターミネータは Send 時及び GetRecvRawData 内のパースに利用されます。
        /// </summary>
        /// <param name="header">ヘッダーデータ</param>
        /// <param name="terminator">ターミネータデータ</param>
        public void SetDataHeaderTerminator(byte[] header, byte[] terminator)
        {
            // Replaces both constructor pairs on the data channel with this single pair; the
            // command channel keeps FF…CR and STX…ETX.
            _serialDataCommunication.CleanHeaderTermiators();
            _serialDataCommunication.AddHeaderTerminator(header, terminator);
        }

        /// <summary>
        /// 生データ中のヘッダー・ターミネータを解析し、その部分の生データを返却します。
        /// 解析されない生データはすべて削除されます。
        /// </summary>
        /// <param name="data">解析対象の生データ</param>
        /// <param name="dataSize">データサイズ</param>
        /// <returns>ヘッダー・ターミネータ間のデータ</returns>
        public byte[] GetRawData(byte[] data, Int32 dataSize)
        {
            return _serialDataCommunication.GetRawData(data, dataSize);
        }

        #region IDisposable メンバ

        /// <summary>
        /// インスタンスのファイナライザ。
        /// </summary>
        ~SerialRequestClient()
        {
            // From the finalizer only the disposed flag is set; the channels and the event are not
            // touched.
            Dispose(false);
        }

        /// <summary>
        /// インスタンスのリソースを開放します。
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// アンマネージドリソース（管理対象でないリソース）を解放し、オプションでマネージドリソースを解放します。
        /// </summary>
        /// <param name="disposing">リソースを解放する場合は true。それ以外の場合は false。</param>
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose does nothing.
            if (_disposed)
            {
                return;
            }

            // 管理対象リソースの削除
            if (disposing)
            {
                if (_serialCommandCommunication != null)
                {
                    _serialCommandCommunication.Dispose();
                }
                if (_serialDataCommunication != null)
                {
                    _serialDataCommunication.Dispose();
                }
                if (_abortOpenResetEvent != null)
                {
                    _abortOpenResetEvent.Close();
                }
            }

            _disposed = true;
        }

        #endregion

        /// <summary>
        /// 接続を開始します。
        /// </summary>
        /// <returns>操作の成否を示すオブジェクト</returns>
        protected virtual CommunicationResult InnerOpen()
        {
            // Cleared at each attempt, so LastError reflects only this open.
            LastError = CommunicationResult.Success;
            LogAccessor.Log.Verbose("<RS-232C> Start Open()");

            // Reset before any early return; Open's finally sets it again, which is what AbortOpen
            // waits for.
            _abortOpenResetEvent.Reset();
            // Returns AlreadyOpen only when both channels are open; otherwise the start sequence
            // runs again.
            if (_serialCommandCommunication.IsOpen && _serialDataCommunication.IsOpen)
            {
                return CommunicationResult.AlreadyOpen;
            }

            // CanContinue stays false for the whole attempt and becomes true only after both
            // channels are open.
            CanContinue = false;

            CommunicationResult result = StartAICom();
            if (!result)
            {
                // The failure is stored for Open's finally to report, and it also sets LastError
                // and CanContinue.
                UpdateState(new CommunicationErrorEventArgs(CommunicationProtocol.SerialPort, result));
                return result;
            }

            // On the same port, the command channel opens in command mode and the data channel in
            // monitor mode.
            _serialCommandCommunication.EndPoint = SrSerialOpenType.Command;
            _serialDataCommunication.EndPoint = SrSerialOpenType.Monitor;
            if (!_serialCommandCommunication.IsOpen)
            {
                LogAccessor.Log.Verbose("<RS-232C> Opening command port");
                result = _serialCommandCommunication.Open();
                // A failure closes both channels, so no half-open state is left behind.
                if (!result && result != CommunicationResult.AlreadyOpen) // すでに開いている場合には成功扱い
                {
                    LogAccessor.Log.Verbose("<RS-232C> Failed opening command port");
                    InnerClose();
                    return result;
                }
            }

            if (!_serialDataCommunication.IsOpen)
            {
                LogAccessor.Log.Verbose("<RS-232C> Opening data port");
                result = _serialDataCommunication.Open();
                if (!result && result != CommunicationResult.AlreadyOpen) // すでに開いている場合には成功扱い
                {
                    LogAccessor.Log.Verbose("<RS-232C> Failed opening data port");
                    InnerClose();
                    return result;
                }
            }

            CanContinue = true;

            return CommunicationResult.Success;
        }

        /// <summary>
        /// 接続を終了します。
        /// </summary>
        /// <returns>操作の成否を示すオブジェクト</returns>
        private CommunicationResult InnerClose()
        {
            // Both channels are closed even if the first close fails, and CanContinue is cleared
            // either way; the command channel's failure is returned first.
            LogAccessor.Log.Verbose("<RS-232C> Closing command port");
            CommunicationResult commandResult = _serialCommandCommunication.Close();
            LogAccessor.Log.Verbose("<RS-232C> Command port closed");

            LogAccessor.Log.Verbose("<RS-232C> Closing data port");
            CommunicationResult dataResult = _serialDataCommunication.Close();
            LogAccessor.Log.Verbose("<RS-232C> Data port closed");

            CanContinue = false;

            if (!commandResult)
            {
                return commandResult;
            }
            if (!dataResult)
            {
                return dataResult;
            }
            return CommunicationResult.Success;
        }

        /// <summary>
        /// 通信状態を更新します。
        /// </summary>
        /// <param name="e">エラー情報</param>
        protected void UpdateState(CommunicationErrorEventArgs e)
        {
            // The result is always kept in LastError; the code then decides whether the connection
            // may continue.
            LastError = e.Detail;

            int errorCode = e.Detail.ErrorCode;
            switch (errorCode)
            {
                //正常
                case 0:
                    CanContinue = true;
                    break;

                //すでに接続されている
                case 1:
                    CanContinue = true;
                    break;

                //タイムアウトによる応答なし
                case 4:
                    CanContinue = ContinueOnTimeout;
                    break;

                //接続・送受信処理等の固有エラー
                default:
                    // For other codes, 99 and below, including negatives, stop; 100 to 999
                    // continue; 1000 and above stop. For example, 150 continues and 1200 stops.
                    if (errorCode <= 99)
                    {
                        CanContinue = false;
                    }
                    else if (errorCode <= 999)
                    {
                        CanContinue = true;
                    }
                    else
                    {
                        CanContinue = false;
                    }
                    break;
            }

            lock (_errorLock)
            {
                // Stored for the next ReportError; a newer error overwrites one not yet reported.
                _error = e;
            }
        }

        /// <summary>
        /// エラーを通知します。
        /// </summary>
        protected void ReportError()
        {
            CommunicationErrorEventArgs arg;
            lock (_errorLock)
            {
                // The error is taken and cleared under the lock, and the event is raised outside
                // it, so each error is delivered once and a handler does not run while holding
                // _errorLock.
                arg = _error;
                _error = null;
            }

            if (arg != null && ErrorOccurred != null)
            {
                ErrorOccurred(this, arg);
            }
        }

        #region イベント・ハンドラ

        private void _serialCommandCommunication_ErrorOccurred(object sender, CommunicationErrorEventArgs e)
        {
            UpdateState(e);
        }

        private void _serialDataCommunication_ErrorOccurred(object sender, CommunicationErrorEventArgs e)
        {
            // Data-channel errors are reported at once instead of waiting for a public call's
            // finally.
            UpdateState(e);
            ReportError();
        }

        #endregion
    }
}
