using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Keyence.AR.SrUsbAdapterApi;
using Xunit;

namespace Keyence.AR.Communication.Tests
{
    /// <summary>
    /// Plays Device1 for the USB stand-in: a command pipe listener that answers each command
    /// (its text up to CR) through RequestClientJobs.Answer, and a data pipe listener the test
    /// pushes frames on. Device2's ports stay free, so nothing answers there.
    /// </summary>
    public sealed class UsbDevice : IDisposable
    {
        /// <summary>
        /// Command pipe listener on the base port; its accept loop hands each connection to Serve.
        /// </summary>
        private readonly TcpListener _command;
        /// <summary>
        /// Data pipe listener on base port plus one.
        /// </summary>
        private readonly TcpListener _data;
        /// <summary>
        /// Log of received commands, without the CR; the Serve threads add to it, so every access
        /// takes a lock on it.
        /// </summary>
        private readonly List<string> _commands = new List<string>();
        /// <summary>
        /// Written only by the AcceptData thread, and replaced on each new connection without
        /// closing the previous socket.
        /// </summary>
        private Socket _dataPipe;
        /// <summary>
        /// Incremented with Interlocked and read with Volatile so test threads see each accept.
        /// </summary>
        private int _dataPipes;

        public UsbDevice()
        {
            // The loop retries with a new base if any of the four ports is taken. For example, a
            // base of 50000 gives the command pipe 50000 and the data pipe 50001, with 50002 and
            // 50003 checked as free.
            while (true)
            {
                int basePort = Helpers.FreeTcpPort();
                try
                {
                    _command = Listen(basePort);
                    _data = Listen(basePort + 1);
                    // Binding and then stopping at once only proves the port can be bound; it
                    // stays unbound, so nothing answers there.
                    Listen(basePort + 2).Stop();
                    Listen(basePort + 3).Stop();
                    // Set only after all four ports succeeded, so the client never sees a
                    // half-reserved base.
                    Environment.SetEnvironmentVariable("SR_USB_ADAPTER_PORT", basePort.ToString());
                    break;
                }
                catch (SocketException)
                {
                    // Listeners already started in a failed attempt are stopped before retrying;
                    // the null checks cover a failure before they were assigned.
                    _command?.Stop();
                    _data?.Stop();
                }
            }
            // Background threads do not keep the test process alive after the fixture is disposed.
            new Thread(AcceptCommands) { IsBackground = true }.Start();
            new Thread(AcceptData) { IsBackground = true }.Start();
        }

        public string[] Commands
        {
            // Returns a snapshot copied under the lock, so callers can enumerate it while Serve
            // threads keep adding.
            get { lock (_commands) { return _commands.ToArray(); } }
        }

        /// <summary>
        /// How many data pipes were accepted; the last one gets what is pushed.
        /// </summary>
        public int DataPipes
        {
            get { return Volatile.Read(ref _dataPipes); }
        }

        public void Push(string text)
        {
            // Needs a data pipe to have been accepted; Open in the test class waits for one.
            _dataPipe.Send(Encoding.ASCII.GetBytes(text));
        }

        public void CloseDataPipe()
        {
            _dataPipe.Close();
        }

        public void Dispose()
        {
            // Stopping the listeners makes the blocked AcceptSocket calls throw, which the
            // filtered catches turn into a quiet thread exit.
            _command.Stop();
            _data.Stop();
        }

