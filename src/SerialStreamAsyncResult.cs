/*
 * Holds the state of one asynchronous serial read: the wait handle callers block on, the caller's
 * state object, a completion flag and the number of bytes read. The reader sets ReadCount and
 * IsCompleted and then signals the handle; EndRead waits on that handle and returns ReadCount.
 */
#region Using Directives

using System;
using System.Threading;

#endregion

namespace Keyence.AR.Communication
{
    /// <summary>
    /// SerialStreamの非同期処理の終了を示します。
    /// </summary>
    public class SerialStreamAsyncResult : IAsyncResult
    {
        /// <summary>
        /// 読み込んだデータのサイズを取得または設定します。
        /// </summary>
        public Int32 ReadCount
        {
            get;
            set;
        }

        /// <summary>
        /// 同期処理の場合に真を返却します。ここでは非同期処理を想定しているため偽を返却。
        /// </summary>
        public Boolean CompletedSynchronously
        {
            get { return false; }
        }

        /// <summary>
        /// 非同期処理の呼び出し元が指定した状態オブジェクトを取得または設定します。
        /// </summary>
        public Object AsyncState
        {
            get;
            set;
        }

        /// <summary>
        /// 非同期処理の完了を待機するためのハンドルを取得します。
        /// </summary>
        public WaitHandle AsyncWaitHandle
        {
            get;
            private set;
        } 

        /// <summary>
        /// 非同期処理が完了していればtrue、そうでない場合はfalseを返却します。
        /// </summary>
        public Boolean IsCompleted
        {
            get;
            set;
        } 

        /// <summary>
        /// SerialStreamAsyncResultを生成します。
        /// </summary>
        /// <param name="handle">待機ハンドル</param>
        /// <param name="state">引数</param>
        public SerialStreamAsyncResult(WaitHandle handle, Object state)
        {
            // The handle is stored as given and not created here, so its creator decides when it
            // is signaled; the reader checks whether it has been closed before reading.
            AsyncWaitHandle = handle;
            AsyncState = state;
        }
    }
}
