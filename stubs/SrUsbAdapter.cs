// Stand-in for the USB adapter driver API (namespace SrUsbAdapterApi): no package drives this
// adapter, so each pipe of a device is carried over a TCP connection to 127.0.0.1. The port is
// the setting SR_USB_ADAPTER_PORT (an environment variable, default 50700) plus 2 per device type
// plus 0 for the command pipe (HISPEED_1) or 1 for the data pipe (HISPEED_2). A device that
// closed its side reads as ready with 0 bytes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Keyence.AR.SrUsbAdapterApi
{
    /// <summary>
    /// One value per device, so several devices can be open at once.
    /// </summary>
    public enum UsbDeviceType
    {
        Device1,
        Device2,
    }

    public enum SrUsbOpenType
    {
        SR_USB_OPEN_HISPEED_1,
        SR_USB_OPEN_HISPEED_2,
    }

    /// <summary>
    /// Results of Close; 0 is success.
    /// </summary>
    public enum SrUsbReturnType
    {
        ErrorInvalidSerialNumber = 1,
        ErrorNotOpened = 2,
        ErrorNotInitialized = 3,
    }

    /// <summary>
    /// Handles are 0 or more, -1 when nothing answers. ReadWait gives 0 when bytes are ready,
    /// -1 when the wait ran out and -2 on an error; uint.MaxValue waits without limit.
    /// </summary>
    public static class SrUsbAdapter
    {
        private const string PORT_SETTING = "SR_USB_ADAPTER_PORT";
        private const int DEFAULT_PORT = 50700;
        private const int CONNECT_TIMEOUT = 1000;

        private static readonly object _lock = new object();
        private static readonly Dictionary<int, Socket> _handles = new Dictionary<int, Socket>();
        private static int _nextHandle;

        public static int Open(UsbDeviceType device, SrUsbOpenType openType)
        {
            Socket socket = Connect(device, openType);
            if (socket == null)
            {
                return -1;
            }
            lock (_lock)
            {
                _handles[_nextHandle] = socket;
                return _nextHandle++;
            }
        }

        public static int Close(int handle)
        {
            Socket socket;
            lock (_lock)
            {
                if (!_handles.TryGetValue(handle, out socket))
                {
                    return (int)SrUsbReturnType.ErrorNotOpened;
                }
                _handles.Remove(handle);
            }
            socket.Close();
            return 0;
        }

        /// <summary>
        /// Returns the bytes taken, negative on error.
        /// </summary>
        public static int Write(int handle, byte[] buffer, int count)
        {
            try
            {
                return SocketOf(handle).Send(buffer, 0, count, SocketFlags.None);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is NullReferenceException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Send returns once the bytes are taken, so nothing is left to wait for.
        /// </summary>
        public static int WriteWait(int handle, uint timeout)
        {
            return SocketOf(handle) == null ? -2 : 0;
        }

        public static int ReadWait(int handle, uint timeout)
        {
            try
            {
                int microseconds = timeout > int.MaxValue / 1000 ? -1 : (int)timeout * 1000;
                return SocketOf(handle).Poll(microseconds, SelectMode.SelectRead) ? 0 : -1;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is NullReferenceException)
            {
                return -2;
            }
        }

        /// <summary>
        /// Returns what is ready (0 or more) without blocking, negative on error.
        /// </summary>
        public static int Read(int handle, byte[] buffer, int count)
        {
            try
            {
                Socket socket = SocketOf(handle);
                int ready = Math.Min(socket.Available, count);
                return ready > 0 ? socket.Receive(buffer, 0, ready, SocketFlags.None) : 0;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is NullReferenceException)
            {
                return -1;
            }
        }

        /// <summary>
        /// 1 when the device's command pipe accepts a connection, else 0.
        /// </summary>
        public static int GetDeviceCount(UsbDeviceType device)
        {
            Socket socket = Connect(device, SrUsbOpenType.SR_USB_OPEN_HISPEED_1);
            if (socket == null)
            {
                return 0;
            }
            socket.Close();
            return 1;
        }

        private static Socket Connect(UsbDeviceType device, SrUsbOpenType openType)
        {
            int basePort;
            if (!int.TryParse(Environment.GetEnvironmentVariable(PORT_SETTING), out basePort))
            {
                basePort = DEFAULT_PORT;
            }
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult connect = socket.BeginConnect(IPAddress.Loopback, basePort + (int)device * 2 + (int)openType, null, null);
                if (connect.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT))
                {
                    socket.EndConnect(connect);
                    return socket;
                }
            }
            catch (SocketException)
            {
            }
            socket.Close();
            return null;
        }

        private static Socket SocketOf(int handle)
        {
            lock (_lock)
            {
                Socket socket;
                return _handles.TryGetValue(handle, out socket) ? socket : null;
            }
        }
    }
}
