// The stub server: stands in for the outside web services that the program calls, reached as
// its HTTP proxy (http_proxy), so the addresses in the program stay as they are. It answers
// from the request and the small tables places.txt and cells.txt, and draws every image from
// the request (Pictures.cs):
// - ws.geonames.org: nearest places with postal codes in a radius, the continent and country,
//   and the nearest place of any kind
// - maps.google.com: the geocoder (city, state, postal code, country to coordinates) and map
//   images
// - www.accuweather.com, wapv4.accu-weather.com: the weather site's radar page and its images
// - mesonet.agron.iastate.edu: the radar WMS (overlays for a box and a time) and its clock
// - www.opencellid.org: the cell location service
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIns
{
    public class Place
    {
        public string Name, State, Postal, Country, Continent;
        public double Lat, Lon;
    }

    public static class Server
    {
        /// <summary>
        /// Places farther than this answer no continent or nearby place.
        /// </summary>
        private const double NearbyKm = 300;

        public static List<Place> Places;
        private static List<string[]> _cells;

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and answers on pool threads.
        /// </summary>
        public static TcpListener Start(int port)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Places = Table(Path.Combine(dir, "places.txt")).Select(f => new Place
            {
                Name = f[0], State = f[1], Postal = f[2], Country = f[3], Continent = f[4],
                Lat = double.Parse(f[5], CultureInfo.InvariantCulture), Lon = double.Parse(f[6], CultureInfo.InvariantCulture)
            }).ToList();
            _cells = Table(Path.Combine(dir, "cells.txt"));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return listener;
        }

        private static List<string[]> Table(string file)
        {
            return File.ReadAllLines(file).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('|')).ToList();
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = reader.ReadLine().Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                string status = "200 OK";
                string type;
                byte[] body;
                try
                {
                    body = Answer(new Uri(request[1]), out type);
                    if (body == null)
                    {
                        status = "404 Not Found";
                        body = Encoding.ASCII.GetBytes("not found");
                    }
                }
                catch (Exception e)
                {
                    status = "500 Internal Server Error";
                    type = "text/plain";
                    body = Encoding.UTF8.GetBytes(e.ToString());
                }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: " + type +
                    "\r\nContent-Length: " + body.Length + "\r\nDate: " + DateTime.UtcNow.ToString("r") + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                if (request[0] != "HEAD")
                {
                    stream.Write(body, 0, body.Length);
                }
            }
        }

        private static byte[] Answer(Uri uri, out string type)
        {
            NameValueCollection q = HttpUtility.ParseQueryString(uri.Query);
            string path = uri.Host + uri.AbsolutePath;
            type = "text/xml";
            if (path == "ws.geonames.org/findNearbyPostalCodes")
            {
                double lat = Number(q["lat"]), lon = Number(q["lng"]), radius = Number(q["radius"]);
                int rows = q["maxRows"] != null ? int.Parse(q["maxRows"]) : 5;
                string codes = string.Concat(Places.Where(p => p.Postal != "" && Km(lat, lon, p) <= radius)
                    .OrderBy(p => Km(lat, lon, p)).Take(rows)
                    .Select(p => "<code><postalcode>" + p.Postal + "</postalcode><name>" + p.Name + "</name><countryCode>" + p.Country +
                        "</countryCode><lat>" + Text(p.Lat) + "</lat><lng>" + Text(p.Lon) + "</lng><adminCode1>" + p.State +
                        "</adminCode1><distance>" + Text(Math.Round(Km(lat, lon, p), 3)) + "</distance></code>").ToArray());
                return Xml("<geonames>" + codes + "</geonames>");
            }
            if (path == "ws.geonames.org/extendedFindNearby" || path == "ws.geonames.org/findNearby")
            {
                double lat = Number(q["lat"]), lon = Number(q["lng"]);
                // The stub has no radius parameter and always takes the nearest place within the
                // fixed NearbyKm. The GeoNames findNearby service also reads a radius from the
                // request.
                Place p = Places.OrderBy(c => Km(lat, lon, c)).FirstOrDefault(c => Km(lat, lon, c) <= NearbyKm);
                if (p == null)
                {
                    return Xml("<geonames></geonames>");
                }
                return Xml("<geonames><geoname><name>" + p.Name + "</name><lat>" + Text(p.Lat) + "</lat><lng>" + Text(p.Lon) +
                    "</lng><countryCode>" + p.Country + "</countryCode><distance>" + Text(Math.Round(Km(lat, lon, p), 3)) + "</distance>" +
                    (path.EndsWith("extendedFindNearby") ? "<continent>" + p.Continent + "</continent><country>" + p.Country + "</country>" : "") +
                    "</geoname></geonames>");
            }
            if (path == "maps.google.com/maps/geo")
            {
                Place p = GeoCode(q["q"] ?? "");
                return Xml("<kml xmlns=\"http://earth.google.com/kml/2.0\"><Response><name>" + HttpUtility.HtmlEncode(q["q"]) +
                    "</name><Status><code>" + (p != null ? "200" : "602") + "</code><request>geocode</request></Status>" +
                    (p == null ? "" : "<Placemark id=\"p1\"><address>" + p.Name + ", " + p.State + " " + p.Postal + ", " + p.Country +
                        "</address><Point><coordinates>" + Text(p.Lon) + "," + Text(p.Lat) + ",0</coordinates></Point></Placemark>") +
                    "</Response></kml>");
            }
            if (path == "maps.google.com/maps/api/staticmap")
            {
                string[] center = q["center"].Split(',');
                string[] size = q["size"].Split('x');
                View view = new MercatorView(Number(center[0]), Number(center[1]), int.Parse(q["zoom"]), int.Parse(size[0]), int.Parse(size[1]));
                type = "image/png";
                return Png(Pictures.Map(view, Places));
            }
            if (path == "mesonet.agron.iastate.edu/cgi-bin/wms/nexrad/n0r-t.cgi" || path == "mesonet.agron.iastate.edu/cgi-bin/wms/nexrad/n0r.cgi")
            {
                double[] box = q["BBOX"].Split(',').Select(Number).ToArray();
                View view = new BoxView(box[0], box[1], box[2], box[3], int.Parse(q["WIDTH"]), int.Parse(q["HEIGHT"]));
                DateTime time = q["time"] != null ? DateTime.Parse(q["time"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : DateTime.UtcNow;
                type = "image/png";
                return Png(Pictures.Echoes(view, time, false));
            }
            if (path == "mesonet.agron.iastate.edu/")
            {
                type = "text/html";
                return Encoding.ASCII.GetBytes("<html><body>radar server</body></html>");
            }
            if (uri.Host == "www.accuweather.com" && uri.AbsolutePath.EndsWith("/Radar.aspx"))
            {
                // /m/culture/region/country/city/state/postal code/Radar.aspx
                string[] parts = Uri.UnescapeDataString(uri.AbsolutePath).Split('/');
                Place p = Places.FirstOrDefault(c => parts.Any(s => s.Length > 0 && (s == c.Postal || string.Compare(s, c.Name, true) == 0)));
                type = "text/html";
                string img = p == null ? "" : "<img src=\"http://wapv4.accu-weather.com/nmigs/wapv4.aspx?token=" + Token(p) +
                    "&amp;imagesource=US_SIR&amp;ux=" + Text(p.Lon) + "&amp;uy=" + Text(p.Lat) + "&amp;geowidth=100&amp;imagewidth=240&amp;imageheight=268&amp;mx=" +
                    Text(p.Lon) + "&amp;my=" + Text(p.Lat) + "&amp;framecount=1&amp;interval=10\" alt=\"Radar\" />";
                return Encoding.UTF8.GetBytes("<html><head><title>Radar</title></head><body><!-- radar <img> follows --><h1>" +
                    (p == null ? "Place not found" : p.Name + ", " + p.State) + "</h1>" + img + "</body></html>");
            }
            if (path == "www.accuweather.com/m/wigs.axd" || path == "wapv4.accu-weather.com/nmigs/wapv4.aspx")
            {
                bool wigs = path.EndsWith("wigs.axd");
                double lat, lon;
                if (wigs && q["lat"] == null)
                {
                    // Without a position the city and state name the place.
                    Place p = Places.First(c => string.Compare(c.Name, q["city"], true) == 0 && string.Compare(c.State, q["state"], true) == 0);
                    lat = p.Lat;
                    lon = p.Lon;
                }
                else if (!wigs && !Places.Any(p => Token(p) == q["token"]))
                {
                    return null;
                }
                else
                {
                    lat = Number(wigs ? q["lat"] : q["my"]);
                    lon = Number(wigs ? q["lon"] : q["mx"]);
                }
                int width = int.Parse(wigs ? q["w"] : q["imagewidth"]), height = int.Parse(wigs ? q["h"] : q["imageheight"]);
                double miles = Number(q["geowidth"]) * (q["geounit"] == "km" ? 0.6214 : 1);
                int frames = Math.Max(1, wigs ? (q["anim"] == "1" ? int.Parse(q["af"]) : 1) : int.Parse(q["framecount"]));
                int interval = wigs ? 10 : int.Parse(q["interval"]);
                string kind = !wigs || q["type"] == "_SIR" ? "Radar" : q["type"] == "USCAN_EIRIS" ? "IR Satellite" : "Visible Satellite";
                View view = BoxView.Around(lat, lon, miles, width, height);
                DateTime now = DateTime.UtcNow;
                List<Bitmap> pictures = new List<Bitmap>();
                for (int i = frames - 1; i >= 0; i--)
                {
                    pictures.Add(Pictures.Frame(view, Places, now.AddMinutes(-interval * i), kind, q["ulabel"]));
                }
                type = "image/gif";
                return Pictures.Gif(pictures, 50);
            }
            if (path == "www.opencellid.org/cell/get")
            {
                string[] cell = _cells.FirstOrDefault(c => c[0] == q["mcc"] && c[1] == q["mnc"] && c[2] == q["lac"] && c[3] == q["cellid"]);
                return Xml(cell == null ? "<rsp stat=\"fail\"><err info=\"cell not found\" code=\"1\" /></rsp>" :
                    "<rsp stat=\"ok\"><cell lat=\"" + cell[4] + "\" lon=\"" + cell[5] + "\" mcc=\"" + cell[0] + "\" mnc=\"" + cell[1] +
                    "\" lac=\"" + cell[2] + "\" cellid=\"" + cell[3] + "\" /></rsp>");
            }
            // Any other address gets a 404 from here. A real HTTP proxy would instead forward the
            // request to that host.
            return null;
        }

        /// <summary>
        /// "city, state postal code, country": every part given must match the place.
        /// </summary>
        private static Place GeoCode(string query)
        {
            string[] parts = query.Split(',').Select(s => s.Trim()).ToArray();
            string city = parts[0];
            string[] codes = parts.Length > 1 ? parts[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            string country = parts.Length > 2 ? parts[2] : "";
            if (city == "" && codes.Length == 0)
            {
                return null;
            }
            return Places.FirstOrDefault(p => (city == "" || string.Compare(city, p.Name, true) == 0) &&
                codes.All(c => string.Compare(c, p.State, true) == 0 || c == p.Postal) &&
                (country == "" || country == "--" || string.Compare(country, p.Country, true) == 0));
        }

        private static string Token(Place p)
        {
            return ((uint)(p.Name + p.State).GetHashCode()).ToString("x8");
        }

        public static double Km(double lat, double lon, Place p)
        {
            double r = Math.PI / 180;
            double a = Math.Pow(Math.Sin((p.Lat - lat) * r / 2), 2) + Math.Cos(lat * r) * Math.Cos(p.Lat * r) * Math.Pow(Math.Sin((p.Lon - lon) * r / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Sqrt(a));
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static string Text(double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }

        private static byte[] Xml(string xml)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
        }

        private static byte[] Png(Bitmap bitmap)
        {
            using (bitmap)
            {
                MemoryStream ms = new MemoryStream();
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
