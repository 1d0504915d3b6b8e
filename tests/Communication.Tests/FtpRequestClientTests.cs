/*
 * Runs the FTP client against a real Python FTP server child process and checks login, transfers,
 * listings, directory changes, cancellation, idle NOOPs and error reporting. FtpServer is one
 * xUnit class fixture shared by every test in FtpRequestClientTests. It starts the server on a
 * free loopback port with write access to a temporary root, gathers the server's stderr debug log
 * under a lock, and hands out clients aimed at that port. Tests check outcomes through the
 * client's results, by reading the root directory directly, or by searching the log after a mark.
 * The mark is the log's length taken before the action, so lines from earlier tests are skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Keyence.AR.Communication.Tests
{
    /// <summary>
    /// Debian's pyftpdlib on 127.0.0.1 at a free port, serving a temporary directory; its debug
    /// log shows the commands it gets.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The server child process, killed in Dispose, which xUnit runs once after the last test
        /// of the class.
        /// </summary>
        private readonly Process _server;
        /// <summary>
        /// Collects each stderr line of the server. It is written on the async reader's callback
        /// thread and read by tests, so both sides lock it.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();

        public FtpServer()
        {
            // The served root; tests create and inspect files here directly to see what the client
            // did on the server.
            Root = Directory.CreateTempSubdirectory("ftp").FullName;
            Port = Helpers.FreeTcpPort();
            // -i binds loopback, -p sets the port, -w allows writes so uploads and deletes
            // succeed, -D turns on the debug log the tests search, and -d sets the served
            // directory.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -D -d {1}", Port, Root));
            // The server writes its log to stderr, so only that stream is redirected and read.
            start.RedirectStandardError = true;
            _server = Process.Start(start);
            // Attached before BeginErrorReadLine starts the asynchronous reads, so the first lines
            // reach the buffer too.
            _server.ErrorDataReceived += (sender, e) => { lock (_log) { _log.AppendLine(e.Data); } };
            _server.BeginErrorReadLine();
            // Blocks up to 10 s for the startup line; without this wait the first test could
            // connect before the server listens.
            Assert.True(Helpers.WaitUntil(() => Log.Contains("starting FTP server"), 10000), "pyftpdlib did not start");
        }

        public string Root { get; private set; }

        public int Port { get; private set; }

        /// <summary>
        /// Returns a copy; tests take its Length as a mark and later search only the Substring
        /// after it.
        /// </summary>
        public string Log
        {
            get { lock (_log) { return _log.ToString(); } }
        }

        /// <summary>
        /// Each client gets 5 s command and data timeouts, so a stuck exchange fails a test instead
        /// of stalling the run; Open is left to the caller.
        /// </summary>
        public FtpRequestClient NewClient()
        {
            FtpRequestClient client = new FtpRequestClient(IPAddress.Loopback);
            client.Port = Port;
            client.CommandTimeout = 5000;
            client.DataTimeout = 5000;
            return client;
        }

        /// <summary>
        /// Kills the server and waits up to 5 s for it to exit, then deletes the root with whatever
        /// the tests left in it.
        /// </summary>
        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit(5000);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Every test opens its own client on the shared server, so files from earlier tests stay in
    /// the root; each test uses file and folder names no other test uses.
    /// </summary>
    public class FtpRequestClientTests : IClassFixture<FtpServer>
    {
        private readonly FtpServer _server;

        public FtpRequestClientTests(FtpServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Byte i is i*7 cut to 8 bits, e.g. index 37 gives 259, stored as 3. Because 7 is odd the
        /// pattern repeats only every 256 bytes, so shifted or dropped data shows as a mismatch.
        /// </summary>
        private static byte[] Bytes(int size)
        {
            return Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
        }

        /// <summary>
        /// Asserts Success here, so a failed connect fails the test at once rather than in a later
        /// call.
        /// </summary>
        private FtpRequestClient Open()
        {
            FtpRequestClient client = _server.NewClient();
            Assert.Equal(CommunicationResult.Success, client.Open());
            return client;
        }

        [Fact]
        public void OpenLogsInAndCloseQuits()
        {
            int mark = _server.Log.Length;
            using (FtpRequestClient client = _server.NewClient())
            {
                Assert.Equal(CommunicationResult.Success, client.Open());
                Assert.True(client.IsOpen);
                Assert.True(client.CanContinue);
                // A second Open on an open client must return AlreadyOpen rather than Success.
                Assert.Equal(CommunicationResult.AlreadyOpen, client.Open());

                Assert.Equal(CommunicationResult.Success, client.Close());
                Assert.False(client.IsOpen);
            }
            // The server's log lines arrive a little later; QUIT follows this session's login.
            Assert.True(Helpers.WaitUntil(() =>
            {
                string log = _server.Log.Substring(mark);
                int login = log.IndexOf("USER 'anonymous' logged in");
                int type = log.IndexOf("<- TYPE I");
                return login >= 0 && type > login && log.IndexOf("<- QUIT", type) > type;
            }));
        }

        [Fact]
        public void UploadedFilesDownloadEqual()
        {
            using (FtpRequestClient client = Open())
            {
                // A multi-kilobyte file and a tiny one, each compared on disk after upload and
                // again after download.
                foreach (int size in new[] { 3000, 10 })
                {
                    string name = "round" + size + ".bin";
                    byte[] content = Bytes(size);

                    Assert.Equal(CommunicationResult.Success, client.Upload(name, new MemoryStream(content)));
                    // Reads the server's root directly, so the upload check does not depend on the
                    // client's own download.
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(_server.Root, name)));

                    MemoryStream downloaded = new MemoryStream();
                    Assert.Equal(CommunicationResult.Success, client.Download(name, downloaded));
                    Assert.Equal(content, downloaded.ToArray());
                }
            }
        }

        [Fact]
        public void ListingsGiveNamesTimesAndKinds()
        {
            string dir = Path.Combine(_server.Root, "listing");
            Directory.CreateDirectory(Path.Combine(dir, "inner"));
            DateTime recent = DateTime.UtcNow.AddHours(-2);
            // Seconds and below are dropped because a listing line shows minutes at most, and Time
            // is expected to equal this value exactly.
            recent = new DateTime(recent.Year, recent.Month, recent.Day, recent.Hour, recent.Minute, 0);
            File.WriteAllText(Path.Combine(dir, "recent.txt"), "r");
            File.SetLastWriteTimeUtc(Path.Combine(dir, "recent.txt"), recent);
            File.WriteAllText(Path.Combine(dir, "old.txt"), "o");
            // A file old enough that its listing line shows a year instead of a time of day.
            File.SetLastWriteTimeUtc(Path.Combine(dir, "old.txt"), new DateTime(2020, 5, 17, 10, 0, 0));
            // A file in the root, used to check that the listing without a path covers the working
            // directory.
            File.WriteAllText(Path.Combine(_server.Root, "top.txt"), "t");

            using (FtpRequestClient client = Open())
            {
                List<FtpFileInfo> files = new List<FtpFileInfo>();
                Assert.Equal(CommunicationResult.Success, client.GetFileList("listing", files));
                // Names are sorted before comparing, since the listing's order is not part of the
                // contract.
                Assert.Equal(new[] { "old.txt", "recent.txt" }, files.Select(f => f.Name).OrderBy(n => n));
                Assert.All(files, f => Assert.True(f.IsFile));
                // A recent file shows a time of day, an old one its year.
                Assert.Equal(recent, files.Single(f => f.Name == "recent.txt").Time);
                // Only the date is expected for the old file, since its listing line carries no
                // time of day.
                Assert.Equal(new DateTime(2020, 5, 17), files.Single(f => f.Name == "old.txt").Time);

                List<FtpFileInfo> entries = new List<FtpFileInfo>();
                // Unlike GetFileList, this variant also returns directories, marked with IsFile
                // false.
                Assert.Equal(CommunicationResult.Success, client.GetFileSystemEntriesList("listing", entries));
                Assert.Equal(new[] { "inner", "old.txt", "recent.txt" }, entries.Select(f => f.Name).OrderBy(n => n));
                Assert.False(entries.Single(f => f.Name == "inner").IsFile);

                List<FtpFileInfo> top = new List<FtpFileInfo>();
                Assert.Equal(CommunicationResult.Success, client.GetFileList(top));
                Assert.Contains(top, f => f.Name == "top.txt");
                // Directories are left out of the plain file list, in the root as well.
                Assert.DoesNotContain(top, f => f.Name == "listing");
            }
        }

        [Fact]
        public void ChangeWorkingDirectoryThenDelete()
        {
            Directory.CreateDirectory(Path.Combine(_server.Root, "work"));
            File.WriteAllText(Path.Combine(_server.Root, "work", "gone.txt"), "g");

            using (FtpRequestClient client = Open())
            {
                // Later relative names resolve against work, so the listing and the delete below
                // act inside it.
                Assert.Equal(CommunicationResult.Success, client.ChangeWorkingDirectory("work"));
                List<FtpFileInfo> files = new List<FtpFileInfo>();
                Assert.Equal(CommunicationResult.Success, client.GetFileList(files));
                Assert.Equal("gone.txt", Assert.Single(files).Name);

                Assert.Equal(CommunicationResult.Success, client.Delete("gone.txt"));
                // Checked on disk, so the deletion is confirmed outside the client.
                Assert.False(File.Exists(Path.Combine(_server.Root, "work", "gone.txt")));
            }
        }

        [Fact]
        public void FirmwareUploadStoresTheBytes()
        {
            byte[] image = Bytes(5000);
            using (FtpRequestClient client = Open())
            {
                // The client is disposed before the disk check, so the stored bytes are compared
                // after the session has ended.
                Assert.Equal(CommunicationResult.Success, client.UploadForFirmwareUpdate("firmware.bin", new MemoryStream(image)));
            }
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(_server.Root, "firmware.bin")));
        }

        /// <summary>
        /// Calls Cancel from inside the transfer, as another thread would: on the first write of
        /// a download, or the first read of an upload.
        /// </summary>
        private class CancellingStream : MemoryStream
        {
            /// <summary>
            /// The client to cancel. It is cleared after the first call, so later reads and writes
            /// pass through without cancelling again.
            /// </summary>
            public FtpRequestClient Client;

            public CancellingStream()
            {
            }

            public CancellingStream(byte[] content)
                : base(content)
            {
            }

            /// <summary>
            /// Stores the data first, so the cut comes after some bytes have already arrived.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
                Cancel();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = base.Read(buffer, offset, count);
                Cancel();
                return read;
            }

            private void Cancel()
            {
                if (Client != null)
                {
                    Client.Cancel();
                    Client = null;
                }
            }
        }

        [Fact]
        public void CancelAndForceCloseEndTheConnections()
        {
            // 4 << 20 is 4,194,304 bytes, large enough that the cancel after the first write still
            // finds data in flight.
            File.WriteAllBytes(Path.Combine(_server.Root, "large.bin"), Bytes(4 << 20));
            using (FtpRequestClient client = Open())
            {
                CancellingStream target = new CancellingStream { Client = client };
                // A cut download fails even when the server had sent the whole file and says 226.
                Assert.Equal((int)ApplicationError.FtpRetrieveInvalidCommunicationStream, client.Download("large.bin", target).ErrorCode);
                // The target holds only what arrived before the cut, which is less than the whole
                // file.
                Assert.True(target.Length < 4 << 20);

                // Cancel from another thread while the download goes on: the cut is never Success.
                File.WriteAllBytes(Path.Combine(_server.Root, "huge.bin"), Bytes(32 << 20));
                // Five rounds on a 32 MiB file, so the cancel lands at different points of the
                // transfer.
                for (int i = 0; i < 5; i++)
                {
                    MemoryStream cut = new MemoryStream();
                    // Waits for the first bytes, then cancels from its own thread while the main
                    // thread is still inside Download.
                    Thread canceller = new Thread(() => { Helpers.WaitUntil(() => cut.Length > 0); client.Cancel(); });
                    canceller.Start();
                    Assert.Equal((int)ApplicationError.FtpRetrieveInvalidCommunicationStream, client.Download("huge.bin", cut).ErrorCode);
                    // Joined before the next round, so a late Cancel cannot hit the following
                    // download.
                    canceller.Join();
                }
                // After five cut downloads the same client must fetch a whole file, which shows
                // that each cut left the control connection in step with the server.
                MemoryStream again = new MemoryStream();
                Assert.Equal(CommunicationResult.Success, client.Download("large.bin", again));
                Assert.Equal(Bytes(4 << 20), again.ToArray());

                // The reply to a cut upload is read with it, so the next upload gets its own replies.
                int mark = _server.Log.Length;
                CancellingStream source = new CancellingStream(Bytes(3000)) { Client = client };
                // Cancel fires on the first read of the source, so the upload is cut while more of
                // the 3000 bytes are still unsent.
                Assert.Equal((int)ApplicationError.FtpStoreInvalidCommunicationStream, client.Upload("cut.bin", source).ErrorCode);
                // Waits until the server logs the cut transfer as finished before the next upload
                // starts.
                Assert.True(Helpers.WaitUntil(() => _server.Log.Substring(mark).Contains("cut.bin completed")));
                Assert.Equal(CommunicationResult.Success, client.Upload("whole.bin", new MemoryStream(Bytes(3000))));
                Assert.Equal(Bytes(3000), File.ReadAllBytes(Path.Combine(_server.Root, "whole.bin")));

                // ForceClose returns Success and leaves the client closed; the same client can
                // then Open and transfer again.
                Assert.Equal(CommunicationResult.Success, client.ForceClose());
                Assert.False(client.IsOpen);

                Assert.Equal(CommunicationResult.Success, client.Open());
                Assert.Equal(CommunicationResult.Success, client.Download("large.bin", new MemoryStream()));
            }
        }

        [Fact]
        public void IdleClientSendsNoopAndStaysUsable()
        {
            using (FtpRequestClient client = _server.NewClient())
            {
                // A short NoopCycle, set before Open, so an idle NOOP shows in the log within the
                // wait.
                client.NoopCycle = 100;
                Assert.Equal(CommunicationResult.Success, client.Open());
                // The mark is taken after Open, so the NOOP found below was sent while idle, not
                // during login.
                int mark = _server.Log.Length;

                Assert.True(Helpers.WaitUntil(() => _server.Log.Substring(mark).Contains("<- NOOP")));
                List<FtpFileInfo> files = new List<FtpFileInfo>();
                // A listing after the NOOP checks that its reply did not leave the command replies
                // out of step.
                Assert.Equal(CommunicationResult.Success, client.GetFileList(files));
            }
        }

        [Fact]
        public void ServerRefusalIsRaisedOnceAndTheClientGoesOn()
        {
            using (FtpRequestClient client = Open())
            {
                List<CommunicationErrorEventArgs> errors = new List<CommunicationErrorEventArgs>();
                client.ErrorOccurred += (sender, e) => errors.Add(e);

                CommunicationResult result = client.Download("missing.bin", new MemoryStream());

                // The server's reply code 550 becomes the ErrorCode, and the same value appears in
                // LastError and in the single raised event.
                Assert.Equal(550, result.ErrorCode);
                Assert.Equal(550, client.LastError.ErrorCode);
                Assert.Equal(550, Assert.Single(errors).Detail.ErrorCode);
                // A server refusal keeps CanContinue true, and the next transfer on the same
                // client succeeds.
                Assert.True(client.CanContinue);
                Assert.Equal(CommunicationResult.Success, client.Upload("after.bin", new MemoryStream(Bytes(10))));
            }
        }

        [Fact]
        public void OpenWithNothingListeningFails()
        {
            using (FtpRequestClient client = new FtpRequestClient(IPAddress.Loopback))
            {
                // A port that was just released, so nothing is listening and the connect is
                // refused; the 2 s timeout keeps a hang short.
                client.Port = Helpers.FreeTcpPort();
                client.CommandTimeout = 2000;
                List<CommunicationErrorEventArgs> errors = new List<CommunicationErrorEventArgs>();
                client.ErrorOccurred += (sender, e) => errors.Add(e);

                CommunicationResult result = client.Open();

                // The socket error code becomes the result's ErrorCode, and the event carries a
                // result equal to the returned one.
                Assert.Equal((int)SocketError.ConnectionRefused, result.ErrorCode);
                Assert.Equal(result, Assert.Single(errors).Detail);
                Assert.False(client.IsOpen);
            }
        }
    }
}
