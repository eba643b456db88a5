/*
 * Builds request URLs for weather pages, radar and satellite images, radar map overlays, static
 * road maps and cell-tower lookups, each by joining fixed service addresses with the caller's
 * values. Arguments are inserted exactly as given, with no escaping, so callers must pass text
 * that is already safe in a URL. Coordinates are written with the invariant culture so that the
 * decimal separator is always '.'. RadarType holds the map-type codes that WeatherURL maps to page
 * names. MapHelpers turns a geowidth string into a map zoom level and an overlay alpha using the
 * same set of widths.
 */
using System;

namespace DRAMEVAN.Utils.CE.Misc
{
    public static class urls
    {
        /// <summary>
        /// Builds the mobile weather page URL from six path segments, with the page name chosen
        /// from mapType and the animation flag, coordinates and geowidth passed in the query.
        /// </summary>
        public static string WeatherURL(string culture, string region, string country, string state, string city, string zip, string animate, double lat, double lon, string geowidth, string mapType)
        {
            string urlMapType;
            // Only the Radar and IR codes are matched exactly. Any other value, including
            // RadarType.Visible ("USCAN_VLSI"), null or a typo, falls through to "Satellite-Vis".
            if (mapType == "_SIR")
                urlMapType = "Radar";
            else if (mapType == "USCAN_EIRIS")
                urlMapType = "Satellite-IR";
            else
                urlMapType = "Satellite-Vis";

            string url = "http://www.accuweather.com/m/{0}/{1}/{2}/{3}/{4}/{5}/{10}.aspx?anim={6}&lat={7}&lon={8}&zm={9}";
            // The format string fills slot {10} (the map type page name) before the query, so
            // argument order matters. Lat and lon print up to 13 and 12 decimals with at least one
            // digit after the point, e.g. 40.5 gives "40.5" and 0 gives ".0", with a '.' whatever
            // the current culture.
            return string.Format(url, culture, region, country, state, city, zip, animate, lat.ToString("##.############0", System.Globalization.NumberFormatInfo.InvariantInfo), lon.ToString("###.###########0", System.Globalization.NumberFormatInfo.InvariantInfo), geowidth, urlMapType);
        }
        /// <summary>
        /// location is a '|'-separated path, so "a|b|c" becomes "/a/b/c/Radar.aspx". This overload
        /// always asks for the radar page.
        /// </summary>
        public static string WeatherURL(string culture, string location)
        {
            return "http://www.accuweather.com/m/" + culture + "/" + location.Replace("|", "/") + "/Radar.aspx";
        }

