/*
 * Carries one asynchronous USB read: UsbStream's read thread sets ReadCount and IsCompleted, then
 * signals AsyncWaitHandle, which EndRead waits on before returning ReadCount.
 */
using System;
using System.Threading;

namespace Keyence.AR.Communication
{
    public class UsbStreamAsyncResult : IAsyncResult
    {
        /// <summary>
        /// Always false, because the read runs on the stream's background thread rather than inside
        /// BeginRead.
        /// </summary>
        public bool CompletedSynchronously { get { return false; } }
        public object AsyncState { get; set; }
        public WaitHandle AsyncWaitHandle { get; private set; }
        public bool IsCompleted { get; set; }
        public UsbStreamAsyncResult(WaitHandle handle, object state)
        {
            AsyncWaitHandle = handle;
            AsyncState = state;
        }
        public int ReadCount { get; set; }
    }
}
