/*
 * Drives CognexScannerService through connect, trigger, one read and shutdown against a local
 * listener, then checks what it reports when no reader is there. Its events may come from other
 * threads, so they are gathered in BlockingCollections and awaited with a limit.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TurbineLabeler.Services;
using Xunit;

namespace TurbineLabeler.Tests
{
    /// <summary>
    /// CognexScannerService as MainWindow drives it; a TcpListener on the App.config's
    /// scanner_port plays the reader.
    /// </summary>
    public class CognexScannerServiceTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void ScannerConnectsTriggersAndRaisesEachRead()
        {
            // The listener starts first so that the service's connect is queued in its backlog,
            // which lets Start report success before AcceptTcpClient below takes the connection.
            var listener = new TcpListener(IPAddress.Loopback, 50023);
            listener.Start();
            var scanner = new CognexScannerService();
            var statuses = new BlockingCollection<string>();
            var reads = new BlockingCollection<string>();
            scanner.StatusChanged += statuses.Add;
            scanner.BarcodeRead += reads.Add;
            try
            {
                scanner.Start();
                Assert.True(statuses.TryTake(out string status, Wait));
                Assert.Equal("Cognex scanner connected.", status);

                using (TcpClient reader = listener.AcceptTcpClient())
                {
                    var fromStation = new StreamReader(reader.GetStream());
                    var toStation = new StreamWriter(reader.GetStream()) { AutoFlush = true };

                    // The reader must receive the live-image mode line before the trigger line,
                    // each as its own line.
                    scanner.StartScanning();
                    Assert.Equal("SET LIVEIMG.MODE 0", fromStation.ReadLine());
                    Assert.Equal("TRIGGER ON", fromStation.ReadLine());

                    toStation.WriteLine("J123 BA45");
                    Assert.True(reads.TryTake(out string read, Wait));
                    Assert.Equal("J123 BA45", read);

                    scanner.Shutdown();
                    Assert.False(scanner.Connected);
                    string line;
                    // What is left is the reset sent before the disconnect; then the line closes.
                    while ((line = fromStation.ReadLine()) != null)
                    {
                        // Either reset command may still be unread here; the loop ends only when
                        // ReadLine gives null, once the service has closed its side.
                        Assert.Contains(line, new[] { "TRIGGER ON", "SET LIVEIMG.MODE 0" });
                    }
                }
            }
            finally
            {
                // This second Shutdown must be harmless on a scanner already shut down; stopping
                // the listener frees port 50023.
                scanner.Shutdown();
                listener.Stop();
            }
        }

        [Fact]
        public void ScannerWithNoReaderReportsThatScanningIsUnavailable()
        {
            var scanner = new CognexScannerService();
            var statuses = new BlockingCollection<string>();
            scanner.StatusChanged += statuses.Add;

            // With nothing listening the connect fails; Take waits without limit, so both statuses
            // must be raised, in this order, or the test hangs.
            scanner.Start();
            scanner.StartScanning();

            Assert.Equal("Could not connect to the Cognex scanner. Please check the reader and restart.", statuses.Take());
            Assert.Equal("Cognex scanner is not connected. Scanning is unavailable.", statuses.Take());
            Assert.False(scanner.Connected);
            scanner.Shutdown();
        }
    }
}
