using System;

namespace DRAMEVAN.Utils.CE.Location
{
    /// <summary>
    /// Pixel coordinates of the web map grid (256-pixel tiles, 2^zoom tiles a side) at one zoom.
    /// </summary>
    public class MercatorCS
    {
        private double _size;

        public MercatorCS(int zoom)
        {
            _size = 256 * Math.Pow(2, zoom);
        }

        public int lonToX(double lon)
        {
            return (int)Math.Round((lon + 180) / 360 * _size);
        }

        public int latToY(double lat)
        {
            double sin = Math.Sin(lat * Math.PI / 180);
            return (int)Math.Round((0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * _size);
        }

        public double xToLon(int x)
        {
            return x / _size * 360 - 180;
        }

        public double yToLat(int y)
        {
            double n = Math.PI * (1 - 2 * y / _size);
            return Math.Atan(Math.Sinh(n)) * 180 / Math.PI;
        }
    }
}