        public static string RadarImageURL(double lat, double lon, string city, string state, string type, string geowidth, string imagewidth, string imageheight,string framecount, string animate_flag)
        {
            // A coordinate that is exactly 0 drops its lat or lon parameter completely rather than
            // sending ".0". The other parameters are always present, even when their values are
            // empty.
            return "http://www.accuweather.com/m/wigs.axd?" +
                "city=" + city + "&" +
                "state=" + state + "&" +
                "w=" + imagewidth + "&" +
                "h=" + imageheight + "&" +
                "type=" + type + "&" +
                "geowidth=" + geowidth +
                (lat == 0 ? "" : "&lat=" + lat.ToString("##.############0", System.Globalization.NumberFormatInfo.InvariantInfo)) +
                (lon == 0 ? "" : "&lon=" + lon.ToString("###.###########0", System.Globalization.NumberFormatInfo.InvariantInfo)) + "&" +
                "anim=" + animate_flag + "&" +//show the animation
                "af=" + framecount; //frames for animation
        }
        /// <summary>
        /// Always requests the US_SIR source as GIF. The ux/uy pair is rounded to at most four
        /// decimals, while mx/my keep up to 12 and 13, so the same point can be sent at two
        /// precisions. Note that lon goes into the x parameters and lat into the y parameters.
        /// </summary>
        public static string RadarImageURL(string token, double lat, double lon, string ulabel, string geounit, string geowidth, string imagewidth, string imageheight, string framecount, string interval)
        {
            //US
            return "http://wapv4.accu-weather.com/nmigs/wapv4.aspx?token=" + token + "&" +
                "imagesource=US_SIR&" +
                "imageformat=GIF&" +
                "branding=&" +
                "ux="+ lon.ToString("###.###0", System.Globalization.NumberFormatInfo.InvariantInfo)+"&" +
                "uy=" + lat.ToString("##.####0", System.Globalization.NumberFormatInfo.InvariantInfo) + "&" +
                "uzipcode=&" +
                "ulabel=" + ulabel + "&" +
                "geounit=" + geounit + "&" +
                "dataLayerVis=10101111111111110&" +
                "geowidth=" + geowidth + "&" +
                "imagewidth=" + imagewidth + "&" +
                "imageheight=" + imageheight + "&" +
                "mx="+ lon.ToString("###.###########0", System.Globalization.NumberFormatInfo.InvariantInfo)+"&" +
                "my="+lat.ToString("##.############0", System.Globalization.NumberFormatInfo.InvariantInfo)+"&" +
                "framecount="+framecount+"&" +
                "interval="+interval+"&"+
                "temp=0";
        }
        /// <summary>
        /// Returns the prefix of the URL built by the token-based RadarImageURL, so that a token
        /// can be appended to it.
        /// </summary>
        public static string RadarImageBaseUrl()
        {
            return "http://wapv4.accu-weather.com/nmigs/wapv4.aspx?token=";
        }
        /// <summary>
        /// Returns the shared prefix of the two WeatherURL overloads.
        /// </summary>
        public static string AccuWeatherUrl()
        {
            return "http://www.accuweather.com/m/";
        }
        /// <summary>
        /// Builds a WMS 1.1.1 GetMap request for a transparent PNG. bbox must already be a
        /// comma-separated box in EPSG:4326 degrees, and layer selects which radar layer is drawn.
        /// </summary>
        public static string RadarOverlay(string width, string height,string bbox,string layer)
        {
            return "http://mesonet.agron.iastate.edu/cgi-bin/wms/nexrad/n0r.cgi?SERVICE=WMS&VERSION=1.1.1&REQUEST=GetMap&FORMAT=image/png&TRANSPARENT=true&WIDTH=" + width + 
                "&HEIGHT=" + height+
                "&SRS=EPSG:4326&BBOX="+bbox+
                "&STYLES=default&LAYERS="+layer;
        }
        /// <summary>
        /// Uses the time-enabled endpoint with a fixed layer. The "s" format writes the time as
        /// yyyy-MM-ddTHH:mm:ss, with no zone and no conversion, so utcTime must already be in UTC.
        /// </summary>
        public static string RadarOverlay(string width, string height, string bbox, DateTime utcTime)
        {
            return "http://mesonet.agron.iastate.edu/cgi-bin/wms/nexrad/n0r-t.cgi?SERVICE=WMS&VERSION=1.1.1&REQUEST=GetMap&FORMAT=image/png&TRANSPARENT=true&WIDTH=" + width +
                "&HEIGHT=" + height +
                "&SRS=EPSG:4326&BBOX=" + bbox +
                "&STYLES=default&LAYERS=nexrad-n0r-wmst"+
                "&time=" + utcTime.ToString("s");
        }
        /// <summary>
        /// Uses the default invariant number format for the center, so 40.5 becomes "40.5". The map
        /// type is always roadmap, taken from GMapType.Roadmap.
        /// </summary>
        public static string MapImage(double lat, double lon, int zoom, int width, int height)
        {
            return "http://maps.google.com/maps/api/staticmap?center=" + lat.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "," +
                lon.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) +
                "&zoom=" + zoom + "&size=" + width + "x" + height + "&maptype=" + GMapType.Roadmap + "&sensor=false";
        }
        /// <summary>
        /// Joins the four cell identifiers as decimal integers into a lookup query.
        /// </summary>
        public static string CellLocation(int mcc, int mnc, int lac, int cellId)
        {
            return "http://www.opencellid.org/cell/get?mcc=" + mcc + "&mnc=" + mnc + "&lac=" + lac + "&cellid=" + cellId;
        }
    }

    /// <summary>
    /// These are the map-type codes that WeatherURL compares against mapType.
    /// </summary>
    public struct RadarType
    {
        public static string Radar = "_SIR";
        public static string IR = "USCAN_EIRIS";
        public static string Visible= "USCAN_VLSI";
    }
    /// <summary>
    /// Names of map sources, kept as plain strings.
    /// </summary>
    public struct MapProvider
    {
        public static string OSM = "OSM";
        public static string Accu = "Accu";
    }
    /// <summary>
    /// The map service's names of its map types.
    /// </summary>
    public struct GMapType
    {
        public static string Terrain = "terrain";
        public static string Mobile = "mobile";
        public static string Roadmap = "roadmap";
    }
    /// <summary>
    /// Both lookups key on the exact geowidth strings, from "6" up to "3200", each double the one
    /// before.
    /// </summary>
    public static class MapHelpers
    {
        public static int GetMapZoomLevel(string geowidth)
        {
            // Any geowidth not listed, such as "300" or null, keeps this default of 7. This is the
            // same value that "200" gives.
            int zoomLevel = 7;

            // Each doubling of geowidth lowers the zoom level by one. For example, "6" gives 12,
            // "50" gives 9 and "3200" gives 3.
            switch (geowidth)
            {
                case "6":
                    zoomLevel = 12;
                    break;
                case "12":
                    zoomLevel = 11;
                    break;
                case "25":
                    zoomLevel = 10;
                    break;
                case "50":
                    zoomLevel = 9;
                    break;
                case "100":
                    zoomLevel = 8;
                    break;
                case "200":
                    zoomLevel = 7;
                    break;
                case "400":
                    zoomLevel = 6;
                    break;
                case "800":
                    zoomLevel = 5;
                    break;
                case "1600":
                    zoomLevel = 4;
                    break;
                case "3200":
                    zoomLevel = 3;
                    break;


            }
            return zoomLevel;

        }
        /// <summary>
        /// returns the preset alpha value (0-255)
        /// </summary>
        public static int GetPresetAlpha(string geowidth)
        {
            // An unlisted geowidth returns 0.
            int alpha = 0;
            // Alpha rises as geowidth grows, slowly at first and then steeply. For example, "6"
            // gives 115, "200" gives 140, "800" gives 200 and "3200" gives the maximum of 255.
            switch (geowidth)
            {
                case "6":
                    alpha = 115;
                    break;
                case "12":
                    alpha = 118;
                    break;
                case "25":
                    alpha = 120;
                    break;
                case "50":
                    alpha = 125;
                    break;
                case "100":
                    alpha = 130;
                    break;
                case "200":
                    alpha = 140;
                    break;
                case "400":
                    alpha = 160;
                    break;
                case "800":
                    alpha = 200;
                    break;
                case "1600":
                    alpha = 240;
                    break;
                case "3200":
                    alpha = 255;
                    break;
            }
            return alpha;
        }
    }
}
