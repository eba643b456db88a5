/*
 * Downloads AccuWeather radar images as bitmaps. When asked, the constructor fetches one weather
 * page, finds the first tag whose src holds the radar image base URL, and keeps that URL's query
 * parameters, from which the token and the my/mx coordinates are read. One pair of getRadarImage
 * overloads needs those parameters for the token. The other pair needs none and defaults the
 * coordinates to 0.
 */
namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    using System;
    using System.Collections.Specialized;
    using System.Drawing;
    using DRAMEVAN.Utils.CE.Location;
    using DRAMEVAN.Utils.CE.Misc;
    using DRAMEVAN.Utils.CE.Web;
    using DRAMEVAN.Utils.CE.Web.HTMLParser;

    /// <summary>
    /// Class for downloading radar image from AccuWeather. Uses ImageDownload class for creating bitmap from url.
    /// </summary>
    public class RadarImage
    {
        #region Class variables
        /// <summary>
        /// Weather page URL, built once in the constructor from fixed arguments; getRadarUrlParams
        /// downloads and scans this page.
        /// </summary>
        private string _radarUrl;
        /// <summary>
        /// Query parameters of the radar image URL, left null when the constructor is told not to
        /// fetch them.
        /// </summary>
        private NameValueCollection _radarUrlParams;
        private string _location;
        private string _culture;
        #endregion

        #region Properties
        /// <summary>
        /// Location whose radar image to download
        /// </summary>
        public string Location { get { return _location; } set { _location = value; } }

        /// <summary>
        /// Culture to use for downloading radar image.
        /// </summary>
        public string Culture { get { return _culture; } set { _culture = value; } }

        private string _token
        {
            get
            {
                return _radarUrlParams["token"];
            }
        }

        /// <summary>
        /// Latitude from the my parameter, parsed with invariant culture so a dot is always the
        /// decimal separator; a missing key, a null collection or bad text all land in the catch
        /// and give 0.
        /// </summary>
        private double _lat
        {
            get
            {
                try
                {
                    return double.Parse(_radarUrlParams["my"], System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Longitude from the mx parameter, parsed and defaulted to 0 the same way as _lat.
        /// </summary>
        private double _lon
        {
            get
            {
                try
                {
                    return double.Parse(_radarUrlParams["mx"], System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                catch
                {
                    return 0;
                }
            }
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public RadarImage(string culture, string location, bool getRadarParams)
        {
            this._location = location;
            this._culture = culture;

            _radarUrl = urls.WeatherURL("en-us", "NAM", "US", "CO", "Arvada", "80007", "1", 38, -107, "400", "_SIR");

            // Only when true is the page downloaded and parsed, so with false _lat and _lon read
            // as 0.
            if (getRadarParams)
            {
                    _radarUrlParams = getRadarUrlParams();
            }
        }

        /// <summary>
        /// Gets radar map variables from the radar image url
        /// </summary>
        private NameValueCollection getRadarUrlParams()
        {
            string imageurl = String.Empty;
            string mapurl = urls.RadarImageBaseUrl();

            string html = GetPageHTML.GetPage(_radarUrl);

            ParseHTML phtml = new ParseHTML();

            phtml.Source = html;

            // When Parse returns 0 a tag has been reached and GetTag reads its attributes; the
            // first src containing the base radar URL is kept and ends the scan.
            while (!phtml.Eof())
            {
                char ch = phtml.Parse();

                if (ch == 0)
                {
                    AttributeList tag = phtml.GetTag();

                    if (tag["src"] != null
                               && tag["src"].Value.IndexOf(mapurl) > -1)
                    {
                        imageurl = tag["src"].Value;
                        break;
                    }
                }
            }

            // If no matching tag was found, imageurl is empty and IndexOf returns -1, so the whole
            // string is used and the result holds no parameters. The "&amp;" entities from the
            // HTML are turned back into plain separators before splitting.
            string urlparams = imageurl.Substring(imageurl.IndexOf("?") + 1).Replace("&amp;", "&");

            // For example "token=ab&mx=-105.1&junk" gives token=ab and mx=-105.1, while "junk" has
            // no '=' and is dropped; "a=1=2" keeps only "1", and a repeated name adds a second
            // value, which the indexer returns comma-joined.
            string[] paramsarray = urlparams.Split('&');
            NameValueCollection urlparamslist = new NameValueCollection();
            foreach (string param in paramsarray)
            {
                string[] apr = param.Split('=');
                if (apr.Length > 1)
                {
                    urlparamslist.Add(apr[0], apr[1]);
                }
            }

            return urlparamslist;
        }

        /// <summary>
        /// Gets radar image.
        /// </summary>
        public Bitmap getRadarImage(string ulabel, string geounit, string geowidth, string imagewidth, string imageheight, bool animate, string framecount, string interval)
        {
           // Needs the parameters fetched in the constructor, since both the token and the parsed
           // coordinates come from them.
           return getRadarImage(ulabel, geounit, geowidth, imagewidth, imageheight, animate,_lat, _lon, framecount, interval);
        }
        public Bitmap getRadarImage(string ulabel, string geounit, string geowidth, string imagewidth, string imageheight, bool animate,double lat,double lon, string framecount, string interval)
        {
            string url = urls.RadarImageURL(_token, lat, lon,ulabel, geounit, geowidth, imagewidth, imageheight, framecount, interval);

            Bitmap i = ImageDownload.GetImage(url);

            return i;
        }

        /// <summary>
        /// Gets radar image without requiring the use of the radar url parameters.
        /// </summary>
        public Bitmap getRadarImage(string city, string state, string type, string geowidth, string imagewidth, string imageheight, string animate_flag, string framecount)
        {
            // Uses no token or parsed parameters, so it works on an instance built without them;
            // both coordinates are 0.
            return getRadarImage(city, state, type, geowidth, imagewidth, imageheight, animate_flag, framecount,0,0);
        }

        public Bitmap getRadarImage(string city, string state, string type, string geowidth, string imagewidth, string imageheight, string animate_flag, string framecount,double lat,double lon)
        {
            // Here the URL is built from city, state and type instead of a token.
            string url = urls.RadarImageURL(lat, lon, city, state, type, geowidth, imagewidth, imageheight, framecount, animate_flag);

            Bitmap i = ImageDownload.GetImage(url);

            return i;
        }

    }

}
