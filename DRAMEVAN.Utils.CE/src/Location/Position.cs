using System;
using System.Globalization;

namespace DRAMEVAN.Utils.CE.Location
{
    /// <summary>
    /// A point on the earth in decimal degrees.
    /// </summary>
    public class Position
    {
        /// <summary>
        /// Format for showing coordinates in text boxes; the boxes are parsed back with the UI
        /// culture.
        /// </summary>
        public static string DefaultFormat = "0.000000";

        private double _latitude;
        private double _longitude;

        public Position()
        {
        }

        public Position(double latitude, double longitude)
        {
            _latitude = latitude;
            _longitude = longitude;
        }

        public double Latitude
        {
            get { return _latitude; }
        }

        public double Longitude
        {
            get { return _longitude; }
        }

        /// <summary>
        /// 0,0 stands for "no position".
        /// </summary>
        public bool Empty
        {
            get { return _latitude == 0 && _longitude == 0; }
        }

        /// <summary>
        /// Latitude as degrees, minutes and seconds, e.g. -33.8675 gives S 33°52'03.0".
        /// </summary>
        public string LatDMS
        {
            get { return ToDMS(_latitude, "N", "S"); }
        }

        public string LonDMS
        {
            get { return ToDMS(_longitude, "E", "W"); }
        }

        private static string ToDMS(double value, string positive, string negative)
        {
            double abs = Math.Abs(value);
            int degrees = (int)abs;
            double minutes = (abs - degrees) * 60;
            double seconds = Math.Round((minutes - (int)minutes) * 60, 1);
            // Rounding up to a full minute carries into the minutes.
            if (seconds >= 60)
            {
                seconds = 0;
                minutes++;
            }
            if ((int)minutes >= 60)
            {
                minutes = 0;
                degrees++;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}°{2:00}'{3:00.0}\"", value < 0 ? negative : positive, degrees, (int)minutes, seconds);
        }

        /// <summary>
        /// "lat|lon" in invariant round-trip format, so the text parses back to the same values.
        /// </summary>
        public string ToStringFmt()
        {
            return _latitude.ToString("R", CultureInfo.InvariantCulture) + "|" + _longitude.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
