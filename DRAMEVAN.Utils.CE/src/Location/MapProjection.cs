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
    /// Equirectangular projection between degrees and metres, true along every meridian and
    /// along the parallel of the first point it projects (the map's centre), so metres east or
    /// north of that point land that far away on the ground.
    /// </summary>
    public class MapProjection
    {
        private const double EarthRadius = 6371000.0;
        private double _cosParallel = double.NaN;

        public PointD Project(PointD lonLat)
        {
            if (double.IsNaN(_cosParallel))
            {
                _cosParallel = Math.Cos(lonLat.Y * Math.PI / 180);
            }
            return new PointD(EarthRadius * _cosParallel * lonLat.X * Math.PI / 180, EarthRadius * lonLat.Y * Math.PI / 180);
        }

        public PointD Deproject(PointD metres)
        {
            return new PointD(metres.X / (EarthRadius * _cosParallel) * 180 / Math.PI, metres.Y / EarthRadius * 180 / Math.PI);
        }
    }
}
