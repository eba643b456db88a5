/*
 * Drives LocationProvider end to end through a pseudo-terminal pair. Each test opens a GpsPorts,
 * starts the provider on its Port and writes NMEA sentences into the receiver end with Send.
 * Parsed values appear only after the provider has read the data on its own, so every check of
 * newly sent data sits behind WaitFor rather than being asserted at once. The ProgramFiles base
 * constructor runs before each test. The tower test sets an environment variable before building
 * the provider and ends its wait by calling StopGPS from inside the PositionReceived handler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DRAMEVAN.Utils.CE.Location;
using Microsoft.Win32;
using StandIns;
using Xunit;

namespace Tests
{
    public class GpsTests : ProgramFiles
    {
        /// <summary>
        /// Polls the condition every 50 ms for up to 5 seconds, then asserts it once more. A
        /// condition that turns true just after the deadline still passes, and one that never does
        /// fails the test instead of hanging it.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// As frmGPS uses it: the receiver stand-in's seconds 0 (no fix), 7 (fix, HDOP 2.3) and 10
        /// (HDOP 1.4), with 1.5 as the HDOP wanted.
        /// </summary>
        [Fact]
        public void FixSatellitesAndGoodHdopComeFromTheSentences()
        {
            // Mode StatusBar, wanted HDOP 1.5 and raw reading of the port. The nested usings
            // dispose the provider before GpsPorts kills socat.
            using (GpsPorts gps = new GpsPorts())
            using (LocationProvider lp = new LocationProvider(gps.Port, 4800, LocationMode.StatusBar, 1.5, GPSConnect.RAW))
            {
                int reports = 0;
                // Counts every PositionReceived raise, so the first wait can require reports even
                // while there is no fix.
                lp.PositionReceived += delegate { reports++; };
                lp.StartGPS();
                Assert.True(lp.IsGpsRunning);
                gps.Send(Gps.Sentences(38.98, -94.67, 250, 0, DateTime.UtcNow));
                // Requiring all ten satellites and two reports keeps the no-fix asserts from
                // running against the provider's initial values.
                WaitFor(() => lp.Satellites.Count == 10 && reports >= 2);
                Assert.True(lp.Position.Empty);
                Assert.False(lp.GoodHDOPReceived);
                Assert.Equal("None", lp.FixQuality);

                gps.Send(Gps.Sentences(38.98, -94.67, 250, 7, DateTime.UtcNow));
                // Waits on the position because it stays empty until a sentence with a fix
                // arrives.
                WaitFor(() => !lp.Position.Empty);
                Assert.Equal(38.98, lp.Position.Latitude, 6);
                Assert.Equal(-94.67, lp.Position.Longitude, 6);
                Assert.Equal(2.3, lp.HDOP);
                Assert.Equal(250, lp.Altitude);
                Assert.Equal("3D", lp.FixQuality);
                // HDOP 2.3 is above the wanted 1.5, so GoodHDOPReceived stays false even with a 3D
                // fix.
                Assert.False(lp.GoodHDOPReceived);
                // Satellites is keyed (it has Values): key 2 is used in the fix and key 29 is in
                // view but not used.
                Satellite sat = lp.Satellites[2];
                Assert.Equal(34, sat.SignalToNoiseRatio);
                Assert.True(sat.UsedInFix);
                Assert.False(lp.Satellites[29].UsedInFix);
                // Elevation 14, azimuth 146: 76 from the centre, to the south-east.
                Assert.Equal(76 * Math.Sin(146 * Math.PI / 180), sat.X, 6);
                Assert.Equal(76 * Math.Cos(146 * Math.PI / 180), sat.Y, 6);

                gps.Send(Gps.Sentences(38.98, -94.67, 250, 10, DateTime.UtcNow));
                // HDOP 1.4 is at or below 1.5, which is what turns GoodHDOPReceived true; at this
                // second every satellite in view is in the fix.
                WaitFor(() => lp.GoodHDOPReceived);
                Assert.Equal(1.4, lp.HDOP);
                Assert.True(lp.Satellites.Values.All(s => s.UsedInFix));

                // Speed comes in knots.
                gps.Send(Gps.Sentence("GPRMC,120000.00,A,3900.0000,N,09430.0000,W,10.0,0.0,141226,,,A"));
                // 3900.0000,N is 39 degrees 0 minutes, and 09430.0000,W is 94 degrees 30 minutes
                // made negative for west: −94.5.
                WaitFor(() => lp.Position.Latitude == 39);
                Assert.Equal(-94.5, lp.Position.Longitude);
                // 10.0 knots × 1.15078 ≈ 11.5 miles per hour, compared to one decimal.
                Assert.Equal(11.5, lp.Speed, 1);

                lp.StopGPS();
                Assert.False(lp.IsGpsRunning);
            }
        }

        [Fact]
        public void SentenceCutBetweenReadsIsJoinedAndBadChecksumIgnored()
        {
            using (GpsPorts gps = new GpsPorts())
            using (LocationProvider lp = new LocationProvider(gps.Port, 4800, LocationMode.GPS, 1.5, GPSConnect.RAW))
            {
                lp.StartGPS();
                // This pause and the one between the halves make the sentence arrive in separate
                // reads, so the position appears only if the reader joins a line across reads.
                Thread.Sleep(300);
                string gga = Gps.Sentence("GPGGA,120000.00,3900.0000,N,09430.0000,W,1,08,1.2,300.0,M,-29.0,M,,");
                // The first 30 characters stop inside the longitude field.
                gps.Send(gga.Substring(0, 30));
                Thread.Sleep(400);
                gps.Send(gga.Substring(30));
                WaitFor(() => lp.Position.Latitude == 39);
                Assert.Equal(300, lp.Altitude);
                // The GGA's HDOP field is 1.2, at or below 1.5, so this one sentence is enough for
                // GoodHDOPReceived.
                Assert.True(lp.GoodHDOPReceived);

                string bad = Gps.Sentence("GPGGA,120001.00,4000.0000,N,09430.0000,W,1,08,1.2,300.0,M,-29.0,M,,");
                // Swaps the last four characters, the two checksum digits and CR LF, for 00 and CR
                // LF, so the checksum no longer matches the sentence that carries latitude 40.
                gps.Send(bad.Substring(0, bad.Length - 4) + "00\r\n");
                gps.Send(Gps.Sentence("GPGGA,120002.00,3900.0000,N,09430.0000,W,1,08,1.2,310.0,M,-29.0,M,,"));
                // Altitude 310 proves the later good sentence was read, so latitude still at 39
                // shows the bad one was dropped and did not stop parsing.
                WaitFor(() => lp.Altitude == 310);
                Assert.Equal(39, lp.Position.Latitude);
            }
        }

        /// <summary>
        /// Closing the GPS view and opening it again opens the port anew, on the port it is given.
        /// </summary>
        [Fact]
        public void ReceiverOpensAgainAfterStop()
        {
            // Two separate pairs, so the second provider gets data only if it opens the port path
            // it is given.
            using (GpsPorts first = new GpsPorts(), second = new GpsPorts())
            {
                using (LocationProvider lp = new LocationProvider(first.Port, 4800, LocationMode.GPS, 1.5, GPSConnect.RAW))
                {
                    lp.StartGPS();
                    first.Send(Gps.Sentences(38.98, -94.67, 250, 10, DateTime.UtcNow));
                    WaitFor(() => lp.GoodHDOPReceived);
                    lp.StopGPS();
                }
                using (LocationProvider lp = new LocationProvider(second.Port, 4800, LocationMode.GPS, 1.5, GPSConnect.RAW))
                {
                    lp.StartGPS();
                    second.Send(Gps.Sentences(51.5, -0.12, 20, 10, DateTime.UtcNow));
                    // 51.5 is sent only on the second port.
                    WaitFor(() => lp.Position.Latitude == 51.5);
                }
            }
        }

        [Fact]
        public void MsftReadsThePortThatTheRegistryNames()
        {
            using (GpsPorts gps = new GpsPorts())
            {
                // In MSFT mode the provider reads the port named by DriverInterface under this key
                // instead of its COM9 argument, so data sent to gps.Port reaches it only through
                // this value.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\GPS Intermediate Driver\Multiplexer"))
                {
                    key.SetValue("DriverInterface", gps.Port);
                }
                using (LocationProvider lp = new LocationProvider("COM9", 4800, LocationMode.GPS, 1.5, GPSConnect.MSFT))
                {
                    lp.StartGPS();
                    gps.Send(Gps.Sentences(38.98, -94.67, 250, 10, DateTime.UtcNow));
                    WaitFor(() => lp.GoodHDOPReceived);
                }
            }
        }

        /// <summary>
        /// As frmRadar uses it without the GPS view: the first report with GoodHDOPReceived
        /// carries the cell's position, or 0,0 when the radio or the service knows no cell.
        /// </summary>
        [Theory]
        [InlineData("310,410,5021,21001", 39.1012, -94.5830)]
        [InlineData("310,410,5021,99999", 0, 0)]
        [InlineData("", 0, 0)]
        public void TowerPositionComesFromTheCellLookup(string cell, double lat, double lon)
        {
            // Set for the whole process before the provider is built; an empty value is the case
            // where no cell is known.
            Environment.SetEnvironmentVariable("GWR_CELL", cell);
            using (LocationProvider lp = new LocationProvider("COM1", 4800, LocationMode.Tower, 1.5, GPSConnect.RAW))
            {
                Position reported = null;
                lp.PositionReceived += delegate(object sender, PositionReceivedEventArgs e)
                {
                    // Reports before GoodHDOPReceived are skipped. The first one after it is kept,
                    // and StopGPS is called from inside the handler, which is what ends the wait
                    // on IsGpsRunning.
                    if (lp.GoodHDOPReceived)
                    {
                        reported = e.Position;
                        lp.StopGPS();
                    }
                };
                lp.StartGPS();
                WaitFor(() => !lp.IsGpsRunning);
                // reported is still null, and this line throws, if no such report arrived within
                // the wait.
                Assert.Equal(lat, reported.Latitude);
                Assert.Equal(lon, reported.Longitude);
            }
        }
    }
}
