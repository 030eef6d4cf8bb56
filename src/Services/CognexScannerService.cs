/*
 * Connects to a Cognex DataMan reader over Ethernet, triggers it once a second while scanning is
 * on, and turns its read results into barcode text for BarcodeRead subscribers. Start either
 * connects to a configured address or runs discovery and tries each reported reader until one
 * connects. StartScanning only works after a successful connection; it sends one trigger at once
 * and then more from a repeating timer. Results reach Results_ComplexResultCompleted through a
 * ResultCollector. Shutdown stops the timer, then releases the collector, the system and the
 * discoverer in that order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Timers;
using Cognex.DataMan.SDK;
using Cognex.DataMan.SDK.Discovery;
using Cognex.DataMan.SDK.Utils;
using log4net;

namespace TurbineLabeler.Services
{
    // Integrates with a Cognex DataMan industrial scanner over Ethernet.
    // Fires BarcodeRead when a barcode is successfully read.
    public class CognexScannerService
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private EthSystemDiscoverer _discoverer;
        private ISystemConnector _connector;
        /// <summary>
        /// Null until Connect runs and again after Shutdown; TriggerReader uses it without a null
        /// check, so callers reach it only behind the Connected guard.
        /// </summary>
        private DataManSystem _system;
        private ResultCollector _results;
        private Timer _triggerTimer;

        /// <summary>
        /// True only when the system reports ConnectionState.Connected after a Connect attempt;
        /// every failed attempt and Shutdown set it back to false.
        /// </summary>
        public bool Connected { get; private set; }

        // Raised when a barcode has been read; carries the barcode string.
        public event Action<string> BarcodeRead;

        // Raised to communicate scanner status to the UI (e.g. connection errors).
        public event Action<string> StatusChanged;

        /// <summary>
        /// A configured IP address skips discovery, and an empty port setting falls back to 23. An
        /// address that IPAddress.Parse rejects, or a port that Convert.ToInt32 rejects, throws
        /// here to the caller, since only Connect has its own catch.
        /// </summary>
        public void Start()
        {
            if (!string.IsNullOrWhiteSpace(ConfigurationService.ScannerIpAddress))
            {
                int port = string.IsNullOrWhiteSpace(ConfigurationService.ScannerPort) ? 23 : Convert.ToInt32(ConfigurationService.ScannerPort);
                Connect(IPAddress.Parse(ConfigurationService.ScannerIpAddress), port);
                return;
            }

            // Without an address, discovery runs and each reader found is passed to
            // OnEthSystemDiscovered.
            _discoverer = new EthSystemDiscoverer();
            _discoverer.SystemDiscovered += OnEthSystemDiscovered;
            _discoverer.Discover();
        }

        private void OnEthSystemDiscovered(EthSystemDiscoverer.SystemInfo info)
        {
            _log.DebugFormat("Found mounted reader with ip address and port: {0} {1}", info.IPAddress, info.Port);
            // Discovery can report several readers; once one connection succeeds, later reports
            // are only logged.
            if (Connected) return;
            Connect(info.IPAddress, info.Port);
        }

        private void Connect(IPAddress ip_address, int port)
        {
            try
            {
                _log.DebugFormat("Connecting to mounted scanner with ip address {0} and port {1}", ip_address, port);
                // An earlier attempt's collector and system are released before new ones replace
                // them.
                _results?.Dispose();
                _system?.Dispose();
                _connector = new EthSystemConnector(ip_address, port);
                _system = new DataManSystem(_connector);
                _system.DefaultTimeout = 5000;

                // Only ReadString results are requested, both from the collector here and from the
                // reader after connecting, so the ReadXml branch of the result handler is not
                // among the requested types.
                var resultTypeFlags = ResultTypes.ReadString;

                _results = new ResultCollector(_system, resultTypeFlags);
                // Shutdown detaches these same two handlers before disposing the collector.
                _results.ComplexResultCompleted += Results_ComplexResultCompleted;
                _results.SimpleResultDropped += Results_SimpleResultDropped;

                _system.Connect();

                _log.DebugFormat("State of the reader: " + _system.State.ToString());

                // Connected follows the state the system reports, not just the absence of an
                // exception; both failure paths send the same status text to the UI.
                if (_system.State == ConnectionState.Connected)
                {
                    _system.SetResultTypes(resultTypeFlags);
                    Connected = true;
                    RaiseStatus("Cognex scanner connected.");
                }
                else
                {
                    Connected = false;
                    RaiseStatus("Could not connect to the Cognex scanner. Please check the reader and restart.");
                }
            }
            catch (Exception e)
            {
                Connected = false;
                _log.DebugFormat("Error connecting to scanner: {0}", e);
                RaiseStatus("Could not connect to the Cognex scanner. Please check the reader and restart.");
            }
        }

        /// <summary>
        /// The timer and its Elapsed handler are created once and only restarted on later calls, so
        /// repeated StartScanning calls do not stack triggers.
        /// </summary>
        public void StartScanning()
        {
            if (!Connected)
            {
                RaiseStatus("Cognex scanner is not connected. Scanning is unavailable.");
                return;
            }

            try
            {
                // Sent before the first trigger; Shutdown sends the same command before
                // disconnecting.
                _system.SendCommand("SET LIVEIMG.MODE 0");

                // Trigger the reader immediately and then on a loop
                TriggerReader();

                if (_triggerTimer == null)
                {
                    _triggerTimer = new Timer(1000);
                    _triggerTimer.AutoReset = true;
                    // System.Timers.Timer raises Elapsed on a thread-pool thread when no
                    // synchronizing object is set, so TriggerReader runs off the caller's thread.
                    _triggerTimer.Elapsed += (s, e) => TriggerReader();
                }
                _triggerTimer.Start();

                _log.DebugFormat("Started scanner trigger loop.");
            }
            catch (Exception e)
            {
                // TriggerReader catches its own errors, so this catch covers the LIVEIMG command
                // and the timer setup.
                RaiseStatus(string.Format("Could not start the scanner, please try again or restart: {0}", e.Message));
            }
        }

        /// <summary>
        /// Only pauses the timer; the connection and collector stay open, so StartScanning can
        /// resume without reconnecting.
        /// </summary>
        public void StopScanning()
        {
            if (_triggerTimer != null) _triggerTimer.Stop();
        }

        public void Shutdown()
        {
            StopScanning();

            if (_triggerTimer != null)
            {
                _triggerTimer.Dispose();
                _triggerTimer = null;
            }

            if (_results != null)
            {
                _results.ComplexResultCompleted -= Results_ComplexResultCompleted;
                _results.SimpleResultDropped -= Results_SimpleResultDropped;
                _results.Dispose();
                _results = null;
            }

            if (_system != null)
            {
                // A failure while sending the command or disconnecting is only logged, and the
                // system is still disposed and cleared below.
                try
                {
                    if (_system.State == ConnectionState.Connected)
                    {
                        // Reset key settings before disconnecting
                        _system.SendCommand("SET LIVEIMG.MODE 0");
                        _system.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    _log.DebugFormat("Error disconnecting scanner: {0}", e);
                }
                _system.Dispose();
                _system = null;
            }

            Connected = false;

            if (_discoverer != null)
            {
                _discoverer.Dispose();
                _discoverer = null;
            }
        }

        /// <summary>
        /// Send failures are logged only, and the timer keeps firing every second regardless.
        /// </summary>
        private void TriggerReader()
        {
            try
            {
                _system.SendCommand("TRIGGER ON");
            }
            catch (Exception e)
            {
                _log.DebugFormat("Could not send trigger to the scanner: {0}", e);
            }
        }

        /// <summary>
        /// All non-blank strings from one complex result are joined with newlines into a single
        /// BarcodeRead call. For example, parts "A1" and "B2" raise it once with "A1\nB2". Other
        /// result types are skipped, and a result with nothing usable raises nothing.
        /// </summary>
        private void Results_ComplexResultCompleted(object sender, ComplexResult e)
        {
            var barcodes = new List<string>();

            foreach (SimpleResult simple in e.SimpleResults)
            {
                switch (simple.Id.Type)
                {
                    case ResultTypes.ReadXml:
                        string readBarcode = GetReadStringFromResultXml(simple.GetDataAsString());
                        if (!string.IsNullOrWhiteSpace(readBarcode)) barcodes.Add(readBarcode);
                        break;
                    case ResultTypes.ReadString:
                        string text = simple.GetDataAsString();
                        if (!string.IsNullOrWhiteSpace(text)) barcodes.Add(text);
                        break;
                }
            }

            if (barcodes.Count > 0)
            {
                string barcode = string.Join("\n", barcodes);
                _log.DebugFormat("Read result from scanner: {0}", barcode);
                BarcodeRead?.Invoke(barcode);
            }
        }

        private void Results_SimpleResultDropped(object sender, SimpleResult e)
        {
            _log.DebugFormat("Partial result dropped: {0}, id={1}", e.Id.Type, e.Id.Id);
        }

        /// <summary>
        /// Returns the text of result/general/full_string. When that node's encoding attribute is
        /// base64, the text is decoded first. A missing node, a disconnected or absent system, or
        /// any parse or decode error gives an empty string.
        /// </summary>
        private string GetReadStringFromResultXml(string resultXml)
        {
            try
            {
                var result = new XmlDocument();
                result.LoadXml(resultXml);
                XmlNode readStringNode = result.SelectSingleNode("result/general/full_string");
                if (readStringNode != null && _system != null && _system.State == ConnectionState.Connected)
                {
                    var encodingAttrib = readStringNode.Attributes["encoding"];
                    if (encodingAttrib != null && encodingAttrib.InnerText == "base64")
                    {
                        if (!string.IsNullOrEmpty(readStringNode.InnerText))
                        {
                            byte[] bytes = Convert.FromBase64String(readStringNode.InnerText);
                            // The decoded bytes become text through the connected system's own
                            // Encoding.
                            return _system.Encoding.GetString(bytes, 0, bytes.Length);
                        }

                        return "";
                    }
                    return readStringNode.InnerText;
                }
            }
            catch (Exception e)
            {
                _log.DebugFormat("Failed to parse read result XML: {0}. XML: {1}", e, resultXml);
            }
            return "";
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread; with no subscriber, the message is
        /// dropped.
        /// </summary>
        private void RaiseStatus(string message)
        {
            StatusChanged?.Invoke(message);
        }
    }
}
