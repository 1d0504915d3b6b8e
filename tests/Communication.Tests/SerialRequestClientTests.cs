/*
 * Tests the serial client over a virtual serial line: socat links two pseudo-terminals, the client
 * opens one end and SerialDevice plays the controller on the other. A background thread reads
 * bytes up to each CR, records the command under a lock and answers it. Handshake commands get
 * their name echoed back, and other commands get replies from RequestClientJobs.Answer. Mute lets
 * a test silence the handshake. The fixture is shared by every test in the class, and the test
 * class constructor clears Mute, so a muted device does not carry over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

namespace Keyence.AR.Communication.Tests
{
    /// <summary>
    /// A pty pair made by Debian's socat. The client opens Device; this class plays the
    /// controller on the other end: it answers each handshake command ESC X CR with "OK,X," and
    /// the test's commands through RequestClientJobs.Answer.
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        /// <summary>
        /// The temporary directory that holds both pty links; deleted in Dispose.
        /// </summary>
        private readonly string _dir;
        private readonly Process _socat;
        private readonly SerialPort _peer;
        private readonly Thread _reader;
        private readonly List<string> _commands = new List<string>();
        /// <summary>
        /// Volatile, so the reader thread sees the stop request set by Dispose.
        /// </summary>
        private volatile bool _stop;

        public SerialDevice()
        {
            _dir = Directory.CreateTempSubdirectory("serial").FullName;
            Device = Path.Combine(_dir, "dev");
            string peer = Path.Combine(_dir, "peer");
            // raw and echo=0 on both ends pass bytes unchanged and keep writes from echoing back;
            // link= gives each pty a fixed path in the temp directory.
            _socat = Process.Start("socat", string.Format("-d -d pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", Device, peer));
            // The link paths appear only once socat has made the ptys, so the port is opened after
            // both exist.
            Assert.True(Helpers.WaitUntil(() => File.Exists(Device) && File.Exists(peer), 10000), "socat did not start");
            _peer = new SerialPort(peer);
            // The short read timeout lets the reader loop check _stop every 50 ms instead of
            // blocking in ReadByte.
            _peer.ReadTimeout = 50;
            _peer.Open();
            _reader = new Thread(ReadCommands);
            _reader.Start();
        }

        public string Device { get; private set; }

        /// <summary>
        /// When set, handshake commands get no answer.
        /// </summary>
        public bool Mute { get; set; }

        /// <summary>
        /// Returns a copy, so tests can search it while the reader keeps adding commands.
        /// </summary>
        public string[] Commands
        {
            get { lock (_commands) { return _commands.ToArray(); } }
        }

        public SerialRequestClient NewClient()
        {
            SerialRequestClient client = new SerialRequestClient();
            client.Port = Device;
            client.BaudRate = SerialBaudRate.BaudRate115200;
            client.DataBit = SerialDataBit.DataBit8;
            client.Parity = SerialParity.None;
            client.CommandTimeout = 2000;
            client.DataTimeout = 2000;
            return client;
        }

        /// <summary>
        /// Sends unsolicited data straight to the client, used for the data-frame tests.
        /// </summary>
        public void Write(string text)
        {
            _peer.Write(text);
        }

        public void Dispose()
        {
            // The reader is stopped and joined before the port closes, so it never reads from a
            // closed port.
            _stop = true;
            _reader.Join();
            _peer.Close();
            _socat.Kill();
            _socat.WaitForExit(5000);
            Directory.Delete(_dir, true);
        }

        private void ReadCommands()
        {
            StringBuilder line = new StringBuilder();
            while (!_stop)
            {
                int read;
                try
                {
                    read = _peer.ReadByte();
                }
                catch (TimeoutException)
                {
                    // A timeout only means no byte arrived yet; the loop goes back and checks
                    // _stop.
                    continue;
                }
                // CR ends a command and is not kept in it.
                if (read != '\r')
                {
                    line.Append((char)read);
                    continue;
                }
                string command = line.ToString();
                line.Clear();
                lock (_commands)
                {
                    _commands.Add(command);
                }
                // For example, ESC RSSTART CR gets "OK,RSSTART," plus CR, and gets nothing while
                // Mute is set; any other command uses the shared reply table.
                string reply = command.StartsWith('\x1B') ? (Mute ? null : "OK," + command.Substring(1) + ",\r") : RequestClientJobs.Answer(command);
                if (reply != null)
                {
                    _peer.Write(reply);
                }
            }
        }
    }

    public class SerialRequestClientTests : IClassFixture<SerialDevice>
    {
        private readonly SerialDevice _device;

        public SerialRequestClientTests(SerialDevice device)
        {
            _device = device;
            // Cleared here, before each test, because the device is shared and a test that ends
            // early may leave it muted.
            _device.Mute = false;
        }

        private SerialRequestClient Open()
        {
            SerialRequestClient client = _device.NewClient();
            Assert.Equal(CommunicationResult.Success, client.Open());
            return client;
        }

        [Fact]
        public void OpenStartsCommunicationAndCloseEndsIt()
        {
            using (SerialRequestClient client = _device.NewClient())
            {
                Assert.Equal(CommunicationResult.Success, client.Open());
                Assert.True(client.IsOpen);
                Assert.True(client.CanContinue);
                // The start command sent during Open reached the device.
                Assert.Contains("\x1BRSSTART", _device.Commands);
                Assert.Equal(CommunicationResult.AlreadyOpen, client.Open());

                Assert.Equal(CommunicationResult.Success, client.Close());
                Assert.False(client.IsOpen);
            }
        }

        [Fact]
        public void AutoConnectFindsTheSettingsAndAbortOpenStopsTheSearch()
        {
            using (SerialRequestClient client = _device.NewClient())
            {
                client.AutoConnectMode = true;
                // With AutoConnectMode the client tries settings on its own; Extended selects the
                // connect mode for that search.
                client.ConnectMode = SerialConnectMode.Extended;
                Assert.Equal(CommunicationResult.Success, client.Open());
                // The check command of the "%" set was answered before the start command.
                Assert.Contains(_device.Commands, command => command.StartsWith("\x1B%", StringComparison.Ordinal) && command != "\x1B%RSSTART");
                // The parity found by the search matches the device end, which uses None.
                Assert.Equal(SerialParity.None, client.Parity);
                client.Close();

                // With the handshake muted the search cannot succeed. AbortOpen after 500 ms must
                // make Open return within 3 s of the start.
                _device.Mute = true;
                Stopwatch watch = Stopwatch.StartNew();
                CommunicationResult result = CommunicationResult.Success;
                Thread open = new Thread(() => result = client.Open());
                open.Start();
                Thread.Sleep(500);
                client.AbortOpen();
                Assert.True(open.Join(5000));
                // The result converts to false for an aborted open.
                Assert.False(result);
                Assert.True(watch.ElapsedMilliseconds < 3000);

                _device.Mute = false;
                // After unmuting, a plain open with fixed settings works on the same client.
                client.AutoConnectMode = false;
                Assert.Equal(CommunicationResult.Success, client.Open());
            }
        }

        [Fact]
        public void RequestsGetWholeReplies()
        {
            using (SerialRequestClient client = Open())
            {
                RequestClientJobs.Requests(client, () => _device.Commands);
            }
        }

        [Fact]
        public void ReceiveAsyncEndsByReplyTimeoutOrCancel()
        {
            using (SerialRequestClient client = Open())
            {
                RequestClientJobs.ReceiveAsync(client);
            }
        }

        [Fact]
        public void DataFramesReachTheActionInOrder()
        {
            using (SerialRequestClient client = Open())
            {
                List<string> frames = new List<string>();
                // GetRawData strips the header and terminator, so only the payload is collected.
                Action<byte[]> collect = data => { lock (frames) { frames.Add(Encoding.ASCII.GetString(client.GetRawData(data, data.Length))); } };
                Assert.Equal(CommunicationResult.Success, client.BeginReceiveData(collect));
                // Default framing: A1 ended by CR and B2 wrapped in STX…ETX arrive as two frames,
                // A1 and B2.
                _device.Write("A1\r\x02" + "B2\x03");
                Assert.True(Helpers.WaitUntil(() => { lock (frames) { return frames.Count == 2; } }));
                Assert.Equal(new[] { "A1", "B2" }, frames);

                // Changes the delimiters to < and >, after which a CR inside a frame is plain
                // data.
                client.SetDataHeaderTerminator(RequestClientJobs.Ascii("<"), RequestClientJobs.Ascii(">"));
                _device.Write("<C\r3>");
                Assert.True(Helpers.WaitUntil(() => { lock (frames) { return frames.Count == 3; } }));
                Assert.Equal("C\r3", frames[2]);

                Assert.Equal(CommunicationResult.Success, client.EndReceiveData());
                _device.Write("<late>");
                Thread.Sleep(300);
                // "<late>" arrived while no receive was running. ClearDataBuffer drops it, so the
                // next frame delivered is "next".
                client.ClearDataBuffer();
                Assert.Equal(CommunicationResult.Success, client.BeginReceiveData(collect));
                _device.Write("<next>");
                Assert.True(Helpers.WaitUntil(() => { lock (frames) { return frames.Count == 4; } }));
                Assert.Equal("next", frames[3]);
                client.EndReceiveData();
            }
        }

        [Fact]
        public void StreamMayBeDisposedTwice()
        {
            // Close followed by Dispose must not throw on the second disposal.
            Stream stream = new SerialStream(-1);
            stream.Close();
            // Lets the read thread let go of its wait handles.
            Thread.Sleep(100);
            stream.Dispose();
        }

        [Fact]
        public void AvailablePortsAreListed()
        {
            List<string> ports = new List<string>();
            // Only the success flag is checked, since which ports exist depends on the machine.
            Assert.True(SerialRequestClient.GetAvailablePorts(ports));
        }

        [Fact]
        public void OpenFailuresAreReported()
        {
            string missing = _device.Device + ".missing";
            using (SerialRequestClient client = _device.NewClient())
            {
                client.Port = missing;
                List<CommunicationErrorEventArgs> errors = new List<CommunicationErrorEventArgs>();
                client.ErrorOccurred += (sender, e) => errors.Add(e);

                CommunicationResult result = client.Open();

                Assert.Equal(CommunicationResult.OpenFailed, result);
                // The debug text names the port that failed to open.
                Assert.Contains(missing, result.GetDebugInfo());
                Assert.Equal(result, Assert.Single(errors).Detail);
                // A failed open leaves CanContinue false, unlike a refusal on an open link.
                Assert.False(client.CanContinue);

                client.Port = _device.Device;
                _device.Mute = true;
                // The port opens but the muted device never answers the handshake, so Open reports
                // HeadFailed and leaves the client closed.
                Assert.Equal(CommunicationResult.HeadFailed, client.Open());
                Assert.False(client.IsOpen);
            }
        }
    }
}
