/*
 * Checks the location helpers on their own: great-circle distance, the Mercator pixel grid, the
 * metre projection used for map taps, degree-minute-second text and the recent-locations file.
 * Each test derives from ProgramFiles, so the locations file starts deleted and the config is the
 * shipped one.
 */
using System;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;
using Xunit;

namespace Tests
{
    public class LocationTests : ProgramFiles
    {
        [Fact]
        public void DistHaversineGivesLondonToParisInKmAndMiles()
        {
            Position london = new Position(51.5074, -0.1278), paris = new Position(48.8566, 2.3522);
            // About 343.5 km great-circle; the mile result must agree, since 343.5 / 1.609 ≈
            // 213.5.
            Assert.InRange(PositionConvert.DistHaversine(london, paris, "km"), 343, 344.5);
            Assert.InRange(PositionConvert.DistHaversine(51.5074, -0.1278, 48.8566, 2.3522, "mi"), 213, 214.2);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(12)]
        public void MercatorPixelsRoundTrip(int zoom)
        {
            MercatorCS m = new MercatorCS(zoom);
            // Degrees of longitude per pixel for a world 256 · 2^zoom pixels wide: 360 / 2048 ≈
            // 0.176 at zoom 3, 360 / 1048576 ≈ 0.00034 at zoom 12.
            double pixel = 360 / (256 * Math.Pow(2, zoom));
            Assert.Equal(39.0997, m.yToLat(m.latToY(39.0997)), 1e-4 * 256 * pixel);
            Assert.Equal(-94.5786, m.xToLon(m.lonToX(-94.5786)), pixel);
            // The grid's centre is 0,0.
            Assert.Equal(128 * (int)Math.Pow(2, zoom), m.latToY(0));
            Assert.Equal(128 * (int)Math.Pow(2, zoom), m.lonToX(0));
        }

        [Fact]
        public void ProjectionRoundTripsAndOffsetsInTrueMetres()
        {
            MapProjection mp = new MapProjection();
            // PointD holds longitude as X and latitude as Y.
            PointD p = mp.Project(new PointD(-94.5786, 39.0997));
            PointD back = mp.Deproject(p);
            Assert.Equal(-94.5786, back.X, 9);
            Assert.Equal(39.0997, back.Y, 9);

            // frmRadar's tap: 24 px right of the centre of a 240 px image at width 100.
            double kmperpix = 100.0 / 240;
            // 24 px at 100/240 miles per pixel is 10 miles; at 1609 m per mile that is 16090 m,
            // inside the 16.0–16.2 km range asserted below.
            PointD east = mp.Deproject(new PointD(p.X + 24 * kmperpix * 1609, p.Y));
            // A move in projected X alone keeps the latitude to nine places, so X runs due east.
            Assert.Equal(39.0997, east.Y, 9);
            Assert.InRange(PositionConvert.DistHaversine(39.0997, -94.5786, east.Y, east.X, "km"), 16.0, 16.2);
            // 1000 projected units north must measure 1 km on the ground within a metre, so the
            // units are true metres here.
            PointD north = mp.Deproject(new PointD(p.X, p.Y + 1000));
            Assert.InRange(PositionConvert.DistHaversine(39.0997, -94.5786, north.Y, north.X, "km"), 0.999, 1.001);
        }

        [Fact]
        public void DegreesMinutesSecondsKeepTheHemisphere()
        {
            Position p = new Position(-33.8675, 151.2070);
            // 0.8675 · 60 = 52.05 minutes and 0.05 · 60 = 3.0 seconds, with the negative latitude
            // written as S. Likewise 0.2070 · 60 = 12.42 minutes, and 0.42 · 60 = 25.2 seconds.
            Assert.Equal("S 33°52'03.0\"", p.LatDMS);
            Assert.Equal("E 151°12'25.2\"", p.LonDMS);
            // Zero latitude is written with N, and a default Position reports Empty.
            Assert.Equal("N 0°00'00.0\"", new Position().LatDMS);
            Assert.True(new Position().Empty);
        }

        [Fact]
        public void RecentLocationKeepsPositionsExactly()
        {
            Position gps = new Position(38.98000000000001, -94.67123456789), city = new Position(38.9822, -94.6708);
            RecentLocations.SaveLocation("NAM", "US", "KS", "OVERLAND PARK", "66212", gps, city, Paths.Locations);
            // The last location holds five text fields, the GPS latitude and longitude at 5 and 6,
            // and the city position at 7 and 8.
            string[] last = RecentLocations.GetLastLocation(Paths.Config, Paths.Locations);
            Assert.Equal(new[] { "NAM", "US", "KS", "OVERLAND PARK", "66212" }, new ArraySegment<string>(last, 0, 5));
            // Parsed with the invariant culture, so the saved text must use a decimal point
            // whatever the current culture is.
            Assert.Equal(gps.Latitude, double.Parse(last[5], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(gps.Longitude, double.Parse(last[6], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(city.ToStringFmt(), last[7] + "|" + last[8]);
        }
    }
}
