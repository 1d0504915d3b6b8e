/*
 * Runs an FTP session with one device over two TCP connections: a control connection for commands
 * and replies, and a data connection opened in passive mode for each transfer or listing. Open
 * connects, checks the greeting, logs in anonymously and switches to binary type. Most later
 * operations stop the keep-alive timer, take _commandLock, send PASV when data moves, run their
 * command, then restart the timer and raise any queued error. While idle, a timer sends NOOP every
 * NoopCycle milliseconds under the same lock. Errors update LastError and CanContinue and wait in
 * a one-slot queue until ReportError raises ErrorOccurred.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// 【クラス】
    /// ファイル転送通信系／FTPクラス
    /// </summary>
    public class FtpRequestClient : IFileTransferRequestClient, IDisposable
    {
        #region メンバ

        #region 定数
        /// <summary>FTPのデフォルト待受けポート</summary>
        private const int DEFAULT_PORT = 21;
        /// <summary>レスポンスコードの長さ</summary>
        private const int LENGTH_RESPONSE_CODE = 3;

        /// <summary>リプライコード：データコネクションはすでに開いています。</summary>
        private const int RESPONSE_DATACONNECTION_ALREADYOPEN = 125;
        /// <summary>リプライコード：データコネクションをオープンします。</summary>
        private const int RESPONSE_DATACONNECTION_OPENING = 150;
        /// <summary>リプライコード：成功終了</summary>
        private const int RESPONSE_COMMAND_SUCCESS = 200;
        /// <summary>リプライコード：余分な命令、実行しません。</summary>
        private const int RESPONSE_COMMAND_SUPERFLUOUS = 202;
        /// <summary>リプライコード：サーバレディ</summary>
        private const int RESPONSE_SERVER_READY = 220;
        /// <summary>リプライコード：クローズ命令受付</summary>
        private const int RESPONSE_SERVER_GOODBYE = 221;
        /// <summary>リプライコード：転送成功終了</summary>
        private const int RESPONSE_TRANSFER_COMPLETE = 226;
        /// <summary>リプライコード：パッシブモード切替</summary>
        private const int RESPONSE_PASSIVE_SUCCESS = 227;
        /// <summary>リプライコード：ログイン成功終了</summary>
        private const int RESPONSE_LOGIN_SUCCESS = 230;
        /// <summary>リプライコード：通信パス正常終了</summary>
        private const int RESPONSE_FILEACTION_OK = 250;
        /// <summary>リプライコード：パスワードを求めています。</summary>
        private const int RESPONSE_PASSWORD_REQUIRED = 331;
        /// <summary>リプライコード：コネクションがクローズされました；転送は中止しました。</summary>
        private const int RESPONSE_DATACONNECTION_CLOSED = 426;

        /// <summary>FTP Protocol Command: ユーザーID設定。</summary>
        private const string COMMAND_ANONYMOUS_USER = "USER anonymous";
        /// <summary>FTP Protocol Command: パスワード設定。</summary>
        private const string COMMAND_PASS = "PASS ";
        /// <summary>FTP Protocol Command: ファイル消去要求。</summary>
        private const string COMMAND_DELETE = "DELE ";
        /// <summary>FTP Protocol Command: ディレクトリ変更 。</summary>
        private const string COMMAND_CWD = "CWD ";
        /// <summary>FTP Protocol Command: ファイルをバイナリモードにして送受信します。</summary>
        private const string COMMAND_TYPE_IMAGE = "TYPE I";
        /// <summary>FTP Protocol Command: パッシブ・モード設定。</summary>
        private const string COMMAND_PASSIVE = "PASV";
        /// <summary>FTP Protocol Command: ファイル転送(送信側から受信側へ)。</summary>
        private const string COMMAND_STORE = "STOR ";
        /// <summary>FTP Protocol Command: ファイル転送(受信側から送信側へ)。</summary>
        private const string COMMAND_RETRIEVE = "RETR ";
        /// <summary>FTP Protocol Command: ディレクトリ一覧取得。</summary>
        private const string COMMAND_LIST = "LIST";
        /// <summary>FTP Protocol Command: Keep alive処理。</summary>
        private const string COMMAND_NOOP = "NOOP";
        /// <summary>FTP Protocol Command: ログオフ。</summary>
        private const string COMMAND_QUIT = "QUIT";
        /// <summary>FTP Protocol Command: 各メッセージの終端文字列。</summary>
        private const string TERMINATOR = "\r\n";

        /// <summary>ファイルリスト生成：ディクトリ(d)＋ファイルタイプ(-)。</summary>
        private const char FILELIST_DIRECTORY = 'd';
        /// <summary>ファイルリスト生成：時・分の区切り。</summary>
        private const char FILELIST_TIME_SEPARATOR = ':';
        /// <summary>ファイルリスト生成：デフォルト分割数(必要な値以上でも可能)。</summary>
        private const int FILELIST_BLOCKS = 9;
        /// <summary>ファイルリスト生成：ディクトリ＋ファイルタイプ。</summary>
        private const int FILELIST_INDEX_DIRECTORY = 0;
        /// <summary>ファイルリスト生成：月。</summary>
        private const int FILELIST_INDEX_MONTH = 5;
        /// <summary>ファイルリスト生成：日。</summary>
        private const int FILELIST_INDEX_DATE = 6;
        /// <summary>ファイルリスト生成：時刻・年。</summary>
        private const int FILELIST_INDEX_TIMEORYEAR = 7;
        /// <summary>ファイルリスト生成：ファイル名。</summary>
        private const int FILELIST_INDEX_FILENAME = 8;
        #endregion

        #region Noopメンバ変数
        /// <summary>廃棄済みフラグ</summary>
        private bool _disposed = false;
        /// <summary>Noopコマンド送信中</summary>
        private bool _sendingNoop = false;

        /// <summary>Keep alive用のタイマー</summary>
        private Timer _noopTimer = null;
        /// <summary>Keep alive待機取り消し</summary>
        private int _stopNoop = 0;
        #endregion

        #region プロパティ
        /// <summary>取得または設定するポート番号。</summary>
        public int Port { get; set; }

        /// <summary>取得または設定するIPアドレス。</summary>
        public IPAddress RemoteIPAddress { get; set; }

        /// <summary>Noop発行周期（ミリ秒）。</summary>
	    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Noop")]
        public int NoopCycle { get; set; }
        
        /// <summary>取得／通信開通状態。</summary>
        public bool IsOpen
        {
            // Reflects only the control connection; the data connection is opened and closed
            // inside each transfer and does not count toward this value.
            get { return _commandCommunication.IsOpen; }
        }

        /// <summary>通信タイムアウト値（ミリ秒）。</summary>
        public int CommandTimeout
        {
            // Timeout of the control connection, which carries every command and reply this class
            // sends, the NOOP keep-alive included.
            get { return _commandCommunication.TcpTimeout; }
            set { _commandCommunication.TcpTimeout = value; }
        }

        /// <summary>通信タイムアウト値（ミリ秒）。</summary>
        public int DataTimeout
        {
            // Timeout of the data connection used by Store, Retrieve and List; it applies to the
            // one TcpCommunication instance that Passive points at a new endpoint before each
            // transfer.
            get { return _dataCommunication.TcpTimeout; }
            set { _dataCommunication.TcpTimeout = value; }
        }

        /// <summary>コマンド継続可否。</summary>
        public bool CanContinue { get; private set; }

        /// <summary>直前のエラー。</summary>
        public CommunicationResult LastError { get; private set; }
        #endregion

        #region イベント
        /// <summary>エラー発生通知。</summary>
        public event EventHandler<CommunicationErrorEventArgs> ErrorOccurred;
        #endregion

        #region デストラクタ
        /// <summary>デストラクタ</summary>
        ~FtpRequestClient()
        {
            // Runs only when Dispose was not called, since Dispose suppresses finalization. With
            // false, Dispose(bool) only sets the disposed flag and leaves the connections, the
            // timer and the event alone.
            Dispose(false);
        }
        #endregion
        #endregion

        #region プライベート メンバ
        /// <summary>通信部。</summary>
        private TcpCommunication _commandCommunication = new TcpCommunication();

        /// <summary>データコネクション部。</summary>
        private TcpCommunication _dataCommunication = new TcpCommunication();

        /// <summary>コマンド一連処理排他用オブジェクト。</summary>
        private object _commandLock = new object();

        /// <summary>Noopコマンド送信中強制切断待ち排他用オブジェクト。</summary>
        private object _forceCloseLock = new object();

        /// <summary>エラー通知排他用オブジェクト。</summary>
        private object _errorLock = new object();

        /// <summary>タイマー操作排他用オブジェクト。</summary>
        private object _timerLock = new object();

        /// <summary>エラー。</summary>
        private CommunicationErrorEventArgs _error = null;
        #endregion

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="remoteAddress">接続先IPアドレス。</param>
        public FtpRequestClient(IPAddress remoteAddress)
        {
            // The address and Port are read only when Open builds the endpoint, so changing either
            // property takes effect on the next Open, not on a session already running.
            RemoteIPAddress = remoteAddress;
            Port = DEFAULT_PORT;
            // No keep-alive is sent until a caller sets a cycle.
            NoopCycle = Timeout.Infinite;
            // Field initializers have already created both TcpCommunication instances, and the
            // static byte arrays at the end of the class exist before any instance constructor
            // runs, so both are ready here. The terminator array is the ASCII CRLF that ends FTP
            // reply lines, and only the control connection gets this setup. The timer is created
            // without a due time or period, so it stays idle until RestartNoopTimer arms it.
            _commandCommunication.AddHeaderTerminator(BYTES_HEADER, BYTES_TERMINATOR);
            // エラー通知
            _commandCommunication.ErrorOccurred += _communication_ErrorOccurred;
            // Keep alive用タイマー
            _noopTimer = new Timer(_noopTimer_Notify);
        }

        #region IFileTransferRequestClientの実装
        #region 通信開始／終了
        /// <summary>
        /// 取得する通信状態。
        /// </summary>
        /// <returns>
        /// エラーコード／
        ///	Success   0：正常終了／
        ///	AlreadyOpen  4：通信は既にオープンしています。
        /// </returns>
        public CommunicationResult Open()
        {
            // Stops the timer before taking _commandLock so no new NOOP tick starts while the
            // handshake holds the connection, then runs connect, greeting, login and type in that
            // order. The first failure is returned as it is, and later steps are not attempted.
            // The finally re-arms the timer and raises any queued error whether or not the
            // sequence succeeded.
            try
            {
                // LastError is reset only here; later failures overwrite it through UpdateState,
                // and successful results never clear it.
                LastError = CommunicationResult.Success;
                // 接続済の場合は終了
                if (this.IsOpen)
                {
                    // Even on this early return the finally calls RestartNoopTimer without a
                    // matching Stop; from a count of zero that goes to -1, skips re-arming and is
                    // clamped back to zero.
                    return CommunicationResult.AlreadyOpen;
                }

                // コマンド処理実施
                _stopNoop = 0;
                // The counter is reset just before this because Close and ForceClose stop the
                // timer without restarting it, which would leave the count raised. After the reset
                // the Stop here and the Restart in the finally take it 0 to 1 to 0, and the timer
                // is armed.
                StopNoopTimer();// Keep alive停止
                // Held for the whole handshake so a NOOP tick already running cannot put its
                // command between USER, PASS and TYPE.
                lock (_commandLock)
                {
                    // CanContinue stays false until the TCP connection is up, so if connecting
                    // fails a later Close has nothing to log off from and skips QUIT.
                    CanContinue = false;
                    // A new endpoint is built on every Open from the current RemoteIPAddress and
                    // Port.
                    _commandCommunication.RemoteEndPoint = new IPEndPoint(RemoteIPAddress, Port);
                    // 通信処理
                    CommunicationResult result = _commandCommunication.Open();
                    if (!result.Result) return result;
                    CanContinue = true;

                    // Greeting
                    result = Greeting();
                    // Greeting, LogIn and Type each record an unexpected reply code through Error
                    // before returning it, so the finally below has something to report.
                    if (!result.Result) return result;

                    // Log in
                    result = LogIn();
                    if (!result.Result) return result;

                    // Type
                    result = Type();
                    if (!result.Result) return result;

                    return CommunicationResult.Success;
                }
            }
            finally
            {
                // Runs on every exit path from the try, success or failure, including the early
                // AlreadyOpen return.
                RestartNoopTimer();// Keep alive再開
                // Called after the timer is re-armed; it raises at most one error, the last one
                // queued during the handshake.
                ReportError();
            }
        }

        /// <summary>
        /// 通信を終了。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Disconnect　1：通信は正常に切断しました。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Closed  5：通信はまだ始まっていません。
        /// </returns>
        public CommunicationResult Close()
        {
            // Takes _commandLock before stopping the timer, so it waits for any running command or
            // NOOP to finish. The timer is stopped with no matching restart, which keeps the
            // keep-alive off after the session ends; Open resets the counter when a new session
            // starts.
            try
            {
                lock (_commandLock)
                {
                    StopNoopTimer();// Keep alive停止

                    // ログオフコマンド送信
                    CommunicationResult quitResult = CommunicationResult.Success;
                    // ログオフ済みの場合は送信を見送る
                    if (CanContinue)
                    {
                        // QUIT is sent only while CanContinue says the control session can still
                        // take commands; after a fatal error or an earlier close the socket is
                        // simply closed.
                        quitResult = Quit();
                    }

                    // 通信を切断
                    CommunicationResult closeResult = InnerClose();

                    // コマンド送信可能時はログオフコマンドの結果を優先する
                    if (!quitResult.Result) return quitResult;
                    // Example: QUIT answered with 221 and a failing close gives the close result;
                    // a failing QUIT gives the QUIT result even when the close succeeded.
                    // InnerClose has set CanContinue to false either way.
                    return closeResult;
                }
            }
            finally
            {
                // Raises the error queued by Quit or by the connections while closing, if any
                // subscriber is present.
                ReportError();
            }
        }

        /// <summary>
        /// 相手に処理依頼メッセージを送信せず通信を終了する。
        /// キャンセルで利用する。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Disconnect　1：通信は正常に切断しました。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Closed  5：通信はまだ始まっていません。
        /// </returns>
        public CommunicationResult ForceClose()
        {
            // Closes both connections by force and sends no QUIT. If a NOOP is in flight it does
            // not wait for _commandLock, which the timer thread holds while blocked on the reply;
            // closing the connections underneath it ends that wait. Otherwise it waits for the
            // current command to release the lock and then closes.
            try
            {
                // Noop送信中は待たずキャンセル
                lock (_forceCloseLock)
                {
                    // _sendingNoop is read under _forceCloseLock, the same lock Noop sets and
                    // clears it under, so Noop cannot flip the flag between this check and the
                    // close below.
                    if (_sendingNoop)
                    {
                        StopNoopTimer();// Keep alive停止
                        // Like Close, this path stops the timer with no restart; the next Open
                        // resets the count.
                        return InnerClose(true);
                    }
                }

                lock (_commandLock)
                {
                    StopNoopTimer();// Keep alive停止

                    // 通信を切断
                    return InnerClose(true);
                }
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// データコネクションを切断する。
        /// 処理の中断で用いる。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Disconnect　1：通信は正常に切断しました。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Closed  5：通信はまだ始まっていません。
        /// </returns>
        public CommunicationResult Cancel()
        {
            // データコネクションのみを切断する
            try
            {
                // The Stop here and the Restart in the finally form one more nested pair. During a
                // transfer the counter goes 1 to 2 to 1, so the Restart does not re-arm the timer
                // while the transfer still holds the connection; with nothing running it goes 0 to
                // 1 to 0 and re-arms.
                StopNoopTimer();// Keep alive停止
                // Only the data connection is closed, and _commandLock is not taken. This lets
                // another thread interrupt a running Store, Retrieve or List while the control
                // session stays logged in. It is closed by force, without reading what is left,
                // so the transfer's own read sees the cut.
                return _dataCommunication.Close(true);
            }
            finally
            {
                RestartNoopTimer();// Keep alive再開
                ReportError();
            }
        }
        #endregion

        #region 送受信
        /// <summary>
        /// ストリームで受け取ったデータを送信する。
        /// </summary>
        /// <param name="remoteName">保存先ファイル名。</param>
        /// <param name="stream">送信対象ファイルを格納したストリーム。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult Upload(string remoteName, Stream stream)
        {
            // PASV and STOR run under one hold of _commandLock, so the data endpoint Passive
            // stores is the one Store connects to, with no NOOP or other command sent between
            // them.
            try
            {
                // The timer is stopped before the lock is taken; a tick already inside Noop is
                // waited out by the lock.
                StopNoopTimer();// Keep alive停止
                lock (_commandLock)
                {
                    // Passive
                    CommunicationResult result = Passive();
                    // A failed PASV ends the upload before STOR is sent, and the data connection
                    // is never opened.
                    if (!result.Result) return result;

                    // Store
                    return Store(remoteName, stream);
                }
            }
            finally
            {
                RestartNoopTimer();// Keep alive再開
                ReportError();
            }
        }
        /// <summary>
        /// FWアップデート時に使用するストリームで受け取ったデータを送信する。
        /// </summary>
        /// <param name="remoteName">保存先ファイル名。</param>
        /// <param name="stream">送信対象ファイルを格納したストリーム。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult UploadForFirmwareUpdate(string remoteName, Stream stream)
        {
            // Wraps this client in the nested helper, which repeats the Upload sequence but runs
            // its own Store variant.
            return new FtpRequesetClientForFirmwareUpdate(this).Upload(remoteName, stream);
        }

        /// <summary>FWアップデート用FtpRequestClientクラス</summary>
        class FtpRequesetClientForFirmwareUpdate
        {
            /// <summary>
            /// The outer client whose locks, connections, timer and error queue the helper uses
            /// directly; as a nested class it can reach those private members.
            /// </summary>
            private readonly FtpRequestClient _ftpRequestClient;

            public FtpRequesetClientForFirmwareUpdate(FtpRequestClient ftpRequestClient)
            {
                _ftpRequestClient = ftpRequestClient;
            }

            /// <summary>
            /// Same sequence as the outer Upload: stop the timer, lock, PASV, then this class's
            /// Store, with the restart and report in the finally.
            /// </summary>
            public CommunicationResult Upload(string remoteName, Stream stream)
            {
                try
                {
                    _ftpRequestClient.StopNoopTimer();// Keep alive停止
                    lock (_ftpRequestClient._commandLock)
                    {
                        // Passive
                        CommunicationResult result = _ftpRequestClient.Passive();
                        if (!result.Result) return result;

                        // Store
                        return Store(remoteName, stream);
                    }
                }
                finally
                {
                    _ftpRequestClient.RestartNoopTimer();// Keep alive再開
                    _ftpRequestClient.ReportError();
                }
            }

            /// <summary>
            /// ストリームで受け取ったデータを保存する。
            /// </summary>
            /// <param name="remoteName">保存先ファイル名。</param>
            /// <param name="stream">送信対象ファイルを格納したストリーム。</param>
            /// <returns>
            /// エラーコード／
            /// Success   0：通信は正常終了しました。 /
            /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
            ///	NetworkError   6：ネットワークトラブルが発生しました。/
            ///	Timeout 20：処理時間がタイムアウトに達しました。/
            ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
            ///	Disconnect  3：切断されていました。
            /// </returns>
            private CommunicationResult Store(string remoteName, Stream stream)
            {
                // Overwritten by DecodeFtpResponse before any comparison uses it.
                int returnCode = 1013;

                try
                {
                    // ファイル保存要求
                    CommunicationResult result = _ftpRequestClient.SendMessage(COMMAND_STORE + remoteName);
                    if (!result.Result) return result;

                    // The result of Open is not checked here; the null Stream test below is what
                    // stops the copy when no stream exists.
                    _ftpRequestClient._dataCommunication.Open();

                    // 応答コード受信
                    string message = null;
                    result = _ftpRequestClient.ReceiveMessage(ref message);
                    if (!result.Result) return result;

                    // Example: a reply starting 150 or 125 lets the copy start; any other code,
                    // such as a 5xx refusal, is returned as an error carrying that code.
                    returnCode = FtpRequestClient.DecodeFtpResponse(message);
                    if (returnCode == RESPONSE_DATACONNECTION_ALREADYOPEN ||
                        returnCode == RESPONSE_DATACONNECTION_OPENING)
                    {
                        // ファイル転送処理
                        byte[] bytes = new byte[1024];
                        int readByte = 0;
                        Stream dataStream = _ftpRequestClient._dataCommunication.Stream;
                        if (null == dataStream)
                        {
                            return _ftpRequestClient.Error(CommunicationResult.Closed);
                        }
                        // Copies 1024 bytes at a time until the caller's stream reports its end.
                        // Unlike the outer Store, a failed write returns at once; the finally then
                        // closes the data connection with CloseForFirmwareUpdate and the
                        // completion reply is not read in this method.
                        while (0 != (readByte = stream.Read(bytes, 0, bytes.Length)))
                        {
                            try
                            {
                                dataStream.Write(bytes, 0, readByte);
                            }
                            catch (IOException)
                            {
                                return _ftpRequestClient.Error(ApplicationError.FtpStoreInvalidCommunicationStream,
                                                        Properties.Resources.FORMAT_ERROR_FTP);
                            }
                            catch (ObjectDisposedException)
                            {
                                return _ftpRequestClient.Error(ApplicationError.FtpStoreInvalidCommunicationStream,
                                                        Properties.Resources.FORMAT_ERROR_FTP);
                            }
                            catch (NotSupportedException)
                            {
                                return _ftpRequestClient.Error(ApplicationError.FtpStoreInvalidCommunicationStream,
                                                        Properties.Resources.FORMAT_ERROR_FTP);
                            }
                        }
                    }
                    else
                    {
                        return _ftpRequestClient.Error(new CommunicationResult(returnCode));
                    }
                }
                catch (ArgumentNullException) { }
                catch (ArgumentOutOfRangeException) { }
                catch (ArgumentException) { }
                catch (IOException ioe)
                {
                    // Here the IOException comes from outside the write, such as reading the
                    // caller's stream; the exception's own message is kept in the result.
                    return _ftpRequestClient.Error(ApplicationError.FtpStoreInvalidUserStream, ioe.Message);
                }
                catch (NotSupportedException)
                {
                    return _ftpRequestClient.Error(ApplicationError.FtpStoreInvalidStream,
                                            Properties.Resources.FORMAT_ERROR_FTP);
                }
                catch (ObjectDisposedException)
                {
                    return _ftpRequestClient.Error(ApplicationError.FtpStoreInvalidStream,
                                            Properties.Resources.FORMAT_ERROR_FTP);
                }
                finally
                {
                    // データコネクション接続を常に解除
                    _ftpRequestClient._dataCommunication.CloseForFirmwareUpdate();
                }

                // 完了通知受信
                string completeMessage = null;
                // Reached after a finished copy or a swallowed argument exception. Only then is
                // the server's completion reply read, and only 226 counts as success.
                var receiveResult = _ftpRequestClient.ReceiveMessage(ref completeMessage);
                if (!receiveResult.Result) return receiveResult;
                returnCode = FtpRequestClient.DecodeFtpResponse(completeMessage);
                if (returnCode == RESPONSE_TRANSFER_COMPLETE)
                {
                    return receiveResult;
                }
                else
                {
                    return _ftpRequestClient.Error(new CommunicationResult(returnCode));
                }
            }
        }

        /// <summary>
        /// サーバからのデータを受信ストリームに書き込む。
        /// </summary>
        /// <param name="remoteName">ストリームに格納するサーバのファイル名。</param>
        /// <param name="stream">受信データを格納するストリーム。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult Download(string remoteName, Stream stream)
        {
            // Same frame as Upload with RETR in place of STOR: PASV and the transfer share one
            // hold of _commandLock, so the endpoint from Passive is used at once.
            try
            {
                StopNoopTimer();// Keep alive停止
                lock (_commandLock)
                {
                    // Passive
                    CommunicationResult result = Passive();
                    if (!result.Result) return result;

                    // Retrieve
                    return Retrieve(remoteName, stream);
                }
            }
            finally
            {
                RestartNoopTimer();// Keep alive再開
                ReportError();
            }
        }
        #endregion

        #region ファイル操作
        /// <summary>
        /// デバイス上の`/`にあるFTPファイルの一覧を`IList`の形で取得します。
        /// </summary>
        /// <param name="fileList">ファイル名を格納する`IList`。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult GetFileList(IList<FtpFileInfo> fileList)
        {
            // Passes an empty path, which List turns into a bare LIST, and true so directories are
            // left out of the result.
            try
            {
                // `/`に対するファイル一覧を取得
                return GetFileListInternal(string.Empty, fileList, true);
            }
            finally
            {
                // GetFileListInternal already reports in its own finally, so this call usually
                // finds the queue empty.
                ReportError();
            }
        }

        /// <summary>
        /// デバイス上指定したディレクトリのFTPファイルの一覧を　`IList`の形で取得します。
        /// </summary>
        /// <param name="remotePath">リモートのディレクトリのパス。</param>
        /// <param name="fileList">ファイル名を格納する`IList`。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult GetFileList(string remotePath, IList<FtpFileInfo> fileList)
        {
            // Unlike the other overload this one has no finally of its own; GetFileListInternal
            // still reports any error before returning.
            return GetFileListInternal(remotePath, fileList, true);
        }

        /// <summary>デバイス上指定したディレクトリのFTPディレクトリ・ファイルの一覧を`IList`の形で取得します。</summary>
        /// <param name="remotePath">リモートのディレクトリのパス。</param>
        /// <param name="fileSystemEntriesList">ファイル／ディレクトリ名を格納する`IList`。</param>
        /// <returns>エラーコード</returns>
        /// <remarks>
        /// ディレクトリ取得時、`.` や `..` は除外されます。
        /// </remarks>
        public CommunicationResult GetFileSystemEntriesList(string remotePath, IList<FtpFileInfo> fileSystemEntriesList)
        {
            try
            {
                // false keeps directories as well as files; ParseFileList still drops the . and ..
                // entries.
                return GetFileListInternal(remotePath, fileSystemEntriesList, false);
            }
            finally
            {
                ReportError();
            }
        }

        /// <summary>
        /// Buffers the whole raw listing in memory, then parses it line by line into fileList.
        /// Entries are appended and the list is not cleared first, and a parse failure leaves the
        /// entries already added in the list.
        /// </summary>
        private CommunicationResult GetFileListInternal(string remotePath, IList<FtpFileInfo> fileList, bool fileOnly)
        {
            try
            {
                StopNoopTimer();// Keep alive停止
                lock (_commandLock)
                {
                    // Passive
                    CommunicationResult result = Passive();
                    if (!result.Result) return result;

                    // List
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // List fills the MemoryStream with the raw listing and has already read
                        // the completion reply when it returns.
                        result = List(remotePath, stream);
                        if (!result.Result) return result;

                        // List leaves the position at the end; read from there, the parser would
                        // see no lines and report an empty but successful listing.
                        stream.Seek(0, SeekOrigin.Begin);
                        if (!ParseFileList(stream, fileList, fileOnly))
                        {
                            // A line that does not split into nine fields, or a failure
                            // ParseFileList does not absorb, turns the whole listing into an
                            // error.
                            return Error(ApplicationError.FtpInvalidFileList, Properties.Resources.FORMAT_ERROR_FTP);
                        }
                        return result;
                    }
                }
            }
            finally
            {
                RestartNoopTimer();// Keep alive再開
                ReportError();
            }
        }
        /// <summary>
        /// 指定したファイルをリモートから削除する。
        /// </summary>
        /// <param name="remoteName">リモートから削除するファイル名。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult Delete(string remoteName)
        {
            // Request discards buffered replies, sends DELE and hands back the decoded code; both
            // 250 and 202 count as success here.
            try
            {
                StopNoopTimer();// Keep alive停止
                lock (_commandLock)
                {
                    // Request overwrites this only when a reply arrives; otherwise the failure
                    // return below comes first.
                    int returnCode = 1007;
                    CommunicationResult result = Request(COMMAND_DELETE + remoteName, ref returnCode);
                    if (!result.Result) return result;

                    if (returnCode == RESPONSE_COMMAND_SUPERFLUOUS ||
                        returnCode == RESPONSE_FILEACTION_OK)
                    {
                        return result;
                    }
                    // Example: a 550 reply returns a result with code 550, which UpdateState
                    // treats as recoverable, so CanContinue stays true and the session can go on.
                    return Error(new CommunicationResult(returnCode));
                }
            }
            finally
            {
                RestartNoopTimer();// Keep alive再開
                ReportError();
            }
        }
        /// <summary>
        /// 指定したパスにワーキングディレクトリを変更する。
        /// </summary>
        /// <param name="remotePath">変更するディレクトリパス。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        public CommunicationResult ChangeWorkingDirectory(string remotePath)
        {
            // Same shape as Delete with CWD in place of DELE; 250 and 202 count as success.
            try
            {
                StopNoopTimer();// Keep alive停止
                lock (_commandLock)
                {
                    int returnCode = -1;
                    CommunicationResult result = Request(COMMAND_CWD + remotePath, ref returnCode);
                    if (!result.Result) return result;

                    if (returnCode == RESPONSE_COMMAND_SUPERFLUOUS ||
                        returnCode == RESPONSE_FILEACTION_OK)
                    {
                        return result;
                    }
                    return Error(new CommunicationResult(returnCode));

                }
            }
            finally
            {
                RestartNoopTimer();// Keep alive再開
                ReportError();
            }
        }
        #endregion

        #region 破棄
        /// <summary>
        ///リソースを開放する。
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) closes the session and frees the timer and both connections;
            // suppressing finalization then skips the finalizer, which would only set the flag.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// リソースを開放する。
        /// </summary>
        /// <param name="disposing">明示的に解放するときtrue。</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second or later call returns here, so Close and the timer disposal run only once.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Close runs before the timer is disposed: it sends QUIT when CanContinue allows
                // and waits on _commandLock for any running NOOP or command. It may also raise
                // ErrorOccurred.
                Close();

                // _disposed is set inside _timerLock, the lock StopNoopTimer and RestartNoopTimer
                // check it under, so after this block neither touches the disposed timer.
                lock (_timerLock)
                {
                    if (null != _noopTimer)
                    {
                        StopNoopTimer();
                        _noopTimer.Dispose();
                    }
                    _disposed = true;
                }

                if (null != _commandCommunication)
                {
                    _commandCommunication.Dispose();
                }

                if (null != _dataCommunication)
                {
                    _dataCommunication.Dispose();
                }

            }
            _disposed = true;
        }
        #endregion
        #endregion

        #region プライベート メンバ

        /// <summary>
        /// Keepalive処理。(NOOP)
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Noop()
        {
            // Runs on a thread-pool thread each time the timer fires. It saves CanContinue, takes
            // _commandLock so it never interleaves with a command, and flags _sendingNoop around
            // the request so ForceClose can cut it short without waiting for the lock.
            bool canContinue = CanContinue;
            bool isError = false;
            try
            {
                lock (_commandLock)
                {
                    int returnCode = 1008;
                    CommunicationResult result;
                    // キャンセル用にNoop送信中フラグを立てる
                    lock (_forceCloseLock)
                    {
                        // Set under _forceCloseLock so ForceClose reads a consistent value.
                        _sendingNoop = true;
                    }

                    // NOOP COMMAND
                    result = Request(COMMAND_NOOP, ref returnCode);
                    // Noop送信結果に関わらずフラグをクリアする
                    lock (_forceCloseLock)
                    {
                        _sendingNoop = false;
                    }
                    // A send or receive failure is returned without passing through Error here;
                    // the finally then combines CanContinue with its earlier value.
                    if (!result.Result) return result;

                    if (returnCode == RESPONSE_COMMAND_SUCCESS)
                    {
                        return result;
                    }

                    LogAccessor.Log.Error("[ftp] NOOP failed with an error reply.");
                    isError = true;
                    // A reply other than 200 is logged and recorded as a result with code 1008;
                    // isError makes the finally raise it at once instead of leaving it for the
                    // next public call.
                    return Error(new CommunicationResult(1008));
                }
            }
            finally
            {
                // Only the non-200 path raises ErrorOccurred from Noop, and since this runs on the
                // timer's thread, the event can fire on a thread-pool thread.
                if (isError)
                {
                    ReportError();
                }
                else
                {
                    // On every path except a non-200 reply, CanContinue keeps no more than its
                    // value from before the NOOP: a Close meanwhile or a failed NOOP leaves it
                    // false. Any error queued by the transport stays pending until the next public
                    // operation calls ReportError.
                    CanContinue = canContinue && CanContinue;
                }
            }
        }

        /// <summary>
        /// 挨拶メッセージを受信する。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Greeting()
        {
            // Reads the first reply on a fresh control connection without sending anything first;
            // only 220 counts as ready.
            string greeting = null;

            CommunicationResult result = ReceiveMessage(ref greeting);
            if (!result.Result) return result;

            // Example: a reply starting 220 returns the receive result; one starting 421 is
            // returned as an error carrying 421.
            int returnCode = DecodeFtpResponse(greeting);
            if (returnCode == RESPONSE_SERVER_READY)
            {
                return result;
            }
            return Error(new CommunicationResult(returnCode));
        }

        /// <summary>
        /// ログイン処理を行う。
        /// </summary>
        /// <returns>
        /// エラーコード／
        ///	Success   0：正常終了／
        /// NetworkError   6：ネットワークトラブルが発生しました。/
        /// Timeout  20：処理時間がタイムアウトに達しました。/
        /// DeviceError  10000：通信相手がエラーを返しました。詳細はコードを解析してください。
        /// </returns>
        private CommunicationResult LogIn()
        {
            // Sends USER anonymous. 230 or 202 means no password is needed, 331 goes on to send
            // PASS, and any other code fails Open with that code.
            int returnCode = 1009;
            CommunicationResult result = Request(COMMAND_ANONYMOUS_USER, ref returnCode);
            if (!result.Result) return result;

            switch (returnCode)
            {
                case RESPONSE_COMMAND_SUPERFLUOUS:// 202
                case RESPONSE_LOGIN_SUCCESS:// 230
                    return result;

                case RESPONSE_PASSWORD_REQUIRED:// 331
                    // Password's result becomes the LogIn result.
                    return Password();

                default:
                    return Error(new CommunicationResult(returnCode));
            }
        }

        /// <summary>
        /// パスワードメッセージを送受信する。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Password()
        {
            // COMMAND_PASS ends in a space and nothing is appended, so the line sent is "PASS "
            // followed by CRLF, an empty password.
            int returnCode = 1010;
            CommunicationResult result = Request(COMMAND_PASS, ref returnCode);
            if (!result.Result) return result;

            // Accepts the same 230 or 202 that USER accepts.
            if (returnCode == RESPONSE_COMMAND_SUPERFLUOUS ||
                returnCode == RESPONSE_LOGIN_SUCCESS)
            {
                return result;
            }
            return Error(new CommunicationResult(returnCode));
        }

        /// <summary>
        /// ファイルタイプを設定する。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Type()
        {
            int returnCode = 1011;
            CommunicationResult result = Request(COMMAND_TYPE_IMAGE, ref returnCode);
            if (!result.Result) return result;

            if (returnCode == RESPONSE_COMMAND_SUCCESS ||
                returnCode == RESPONSE_COMMAND_SUPERFLUOUS)
            {
                return result;
            }
            return Error(new CommunicationResult(returnCode));
        }

        /// <summary>
        /// ログオフを行う。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Quit()
        {
            // Sends QUIT and accepts 221 or 202. Called only from Close, under _commandLock and
            // only while CanContinue is true.
            int returnCode = 1012;

            // ログオフ処理
            CommunicationResult result = Request(COMMAND_QUIT, ref returnCode);
            if (!result.Result) return result;

            if (returnCode == RESPONSE_COMMAND_SUPERFLUOUS ||
                returnCode == RESPONSE_SERVER_GOODBYE)
            {
                return result;
            }
            return Error(new CommunicationResult(returnCode));
        }

        /// <summary>
        /// ストリームで受け取ったデータを送信する。
        /// </summary>
        /// <param name="remoteName">保存先ファイル名。</param>
        /// <param name="stream">送信対象ファイルを格納したストリーム。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Store(string remoteName, Stream stream)
        {
            // Sends STOR, opens the data connection to the endpoint Passive stored, and copies the
            // caller's stream once the server answers 125 or 150. The data connection is closed in
            // the finally on every path and the completion reply is read after that; early returns
            // inside the try skip the read.
            int returnCode = 1013;
            // Holds a write failure from the copy loop so the completion reply can still be read
            // before the failure is returned.
            CommunicationResult transferResult = CommunicationResult.Success;

            try
            {
                // ファイル保存要求
                CommunicationResult result = SendMessage(COMMAND_STORE + remoteName);
                // If STOR cannot be sent, the finally still calls Close on the data connection,
                // which was never opened.
                if (!result.Result) return result;

                // Opened after STOR is sent and before its preliminary reply is read. The return
                // value is not checked; the null Stream test below covers a missing stream.
                _dataCommunication.Open();

                // 応答コード受信
                string message = null;
                result = ReceiveMessage(ref message);
                if (!result.Result) return result;

                returnCode = DecodeFtpResponse(message);
                // Example: a reply starting 150 or 125 starts the copy; one starting 550 goes to
                // the else branch and is returned as an error without a completion read.
                if (returnCode == RESPONSE_DATACONNECTION_ALREADYOPEN || returnCode == RESPONSE_DATACONNECTION_OPENING)
                {
                    // ファイル転送処理
                    byte[] bytes = new byte[1024];
                    int readByte = 0;
                    Stream dataStream = _dataCommunication.Stream;
                    // A null Stream means no data stream is there to write to; the result is
                    // Closed.
                    if (null == dataStream)
                    {
                        return Error(CommunicationResult.Closed);
                    }
                    // The source stream is copied in 1024-byte chunks until Read returns 0. A
                    // failed write on the data connection (Cancel, for one) ends the copy and is
                    // reported as FtpStoreInvalidCommunicationStream once the server's completion
                    // reply has been read. A failed read from the caller's stream falls to the
                    // outer IOException handler.
                    while (0 != (readByte = stream.Read(bytes, 0, bytes.Length)))
                    {
                        try
                        {
                            dataStream.Write(bytes, 0, readByte);
                        }
                        catch (IOException)
                        {
                            transferResult = Error(ApplicationError.FtpStoreInvalidCommunicationStream, Properties.Resources.FORMAT_ERROR_FTP);
                            break;
                        }
                        catch (ObjectDisposedException)
                        {
                            transferResult = Error(ApplicationError.FtpStoreInvalidCommunicationStream, Properties.Resources.FORMAT_ERROR_FTP);
                            break;
                        }
                        catch (NotSupportedException)
                        {
                            transferResult = Error(ApplicationError.FtpStoreInvalidCommunicationStream, Properties.Resources.FORMAT_ERROR_FTP);
                            break;
                        }
                    }
                }
                else
                {
                    return Error(new CommunicationResult(returnCode));
                }
            }
            catch (ArgumentNullException) { }
            catch (ArgumentOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (IOException ioe)
            {
                // Write failures are caught inside the loop, so an IOException reaching here comes
                // from elsewhere in the try, such as reading the caller's stream; its message is
                // kept.
                return Error(ApplicationError.FtpStoreInvalidUserStream, ioe.Message);
            }
            catch (NotSupportedException)
            {
                // NotSupportedException here also comes from outside the write, such as a caller
                // stream that cannot be read.
                return Error(ApplicationError.FtpStoreInvalidStream, Properties.Resources.FORMAT_ERROR_FTP);
            }
            catch (ObjectDisposedException)
            {
                return Error(ApplicationError.FtpStoreInvalidStream, Properties.Resources.FORMAT_ERROR_FTP);
            }
            finally
            {
                // データコネクション接続を常に解除
                _dataCommunication.Close();
            }

            // 完了通知受信
            string completeMessage = null;
            // The data connection was closed in the finally block above. Closing it marks end of
            // file for the server, which sends the completion reply (226 expected) only afterward.
            // Argument exceptions above also arrive here without being reported. The reply is read
            // after a failed write too, so the next command does not take it for its own; the
            // write failure stays the result.
            var receiveResult = ReceiveMessage(ref completeMessage);
            // The write failure wins over both the receive result and the reply code.
            if (!transferResult.Result) return transferResult;
            if (!receiveResult.Result) return receiveResult;
            returnCode = DecodeFtpResponse(completeMessage);
            // Example: a reply starting 226 returns the receive result; one starting 426 returns
            // an error carrying 426, which UpdateState treats as recoverable.
            if (returnCode == RESPONSE_TRANSFER_COMPLETE)
            {
                return receiveResult;
            }
            else
            {
                return Error(new CommunicationResult(returnCode));
            }
        }

        /// <summary>
        /// ストリームに受信データを書き込む。
        /// </summary>
        /// <param name="remoteName">ストリームに格納するサーバのファイル名。</param>
        /// <param name="stream">受信データを格納するストリーム。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Retrieve(string remoteName, Stream stream)
        {
            // The mirror of Store: send RETR, open the data connection, expect 125 or 150, then
            // copy from the data connection into the caller's stream until Read returns 0, which a
            // NetworkStream does once the server closes its side.
            int returnCode = 1014;
            CommunicationResult transferResult = CommunicationResult.Success;

            try
            {
                // ファイル取得要求
                CommunicationResult result = SendMessage(COMMAND_RETRIEVE + remoteName);
                if (!result.Result) return result;

                _dataCommunication.Open();

                // 応答コード受信
                string message = null;
                result = ReceiveMessage(ref message);
                if (!result.Result) return result;

                returnCode = DecodeFtpResponse(message);
                if (returnCode == RESPONSE_DATACONNECTION_ALREADYOPEN || returnCode == RESPONSE_DATACONNECTION_OPENING)
                {
                    // ファイル転送処理
                    byte[] bytes = new byte[1024];
                    int readByte = 0;
                    Stream dataStream = _dataCommunication.Stream;
                    if (null == dataStream)
                    {
                        return Error(CommunicationResult.Closed);
                    }
                    // A failed read on the data connection throws out of the loop to the outer
                    // IOException handler, which records it and still reads the completion reply.
                    // A failed write to the caller's stream returns at once from the inner
                    // handlers and skips that read.
                    while (0 != (readByte = dataStream.Read(bytes, 0, bytes.Length)))
                    {
                        try
                        {
                            stream.Write(bytes, 0, readByte);
                        }
                        catch (IOException ioe)
                        {
                            // The caller's IOException message is kept in the result.
                            return Error(ApplicationError.FtpRetrieveInvalidUserStream, ioe.Message);
                        }
                        catch (ObjectDisposedException)
                        {
                            return Error(ApplicationError.FtpRetrieveInvalidStream,
                                                    Properties.Resources.FORMAT_ERROR_FTP);
                        }
                        catch (NotSupportedException)
                        {
                            return Error(ApplicationError.FtpRetrieveInvalidStream,
                                                    Properties.Resources.FORMAT_ERROR_FTP);
                        }
                    }
                }
                else
                {
                    return Error(new CommunicationResult(returnCode));
                }
            }
            catch (ArgumentNullException) { }
            catch (ArgumentOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (IOException)
            {
                transferResult = Error(ApplicationError.FtpRetrieveInvalidCommunicationStream,
                                        Properties.Resources.FORMAT_ERROR_FTP);
            }
            catch (NotSupportedException)
            {
                // A NotSupportedException outside the write returns at once, without reading the
                // completion reply.
                return Error(ApplicationError.FtpRetrieveInvalidCommunicationStream,
                                        Properties.Resources.FORMAT_ERROR_FTP);
            }
            catch (ObjectDisposedException)
            {
                return Error(ApplicationError.FtpRetrieveInvalidCommunicationStream,
                                        Properties.Resources.FORMAT_ERROR_FTP);
            }
            finally
            {
                // データコネクション接続を常に解除
                _dataCommunication.Close();
            }

            // 完了通知受信
            string completeMessage = null;
            // An IOException from the data connection, for example after Cancel closed it, is
            // recorded above. The method still reads the completion reply, so the next command
            // does not take it for its own; the download is incomplete, so even a 226 from the
            // server leaves the read failure as the result.
            var receiveResult = ReceiveMessage(ref completeMessage);
            if (!transferResult.Result) return transferResult;
            if (!receiveResult.Result) return receiveResult;
            returnCode = DecodeFtpResponse(completeMessage);
            if (returnCode == RESPONSE_TRANSFER_COMPLETE)
            {
                return receiveResult;
            }
            else
            {
                return Error(new CommunicationResult(returnCode));
            }
        }

        /// <summary>
        /// ストリームに監視ビューで表示できるよう整理したディレクトリ情報を書き込む。
        /// </summary>
        /// <param name="remotePath">ストリームに格納するサーバのファイル名。</param>
        /// <param name="stream">受信データを格納するストリーム。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult List(string remotePath, Stream stream)
        {
            // Same transfer shape as Retrieve, but the target is the listing buffer from
            // GetFileListInternal. A non-empty remotePath is appended after one space, so an empty
            // path sends LIST and "logs" sends LIST logs.
            int returnCode = 1001;
            CommunicationResult transferResult = CommunicationResult.Success;

            try
            {
                StringBuilder request = new StringBuilder();
                request.Append(COMMAND_LIST);
                if (0 < remotePath.Length)
                {
                    request.Append(" ");
                    request.Append(remotePath);
                }
                // 一覧取得要求
                CommunicationResult result = SendMessage(request.ToString());
                if (!result.Result) return result;

                // As in Store, the open result is not checked here.
                _dataCommunication.Open();

                // 応答コード受信
                string message = null;
                result = ReceiveMessage(ref message);
                if (!result.Result) return result;

                returnCode = DecodeFtpResponse(message);
                if (returnCode == RESPONSE_DATACONNECTION_ALREADYOPEN || returnCode == RESPONSE_DATACONNECTION_OPENING)
                {
                    // ファイル転送処理
                    byte[] bytes = new byte[1024];
                    int readByte = 0;
                    Stream dataStream = _dataCommunication.Stream;
                    if (null == dataStream)
                    {
                        return Error(CommunicationResult.Closed);
                    }
                    // Copies raw bytes until the server closes the data connection; they are
                    // parsed later, after the completion reply.
                    while (0 != (readByte = dataStream.Read(bytes, 0, bytes.Length)))
                    {
                        try
                        {
                            stream.Write(bytes, 0, readByte);
                        }
                        catch (IOException)
                        {
                            // A failed write into the buffer returns at once, before the
                            // completion reply is read.
                            return Error(ApplicationError.FtpListFailed, Properties.Resources.FORMAT_ERROR_FTP);
                        }
                        catch (ObjectDisposedException)
                        {
                            return Error(ApplicationError.FtpListFailed, Properties.Resources.FORMAT_ERROR_FTP);
                        }
                        catch (NotSupportedException)
                        {
                            return Error(ApplicationError.FtpListFailed, Properties.Resources.FORMAT_ERROR_FTP);
                        }
                    }
                }
                else
                {
                    return Error(new CommunicationResult(returnCode));
                }
            }
            catch (ArgumentNullException) { }
            catch (ArgumentOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (IOException)
            {
                // A failed read on the data connection leaves the listing incomplete.
                transferResult = Error(ApplicationError.FtpListFailed, Properties.Resources.FORMAT_ERROR_FTP);
            }
            catch (NotSupportedException)
            {
                // A NotSupportedException outside the write is reported as Closed and skips the
                // completion read.
                return Error(CommunicationResult.Closed);
            }
            catch (ObjectDisposedException) { }
            finally
            {
                // データコネクション接続を常に解除
                _dataCommunication.Close();
            }

            // 完了通知受信
            string completeMessage = null;
            // ObjectDisposedException and the argument exceptions are caught above with no error
            // recorded, so they also arrive here and the completion reply alone decides the
            // result.
            var receiveResult = ReceiveMessage(ref completeMessage);
            // A read failure recorded above wins, even over a 226 reply.
            if (!transferResult.Result) return transferResult;
            if (!receiveResult.Result) return receiveResult;
            returnCode = DecodeFtpResponse(completeMessage);
            if (returnCode == RESPONSE_TRANSFER_COMPLETE)
            {
                return receiveResult;
            }
            else
            {
                return Error(new CommunicationResult(returnCode));
            }
        }

        /// <summary>
        /// パッシブモードに設定する。
        /// </summary>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Stopped  1000：不正なパラメータが渡された時にスローされます。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	Timeout 20：処理時間がタイムアウトに達しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Disconnect  3：切断されていました。
        /// </returns>
        private CommunicationResult Passive()
        {
            // Passive requests.
            CommunicationResult result = SendMessage(COMMAND_PASSIVE);
            // On a 227 reply the endpoint named in the reply becomes the next data connection
            // target; on any other outcome nothing is stored.
            if (!result.Result) return result;

            // Passive response.
            string response = null;
            result = ReceiveMessage(ref response);
            if (!result.Result) return result;

            int returnCode = DecodeFtpResponse(response);
            if (returnCode == RESPONSE_PASSIVE_SUCCESS)
            {
                // A 227 reply that cannot be parsed falls through and is returned as an error
                // carrying 227, a code UpdateState treats as recoverable.
                IPEndPoint endPoint = DecodePassiveResponse(response);
                if (null != endPoint)
                {
                    // The endpoint is replaced on every successful PASV, which is why each
                    // transfer runs Passive first under the same hold of the lock.
                    _dataCommunication.RemoteEndPoint = endPoint;
                    return result;
                }
            }
            return Error(new CommunicationResult(returnCode));
        }

        /// <summary>
        /// ログインセッションにメッセージを送信する。
        /// </summary>
        /// <param name="message">送信メッセージ。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：正常終了／
        ///	SendFailed   4：送信データ異常／
        ///	NetworkError   10019：ネットワークトラブルが発生しました。／
        ///	Timeout   10018：処理時間がタイムアウトに達しました。／
        ///	DeviceError   10011：通信相手がエラーを返しました。詳細はコードを解析してください。／
        ///	Disconnect   10001：切断されていました。
        /// </returns>
        private CommunicationResult SendMessage(string message)
        {
            try
            {
                // UTF-8, as the listing is read, so a name from GetFileList reaches the server
                // unchanged.
                byte[] bytes = Encoding.UTF8.GetBytes(message + TERMINATOR);
                // Send's result is returned as it is; only the two exceptions below are turned
                // into SendFailed here.
                return _commandCommunication.Send(bytes, bytes.Length);
            }
            catch (ArgumentNullException) { }
            catch (EncoderFallbackException) { }
            return Error(CommunicationResult.SendFailed);
        }

        /// <summary>
        ///  ログインセッションからメッセージを受信する。
        /// </summary>
        /// <param name="message">受信メッセージ。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：正常終了／
        ///	ReceiveFailed   5：受信データ異常／
        ///	NetworkError   10019：ネットワークトラブルが発生しました。／
        ///	Timeout   10018：処理時間がタイムアウトに達しました。／
        ///	DeviceError   10011：通信相手がエラーを返しました。詳細はコードを解析してください。／
        ///	Disconnect   10001：切断されていました。
        /// </returns>
        private CommunicationResult ReceiveMessage(ref string message)
        {
            try
            {
                byte[] bytes;
                CommunicationResult result = _commandCommunication.Receive(out bytes);

                if (!result.Result) return result;

                // Replies are decoded as ASCII, whose default fallback turns bytes above 0x7F into
                // '?'; DecodeFtpResponse reads only the three leading characters.
                message = Encoding.ASCII.GetString(bytes);
                return result;
            }
            catch (ArgumentNullException) { }
            catch (DecoderFallbackException) { }
            return Error(CommunicationResult.ReceiveFailed);
        }

        /// <summary>
        /// プロトコルメッセージを送信しレスポンスを取得する。
        /// </summary>
        /// <param name="message">送信するプロトコルメッセージ。</param>
        /// <param name="returnCode">プロトコルメッセージに対するレスポンスコード</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：正常終了／
        ///	SendFailed   4：送信データ異常／
        ///	NetworkError   10019：ネットワークトラブルが発生しました。／
        ///	Timeout   10018：処理時間がタイムアウトに達しました。／
        ///	DeviceError   10011：通信相手がエラーを返しました。詳細はコードを解析してください。／
        ///	Disconnect   10001：切断されていました。
        /// </returns>
        private CommunicationResult Request(string message, ref int returnCode)
        {
            // 残っているメッセージを廃棄する。
            _commandCommunication.ClearBuffer();

            // ClearBuffer, called just above, drops replies still waiting on the control
            // connection so a late reply to an earlier command is not read as the answer to this
            // one. On a failed send or receive returnCode keeps the caller's value, and every
            // caller returns the failure before reading it.
            CommunicationResult result = SendMessage(message);
            if (!result.Result) return result;

            string responseMessage = null;
            result = ReceiveMessage(ref responseMessage);
            if (!result.Result) return result;

            // Only the first three characters are decoded; the rest of the reply text is dropped.
            returnCode = DecodeFtpResponse(responseMessage);
            return result;
        }

        /// <summary>
        /// FTPレスポンスのステータスコードを取得する。
        /// </summary>
        /// <param name="response">データ解析対象のレスポンス。</param>
        /// <returns>レスポンスに含まれるリプライコード。</returns>
        private static int DecodeFtpResponse(string response)
        {
            int retCode;
            // Example: "226 Transfer complete" gives "226" and 226; a reply starting "ab1" fails
            // TryParse and gives 1015, a code UpdateState lists as recoverable.
            // NumberStyles.Integer also accepts a leading space or sign, so " 12" gives 12.
            if (!int.TryParse(response.Substring(0, LENGTH_RESPONSE_CODE), NumberStyles.Integer, CultureInfo.InvariantCulture, out retCode))
            {
                return 1015;
            }
            return retCode;
        }

        /// <summary>
        /// パッシブモードのレスポンスを取得する。
        /// </summary>
        /// <param name="response">データ解析対象のレスポンス。</param>
        /// <returns>レスポンスに含まれるエンドポイント。取得に失敗した場合はnull。</returns>
        private static IPEndPoint DecodePassiveResponse(string response)
        {
            // Splitting on '(' and ')' must give exactly three parts, so the reply holds one
            // parenthesized group. Its six comma-separated numbers are four address bytes and two
            // port bytes, with port = p1 × 256 + p2; for example p1 4 and p2 1 give port 1025.
            try
            {
                string[] values = response.Split(new Char[] { '(', ')' });
                if (3 != values.Count())
                {
                    return null;
                }
                string[] addresses = values[1].Split(new Char[] { ',' });
                if (6 != addresses.Count())
                {
                    return null;
                }
                // byte.Parse rejects values above 255 with OverflowException and non-numbers with
                // FormatException; both give null, and Passive then fails.
                byte[] ip = { byte.Parse(addresses[0], CultureInfo.InvariantCulture),
                              byte.Parse(addresses[1], CultureInfo.InvariantCulture),
                              byte.Parse(addresses[2], CultureInfo.InvariantCulture),
                              byte.Parse(addresses[3], CultureInfo.InvariantCulture)
                            };
                int port = int.Parse(addresses[4], CultureInfo.InvariantCulture) * 256;
                port += int.Parse(addresses[5], CultureInfo.InvariantCulture);

                return new IPEndPoint(new IPAddress(ip), port);
            }
            catch (ArgumentNullException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            return null;
        }

        /// <summary>
        /// Keep alive用のタイマーを再開
        /// </summary>
        private void RestartNoopTimer()
        {
            // _stopNoop counts nested Stop/Restart pairs. The timer is re-armed only when the
            // count drops back to zero, so an inner Restart cannot wake the keep-alive while an
            // outer operation still holds the connection.
            // Interlocked, as Cancel may run on another thread during a transfer.
            if (Interlocked.Decrement(ref _stopNoop) == 0)
            {
                // The timer is changed under _timerLock and only while not disposed, so a Restart
                // racing with Dispose never touches a disposed timer.
                lock (_timerLock)
                {
                    if (!_disposed)
                    {
                        // Due time and period are both NoopCycle; with the default
                        // Timeout.Infinite this leaves the timer idle.
                        _noopTimer.Change(NoopCycle, NoopCycle);
                    }
                }
            }
            // If Restarts outnumber Stops, as on Open's AlreadyOpen return, the count is brought
            // back to zero so the next Stop and Restart pair still re-arms.
            if (_stopNoop < 0) _stopNoop = 0;
        }

        /// <summary>
        /// Keep alive用のタイマーを停止
        /// </summary>
        private void StopNoopTimer()
        {
            // The count rises before the timer is stopped, so a Restart from another operation in
            // between sees a non-zero count and does not re-arm.
            Interlocked.Increment(ref _stopNoop);

            lock (_timerLock)
            {
                if (!_disposed)
                {
                    // Change only prevents future ticks; a tick already inside Noop carries on,
                    // and callers then wait for it on _commandLock.
                    _noopTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Keep alive用のタイマー発火時に呼ばれる関数
        /// </summary>
        private void _noopTimer_Notify(object obj)
        {
            // The timer's state argument is unused, and Noop's return value is dropped here.
            Noop();
        }

        /// <summary>
        /// ファイル一覧をパースしてリモート側のファイル状態を<var>fileList</var>に格納する。
        /// </summary>
        /// <param name="stream">ファイル一覧が含まれるストリーム。</param>
        /// <param name="fileList">リモート側のファイル状態の格納先。</param>
        /// <param name="fileOnly">ファイルのみを格納する場合true。</param>
        /// <returns>解析に成功した場合true。</returns>
        private static bool ParseFileList(Stream stream, IList<FtpFileInfo> fileList, bool fileOnly)
        {
            // Reads the buffered listing as text with StreamReader's default UTF-8 decoding, one
            // entry per line. Disposing the reader also disposes the MemoryStream passed in.
            using (TextReader reader = new StreamReader(stream))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        // Splitting on spaces and tabs with a limit of nine and empty entries
                        // removed keeps a name with spaces whole in the last field. Example:
                        // "-rw-r--r-- 1 u g 1024 Jan 5 12:30 my file.txt" gives [0] "-rw-r--r--",
                        // [5] "Jan", [6] "5", [7] "12:30" and [8] "my file.txt".
                        string[] blocks = line.Split(FILELIST_SEPARATOR, FILELIST_BLOCKS,
                                                     StringSplitOptions.RemoveEmptyEntries);
                        // Any line with fewer than nine fields fails the whole listing, not just
                        // that line.
                        if (FILELIST_BLOCKS != blocks.Count())
                        {
                            return false;
                        }

                        // Only a leading 'd' marks a directory; every other type letter counts as
                        // a file.
                        bool isFile = FILELIST_DIRECTORY != blocks[FILELIST_INDEX_DIRECTORY][0];
                        // Directory entries named . or .. are skipped in both modes.
                        if (!isFile && EXCEPT_DIRECTORY_LIST.Contains(blocks[FILELIST_INDEX_FILENAME]))
                        {
                            continue;
                        }

                        // With fileOnly set only files are added; otherwise directories are added
                        // too.
                        if (fileOnly ? isFile : true)
                        {
                            try
                            {
                                // ファイル最終更新年月日を取得("プロパティ" 表示用には日時の優先表示が必要な為、 datetime型で比較する必要がある)
                                int hour = 0;
                                int minute = 0;
                                // The month is parsed by appending a day: "Jan" becomes "Jan 1",
                                // read with the invariant culture, so month names must be in its
                                // English abbreviated or full form.
                                int day = int.Parse(blocks[FILELIST_INDEX_DATE], CultureInfo.InvariantCulture);
                                StringBuilder axisTime = new StringBuilder(blocks[FILELIST_INDEX_MONTH]);
                                axisTime.Append(" 1"); //ダミーで日を付加
                                DateTime month = DateTime.Parse(axisTime.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None);

                                int year;
                                // A colon in field 7 means a time of day, and GetYear works out
                                // the year; without a colon the field is the year itself and the
                                // time stays 00:00.
                                if (blocks[FILELIST_INDEX_TIMEORYEAR].LastIndexOf(FILELIST_TIME_SEPARATOR) > -1)
                                {
                                    // ":"が含まれている->時刻の為、年は現在日時から推定する
                                    DateTime timeHourMinute = DateTime.Parse(blocks[FILELIST_INDEX_TIMEORYEAR], CultureInfo.InvariantCulture);
                                    hour = timeHourMinute.Hour;
                                    minute = timeHourMinute.Minute;
                                    year = GetYear(month.Month, day, hour, minute);
                                }
                                else
                                {
                                    // ":"が含まれていない->ファイルリスト年
                                    year = int.Parse(blocks[FILELIST_INDEX_TIMEORYEAR], CultureInfo.InvariantCulture);
                                }

                                try
                                {
                                    // A day not valid for the month, such as 31 with a February
                                    // month, throws ArgumentOutOfRangeException here and the entry
                                    // is kept with a default DateTime.
                                    FtpFileInfo fileInfo = new FtpFileInfo(
                                                        blocks[FILELIST_INDEX_FILENAME],
                                                        new DateTime(year, month.Month, day, hour, minute, 0),
                                                        isFile);
                                    fileList.Add(fileInfo);
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    // 時刻の取得に失敗した場合は、初期値の空の日時(時刻はありません)
                                    FtpFileInfo fileInfo = new FtpFileInfo(
                                                        blocks[FILELIST_INDEX_FILENAME],
                                                        new DateTime(),
                                                        isFile);
                                    fileList.Add(fileInfo);
                                }

                            }
                            catch (ArgumentNullException)
                            {
                                // ファイル時刻の取得に失敗
                                return false;
                            }
                            catch (FormatException)
                            {
                                // 時刻の取得に失敗した場合は、初期値の空の日時(時刻はありません)
                                FtpFileInfo fileInfo = new FtpFileInfo(
                                                    blocks[FILELIST_INDEX_FILENAME],
                                                    new DateTime(),
                                                    isFile);
                                // A date or time field that does not parse keeps the entry with a
                                // default DateTime instead of failing the list.
                                fileList.Add(fileInfo);
                            }
                            catch (OverflowException)
                            {
                                // ファイル時刻の取得に失敗
                                return false;
                            }
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // An ArgumentOutOfRangeException that escapes the inner handlers, or an
                        // ArgumentException, ends the parse with false.
                        return false;
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                }
            }
            // An empty listing parses as success with nothing added.
            return true;
        }

        /// <summary>
        /// When an entry shows a time rather than a year, the year comes from the local clock: a
        /// month, day, hour and minute not later than now give this year, a later one gives last
        /// year. Example: with the clock in month 3, an entry in month 12 gives last year and one
        /// in month 2 gives this year; an entry equal to now down to the minute gives this year.
        /// </summary>
        private static int GetYear(int month, int day, int hour, int minute)
        {
            // m月d日h時m分は現在日時より前か？
            DateTime now = DateTime.Now;
            if (month < now.Month)
                return now.Year;

            if (now.Month < month)
                return now.Year - 1;

            if (day < now.Day)
                return now.Year;

            if (now.Day < day)
                return now.Year - 1;

            if (hour < now.Hour)
                return now.Year;

            if (now.Hour < hour)
                return now.Year - 1;

            if (minute < now.Minute)
                return now.Year;

            if (now.Minute < minute)
                return now.Year - 1;

            return now.Year;
        }

        /// <summary>
        /// 通信を切断する。
        /// </summary>
        /// <param name="force">処理を中断して切断するか。</param>
        /// <returns>
        /// エラーコード／
        /// Success   0：通信は正常終了しました。 /
        /// Disconnect　1：通信は正常に切断しました。/
        ///	NetworkError   6：ネットワークトラブルが発生しました。/
        ///	DeviceError 10000：通信相手がエラーを返しました。詳細はコードを解析してください。/
        ///	Closed  5：通信はまだ始まっていません。
        /// </returns>
        private CommunicationResult InnerClose(bool force = false)
        {
            //  通信を切断
            CommunicationResult communicationResult = _commandCommunication.Close(force);
            // The data connection is closed even when closing the control connection fails, and
            // CanContinue becomes false in every case.
            CommunicationResult dataCommunicationResult = _dataCommunication.Close(force);

            CanContinue = false;

            // A control connection failure is returned first; otherwise the data connection's
            // result is returned.
            if (!communicationResult.Result) return communicationResult;
            else return dataCommunicationResult;
        }

        /// <summary>
        /// エラーを記録する。
        /// </summary>
        /// <param name="errorResult">通信のエラー。</param>
        private CommunicationResult Error(CommunicationResult errorResult)
        {
            // Logs the result at Info level, updates LastError and CanContinue, and queues event
            // args only while ErrorOccurred has a subscriber. The queue holds one item, so a later
            // error before the next ReportError replaces an earlier one. It returns its argument,
            // so callers can write return Error(...).
            LogAccessor.Log.Info(errorResult.GetDebugInfo());

            UpdateState(errorResult);

            if (null != ErrorOccurred)
            {
                lock (_errorLock)
                {
                    _error = new CommunicationErrorEventArgs(CommunicationProtocol.Ftp, errorResult);
                }
            }
            return errorResult;
        }

        /// <summary>
        /// エラーを記録する。
        /// </summary>
        /// <param name="errorCode">アプリケーションエラーの番号。</param>
        /// <param name="message">記録するエラー内容。</param>
        private CommunicationResult Error(ApplicationError errorCode, string message)
        {
            // Wraps the ApplicationError number and the message into a CommunicationResult and
            // records it the same way.
            return Error(new CommunicationResult((int)errorCode, message));
        }

        /// <summary>
        /// エラーをエラー通知デリゲートに通知する。
        /// TrueTcpの場合は内部でエラー応答してエラー値を返却されるが、
        /// FTPは内部イベントを返却するため送信処理後に内部エラー通知をする。
        /// </summary>
        private void ReportError()
        {
            // The slot is taken and cleared under _errorLock and the event is raised outside the
            // lock, so a handler that calls back into this client does not hold _errorLock.
            CommunicationErrorEventArgs error;
            lock (_errorLock)
            {
                error = _error;
                _error = null;
            }

            if (null != error)
            {
                // Subscribers are checked again; if none remain, the taken error is dropped.
                if (null != ErrorOccurred)
                {
                    ErrorOccurred(this, error);
                }
            }
        }

        /// <summary>
        /// イベントから通信エラーへの情報を取得する。
        /// </summary>
        /// <param name="sender">FTP通信クラス</param>
        /// <param name="e">通信のエラー</param>
        private void _communication_ErrorOccurred(object sender, CommunicationErrorEventArgs e)
        {
            // Errors raised by the control connection go through the same state update and the
            // same one-slot queue as errors raised by this class. They are reported at the end of
            // the current operation. The state is updated whether or not anyone is subscribed.
            UpdateState(e.Detail);
            if (null != ErrorOccurred)
            {
                lock (_errorLock)
                {
                    _error = e;
                }
            }
        }

        /// <summary>
        /// エラー発生時にコマンド継続可否と直後のエラーを更新する。
        /// </summary>
        /// <param name="errorResult">通信のエラー。</param>
        private void UpdateState(CommunicationResult errorResult)
        {
            // コマンド継続を見送るエラーを記録する。
            if (!errorResult.Result)
            {
                // LastError holds the most recent failure; successful results never reset it here.
                LastError = errorResult;
            }

            // Example: 550 sets CanContinue true, so the session can go on; a code of 2, or one of
            // 1000 or above other than 1003, 1005 and 1015, sets it false, and Close will then
            // skip QUIT. The listed codes from 425 to 553 would get true from the default branch
            // too; the list changes the outcome only for 0, 1, 1003, 1005 and 1015.
            switch (errorResult.ErrorCode)
            {
                // 以下は通信継続可能のエラー
                case 0:// 通信は正常終了。
                case 1:// コネクションは正常に切断。
                case 425:// この応答命令がでることは稀です。
                case 426:// 同一ファイル名のファイルが存在します。
                case 450:// ファイルが使用中のため、処理を実施できませんでした。
                case 451:// 処理を中止しました。
                case 452:// ファイル格納領域がいっぱいのため、格納できませんでした。
                case 500:// コマンド文法が正しくありません。
                case 501:// パラメータが正しくありません。
                case 502:// 無効なコマンドです。
                case 503:// 本RESバージョンではサポートされていない機能を要求されました。
                case 504:// パラメータが正しくありません。
                case 550:// システムエラー。
                case 553:// ファイル名に使用できない文字列が存在しています。
                case 1003:// 予期しないエラーが発生しました。
                case 1005:// 未知のエラーが発生しました。
                case 1015:// 不正なレスポンスを検出しました。
                    // コマンド継続可
                    CanContinue = true;
                    break;

                default:
                    // 99 より大きく999 以下はFTPのリプライコード。回復可能。
                    if ((99 < errorResult.ErrorCode)
                        && (999 >= errorResult.ErrorCode))
                    {
                        // コマンド継続可
                        CanContinue = true;
                    }
                    else
                    {
                        // コマンド継続不可
                        CanContinue = false;
                    }
                    break;
            }
        }
        #endregion

        #region プライベート 

        #region フィールド

        /// <summary>ヘッダー文字列のバイト配列。</summary>
        private static readonly byte[] BYTES_HEADER = { 0xff };

        /// <summary>終端文字列のバイト配列。</summary>
        private static readonly byte[] BYTES_TERMINATOR = Encoding.ASCII.GetBytes(TERMINATOR);

        /// <summary>ファイルリスト生成分割文字。</summary>
        private static readonly char[] FILELIST_SEPARATOR = { ' ', '\t' };
        /// <summary>ファイル一覧で除外するファイル名のリスト。</summary>
        private static readonly IReadOnlyList<string> EXCEPT_DIRECTORY_LIST =
                                            new List<string> { ".", ".." };

        #endregion
        #endregion
    }
}
