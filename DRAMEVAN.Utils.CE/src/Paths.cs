/*
 * Fixed file paths in the application folder, built once when the class is first used;
 * RadarImageLayer(3) gives the folder plus "radar3.jpg", one file per layer index.
 */
namespace DRAMEVAN.Utils.CE.Misc
{
    /// <summary>
    /// Provides application file paths used in application
    /// </summary>
    public static class Paths
    {
        #region file paths
        public static string Config = cApp.GetAppPath() + "gwr.config";
        public static string Locations = cApp.GetAppPath() + "lctn.xml";
        public static string Custom = cApp.GetAppPath() + "custom.xml";
        public static string RadarImage = cApp.GetAppPath() + "radar.jpg";
        public static string RadarImageMap = cApp.GetAppPath() + "map.jpg";

        public static string RadarImageLayer(int index)
        {
            return cApp.GetAppPath() + string.Format("radar{0}.jpg", index.ToString());
        }
        #endregion
    }
}
