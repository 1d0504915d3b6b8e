#region Using Directives

using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Keyence.AR.SrSerialProtocolApi;
using System.IO;

#endregion

namespace Keyence.AR.Communication
{
    /// <summary>
    /// シリアル通信向けのストリームを提供します。
    /// </summary>
    internal class SerialStream : Stream
    {
        /// <summary>
        /// 非同期処理時にシリアル通信データをチェックする間隔 (ms) を定義します。
        /// </summary>
        const Int32 ASYNC_READ_INTERVAL = 100;

        /// <summary>
        /// シリアル通信状況チェック用スレッド
        /// </summary>
        private Thread _readThread;

        /// <summary>
        /// シリアル通信状態の確認を定期的ではなく、能動的に行うためのAction
        /// </summary>
        private Action _readAction;

        /// <summary>
        /// 書き込み可能か判定します。
        /// </summary>
        public override Boolean CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// 読み込み可能か判定する
        /// </summary>
        public override Boolean CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// シーク可能か判定する
        /// </summary>
        public override Boolean CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// タイムアウトが可能か判定する
        /// </summary>
        public override Boolean CanTimeout
        {
            get { return true; }
        }

        /// <summary>
        /// データサイズのバイト数を取得します。
        /// </summary>
        public override Int64 Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// 現在の位置を取得します。
        /// </summary>
        public override Int64 Position 
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }


        /// <summary>
        /// シリアルオブジェクトへの書き込みが何かしらの要因で中断された場合のタイムアウト時間（ミリ秒）を取得または設定します。
        /// </summary>
        public override Int32 WriteTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// タイムアウトを含めた読み込みの挙動を取得または設定します。 
        /// </summary>
        public override Int32 ReadTimeout
        {
            get;
            set;
        }

        // _serialHandle == -1 で接続が無い状態
        private Int32 _serialHandle = -1;
        /// <summary>
        /// This is an auto-reset event, so each BeginRead signal runs _readAction once. Only one
        /// BeginRead should be pending at a time, because a later call replaces the action.
        /// </summary>
        private AutoResetEvent _runEvent = new AutoResetEvent(false);
        private AutoResetEvent _stopEvent = new AutoResetEvent(false);
        private Boolean _disposed;

