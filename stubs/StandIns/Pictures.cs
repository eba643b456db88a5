// Images for the stub server, drawn from the request: maps (a grid of meridians and parallels
// and the known places), radar echoes and cloud cover from a weather field that moves and
// changes with time, and GIF files of one or more frames.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    /// <summary>
    /// Where a point of the earth falls on an image, and back.
    /// </summary>
    public abstract class View
    {
        public int Width, Height;
        public abstract PointF ToPixel(double lat, double lon);
        public abstract void ToLatLon(int x, int y, out double lat, out double lon);
    }

    /// <summary>
    /// The web map's Mercator pixels at a zoom, centred on a point.
    /// </summary>
    public class MercatorView : View
    {
        private double _size, _cx, _cy;

        public MercatorView(double lat, double lon, int zoom, int width, int height)
        {
            Width = width;
            Height = height;
            _size = 256 * Math.Pow(2, zoom);
            _cx = (lon + 180) / 360 * _size;
            _cy = Y(lat);
        }

        private double Y(double lat)
        {
            double s = Math.Sin(lat * Math.PI / 180);
            return (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * _size;
        }

        public override PointF ToPixel(double lat, double lon)
        {
            return new PointF((float)((lon + 180) / 360 * _size - _cx + Width / 2.0), (float)(Y(lat) - _cy + Height / 2.0));
        }

        public override void ToLatLon(int x, int y, out double lat, out double lon)
        {
            lon = (x - Width / 2.0 + _cx) / _size * 360 - 180;
            lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (y - Height / 2.0 + _cy) / _size))) * 180 / Math.PI;
        }
    }

    /// <summary>
    /// Degrees spread evenly over the image, as the WMS draws a box in EPSG:4326.
    /// </summary>
    public class BoxView : View
    {
        private double _west, _south, _east, _north;

        public BoxView(double west, double south, double east, double north, int width, int height)
        {
            _west = west;
            _south = south;
            _east = east;
            _north = north;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// A box the given miles wide around a point, as high as the image's shape makes it.
        /// </summary>
        public static BoxView Around(double lat, double lon, double miles, int width, int height)
        {
            double halfLon = miles / 2 / (69.17 * Math.Cos(lat * Math.PI / 180));
            double halfLat = miles * height / width / 2 / 69.0;
            return new BoxView(lon - halfLon, lat - halfLat, lon + halfLon, lat + halfLat, width, height);
        }

        public override PointF ToPixel(double lat, double lon)
        {
            return new PointF((float)((lon - _west) / (_east - _west) * Width), (float)((_north - lat) / (_north - _south) * Height));
        }

        public override void ToLatLon(int x, int y, out double lat, out double lon)
        {
            lon = _west + (x + 0.5) / Width * (_east - _west);
            lat = _north - (y + 0.5) / Height * (_north - _south);
        }
    }

    public static class Pictures
    {
        /// <summary>
        /// Reflectivity colours from 5 dBZ up, 5 dBZ apart.
        /// </summary>
        private static int[] _radarColors = { 0x04E9E7, 0x019FF4, 0x0300F4, 0x02FD02, 0x01C501, 0x008E00, 0xFDF802,
            0xE5BC00, 0xFD9500, 0xFD0000, 0xD40000, 0xBC0000, 0xF800FD, 0x9854C6, 0xFDFDFD };

        public static Bitmap Map(View view, List<Place> places)
        {
            Bitmap map = new Bitmap(view.Width, view.Height);
            using (Graphics g = Graphics.FromImage(map))
            {
                g.Clear(Color.FromArgb(236, 232, 220));
                double lat0, lon0, lat1, lon1;
                view.ToLatLon(0, view.Height, out lat0, out lon0);
                view.ToLatLon(view.Width, 0, out lat1, out lon1);
                // Grid lines a round number of degrees apart, about four across.
                double step = Math.Pow(10, Math.Floor(Math.Log10((lon1 - lon0) / 4)));
                if ((lon1 - lon0) / step > 8)
                {
                    step *= 5;
                }
                using (Pen grid = new Pen(Color.FromArgb(180, 190, 210)))
                {
                    for (double lon = Math.Ceiling(lon0 / step) * step; lon <= lon1; lon += step)
                    {
                        float x = view.ToPixel(lat0, lon).X;
                        g.DrawLine(grid, x, 0, x, view.Height);
                    }
                    for (double lat = Math.Ceiling(lat0 / step) * step; lat <= lat1; lat += step)
                    {
                        float y = view.ToPixel(lat, lon0).Y;
                        g.DrawLine(grid, 0, y, view.Width, y);
                    }
                }
                using (Font font = new Font("Arial", 7f))
                {
                    foreach (Place p in places)
                    {
                        PointF pt = view.ToPixel(p.Lat, p.Lon);
                        if (pt.X >= -50 && pt.X <= view.Width + 50 && pt.Y >= -20 && pt.Y <= view.Height + 20)
                        {
                            g.FillRectangle(Brushes.DimGray, pt.X - 2, pt.Y - 2, 4, 4);
                            g.DrawString(p.Name, font, Brushes.DimGray, pt.X + 3, pt.Y - 6);
                        }
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Radar echoes (or, with clouds, cloud cover in grey) where the field has any, clear
        /// elsewhere.
        /// </summary>
        public static Bitmap Echoes(View view, DateTime utc, bool clouds)
        {
            int[] pixels = new int[view.Width * view.Height];
            for (int y = 0; y < view.Height; y++)
            {
                for (int x = 0; x < view.Width; x++)
                {
                    double lat, lon;
                    view.ToLatLon(x, y, out lat, out lon);
                    if (clouds)
                    {
                        double v = Field(lat / 3, lon / 3, utc);
                        int grey = Math.Min(255, (int)(v * 4));
                        pixels[y * view.Width + x] = v < 10 ? 0 : Color.FromArgb(Math.Min(230, grey), 255, 255, 255).ToArgb();
                    }
                    else
                    {
                        double dbz = Field(lat, lon, utc);
                        pixels[y * view.Width + x] = dbz < 5 ? 0 : (int)(0xFF000000 | _radarColors[Math.Min(14, (int)(dbz / 5) - 1)]);
                    }
                }
            }
            Bitmap bitmap = new Bitmap(view.Width, view.Height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, view.Width, view.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < view.Height; y++)
            {
                Marshal.Copy(pixels, y * view.Width, new IntPtr(data.Scan0.ToInt64() + y * data.Stride), view.Width);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// Reflectivity in dBZ: storm cells, in about half of the squares of 2 degrees, drifting
        /// east at 0.4 degrees an hour and waxing and waning over some hours.
        /// </summary>
        public static double Field(double lat, double lon, DateTime utc)
        {
            double hours = (utc - new DateTime(2000, 1, 1)).TotalHours;
            double drifted = lon - 0.4 * hours;
            int gx = (int)Math.Floor(drifted / 2), gy = (int)Math.Floor(lat / 2);
            double best = 0;
            for (int i = gx - 1; i <= gx + 1; i++)
            {
                for (int j = gy - 1; j <= gy + 1; j++)
                {
                    uint h = (uint)(i * 73856093 ^ j * 19349663);
                    h = (h ^ (h >> 13)) * 0x5bd1e995;
                    h ^= h >> 15;
                    if (h % 100 >= 50)
                    {
                        continue;
                    }
                    double cx = i * 2 + (h >> 8 & 255) / 255.0 * 2, cy = j * 2 + (h >> 16 & 255) / 255.0 * 2;
                    double r = 0.3 + (h >> 24) / 255.0 * 0.6;
                    double peak = 45 + 20 * Math.Sin(hours / 3 + h % 13);
                    double dx = (drifted - cx) * Math.Cos(lat * Math.PI / 180), dy = lat - cy;
                    best = Math.Max(best, peak * Math.Exp(-(dx * dx + dy * dy) / (r * r)));
                }
            }
            return best;
        }

        /// <summary>
        /// One frame of the weather site's images: the map, the radar or clouds, the kind, the
        /// time and the label.
        /// </summary>
        public static Bitmap Frame(View view, List<Place> places, DateTime utc, string kind, string label)
        {
            Bitmap frame = Map(view, places);
            using (Graphics g = Graphics.FromImage(frame))
            {
                using (Bitmap echoes = Echoes(view, utc, kind != "Radar"))
                {
                    g.DrawImage(echoes, 0, 0);
                }
                using (Font font = new Font("Arial", 7f, FontStyle.Bold))
                {
                    g.DrawString(kind + " " + utc.ToLocalTime().ToString("g") + (string.IsNullOrEmpty(label) ? "" : " " + label), font, Brushes.Black, 2, 2);
                }
            }
            return frame;
        }

        /// <summary>
        /// GIF89a with a 6x6x6 colour cube, each frame shown for delay hundredths of a second and
        /// looping. The pixel codes are written 9 bits wide with a clear code before the table
        /// would grow, which any decoder reads.
        /// </summary>
        public static byte[] Gif(List<Bitmap> frames, int delay)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            int width = frames[0].Width, height = frames[0].Height;
            w.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            w.Write((short)width);
            w.Write((short)height);
            w.Write(new byte[] { 0xF7, 0, 0 });
            for (int i = 0; i < 256; i++)
            {
                w.Write(i < 216 ? new byte[] { (byte)(i / 36 * 51), (byte)(i / 6 % 6 * 51), (byte)(i % 6 * 51) } : new byte[3]);
            }
            w.Write(new byte[] { 0x21, 0xFF, 11 });
            w.Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            w.Write(new byte[] { 3, 1, 0, 0, 0 });
            foreach (Bitmap frame in frames)
            {
                w.Write(new byte[] { 0x21, 0xF9, 4, 0, (byte)delay, (byte)(delay >> 8), 0, 0, 0x2C, 0, 0, 0, 0 });
                w.Write((short)width);
                w.Write((short)height);
                w.Write(new byte[] { 0, 8 });
                List<byte> bytes = new List<byte>();
                int bits = 0, buffer = 0, run = 0;
                Action<int> code = delegate(int c)
                {
                    buffer |= c << bits;
                    for (bits += 9; bits >= 8; bits -= 8)
                    {
                        bytes.Add((byte)buffer);
                        buffer >>= 8;
                    }
                };
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (run++ % 250 == 0)
                        {
                            code(256);
                        }
                        Color c = frame.GetPixel(x, y);
                        code((c.R + 25) / 51 * 36 + (c.G + 25) / 51 * 6 + (c.B + 25) / 51);
                    }
                }
                code(257);
                if (bits > 0)
                {
                    bytes.Add((byte)buffer);
                }
                for (int i = 0; i < bytes.Count; i += 255)
                {
                    int n = Math.Min(255, bytes.Count - i);
                    w.Write((byte)n);
                    w.Write(bytes.GetRange(i, n).ToArray());
                }
                w.Write((byte)0);
                frame.Dispose();
            }
            w.Write((byte)0x3B);
            return ms.ToArray();
        }
    }
}
