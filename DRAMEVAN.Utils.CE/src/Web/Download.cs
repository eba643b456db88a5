using System;
using System.IO;
using System.Net;
using System.Xml;

namespace DRAMEVAN.Utils.CE.Web
{
    public static class XMLDownload
    {
        public static XmlDocument GetXML(string url)
        {
            XmlDocument doc = new XmlDocument();
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            {
                using (Stream s = response.GetResponseStream())
                {
                    doc.Load(s);
                }
            }
            return doc;
        }
    }

    public static class GetPageHTML
    {
        public static string GetPage(string url)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// The map service's geocoder.
    /// </summary>
    public static class GMap
    {
        /// <summary>
        /// Gives the coordinates text "lon,lat,alt" of the first match of an URL-encoded query, or
        /// an empty string when nothing matches.
        /// </summary>
        public static string GeoCode(string query)
        {
            XmlDocument doc = XMLDownload.GetXML("http://maps.google.com/maps/geo?q=" + query + "&output=xml&sensor=false");
            XmlNode coordinates = doc.GetElementsByTagName("coordinates")[0];
            return coordinates != null ? coordinates.InnerText : String.Empty;
        }
    }

    public static class RadarServer
    {
        /// <summary>
        /// Read from the Date header of the radar server's answer, so frame times follow the
        /// server's clock rather than the device's.
        /// </summary>
        public static DateTime GetCurrentUTCTime()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://mesonet.agron.iastate.edu/");
            request.Method = "HEAD";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return DateTime.Parse(response.Headers["Date"], System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
            }
        }
    }
}
