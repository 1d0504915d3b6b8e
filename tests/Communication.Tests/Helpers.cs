using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The hosts are single processes and the stand-ins keep static state: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keyence.AR.Communication.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// Waits until condition holds, at most timeoutMs; returns whether it held.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        public static int FreeTcpPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
