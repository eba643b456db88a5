/*
 * Keeps recently used locations in an XML file through the typed dataset lctn, one row per GPS
 * position key with a pipe-joined location record and a timestamp. Every public method reloads the
 * file through LoadData, changes the rows and writes them back through SaveFile, which skips the
 * write when the latest load failed so a damaged file is kept. Readers sort newest first;
 * GetLastLocation falls back to the settings in the config file when the list is empty.
 */
using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using DRAMEVAN.Utils.CE.Location;


namespace DRAMEVAN.Utils.CE.Misc
{
    /// <summary>
    /// Recent locations
    /// </summary>
    public static class RecentLocations
    {
        /// <summary>
        /// Set when the file was there but could not be read, so that it is not written over.
        /// </summary>
        private static bool _unreadable;

        /// <summary>
        /// Writes to recents in xml dataset
        /// </summary>
        public static void SaveLocation(string region, string country, string state, string city, string zip, Position gpsPos, Position cityPos,  string file)
        {
            try
            {
                // The record holds region, country, state, city and zip, then the city position
                // text; GetLastLocation reads that position from fields 5 and 6, so the text is
                // expected to split on '|' into two parts.
                string loc = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", region, country, state, city, zip,cityPos.ToStringFmt());
                string posKey = gpsPos.ToStringFmt();
                lctn dsLctn = LoadData(file);
                // The GPS position text is the row key: saving an existing position updates its
                // record and time rather than adding a duplicate.
                lctn.dtLocationsRow row = dsLctn.dtLocations.FindBypos(posKey);
                if (row == null)
                {
                    dsLctn.dtLocations.AdddtLocationsRow(loc, posKey, DateTime.Now);
                }
                else
                {
                    row.loc = loc;
                    row.dt = DateTime.Now;
                }
                SaveFile(dsLctn, file);
            }
            catch(Exception e)
            {
                Log.WriteExceptionLog(e.Message, e.StackTrace);
            }
        }

        static void SaveFile(lctn dsLctn, string file)
        {
            try
            {
                if (!_unreadable)
                    dsLctn.WriteXml(file);
            }
            catch(Exception e)
            {
                Log.WriteExceptionLog("Save xml file: " + e.Message, e.StackTrace);
            }

        }

        public static DataView DeleteLocation(string position, string file)
        {
            lctn dsLctn = LoadData(file);
            lctn.dtLocationsRow row = dsLctn.dtLocations.FindBypos(position);
            if (row != null)
                row.Delete();
            SaveFile(dsLctn, file);
            DataView dv = dsLctn.dtLocations.DefaultView;
            dv.Sort = "dt DESC";
            return dv;
        }

        public static DataView GetLocations(string file)
        {
            lctn dsLctn = LoadData(file);
            DataView dv = dsLctn.dtLocations.DefaultView;
            dv.Sort = "dt DESC";
            // Only the ten newest rows are kept; deleting from the end matters because a deleted
            // row leaves the view at once, e.g. with 13 rows indexes 12, 11 and 10 are removed.
            for (int i = dv.Count - 1; i > 9; i--)
            {
                dv[i].Delete();
            }
            SaveFile(dsLctn, file);
            return dv;
        }

        public static string[] GetLastLocation(string config, string file)
        {
            lctn dsLctn = LoadData(file);
            DataView dv = dsLctn.dtLocations.DefaultView;
            dv.Sort = "dt DESC";
            if (dv.Count > 0)
            {
                string[] loc = dv[0]["loc"].ToString().Split('|');
                string[] pos = dv[0]["pos"].ToString().Split('|');
                string lat, lon;

                // A five-field record carries no city position, so the two parts of the GPS key
                // are used for it.
                if (loc.Length == 5) //old structure, cityPos not present
                {
                    lat = pos[0];
                    lon = pos[1];
                }
                else // new structure, cityPos present
                {
                    lat = loc[5];
                    lon = loc[6];
                }                

                // Nine values: region, country, state, city, zip, the two GPS key parts, then the
                // two city position parts.
                return new string[] { loc[0], loc[1], loc[2], loc[3], loc[4], pos[0], pos[1], lat, lon};
            }
            else
            {
                return GetDefaultLocation(config);
            }
        }

        private static string[] GetDefaultLocation(string config)
        {
            AppSettings appset = new AppSettings(config);
            // The last latitude and longitude settings fill both the GPS and the city slots to
            // keep the nine-value shape.
            return new string[] { 
                appset.GetSettingDefault("LastRegion"),
                appset.GetSettingDefault("LastCountry"),
                appset.GetSettingDefault("LastState"),
                appset.GetSettingDefault("LastCity"),
                appset.GetSettingDefault("LastZip"),
                appset.GetSettingDefault("LastLatD"),
                appset.GetSettingDefault("LastLonD"),
                appset.GetSettingDefault("LastLatD"),
                appset.GetSettingDefault("LastLonD"),
            };
        }

        /// <summary>
        /// A missing or unreadable file gives an empty dataset; read errors are logged, not thrown,
        /// and an unreadable file is kept.
        /// BeginLoadData and EndLoadData suspend notifications, index upkeep and constraints while
        /// ReadXml runs.
        /// </summary>
        private static lctn LoadData(string file)
        {
            lctn dsLctn = new lctn();
            // Cleared on each load so only the latest read decides whether SaveFile may write.
            _unreadable = false;
            try
            {
                if (File.Exists(file))
                {
                    foreach (DataTable table in dsLctn.Tables)
                    {
                        table.BeginLoadData();
                    }
                    dsLctn.ReadXml(file);
                    foreach (DataTable table in dsLctn.Tables)
                    {
                        table.EndLoadData();
                    }
                }
            }
            catch (Exception e)
            {
                _unreadable = true;
                Log.WriteExceptionLog(e.Message, e.StackTrace);
            }
            return dsLctn;
        }


    }
}
