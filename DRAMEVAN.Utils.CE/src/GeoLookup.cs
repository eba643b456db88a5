/*
 * Resolves places and coordinates through geonames web services. GetNearestCity combines the three
 * coordinate lookups: LocationLookup gives postal data and distance, RegionLookup supplies the
 * continent region and a country that overrides the postal one, and NearbyPlaceLookup fills in the
 * city only when the postal lookup found none. Each lookup sets defaults first, logs failures and
 * reports them through a false return and msg instead of throwing, and formats coordinates with
 * the invariant culture so the query uses a dot as decimal separator. GeoCode goes the other way,
 * from an address to a position.
 */
using System;
using System.Xml;
using DRAMEVAN.Utils.CE.Location;
using System.Globalization;
using DRAMEVAN.Utils.CE.Web;
using System.Web;
namespace DRAMEVAN.Utils.CE.Misc
{
    /// <summary>
    /// Provides special extended location lookups from geonames.org
    /// </summary>
    public static class GeoLookup
    {
        /// <summary>
        /// Geocodes city data (country, city, state, zip) to coordinates
        /// </summary>
        public static Position GeoCode(string country, string city, string state, string zip)
        {
            try
            {
                // The address is sent URL-encoded as "city, state zip, country"; the reply is
                // split on commas and its second field is passed to Position before its first.
                string[] latlon = GMap.GeoCode(HttpUtility.UrlEncode(city + ", " + state + " " + zip + ", " + country)).Split(',');
                NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;
                return new Position(Double.Parse(latlon[1], nfi), Double.Parse(latlon[0], nfi));
            }
            catch
            {
                // Any failure, whether from the lookup, a missing field or a parse error, returns
                // a default Position.
                return new Position();
            }
        }

        /// <summary>
        /// Gets approximations for region and country 
        /// </summary>
        static public void GetNearestCity(Position ll, string geowidth, 
            out string region, out string country, out string state, out string city, out string zip, out double distance)
        {
            string msg;                        
            // The search radius is capped at 400: "650" becomes "400" while "250" passes through;
            // a non-numeric geowidth makes Convert.ToInt32 throw here, outside any catch.
            LocationLookup(ll, Convert.ToInt32(geowidth) > 400 ? "400" : geowidth, out country,  out state,  out city, out zip, out distance, out msg);

            string regionCountry;
            RegionLookup(ll, out region, out regionCountry, out msg);
            // "--" is the default for a missing or failed lookup, so the postal country is kept
            // unless the region lookup found one.
            if(regionCountry != "--")
                country = regionCountry;

            if (String.IsNullOrEmpty(city))
            {
                //lookup nearest city
                NearbyPlaceLookup(ll, out city, out msg);
            }       
        }

        public static bool LocationLookup(Position ll, string geowidth, out string country,
            out string state, out string city, out string zip, out double distance, out string msg)
        {
            state = String.Empty;
            city = String.Empty;
            zip = String.Empty;
            country = "--";
            distance = 0.0;
                    
            msg = String.Empty;
            try
            {
                //http://ws.geonames.org/findNearbyPostalCodes?lat=46.066667&lng=14.5&radius=15&maxRows=1
                // adjust decimal poins in url - it has to be in US format
                XmlDocument xnlst = XMLDownload.GetXML("http://ws.geonames.org/findNearbyPostalCodes?lat=" + ll.Latitude.ToString(NumberFormatInfo.InvariantInfo) + "&lng=" + ll.Longitude.ToString(NumberFormatInfo.InvariantInfo) + "&radius=" + geowidth + "&maxRows=1");
                XmlNodeList country_list = xnlst.GetElementsByTagName("countryCode");
                // The indexer yields null when the reply has no such element, so each field falls
                // back to its default instead of throwing.
                country = country_list[0] != null ? country_list[0].InnerText.ToUpper() : "--";

                XmlNodeList city_list = xnlst.GetElementsByTagName("name");
                city = city_list[0] != null ? city_list[0].InnerText.ToUpper() : String.Empty;

                XmlNodeList state_list = xnlst.GetElementsByTagName("adminCode1");
                state = state_list[0] != null ? state_list[0].InnerText.ToUpper() : String.Empty;

                XmlNodeList zip_list = xnlst.GetElementsByTagName("postalcode");
                zip = zip_list[0] != null ? zip_list[0].InnerText.ToUpper() : String.Empty;

                XmlNodeList d_list = xnlst.GetElementsByTagName("distance");
                // A distance value that is not a number throws into the catch below.
                distance = d_list[0] != null ? Double.Parse(d_list[0].InnerText, NumberFormatInfo.InvariantInfo) : 0;
               
                return true;
            }
            catch (Exception e)
            {
                // Out values assigned before the failure keep what was read, so a false return can
                // come with some fields already filled.
                msg = "Error looking up city:\n" + e.Message;
                Log.WriteExceptionLog(msg, e.StackTrace);
                return false;
            }
        }

        public static bool RegionLookup(Position ll, out string region, out string country, out string msg)
        {
            msg = String.Empty;
            region = "NAM";
            country = "--";

            try
            {
                //http://ws.geonames.org/extendedFindNearby?lat=46.066667&lng=14.5
                // adjust decimal poins in url - it has to be in US format
                XmlDocument xnlst = XMLDownload.GetXML("http://ws.geonames.org/extendedFindNearby?lat=" + ll.Latitude.ToString(NumberFormatInfo.InvariantInfo) + "&lng=" + ll.Longitude.ToString(NumberFormatInfo.InvariantInfo) + "&featureCode=CONT");               
                
                XmlNodeList region_list = xnlst.GetElementsByTagName("continent");
                // The two-letter continent code is mapped to a three-letter region below, e.g.
                // "EU" to "EUR"; an unknown or missing code, like a failed request, leaves "NAM".
                string sregion = region_list[0] != null ? region_list[0].InnerText.ToUpper() : String.Empty;

                XmlNodeList country_list = xnlst.GetElementsByTagName("country");
                country = country_list[0] != null ? country_list[0].InnerText.ToUpper() : "--";

                //convert to storm region
                if (sregion == "NA") region = "NAM";
                else if (sregion == "AS") region = "ASI";
                else if (sregion == "AF") region = "AFR";
                else if (sregion == "EU") region = "EUR";
                else if (sregion == "OC") region = "OCN";
                else if (sregion == "SA") region = "SAM";
                else if (sregion == "AN") region = "ANT";
                else region = "NAM";

                return true;
            }
            catch (Exception e)
            {
                msg = "Error looking up region:\n" + e.Message;
                Log.WriteExceptionLog(msg, e.StackTrace);
                return false;
            }
        }

        public static bool NearbyPlaceLookup(Position ll, out string place, out string msg)
        {
            msg = String.Empty;
            place = String.Empty;
            try
            {
                XmlDocument xnlst = XMLDownload.GetXML("http://ws.geonames.org/findNearby?lat=" + ll.Latitude.ToString(NumberFormatInfo.InvariantInfo) + "&lng=" + ll.Longitude.ToString(NumberFormatInfo.InvariantInfo));
                XmlNodeList place_list = xnlst.GetElementsByTagName("name");
                // Only the first name element is used, uppercased; a reply without one leaves
                // place empty with a true return.
                place = place_list[0] != null ? place_list[0].InnerText.ToUpper() : String.Empty;
                return true;
            }
            catch (Exception e)
            {
                msg = "Error looking city:\n" + e.Message;
                Log.WriteExceptionLog(msg, e.StackTrace);
                return false;
            }
        }

    }
}