        /// <summary>
        /// SerialStreamを生成します。
        /// </summary>
        /// <param name="serialHandle">ストリーム経由でデータを送受信するシリアルオブジェクトのハンドル</param>
        public SerialStream(Int32 serialHandle)
        {
            this._serialHandle = serialHandle;
            // The thread is a foreground thread and ends only when Dispose sets _stopEvent.
            this._readThread = new Thread(() =>         // シリアル通信はストリームでの能動的なチェック（ポーリング）を行わないとデータが途切れてしまう
            {
                try
                {
                    // WaitAny returns the lowest signalled index, so a stop wins over a pending
                    // run.
                    WaitHandle[] events = new WaitHandle[] { _stopEvent, _runEvent };
                    while (true)
                    {
                        int index = WaitHandle.WaitAny(events);
                        if(index == 0)
                        {
                            break;
                        }
                        if(_readAction != null)
                        {
                            _readAction();
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (AbandonedMutexException)
                {
                }
            });
            this._readThread.Start();
        }

        /// <summary>
        /// 現在のストリームに、指定されたバッファからデータを書き込みます。
        /// </summary>
        /// <param name="buffer">現在のストリームにバイトを書き込むのに使用するバッファ。</param>
        /// <param name="offset">データの書き込みを開始するバイト位置 (buffer を基準に指定)。</param>
        /// <param name="count">現在のストリームに書き込むバイト数。</param>
        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            // Offsets are not supported. The buffer is always used from index 0, and count must
            // not exceed its length.
            if (0 < offset)
            {
                throw new NotSupportedException();
            }
            while (0 < count)
            {
                Int32 result = SrSerialProtocol.Write(this._serialHandle, buffer, count);
                if (result < 0)
                {
                    throw new IOException();
                }
                // On a partial write the sent bytes are dropped from a copy of the buffer. It then
                // waits up to WriteTimeout for output to drain before sending the rest.
                count -= result;
                if (0 < count)
                {
                    buffer = buffer.Skip(result).ToArray();
                    if (SrSerialProtocol.WriteWait(this._serialHandle, (UInt32)this.WriteTimeout) < 0)
                    {
                        throw new IOException();
                    }
                }
            }
        }

        /// <summary>
        /// シリアル通信が発行されるまで待機し、バッファ Length バイト分をシリアルから読み込みます。
        /// </summary>
        /// <param name="buffer">バイト配列。指定した offset (バイト数) から count バイト分を、メッセージのバッファに格納します。</param>
        /// <param name="offset">想定されるデータセット（メッセージ）の先頭からのオフセット</param>
        /// <param name="count">受信する想定データサイズ。.ReadTimeout秒後にタイムアウトが発行される。</param>
        /// <returns>バッファに書き込まれたバイト数</returns>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (0 < offset)
            {
                throw new NotSupportedException();
            }
            // ReadTimeout is cast to UInt32, so a negative value becomes a very large wait; -1
            // gives 4294967295.
            if (SrSerialProtocol.ReadWait(_serialHandle, (UInt32)this.ReadTimeout) < 0)
            {
                throw new IOException();
            }
            // Reads up to count bytes into buffer, starting at index 0.
            Int32 read = SrSerialProtocol.Read(_serialHandle, buffer, count);
            if (read < 0)
            {
                throw new IOException();
            }
            return read;
        }

        /// <summary>
        /// 非同期的に指定したバイト数を、シリアル通信から取得し、指定されたバッファ位置に格納します。
        /// </summary>
        /// <param name="buffer">シリアルから読み取ったデータを格納する配列。</param>
        /// <param name="offset">buffer でガバイト数が格納される、0 から始まるバイト オフセット。</param>
        /// <param name="count">現在の要求から読み取る最大のバイト数。</param>
        /// <param name="callback">操作が完了したときに呼び出すメソッド。</param>
        /// <param name="state">コールバックに渡し、情報を提供する BeginRead() 要求固有の定義済み状態オブジェクト。</param>
        /// <returns>非同期 I/O 操作の状態を表す</returns>
        public override IAsyncResult BeginRead(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
        {
            // offset is ignored here, and data is written from index 0. The read and the callback
            // both run on _readThread, not on the caller's thread.
            ManualResetEvent resetEvent = new ManualResetEvent(false);
            SerialStreamAsyncResult result = new SerialStreamAsyncResult(resetEvent, state);
            this._readAction = new Action(() =>
            {
                // A status of -1 means nothing has arrived yet. Polling every 100 ms lets the loop
                // notice a closed wait handle or a disposed stream and stop.
                Int32 status = SrSerialProtocol.ReadWait(_serialHandle, ASYNC_READ_INTERVAL);
                // 定期的にチェックを入れて、BeginRead時における接続を終了させる必要がある
                // （接続が切れたらstreamは使用できないため）
                while (status < 0)
                {
                    // データの送受信待ち以外で返却された場合には、ループから抜ける
                    if (status != -1 || result.AsyncWaitHandle.SafeWaitHandle.IsClosed || _disposed)
                    {
                        LogAccessor.Log.Verbose("<RS-232C> Terminating Async Operation ({0})", status);
                        break;
                    }
                    status = SrSerialProtocol.ReadWait(_serialHandle, ASYNC_READ_INTERVAL);
                }
                // Both 0 and -1 read whatever is available, unless the caller closed the handle:
                // an abandoned read leaves the bytes for a later one. Any other negative status
                // completes with ReadCount 0.
                result.ReadCount = 0;
                if (status == 0 && !result.AsyncWaitHandle.SafeWaitHandle.IsClosed)
                {
                    result.ReadCount = SrSerialProtocol.Read(_serialHandle, buffer, count);
                }
                else if (status == -1 && !result.AsyncWaitHandle.SafeWaitHandle.IsClosed)
                {
                    // ASYNC_READ_INTERVALごとのポーリング待ちにより処理が戻った場合の処理
                    result.ReadCount = SrSerialProtocol.Read(_serialHandle, buffer, count);
                }
                // IsCompleted is set before the handle so that a woken EndRead sees the final
                // ReadCount.
                result.IsCompleted = true;
                // result.AsyncWaitHandle.SafeWaitHandle.IsClosedで処理を抜けた時に
                // AsyncWaitHandle.SafeWaitHandle.IsCloseの状態確認と、resetEvent.SetがMutexが掛からず入れ替わることがある
                // テストケースではcallbackを呼び出していないことからそれに伴うハングも起こりうる
                try
                {
                    if (!result.AsyncWaitHandle.SafeWaitHandle.IsClosed)
                    {
                        resetEvent.Set();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Disposeが完了した直後の状態で、WaitHandleをシリアルと同様に扱った場合、かならずしもSafeWaitHandleのリソースが
                    // オブジェクトごと消えているとは限らないため、SafeWaitHandle.IsClosedの状態が残っている場合がある。
                    
                }
                if (callback != null)
                {
                    callback(result);
                }
            });
            this._runEvent.Set();
            return result;
        }

        /// <summary>
        /// 保留中の非同期読み取り要求の終了を待ちます。
        /// </summary>
        /// <param name="asyncResult">操作状態を表す</param>
        /// <returns>指定した数のバイト数がストリームにない場合は、要求された数より少ないバイト数</returns>
        public override Int32 EndRead(IAsyncResult asyncResult)
        {
            // This blocks until the read thread sets the handle. asyncResult must come from this
            // stream's BeginRead.
            asyncResult.AsyncWaitHandle.WaitOne();
            return ((SerialStreamAsyncResult)asyncResult).ReadCount;
        }

        /// <summary>
        /// シークはサポートされていません。常に例外が発行されます。
        /// </summary>
        /// <param name="offset">offsetはサポートされていない</param>
        /// <param name="origin">originはサポートされていない</param>
        /// <returns>値は返却されない</returns>
        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// ストリームのバッファをフラッシュし、書き込みを必要とするバッファ処理を行います。
        /// </summary>
        public override void Flush()
        {
            // Output that does not drain within WriteTimeout, or a failed wait, is an IOException.
            if (SrSerialProtocol.WriteWait(_serialHandle, (uint)WriteTimeout) < 0)
            {
                throw new IOException();
            }
        }

        /// <summary>
        /// ストリーム長の設定はサポートされていません。常に例外が発行されます。
        /// </summary>
        /// <param name="value">valueはサポートされていない</param>
        public override void SetLength(Int64 value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(Boolean disposing)
        {
            // _stopEvent is set before the events are closed so the read thread can leave its
            // loop. A second Dispose does nothing more.
            base.Dispose(disposing);
            if (disposing && !_disposed)
            {
                _disposed = true;
                _stopEvent.Set();
                _runEvent.Close();
                _stopEvent.Close();
            }
        }
    }
}