        private static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        private void AcceptCommands()
        {
            try
            {
                while (true)
                {
                    // A thread per connection lets several clients hold command pipes at once.
                    Socket pipe = _command.AcceptSocket();
                    new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private void AcceptData()
        {
            try
            {
                while (true)
                {
                    // The newest connection replaces the stored socket, so pushes always go to the
                    // last client opened.
                    _dataPipe = _data.AcceptSocket();
                    Interlocked.Increment(ref _dataPipes);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private void Serve(Socket pipe)
        {
            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[256];
            int read;
            // Runs until the peer closes the pipe (Receive returns 0) or a socket error, which
            // Receive also maps to 0.
            while ((read = Receive(pipe, buffer)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    // Characters build up across reads, so a command split over two Receive calls
                    // still becomes one entry; the CR itself is dropped.
                    if (c != '\r')
                    {
                        line.Append(c);
                        continue;
                    }
                    lock (_commands)
                    {
                        _commands.Add(line.ToString());
                    }
                    // A null answer sends nothing back, so the client waits until its own timeout.
                    string reply = RequestClientJobs.Answer(line.ToString());
                    line.Clear();
                    if (reply != null)
                    {
                        pipe.Send(Encoding.ASCII.GetBytes(reply));
                    }
                }
            }
            pipe.Close();
        }

        /// <summary>
        /// A socket error counts as end of stream, so Serve closes the pipe instead of throwing on
        /// its thread.
        /// </summary>
        private static int Receive(Socket pipe, byte[] buffer)
        {
            try
            {
                return pipe.Receive(buffer);
            }
            catch (SocketException)
            {
                return 0;
            }
        }
    }

    public class UsbRequestClientTests : IClassFixture<UsbDevice>
    {
        private readonly UsbDevice _device;

        public UsbRequestClientTests(UsbDevice device)
        {
            _device = device;
        }

        private static UsbRequestClient NewClient()
        {
            UsbRequestClient client = new UsbRequestClient(UsbDeviceType.Device1);
            // Two-second limits keep a missing reply from stalling a test for long.
            client.CommandTimeout = 2000;
            client.DataTimeout = 2000;
            return client;
        }

        private UsbRequestClient Open()
        {
            // The count is taken before Open, so the wait below only passes once this client's own
            // data pipe has been accepted and is the one Push writes to.
            int dataPipes = _device.DataPipes;
            UsbRequestClient client = NewClient();
            Assert.Equal(CommunicationResult.Success, client.Open());
            Assert.True(Helpers.WaitUntil(() => _device.DataPipes > dataPipes));
            return client;
        }

        private static bool Count(List<string> frames, int count)
        {
            // Polls until exactly count frames have been collected, locking the same list the
            // receive callback adds to.
            return Helpers.WaitUntil(() => { lock (frames) { return frames.Count == count; } });
        }

        [Fact]
        public void OpenOpensBothPipesAndCloseClosesThem()
        {
            using (UsbRequestClient client = NewClient())
            {
                Assert.Equal(CommunicationResult.Success, client.Open());
                Assert.True(client.IsOpen);
                Assert.True(client.CanContinue);
                Assert.Equal(CommunicationResult.AlreadyOpen, client.Open());

                Assert.Equal(CommunicationResult.Success, client.Close());
                Assert.False(client.IsOpen);
            }
        }

        [Fact]
        public void RequestsGetWholeReplies()
        {
            using (UsbRequestClient client = Open())
            {
                RequestClientJobs.Requests(client, () => _device.Commands);
            }
        }

        [Fact]
        public void ReceiveAsyncEndsByReplyTimeoutOrCancel()
        {
            using (UsbRequestClient client = Open())
            {
                RequestClientJobs.ReceiveAsync(client);
            }
        }

        [Fact]
        public void DataFramesReachTheActionInOrder()
        {
            using (UsbRequestClient client = Open())
            {
                List<string> frames = new List<string>();
                Action<byte[]> collect = data => { lock (frames) { frames.Add(Encoding.ASCII.GetString(client.GetRawData(data, data.Length))); } };
                Assert.Equal(CommunicationResult.Success, client.BeginReceiveData(collect));
                // With default framing, "A1" ends at the CR, and the STX frame is split across two
                // pushes 200 ms apart; the test expects "A1" and then "B2".
                _device.Push("A1\r\x02" + "B");
                Thread.Sleep(200);
                _device.Push("2\x03");
                Assert.True(Count(frames, 2));
                Assert.Equal(new[] { "A1", "B2" }, frames);

                // With STX as header, ETX as terminator and a length field, "\x02"
                // "0003X\x03Y\x03" reads 3 payload bytes, so the ETX inside the payload is kept
                // and the frame is "X\x03Y".
                client.SetDataHeaderTerminator(RequestClientJobs.Ascii("\x02"), RequestClientJobs.Ascii("\x03"));
                client.UseFormatLength = true;
                _device.Push("\x02" + "0003X\x03Y\x03");
                Assert.True(Count(frames, 3));
                Assert.Equal("X\x03Y", frames[2]);

                // An unfinished frame held by the reader does not keep ClearDataBuffer waiting,
                // with DataTimeout left at its default.
                _device.Push("\x02" + "00");
                Thread.Sleep(200);
                Assert.Equal(CommunicationResult.Success, client.EndReceiveData());
                _device.Push("\x02" + "0004late\x03");
                Thread.Sleep(300);
                // ClearDataBuffer runs on its own thread so a hang can be detected through the
                // Join limit rather than blocking the test.
                Thread clear = new Thread(client.ClearDataBuffer);
                clear.Start();
                bool cleared = clear.Join(2000);
                if (!cleared)
                {
                    // Ends the wait, so the test fails instead of hanging.
                    _device.CloseDataPipe();
                }
                Assert.True(cleared);
                // The partial "00" frame and "late" must both have been discarded, since the next
                // frame collected is "next" at index 3.
                Assert.Equal(CommunicationResult.Success, client.BeginReceiveData(collect));
                _device.Push("\x02" + "0004next\x03");
                Assert.True(Count(frames, 4));
                Assert.Equal("next", frames[3]);
                client.EndReceiveData();
            }
        }

        [Fact]
        public void ClosingTheStreamEndsAPendingReadAndMayBeRepeated()
        {
            // Uses the adapter and UsbStream directly, without UsbRequestClient.
            int handle = SrUsbAdapter.Open(UsbDeviceType.Device1, SrUsbOpenType.SR_USB_OPEN_HISPEED_1);
            Assert.True(handle >= 0);
            try
            {
                UsbStream stream = new UsbStream(handle);
                ManualResetEventSlim ended = new ManualResetEventSlim();
                // The callback only signals that the read has ended; the buffer contents are not
                // checked.
                stream.BeginRead(new byte[16], 0, 16, result => ended.Set(), null);
                // Lets the read start polling: a stop signalled first ends the thread before it.
                Thread.Sleep(300);
                stream.Close();
                Assert.True(ended.Wait(2000));
                Thread.Sleep(100);
                // Disposing after Close checks that closing the stream a second time does not
                // throw.
                stream.Dispose();
            }
            finally
            {
                SrUsbAdapter.Close(handle);
            }
        }

        [Fact]
        public void DevicesThatAnswerAreCounted()
        {
            using (UsbRequestClient client = NewClient())
            {
                // Only Device1's ports are listening, so it alone is counted.
                Assert.Equal(1, client.GetDeviceCount());
            }
            // Device2's ports were only bound briefly and then released, so it counts zero and the
            // total is one.
            Assert.Equal(0, UsbRequestClient.GetDeviceCount(UsbDeviceType.Device2));
            Assert.Equal(1, UsbRequestClient.GetAllDeviceCount());
        }

        [Fact]
        public void OpenWithNoDeviceFails()
        {
            using (UsbRequestClient client = new UsbRequestClient(UsbDeviceType.Device2))
            {
                List<CommunicationErrorEventArgs> errors = new List<CommunicationErrorEventArgs>();
                client.ErrorOccurred += (sender, e) => errors.Add(e);

                Assert.Equal(CommunicationResult.OpenFailed, client.Open());
                // The failed Open raises exactly one error event, carrying OpenFailed as its
                // detail.
                Assert.Equal(CommunicationResult.OpenFailed, Assert.Single(errors).Detail);
                Assert.False(client.CanContinue);
                Assert.False(client.IsOpen);
            }
        }

        [Fact]
        public void UnansweredRequestTimesOutAndKeepsTheConnection()
        {
            using (UsbRequestClient client = Open())
            {
                client.CommandTimeout = 200;
                // With ContinueOnTimeout set, a timed-out request leaves CanContinue true and
                // records Timeout as the last command error.
                client.ContinueOnTimeout = true;
                byte[] reply;

                Assert.Equal(CommunicationResult.Timeout, client.Request(RequestClientJobs.Ascii("SILENT\r"), 7, out reply));
                Assert.True(client.CanContinue);
                Assert.Equal(CommunicationResult.Timeout, client.LastCommandError);
            }
        }

        [Fact]
        public void DeviceClosingTheDataPipeIsRaised()
        {
            using (UsbRequestClient client = Open())
            {
                List<CommunicationErrorEventArgs> errors = new List<CommunicationErrorEventArgs>();
                client.ErrorOccurred += (sender, e) => { lock (errors) { errors.Add(e); } };
                Assert.Equal(CommunicationResult.Success, client.BeginReceiveData(data => { }));

                _device.CloseDataPipe();

                Assert.True(Helpers.WaitUntil(() => { lock (errors) { return errors.Count == 1; } }));
                Assert.Equal(CommunicationResult.Closed, errors[0].Detail);
                Assert.False(client.CanContinue);
            }
        }
    }
}
