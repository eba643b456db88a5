/*
 * Keeps a history of recent locations in an XML file through a typed DataSet: one row per location
 * string "region|country|state|city|zip", with a "lat|lon" position and a timestamp. Every public
 * method reloads the file through LoadData, which also sets the shared _unreadable flag.
 * SaveLocation checks that flag so that a file that failed to load is not written over. With no
 * history, the last location comes from config defaults.
 */
using System;
using System.Data;
using System.IO;
using DRAMEVAN.Utils.CE.Misc;
using System.Diagnostics;


namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    internal static class RecentLocations
    {
        private static string _file = Paths.Locations;
        // Set when the file was there but could not be read, so that it is not written over.
        private static bool _unreadable;

        public static void SaveLocation(string region, string country, string state, string city, string zip, string lat, string lon)
        {
            try
            {
                string loc = String.Format("{0}|{1}|{2}|{3}|{4}", region, country, state, city, zip);
                string pos = String.Format("{0}|{1}", lat, lon);
                lctn dataset = LoadData();

                lctn.dtLocationsRow row = dataset.dtLocations.FindByloc(loc);

                // An unknown location gets a new row; a known one keeps its row and takes the new
                // position and time, which puts it first in the dt DESC order.
                if (row == null)
                {
                    dataset.dtLocations.AdddtLocationsRow(loc, pos, DateTime.Now);
                }
                else
                {
                    row.pos = pos;
                    row.dt = DateTime.Now;
                }

                // The flag was set by the LoadData call above; skipping the write keeps a file
                // that failed to load from being replaced by this mostly empty dataset.
                if (!_unreadable)
                    dataset.WriteXml(_file);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
        }

        public static DataView GetLocations()
        {
            DataView dList = LoadData().dtLocations.DefaultView;
            dList.Sort = "dt DESC";
            //delete everything after top 10 rows.
            if (dList.Count > 10)
            {
                // Deletes from the end back to index 10 so rows not yet visited keep their
                // positions: 13 rows delete indexes 12, 11 and 10 and leave the newest 10. Only
                // this in-memory copy changes, since nothing here writes the file.
                for (int i = dList.Count - 1; i > 9; i--)
                {
                    dList[i].Delete();
                }
            }


            return dList;
        }

        public static string[] GetLastLocation()
        {
            DataView dList = LoadData().dtLocations.DefaultView;
            dList.Sort = "dt DESC";

            if (dList.Count > 0)
            {
                string[] loc = dList[0]["loc"].ToString().Split('|');
                string[] pos = dList[0]["pos"].ToString().Split('|');

                // Order is region, country, state, city, zip, lat, lon, the same as
                // getDefaultLocation.
                return new string[] { loc[0], loc[1], loc[2], loc[3], loc[4], pos[0], pos[1] };
            }
            else
            {
                return getDefaultLocation();
            }
        }

        private static string[] getDefaultLocation()
        {
            AppSettings gwrConfig = new AppSettings(Paths.Config);
            string[] loc = {gwrConfig.GetSettingDefault("LastRegion"),
                            gwrConfig.GetSettingDefault("LastCountry"),
                            gwrConfig.GetSettingDefault("LastState"),
                            gwrConfig.GetSettingDefault("LastCity"),
                            gwrConfig.GetSettingDefault("LastZip"),
                            gwrConfig.GetSettingDefault("LastLatD"),
                            gwrConfig.GetSettingDefault("LastLonD")
                           };
            return loc;
        }
        
        
        private static lctn LoadData()
        {
            lctn dataset = new lctn();
            // Reset on every load so an earlier failure does not block later saves; a missing file
            // is not a failure and gives an empty dataset.
            _unreadable = false;

            try
            {
                if (File.Exists(_file))
                {
                    // BeginLoadData turns off notifications, index upkeep and constraints while
                    // ReadXml fills the tables; EndLoadData turns them back on.
                    foreach (DataTable table in dataset.Tables)
                    {
                        table.BeginLoadData();
                    }

                    dataset.ReadXml(_file);

                    foreach (DataTable table in dataset.Tables)
                    {
                        table.EndLoadData();
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows read before the failure are still returned to the caller.
                _unreadable = true;
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }

            return dataset;
        }
    }
}
