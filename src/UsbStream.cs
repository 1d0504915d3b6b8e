using System;
using System.Linq;
using System.Threading;
using System.IO;

namespace Keyence.AR.Communication
{
    using Keyence.AR.SrUsbAdapterApi;

    /// <summary>
    /// A Stream over one SrUsbAdapter port. Seeking, Length and Position are unsupported, and reads
    /// and writes accept only offset 0.
    /// </summary>
    internal class UsbStream : Stream
    {
        /// <summary>
        /// Polling period in milliseconds for async reads. A closed result handle is noticed within
        /// about one period.
        /// </summary>
        const int ASYNC_READ_INTERVAL = 100;
        Thread _readThread;
        Action _readAction;

        /// <summary>
        /// USBポート
        /// </summary>
        private int _usbPort = -1;

        public override bool CanWrite { get { return true; } }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override int WriteTimeout { get; set; }
        public override int ReadTimeout { get; set; }

        private AutoResetEvent _runEvent = new AutoResetEvent(false);
        private AutoResetEvent _stopEvent = new AutoResetEvent(false);
        private bool _disposed;

        public UsbStream(int usbPort)
        {
            _usbPort = usbPort;

            // One background thread per stream. WaitAny returns the lowest signalled index, so the
            // stop event wins when both events are set.
            _readThread = new Thread(() =>
            {
                try
                {
                    var events = new[] { _stopEvent, _runEvent };
                    while (true)
                    {
                        var index = WaitHandle.WaitAny(events);
                        if (index == 0)
                        {
                            // stopping the thread!
                            return;
                        }
                        // Runs whatever action the latest BeginRead stored, once per _runEvent
                        // signal.
                        if (_readAction != null)
                        {
                            _readAction();
                        }
                    }
                }
                catch (ObjectDisposedException)
                { }
                catch (AbandonedMutexException)
                { }
            });
            _readThread.Start();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (0 < offset) throw new NotSupportedException();
            while (0 < count)
            {
                // The device may accept only part of the data. For example, with count 10 and
                // write 4, the remaining 6 bytes are shifted to the front and sent after
                // WriteWait, which waits up to WriteTimeout.
                int write = SrUsbAdapter.Write(_usbPort, buffer, count);
                if (write < 0) throw new IOException();
                count = count - write;
                if (0 < count)
                {
                    buffer = buffer.Skip(write).ToArray();
                    if (SrUsbAdapter.WriteWait(_usbPort, (uint)WriteTimeout) < 0) throw new IOException();
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (0 < offset) throw new NotSupportedException();
            // A negative ReadTimeout wraps around when cast to uint. For example, -1 becomes
            // uint.MaxValue.
            if (SrUsbAdapter.ReadWait(_usbPort, (uint)ReadTimeout) < 0) throw new IOException();
            int read = SrUsbAdapter.Read(_usbPort, buffer, count);
            if (read < 0) throw new IOException();
            return read;
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var mre = new ManualResetEvent(false);
            var result = new UsbStreamAsyncResult(mre, state);
            _readAction = new Action(() =>
            {
                int wait = SrUsbAdapter.ReadWait(_usbPort, ASYNC_READ_INTERVAL);

                // A result of -1 keeps polling until the handle is closed or the stream is
                // disposed. Any other negative result ends the loop at once.
                while (wait < 0)
                {
                    if (wait != -1 || result.AsyncWaitHandle.SafeWaitHandle.IsClosed || _disposed)
                    {
                        LogAccessor.Log.Verbose("<USB> Terminating Async Operation ({0})", wait);
                        break;
                    }
                    wait = SrUsbAdapter.ReadWait(_usbPort, ASYNC_READ_INTERVAL);
                }
                result.ReadCount = 0;
                // In that case ReadCount stays 0, but IsCompleted is still set and the callback
                // still runs. A read whose handle the caller closed reads nothing, so the bytes
                // stay for a later read.
                if ((wait == 0 || wait == -1) && !result.AsyncWaitHandle.SafeWaitHandle.IsClosed)
                {
                    result.ReadCount = SrUsbAdapter.Read(_usbPort, buffer, count);
                }
                result.IsCompleted = true;
                try
                {
                    // The caller may already have closed the handle. Then Set is skipped, but the
                    // callback is still invoked.
                    if (result.AsyncWaitHandle.SafeWaitHandle.IsClosed)
                    {
                        // close already
                    }
                    else
                    {
                        mre.Set();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // ignore
                }
                if (callback != null) callback(result);
            });
            // Each BeginRead replaces _readAction. A second call before the thread picks up the
            // first runs only the second.
            _runEvent.Set();
            return result;
        }
        public override int EndRead(IAsyncResult asyncResult)
        {
            // Wait until async operation has been completed
            asyncResult.AsyncWaitHandle.WaitOne();
            return ((UsbStreamAsyncResult)asyncResult).ReadCount;
        }

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void Flush() { if (SrUsbAdapter.WriteWait(_usbPort, (uint)WriteTimeout) < 0) throw new IOException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && !_disposed)
            {
                _disposed = true;
                // Stop is signalled before the events are closed. If the thread then waits on a
                // closed handle, the ObjectDisposedException ends it quietly. A second Dispose
                // does nothing more.
                _stopEvent.Set();   // To stop the read thread
                _runEvent.Close();  // close
                _stopEvent.Close(); // close
            }
        }
    }
}
