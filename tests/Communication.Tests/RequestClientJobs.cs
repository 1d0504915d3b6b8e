/*
 * Holds the command checks shared by the serial and USB test classes, plus the reply table the
 * simulated device uses. Answer maps a command, without its CR, to the text the device sends back.
 * Requests and ReceiveAsync send those commands through ICancellableRequestClient. They check that
 * replies end at a CR, at STX…ETX or at a fixed length, and that an asynchronous receive ends by
 * data, by timeout or by cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

namespace Keyence.AR.Communication.Tests
{
    /// <summary>
    /// The command jobs the RS-232C and USB clients share, run against a device that answers
    /// through Answer.
    /// </summary>
    internal static class RequestClientJobs
    {
        public static string Answer(string command)
        {
            // Null means no reply. TWO sends two CR-ended frames, so one frame is left over for
            // the next request. FIXED sends 12345 with no terminator, so only a length-limited
            // request can end it.
            return command == "CR" ? "OK\r" : command == "STX" ? "\x02" + "A\rB\x03" : command == "FIXED" ? "12345" : command == "TWO" ? "OK\rMORE\r" : null;
        }

        public static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        public static void Requests(ICancellableRequestClient client, Func<string[]> commands)
        {
            byte[] reply;
            // The middle argument is the command length in bytes, e.g. 3 for "CR" plus its
            // carriage return.
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("CR\r"), 3, out reply));
            Assert.Equal("OK\r", Encoding.ASCII.GetString(reply));
            // The reply keeps its STX, ETX and inner CR, so an STX frame must not be cut at the CR
            // inside it.
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("STX\r"), 4, out reply));
            Assert.Equal("\x02" + "A\rB\x03", Encoding.ASCII.GetString(reply));
            // The trailing 5 asks for exactly five bytes, matching the unterminated FIXED reply.
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("FIXED\r"), 6, out reply, 5));
            Assert.Equal("12345", Encoding.ASCII.GetString(reply));

            // A frame left over from the last reply is dropped without waiting for more bytes.
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("TWO\r"), 4, out reply));
            Assert.Equal("OK\r", Encoding.ASCII.GetString(reply));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("CR\r"), 3, out reply));
            Assert.Equal("OK\r", Encoding.ASCII.GetString(reply));
            // Finishing under 1 s shows the leftover MORE frame was dropped at once rather than
            // waited on until a timeout.
            Assert.True(watch.ElapsedMilliseconds < 1000, watch.ElapsedMilliseconds.ToString());

            Assert.Equal(CommunicationResult.Success, client.Send(Ascii("PLAIN\r"), 6));
            // Send expects no reply; the device's recorded commands show that the command arrived.
            Assert.True(Helpers.WaitUntil(() => Array.IndexOf(commands(), "PLAIN") >= 0));
        }

        public static void ReceiveAsync(ICancellableRequestClient client)
        {
            // 200 ms lets the unanswered receives below end quickly.
            client.CommandTimeout = 200;
            byte[] got = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Assert.Equal(CommunicationResult.Success, client.Send(Ascii("CR\r"), 3));
            // The reply may already be buffered before ReceiveAsync starts, and it must still be
            // delivered.
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((data, endPoint) => { got = data; done.Set(); }, endPoint => done.Set(), true));
            Assert.True(done.Wait(5000));
            Assert.Equal("OK\r", Encoding.ASCII.GetString(got));

            bool timedOut = false;
            done.Reset();
            // Nothing was sent, so only the timeout callback can fire.
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((data, endPoint) => done.Set(), endPoint => { timedOut = true; done.Set(); }, false));
            Assert.True(done.Wait(5000));
            Assert.True(timedOut);

            // A timeout ends the receive once, as Timeout alone.
            List<ExitStatus> statuses = new List<ExitStatus>();
            done.Reset();
            // Uses the status form with a cancel check that returns false. The 300 ms sleep after
            // the first call checks that no second status follows.
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((status, data, endPoint) => { lock (statuses) { statuses.Add(status); } done.Set(); }, () => false, false));
            Assert.True(done.Wait(5000));
            Thread.Sleep(300);
            lock (statuses)
            {
                Assert.Equal(new[] { ExitStatus.Timeout }, statuses);
            }

            ExitStatus? canceled = null;
            done.Reset();
            // A cancel check that returns true must end the receive with Canceled.
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((status, data, endPoint) => { canceled = status; done.Set(); }, () => true, true));
            Assert.True(done.Wait(5000));
            Assert.Equal(ExitStatus.Canceled, canceled);

            // A Timeout of -1 waits for the reply without limit.
            client.CommandTimeout = -1;
            got = null;
            timedOut = false;
            done.Reset();
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((data, endPoint) => { got = data; done.Set(); }, endPoint => { timedOut = true; done.Set(); }, true));
            // Sleeps past the earlier 200 ms before sending, so any finite timeout of that size
            // would have fired first.
            Thread.Sleep(300);
            Assert.Equal(CommunicationResult.Success, client.Send(Ascii("CR\r"), 3));
            Assert.True(done.Wait(5000));
            Assert.False(timedOut);
            Assert.Equal("OK\r", Encoding.ASCII.GetString(got));
        }
    }
}
