namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    using DRAMEVAN.Utils.CE.Misc;

    /// <summary>
    /// Class containing all paths for this app
    /// </summary>
    internal static class Paths
    {
        /// <summary>
        /// Returns configuration file path
        /// </summary>
        public static string Config = cApp.GetAppPath() + "gwr.config";

        /// <summary>
        /// Returns locations xml file path
        /// </summary>
        public static string Locations = cApp.GetAppPath() + "lctn.xml";

        /// <summary>
        /// Returns radar image file path
        /// </summary>
        public static string RadarImage = cApp.GetAppPath() + "radar.jpg";
    }
}
