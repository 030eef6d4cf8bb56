// Stand-in for the Cognex DataMan SDK's Ethernet discovery: a reader is found when a TCP
// connection to this machine's loopback at DataMan's default port 23 is accepted.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Cognex.DataMan.SDK.Discovery
{
    public class EthSystemDiscoverer : IDisposable
    {
        public class SystemInfo
        {
            public IPAddress IPAddress { get; set; }
            public int Port { get; set; }
        }

        public delegate void SystemDiscoveredHandler(SystemInfo systemInfo);

        public event SystemDiscoveredHandler SystemDiscovered;

        /// <summary>
        /// Probes in the background and raises SystemDiscovered once for a reader that answers;
        /// nothing is raised where none does.
        /// </summary>
        public void Discover()
        {
            Task.Run(() =>
            {
                var info = new SystemInfo { IPAddress = IPAddress.Loopback, Port = 23 };
                try
                {
                    using (var probe = new TcpClient())
                    {
                        probe.Connect(info.IPAddress, info.Port);
                    }
                }
                catch (SocketException)
                {
                    return;
                }
                SystemDiscovered?.Invoke(info);
            });
        }

        public void Dispose()
        {
            SystemDiscovered = null;
        }
    }
}
