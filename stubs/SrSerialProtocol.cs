// Stand-in for the controller's serial protocol driver API (namespace SrSerialProtocolApi), which
// cannot be had here. It hands the serial work on to System.IO.Ports, so a real serial line or a
// pty (such as a link made by socat) works. Every handle opened on one port shares that port's
// single line: on a plain serial line the Command and Monitor handles read the same bytes, so a
// data receive that is running can take a command's reply.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Keyence.AR.SrSerialProtocolApi
{
    public enum SrBaudRate
    {
        BaudRate9600 = 9600,
        BaudRate19200 = 19200,
        BaudRate38400 = 38400,
        BaudRate57600 = 57600,
        BaudRate115200 = 115200,
    }

    public enum SrDataBit
    {
        DataBit7 = 7,
        DataBit8 = 8,
    }

    public enum SrParity
    {
        None = 0,
        Odd = 1,
        Even = 2,
    }

    public enum SrStopBit
    {
        StopBit1 = 1,
    }

    public enum SrSerialOpenType
    {
        Command,
        Monitor,
    }

    /// <summary>
    /// Results of Close; 0 is success.
    /// </summary>
    public enum SrSerialReturnType
    {
        Disconnect = 1,
        IllegalOperation = 2,
        OtherError = 3,
    }

    public class SrSerialProtocolSettings
    {
        public SrBaudRate BaudRate { get; set; }

        public SrDataBit DataBit { get; set; }

        public SrParity Parity { get; set; }

        public SrStopBit StopBit { get; set; }

        public override bool Equals(object obj)
        {
            SrSerialProtocolSettings other = obj as SrSerialProtocolSettings;
            return other != null && BaudRate == other.BaudRate && DataBit == other.DataBit && Parity == other.Parity && StopBit == other.StopBit;
        }

        public override int GetHashCode()
        {
            return (int)BaudRate ^ ((int)DataBit << 20) ^ ((int)Parity << 24) ^ ((int)StopBit << 28);
        }

        public static bool operator ==(SrSerialProtocolSettings left, SrSerialProtocolSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(SrSerialProtocolSettings left, SrSerialProtocolSettings right)
        {
            return !Equals(left, right);
        }
    }

    /// <summary>
    /// Handles are 0 or more, -1 when a port cannot be opened. ReadWait gives 0 when bytes are
    /// ready, -1 when the wait ran out and -2 on an error; uint.MaxValue waits without limit.
    /// </summary>
    public static class SrSerialProtocol
    {
        private const int WAIT_STEP = 5;

        private class Line
        {
            public SerialPort Port;
            public int Users;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<int, Line> _handles = new Dictionary<int, Line>();
        private static readonly Dictionary<string, Line> _lines = new Dictionary<string, Line>();
        private static readonly Dictionary<string, SrSerialProtocolSettings> _settings = new Dictionary<string, SrSerialProtocolSettings>();
        private static int _nextHandle;

        /// <summary>
        /// Opens the port with the line's defaults: its caller sets its own settings next, and a search's last try may be refused again at open.
        /// </summary>
        public static int OpenDirect(string port)
        {
            lock (_lock)
            {
                _settings.Remove(port);
            }
            return OpenLine(port);
        }

        /// <summary>
        /// Opens the port with the settings last taken by SetSettings on it.
        /// </summary>
        public static int Open(string port, SrSerialOpenType openType)
        {
            return OpenLine(port);
        }

        public static int SetSettings(int handle, SrSerialProtocolSettings settings)
        {
            lock (_lock)
            {
                Line line = Find(handle);
                if (line == null)
                {
                    return -1;
                }
                try
                {
                    Apply(line.Port, settings);
                }
                catch (Exception e) when (e is IOException || e is ArgumentException || e is InvalidOperationException || e is UnauthorizedAccessException)
                {
                    return -1;
                }
                _settings[line.Port.PortName] = settings;
                return 0;
            }
        }

        /// <summary>
        /// Returns the bytes taken, negative on error.
        /// </summary>
        public static int Write(int handle, byte[] buffer, int count)
        {
            SerialPort port = PortOf(handle);
            try
            {
                port.Write(buffer, 0, count);
                return count;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is NullReferenceException || e is TimeoutException)
            {
                return -1;
            }
        }

        /// <summary>
        /// 0 once the written bytes are gone, -1 when the wait ran out, -2 on an error.
        /// </summary>
        public static int WriteWait(int handle, uint timeout)
        {
            return Wait(handle, timeout, port => port.BytesToWrite == 0);
        }

        public static int ReadWait(int handle, uint timeout)
        {
            return Wait(handle, timeout, port => port.BytesToRead > 0);
        }

        /// <summary>
        /// Returns what is ready (0 or more) without blocking, negative on error.
        /// </summary>
        public static int Read(int handle, byte[] buffer, int count)
        {
            SerialPort port = PortOf(handle);
            try
            {
                int ready = Math.Min(port.BytesToRead, count);
                return ready > 0 ? port.Read(buffer, 0, ready) : 0;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is NullReferenceException || e is TimeoutException)
            {
                return -1;
            }
        }

        public static int Close(int handle)
        {
            lock (_lock)
            {
                Line line = Find(handle);
                if (line == null)
                {
                    return (int)SrSerialReturnType.IllegalOperation;
                }
                _handles.Remove(handle);
                if (--line.Users == 0)
                {
                    _lines.Remove(line.Port.PortName);
                    try
                    {
                        line.Port.Close();
                    }
                    catch (IOException)
                    {
                        return (int)SrSerialReturnType.OtherError;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Adds the port names the system reports and returns how many, negative on failure.
        /// </summary>
        public static int GetComList(ICollection<string> list)
        {
            try
            {
                string[] names = SerialPort.GetPortNames();
                foreach (string name in names)
                {
                    list.Add(name);
                }
                return names.Length;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is PlatformNotSupportedException)
            {
                return -1;
            }
        }

        private static int OpenLine(string port)
        {
            lock (_lock)
            {
                Line line;
                if (!_lines.TryGetValue(port, out line))
                {
                    SerialPort serialPort = new SerialPort(port);
                    try
                    {
                        SrSerialProtocolSettings settings;
                        if (_settings.TryGetValue(port, out settings))
                        {
                            Apply(serialPort, settings);
                        }
                        serialPort.Open();
                    }
                    catch (Exception e) when (e is IOException || e is ArgumentException || e is InvalidOperationException || e is UnauthorizedAccessException)
                    {
                        serialPort.Dispose();
                        return -1;
                    }
                    line = new Line { Port = serialPort };
                    _lines[port] = line;
                }
                line.Users++;
                int handle = _nextHandle++;
                _handles[handle] = line;
                return handle;
            }
        }

        private static void Apply(SerialPort port, SrSerialProtocolSettings settings)
        {
            port.BaudRate = (int)settings.BaudRate;
            port.DataBits = (int)settings.DataBit;
            port.Parity = (Parity)settings.Parity;
            port.StopBits = (StopBits)settings.StopBit;
        }

        private static Line Find(int handle)
        {
            Line line;
            return _handles.TryGetValue(handle, out line) ? line : null;
        }

        private static SerialPort PortOf(int handle)
        {
            lock (_lock)
            {
                Line line = Find(handle);
                return line == null ? null : line.Port;
            }
        }

        private static int Wait(int handle, uint timeout, Func<SerialPort, bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                SerialPort port = PortOf(handle);
                try
                {
                    if (port == null || !port.IsOpen)
                    {
                        return -2;
                    }
                    if (done(port))
                    {
                        return 0;
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException)
                {
                    return -2;
                }
                if (timeout != uint.MaxValue && watch.ElapsedMilliseconds >= timeout)
                {
                    return -1;
                }
                Thread.Sleep(WAIT_STEP);
            }
        }
    }
}
