/*
 * Tests CommunicationReader framing. NewReader registers the FF/CR and STX/ETX pairs, bytes are
 * fed in with RegisterBuffer, and ReadBuffer hands out one whole frame at a time. The cases cover
 * frames split over reads, several frames in one read, the MaxDataLength cut, counted data with
 * UseFormatLength, and GetRawData removing header, checksum and terminator. They also check
 * ReadStream's results for a null stream, a read timeout and a peer that stopped sending.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Keyence.AR.Communication.Tests
{
    public class CommunicationReaderTests
    {
        private static readonly byte[] FF = { 0xFF };
        /// <summary>
        /// These are the ASCII control bytes CR (0x0D), STX (0x02) and ETX (0x03).
        /// </summary>
        private static readonly byte[] CR = { 0x0D };
        private static readonly byte[] STX = { 0x02 };
        private static readonly byte[] ETX = { 0x03 };

        private static CommunicationReader NewReader()
        {
            CommunicationReader reader = new CommunicationReader();
            reader.AddHeaderTerminator(FF, CR);
            reader.AddHeaderTerminator(STX, ETX);
            return reader;
        }

        private static void Register(CommunicationReader reader, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            reader.RegisterBuffer(bytes, bytes.Length);
        }

        private static string Next(CommunicationReader reader)
        {
            byte[] data;
            // Null means no whole frame is pending, so Assert.Null checks that the reader's buffer
            // holds no complete frame.
            return reader.ReadBuffer(out data) ? Encoding.ASCII.GetString(data) : null;
        }

        [Fact]
        public void FramesAreCutByTheirOwnPair()
        {
            CommunicationReader reader = NewReader();

            // A frame split over two reads comes out once it is whole.
            Register(reader, "O");
            Assert.Null(Next(reader));
            Assert.False(reader.BufferAvailable);
            Register(reader, "K\r");
            Assert.True(reader.BufferAvailable);
            Assert.Equal("OK\r", Next(reader));

            // Two frames in one read; the CR inside STX...ETX does not end that frame.
            Register(reader, "A\r\x02" + "B\rC\x03");
            Assert.Equal("A\r", Next(reader));
            Assert.Equal("\x02" + "B\rC\x03", Next(reader));
            Assert.Null(Next(reader));
            Assert.False(reader.BufferAvailable);
        }

        [Fact]
        public void FrameWithoutTerminatorIsHandedOutAtMaxDataLength()
        {
            CommunicationReader reader = NewReader();
            // With no terminator in "ABCDEF", the first 4 bytes come out as a frame. The remaining
            // "EF" is still incomplete, so the next read gives null.
            reader.MaxDataLength = 4;

            Register(reader, "ABCDEF");

            Assert.Equal("ABCD", Next(reader));
            Assert.Null(Next(reader));
        }

        [Fact]
        public void LengthBlockCarriesTerminatorBytesInTheData()
        {
            CommunicationReader reader = NewReader();
            reader.UseFormatLength = true;
            // The frame is STX, the length "0003", three counted bytes "A", ETX, "B", then the
            // closing ETX, 9 bytes in all. The first 7 bytes already end in an ETX, yet no frame
            // comes out until the counted bytes are complete.
            string frame = "\x02" + "0003A\x03" + "B\x03";

            Register(reader, frame.Substring(0, 7));
            Assert.Null(Next(reader));
            Register(reader, frame.Substring(7));
            byte[] data;
            Assert.True(reader.ReadBuffer(out data));

            Assert.Equal(frame, Encoding.ASCII.GetString(data));
            // GetRawData removes STX, the four length digits and the final ETX, leaving the three
            // counted bytes, including the inner ETX.
            Assert.Equal("A\x03" + "B", Encoding.ASCII.GetString(reader.GetRawData(data, data.Length)));
        }

        [Fact]
        public void RawDataDropsHeaderChecksumAndTerminator()
        {
            CommunicationReader reader = NewReader();
            byte[] plain = Encoding.ASCII.GetBytes("\x02" + "PAY\x03");
            byte[] noHeader = Encoding.ASCII.GetBytes("OK\r");

            Assert.Equal("PAY", Encoding.ASCII.GetString(reader.GetRawData(plain, plain.Length)));
            Assert.Equal("OK", Encoding.ASCII.GetString(reader.GetRawData(noHeader, noHeader.Length)));
            // With only 2 bytes, "OK" has no CR terminator, so nothing counts as data.
            Assert.Empty(reader.GetRawData(noHeader, 2));

            // With checksums on, the two characters before ETX, here "7F", are removed too.
            reader.UseCheckSum = true;
            byte[] summed = Encoding.ASCII.GetBytes("\x02" + "PAY7F\x03");
            Assert.Equal("PAY", Encoding.ASCII.GetString(reader.GetRawData(summed, summed.Length)));
        }

        [Fact]
        public void ReadStreamFailuresGiveTheirResults()
        {
            CommunicationReader reader = NewReader();
            byte[] data;
            Assert.Equal(CommunicationResult.Closed, reader.ReadStream(null, out data));

            // Port 0 lets the system choose a free port; LocalEndpoint reports the one it chose.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // A 100 ms read timeout makes both ReadStream overloads give Timeout_ quickly
                    // while the peer sends nothing.
                    stream.ReadTimeout = 100;
                    Assert.Equal(CommunicationResult.Timeout_, reader.ReadStream(stream, out data));
                    Assert.Equal(CommunicationResult.Timeout_, reader.ReadStream(stream, out data, 3));

                    // Shutting down the peer's send side makes the client's read reach end of
                    // stream, which ReadStream reports as Closed.
                    peer.Client.Shutdown(SocketShutdown.Send);
                    Assert.Equal(CommunicationResult.Closed, reader.ReadStream(stream, out data));
                }
            }
            listener.Stop();
        }
    }
}
