// Stand-in for a GPS receiver: once a second the NMEA sentences (GGA, GSA, GSV, RMC) of a
// receiver standing at the given position. Ten satellites come into view one after another, so
// the fix comes after some seconds and its HDOP falls as more satellites are used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// Run writes the text from Sentences to the stream and flushes it once a second, in a loop
    /// that never ends. Sentences gives each satellite a signal strength that rises 5 per second,
    /// starting 3 later for each satellite further down the list, up to a cap set by its number.
    /// Satellites at 20 or more count as used. Each sentence body is wrapped by Sentence, which
    /// adds the checksum.
    /// </summary>
    public static class Gps
    {
        private static int[] _prns = { 2, 5, 7, 9, 13, 15, 18, 21, 26, 29 };

        public static void Run(Stream output, double lat, double lon, double alt)
        {
            for (int second = 0; ; second++)
            {
                byte[] data = Encoding.ASCII.GetBytes(Sentences(lat, lon, alt, second, DateTime.UtcNow));
                output.Write(data, 0, data.Length);
                output.Flush();
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The sentences of the given second since the receiver was switched on.
        /// </summary>
        public static string Sentences(double lat, double lon, double alt, int second, DateTime utc)
        {
            int[] snr = new int[_prns.Length];
            List<string> used = new List<string>();
            for (int i = 0; i < _prns.Length; i++)
            {
                snr[i] = Math.Max(0, Math.Min(second * 5 - i * 3, 20 + _prns[i] * 7 % 28));
                if (snr[i] >= 20)
                {
                    used.Add(_prns[i].ToString("00"));
                }
            }
            bool fix = used.Count >= 4;
            double hdop = fix ? Math.Round(Math.Max(0.9, 14.0 / used.Count), 1) : 99.9;
            string time = utc.ToString("HHmmss.00", CultureInfo.InvariantCulture);
            string latText = Degrees(lat, "00", "N", "S");
            string lonText = Degrees(lon, "000", "E", "W");

            StringBuilder sb = new StringBuilder();
            sb.Append(Sentence(fix ?
                string.Format(CultureInfo.InvariantCulture, "GPGGA,{0},{1},{2},1,{3:00},{4:0.0},{5:0.0},M,-29.0,M,,", time, latText, lonText, used.Count, hdop, alt) :
                "GPGGA," + time + ",,,,,0,00,,,M,,M,,"));
            while (used.Count < 12)
            {
                used.Add("");
            }
            sb.Append(Sentence(string.Format(CultureInfo.InvariantCulture, "GPGSA,A,{0},{1},{2:0.0},{3:0.0},{4:0.0}",
                fix ? 3 : 1, string.Join(",", used.ToArray()), fix ? hdop * 1.3 : hdop, hdop, fix ? hdop * 0.9 : hdop)));
            int count = (_prns.Length + 3) / 4;
            for (int n = 0; n < count; n++)
            {
                string gsv = string.Format("GPGSV,{0},{1},{2:00}", count, n + 1, _prns.Length);
                for (int i = n * 4; i < Math.Min(n * 4 + 4, _prns.Length); i++)
                {
                    int elevation = 10 + _prns[i] * 37 % 70;
                    int azimuth = (_prns[i] * 73 + second / 10) % 360;
                    gsv += string.Format(",{0:00},{1:00},{2:000},{3}", _prns[i], elevation, azimuth, snr[i] > 0 ? snr[i].ToString("00") : "");
                }
                sb.Append(Sentence(gsv));
            }
            sb.Append(Sentence("GPRMC," + time + (fix ? ",A," + latText + "," + lonText : ",V,,,,") + ",0.0,0.0," +
                utc.ToString("ddMMyy", CultureInfo.InvariantCulture) + ",,,A"));
            return sb.ToString();
        }

        private static string Degrees(double value, string degreeFormat, string positive, string negative)
        {
            double abs = Math.Abs(value);
            int degrees = (int)abs;
            return degrees.ToString(degreeFormat) + ((abs - degrees) * 60).ToString("00.0000", CultureInfo.InvariantCulture) + "," + (value < 0 ? negative : positive);
        }

        /// <summary>
        /// $, the body, * and the XOR of the body's characters in two hex digits.
        /// </summary>
        public static string Sentence(string body)
        {
            int checksum = 0;
            foreach (char c in body)
            {
                checksum ^= c;
            }
            return "$" + body + "*" + checksum.ToString("X2") + "\r\n";
        }
    }
}
