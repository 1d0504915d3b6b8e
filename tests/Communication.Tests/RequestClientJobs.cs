using System;
using System.Collections.Generic;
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
            return command == "CR" ? "OK\r" : command == "STX" ? "\x02" + "A\rB\x03" : command == "FIXED" ? "12345" : null;
        }

        public static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        public static void Requests(ICancellableRequestClient client, Func<string[]> commands)
        {
            byte[] reply;
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("CR\r"), 3, out reply));
            Assert.Equal("OK\r", Encoding.ASCII.GetString(reply));
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("STX\r"), 4, out reply));
            Assert.Equal("\x02" + "A\rB\x03", Encoding.ASCII.GetString(reply));
            Assert.Equal(CommunicationResult.Success, client.Request(Ascii("FIXED\r"), 6, out reply, 5));
            Assert.Equal("12345", Encoding.ASCII.GetString(reply));

            Assert.Equal(CommunicationResult.Success, client.Send(Ascii("PLAIN\r"), 6));
            Assert.True(Helpers.WaitUntil(() => Array.IndexOf(commands(), "PLAIN") >= 0));
        }

        public static void ReceiveAsync(ICancellableRequestClient client)
        {
            client.CommandTimeout = 200;
            byte[] got = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Assert.Equal(CommunicationResult.Success, client.Send(Ascii("CR\r"), 3));
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((data, endPoint) => { got = data; done.Set(); }, endPoint => done.Set(), true));
            Assert.True(done.Wait(5000));
            Assert.Equal("OK\r", Encoding.ASCII.GetString(got));

            bool timedOut = false;
            done.Reset();
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((data, endPoint) => done.Set(), endPoint => { timedOut = true; done.Set(); }, false));
            Assert.True(done.Wait(5000));
            Assert.True(timedOut);

            List<ExitStatus> statuses = new List<ExitStatus>();
            CountdownEvent exits = new CountdownEvent(2);
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((status, data, endPoint) => { statuses.Add(status); exits.Signal(); }, () => false, false));
            Assert.True(exits.Wait(5000));
            Assert.Equal(new[] { ExitStatus.Timeout, ExitStatus.Error }, statuses);

            ExitStatus? canceled = null;
            done.Reset();
            Assert.Equal(CommunicationResult.Success, client.ReceiveAsync((status, data, endPoint) => { canceled = status; done.Set(); }, () => true, true));
            Assert.True(done.Wait(5000));
            Assert.Equal(ExitStatus.Canceled, canceled);
        }
    }
}
