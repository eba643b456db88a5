using System;
using System.Drawing;
using System.IO;
using System.Net;
using DRAMEVAN.Utils.CE.Graphic;
using DRAMEVAN.Utils.CE.Misc;

namespace DRAMEVAN.Utils.CE.Web
{
    public static class ImageDownload
    {
        public static Bitmap GetImage(string url)
        {
            MemoryStream ms = new MemoryStream();
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            {
                using (Stream s = response.GetResponseStream())
                {
                    s.CopyTo(ms);
                }
            }
            // The stream stays open with the bitmap, which keeps every frame of an animation.
            ms.Position = 0;
            return new Bitmap(ms);
        }

        /// <summary>
        /// One map of width x height pixels centred on the position, from the map service.
        /// </summary>
        public static Bitmap GetMapFromWRWS(double lat, double lon, int zoom, int width, int height, string deviceId, DateTime time)
        {
            return GetImage(urls.MapImage(lat, lon, zoom, width, height));
        }

        /// <summary>
        /// The radar overlay for the box (west,south,east,north in degrees) from the radar WMS: at
        /// the given UTC time when useTime is set, else the newest. A failed download gives a
        /// blank overlay, the error text and exists false. The WMS reports no loop interval of its
        /// own, so newLoopInterval is 0.
        /// </summary>
        public static AlphaImage GetOverlayFromWRWS(string bbox, int width, int height, int zoom, bool useTime, DateTime time, int index, string deviceId, string version, string sensor, out string error, out bool exists, out int newLoopInterval)
        {
            error = String.Empty;
            newLoopInterval = 0;
            string url = useTime ? urls.RadarOverlay(width.ToString(), height.ToString(), bbox, time) :
                urls.RadarOverlay(width.ToString(), height.ToString(), bbox, "nexrad-n0r");
            try
            {
                Bitmap overlay = GetImage(url);
                exists = true;
                return new AlphaImage(overlay);
            }
            catch (Exception e)
            {
                Log.WriteExceptionLog(e.Message, e.StackTrace);
                error = "Error getting radar overlay:\n" + e.Message;
                exists = false;
                return new AlphaImage(new Bitmap(width, height));
            }
        }
    }
}
