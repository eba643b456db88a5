/*
 * Computes the great-circle distance between two coordinates on a sphere, with a separate radius
 * for each unit.
 */
using System;

namespace DRAMEVAN.Utils.CE.Location
{
    public static class PositionConvert
    {
        private const double EarthRadiusKm = 6371.0;
        private const double EarthRadiusMi = 3958.8;

        /// <summary>
        /// Great-circle distance by the haversine formula, in "km" or, for "mi", miles.
        /// </summary>
        public static double DistHaversine(double lat1, double lon1, double lat2, double lon2, string unit)
        {
            double dLat = ToRad(lat2 - lat1);
            double dLon = ToRad(lon2 - lon1);
            // Here a is the haversine of the central angle: 0 for the same point, 1 for opposite
            // points. From 0,0 to 0,1, a is about 7.6e-5, c is 0.01745 and the distance comes to
            // 111.2 km.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            // Any unit text other than "mi" gives kilometres.
            return (unit == "mi" ? EarthRadiusMi : EarthRadiusKm) * c;
        }

        public static double DistHaversine(Position pos1, Position pos2, string unit)
        {
            return DistHaversine(pos1.Latitude, pos1.Longitude, pos2.Latitude, pos2.Longitude, unit);
        }

        private static double ToRad(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
