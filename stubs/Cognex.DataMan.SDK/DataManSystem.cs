// Stand-in for the Cognex DataMan SDK (a vendor SDK for a device, served by no registry).
// The reader is any TCP peer at the given address and port: each command is written to it as a
// line, and each line it sends back is one read.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Cognex.DataMan.SDK
{
    public enum ConnectionState
    {
        Disconnected,
        Connected
    }

    [Flags]
    public enum ResultTypes
    {
        None = 0,
        ReadString = 1,
        ReadXml = 2
    }

    public interface ISystemConnector
    {
    }

    public class EthSystemConnector : ISystemConnector
    {
        public EthSystemConnector(IPAddress address, int port)
        {
            Address = address;
            Port = port;
        }

        internal IPAddress Address { get; private set; }
        internal int Port { get; private set; }
    }

    public class DataManSystem : IDisposable
    {
        private readonly EthSystemConnector _connector;
        private TcpClient _client;
        private StreamWriter _writer;

        // Raised on the reading thread for each line the reader sends.
        internal event Action<string> LineRead;

        public DataManSystem(ISystemConnector connector)
        {
            _connector = (EthSystemConnector)connector;
            DefaultTimeout = 5000;
            Encoding = new UTF8Encoding(false);
        }

        public int DefaultTimeout { get; set; }
        public ConnectionState State { get; private set; }
        public Encoding Encoding { get; private set; }

        /// <summary>
        /// Opens the TCP connection; a refused or timed-out connection throws and leaves the
        /// system disconnected.
        /// </summary>
        public void Connect()
        {
            var client = new TcpClient();
            if (!client.ConnectAsync(_connector.Address, _connector.Port).Wait(DefaultTimeout))
            {
                client.Close();
                throw new TimeoutException("The reader did not answer.");
            }
            client.SendTimeout = DefaultTimeout;
            _client = client;
            var stream = client.GetStream();
            _writer = new StreamWriter(stream, Encoding) { AutoFlush = true, NewLine = "\r\n" };
            State = ConnectionState.Connected;
            new Thread(() => ReadLines(new StreamReader(stream, Encoding))) { IsBackground = true }.Start();
        }

        private void ReadLines(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    LineRead?.Invoke(line);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            State = ConnectionState.Disconnected;
        }

        public void SetResultTypes(ResultTypes types)
        {
            // The stand-in's reader only ever sends read strings, so there is nothing to set.
        }

        public void SendCommand(string command)
        {
            if (State != ConnectionState.Connected)
            {
                throw new InvalidOperationException("The reader is not connected.");
            }
            _writer.WriteLine(command);
        }

        public void Disconnect()
        {
            State = ConnectionState.Disconnected;
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
