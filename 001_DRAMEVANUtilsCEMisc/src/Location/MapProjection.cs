using System;

namespace DRAMEVAN.Utils.CE.Location
{
    /// <summary>
    /// A point, X for longitude or easting, Y for latitude or northing.
    /// </summary>
    public class PointD
    {
        public double X;
        public double Y;

        public PointD()
        {
        }

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Sinusoidal projection between degrees and metres. Distances along a parallel and along a
    /// meridian are true, so a metre offset east or north of a point lands that far away.
    /// </summary>
    public class MapProjection
    {
        private const double EarthRadius = 6371000.0;

        public PointD Project(PointD lonLat)
        {
            double lat = lonLat.Y * Math.PI / 180;
            double lon = lonLat.X * Math.PI / 180;
            return new PointD(EarthRadius * lon * Math.Cos(lat), EarthRadius * lat);
        }

        public PointD Deproject(PointD metres)
        {
            double lat = metres.Y / EarthRadius;
            double lon = metres.X / (EarthRadius * Math.Cos(lat));
            return new PointD(lon * 180 / Math.PI, lat * 180 / Math.PI);
        }
    }
}
