using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;
using Xunit;

namespace Tests
{
    public class GeoLookupTests : ProgramFiles
    {
        /// <summary>
        /// As frmRadar looks up a fix that moved, then geocodes the city found.
        /// </summary>
        [Fact]
        public void NearestCityIsThatOfTheNearestPlace()
        {
            string region, country, state, city, zip;
            double distance;
            GeoLookup.GetNearestCity(new Position(38.98, -94.67), "100", out region, out country, out state, out city, out zip, out distance);
            Assert.Equal(new[] { "NAM", "US", "KS", "OVERLAND PARK", "66212" }, new[] { region, country, state, city, zip });
            Assert.InRange(distance, 0.2, 0.3);
            Position cityPos = GeoLookup.GeoCode(country, city, state, zip);
            Assert.Equal(38.9822, cityPos.Latitude);
            Assert.Equal(-94.6708, cityPos.Longitude);

            GeoLookup.GetNearestCity(new Position(46.06, 14.5), "650", out region, out country, out state, out city, out zip, out distance);
            Assert.Equal(new[] { "EUR", "SI", "LJUBLJANA" }, new[] { region, country, city });
        }

        /// <summary>
        /// As Settings > Location > Look up with only city/state/postal code.
        /// </summary>
        [Fact]
        public void GeoCodeMatchesEveryPartGiven()
        {
            Position p = GeoLookup.GeoCode("", "Denver", "CO", "");
            Assert.Equal(39.7392, p.Latitude);
            Assert.Equal(-104.9903, p.Longitude);
            Assert.Equal(-95.689, GeoLookup.GeoCode("", "", "", "66603").Longitude);
            Assert.True(GeoLookup.GeoCode("US", "Denver", "KS", "").Empty);
            Assert.True(GeoLookup.GeoCode("", "", "", "").Empty);
        }

        /// <summary>
        /// No postal code within the radius: the city is the nearby place's name; far from every
        /// place: region NAM, country "--", no city.
        /// </summary>
        [Fact]
        public void LookupsFallBackAsTheCodeSays()
        {
            string region, country, state, city, zip;
            double distance;
            GeoLookup.GetNearestCity(new Position(38.43, -96.55), "12", out region, out country, out state, out city, out zip, out distance);
            Assert.Equal(new[] { "NAM", "US", "", "TALLGRASS PRAIRIE", "" }, new[] { region, country, state, city, zip });

            GeoLookup.GetNearestCity(new Position(0, -150), "400", out region, out country, out state, out city, out zip, out distance);
            Assert.Equal(new[] { "NAM", "--", "", "", "" }, new[] { region, country, state, city, zip });
            Assert.Equal(0, distance);
        }
    }
}
