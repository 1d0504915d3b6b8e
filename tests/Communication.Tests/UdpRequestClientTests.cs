/*
 * Tests the UDP client over loopback with a pair of clients per test. It checks local port
 * binding, unicast and broadcast delivery to a receive callback, and how a receive ends. The
 * receiver gets a free port and the sender gets local port 0, so the system picks its port. Each
 * sender's RemotePort is aimed at the receiver.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Keyence.AR.Communication.Tests
{
    public class UdpRequestClientTests
    {
        private static readonly byte[] PING = Encoding.ASCII.GetBytes("ping");

        /// <summary>
        /// Binds port 0 so the system picks a free port, reads it, and closes the socket on return,
        /// leaving the port free for the client.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// The remote address is loopback for every client; only the local address and port differ
        /// per use.
        /// </summary>
        private static UdpRequestClient Client(IPAddress local, int localPort)
        {
            UdpRequestClient client = new UdpRequestClient(local, IPAddress.Loopback);
            client.LocalPort = localPort;
            return client;
        }

        [Fact]
        public void OpenBindsTheLocalPortAndCloseReleasesIt()
        {
            int port = FreeUdpPort();
            using (UdpRequestClient first = Client(IPAddress.Loopback, port))
            using (UdpRequestClient second = Client(IPAddress.Loopback, port))
            {
                List<CommunicationErrorEventArgs> errors = new List<CommunicationErrorEventArgs>();
                second.ErrorOccurred += (sender, e) => errors.Add(e);
                Assert.Equal(CommunicationResult.Success, first.Open());

                // The second client asks for the same local port while the first holds it, so
                // binding fails.
                CommunicationResult refused = second.Open();

                Assert.Equal((int)SocketError.AddressAlreadyInUse, refused.ErrorCode);
                CommunicationErrorEventArgs error = Assert.Single(errors);
                Assert.Equal(refused, error.Detail);
                // The event tags the error with the UDP protocol.
                Assert.Equal(CommunicationProtocol.Udp, error.Protocol);

                Assert.Equal(CommunicationResult.Success, first.Close());
                // Once the first client has closed, the same port can be bound again.
                Assert.Equal(CommunicationResult.Success, second.Open());
            }
        }

        [Fact]
        public void UnicastReachesTheReceiverWithItsSender()
        {
            int port = FreeUdpPort();
            using (UdpRequestClient receiver = Client(IPAddress.Loopback, port))
            using (UdpRequestClient sender = Client(IPAddress.Loopback, 0))
            {
                sender.RemotePort = port;
                byte[] got = null;
                IPEndPoint from = null;
                ManualResetEventSlim received = new ManualResetEventSlim();
                Assert.Equal(CommunicationResult.Success, receiver.BeginReceive((data, endPoint) => { got = data; from = endPoint; received.Set(); }));

                Assert.Equal(CommunicationResult.Success, sender.Unicast(PING, PING.Length));

                Assert.True(received.Wait(5000));
                Assert.Equal(PING, got);
                // The callback receives the sender's endpoint along with the data.
                Assert.Equal(IPAddress.Loopback, from.Address);
            }
        }

        [Fact]
        public void BroadcastReachesAReceiverOnAnyAddress()
        {
            int port = FreeUdpPort();
            // Bound to Any so the receiver also gets datagrams sent to the loopback broadcast
            // address.
            using (UdpRequestClient receiver = Client(IPAddress.Any, port))
            using (UdpRequestClient sender = Client(IPAddress.Loopback, 0))
            {
                sender.RemotePort = port;
                UdpRequestClient handedClient = null;
                byte[] got = null;
                ManualResetEventSlim received = new ManualResetEventSlim();
                // The three-argument callback is handed the receiving client itself as well as the
                // data.
                Assert.Equal(CommunicationResult.Success, receiver.BeginReceive((client, data, endPoint) => { handedClient = client; got = data; received.Set(); }));

                Assert.Equal(CommunicationResult.Success, sender.Broadcast(PING, PING.Length, IPAddress.Parse("127.255.255.255")));

                Assert.True(received.Wait(5000));
                Assert.Same(receiver, handedClient);
                Assert.Equal(PING, got);
            }
        }

        [Fact]
        public void ReceiveEndsOnTimeoutOrOnEndReceive()
        {
            int port = FreeUdpPort();
            using (UdpRequestClient receiver = Client(IPAddress.Loopback, port))
            using (UdpRequestClient sender = Client(IPAddress.Loopback, 0))
            {
                sender.RemotePort = port;
                // A 200 ms receive timeout; with nothing sent, only the timeout callback fires,
                // and it gets the loopback address.
                receiver.ReceiveTimeout = 200;
                IPAddress timedOut = null;
                ManualResetEventSlim timeout = new ManualResetEventSlim();
                Assert.Equal(CommunicationResult.Success, receiver.BeginReceive((data, endPoint) => { }, address => { timedOut = address; timeout.Set(); }));
                Assert.True(timeout.Wait(5000));
                Assert.Equal(IPAddress.Loopback, timedOut);

                timeout.Reset();
                int delivered = 0;
                Assert.Equal(CommunicationResult.Success, receiver.BeginReceive((client, data, endPoint) => delivered++, address => timeout.Set()));
                // EndReceive right after BeginReceive. A datagram sent afterwards must not reach
                // the callback, and the timeout must not fire within 500 ms.
                Assert.Equal(CommunicationResult.Success, receiver.EndReceive());
                Assert.Equal(CommunicationResult.Success, sender.Unicast(PING, PING.Length));

                Assert.False(timeout.Wait(500));
                Assert.Equal(0, delivered);
            }
        }
    }
}
