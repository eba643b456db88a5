/*
 * Defines #-delimited placeholder tokens for custom URLs and keeps a named list of custom URLs in
 * an XML file through the typed dataset custom. SaveUrls and GetUrls both start from LoadData,
 * which reads the file into a fresh dataset, and SaveUrls writes the whole list back through
 * SaveFile. Read and write failures are logged rather than thrown, so callers get an empty or
 * partial list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DRAMEVAN.Utils.CE.Misc
{
    public static class CustomUrlTags
    {
        /// <summary>
        /// Each token is its key wrapped in '#' characters, e.g. "#lat#"; the fields are
        /// assignable, not readonly.
        /// </summary>
        public static string Culture = "#culture#";
        public static string Region = "#region#";
        public static string State = "#state#";
        public static string City = "#city#";
        public static string Zip = "#zip#";
        public static string Country = "#country#";
        public static string Animate = "#animate#";
        public static string Lat = "#lat#";
        public static string Lon = "#lon#";
        public static string Geowidth = "#geowidth#";
        public static string RadarType = "#radartype#";
        public static string Height = "#height#";
        public static string Width = "#width#";
        public static string Framecount = "#framecount#";
        public static string Interval = "#interval#";
    }

    public static class CustomUrls
    {
        public static string ReplaceTags(string url)
        {
            return url;
        }


        static void SaveFile(custom dsUrls, string file)
        {
            // A failed write is logged and dropped, so SaveUrls returns normally even when nothing
            // reached the disk.
            try
            {
                dsUrls.WriteXml(file);
            }
            catch (Exception e)
            {
                Log.WriteExceptionLog("Save xml file: " + e.Message, e.StackTrace);
            }

        }

        public static void SaveUrls(List<CustomUrlDto> urls, string file)
        {
            custom dsUrls = LoadData(file);
            System.Data.DataView dv = dsUrls.dtUrls.DefaultView;
            // Rows are deleted from the end because a deleted row leaves the DefaultView at once,
            // shifting later indexes; with the adds below, this replaces the stored list with
            // urls.
            for (int i = dv.Count - 1; i >= 0; i--)
            {
                dv[i].Delete();
            }
            foreach (var url in urls)
            {
                dsUrls.dtUrls.AdddtUrlsRow(url.Name, url.Url);
            }
            SaveFile(dsUrls, file);
        }

        public static List<CustomUrlDto> GetUrls(string file)
        {
            List<CustomUrlDto> urls = new List<CustomUrlDto>();
            custom dsUrls = LoadData(file);
            System.Data.DataView dv = dsUrls.dtUrls.DefaultView;
            // Sorting the view by name makes the returned list alphabetical whatever the file
            // order; a missing file yields an empty list.
            dv.Sort = "name";
            if (dv.Count > 0)
            {
                foreach (System.Data.DataRowView drv in dv)
                {
                    string name = drv["name"].ToString();
                    string url = drv["url"].ToString();
                    urls.Add(new CustomUrlDto { Name = name, Url = url });
                }
            }
            return urls;
        }

        private static custom LoadData(string file)
        {
            custom dsUrls = new custom();
            try
            {
                // A missing file leaves the new dataset empty and is not treated as an error.
                if (File.Exists(file))
                {
                    foreach (System.Data.DataTable table in dsUrls.Tables)
                    {
                        table.BeginLoadData();
                    }
                    dsUrls.ReadXml(file);
                    foreach (System.Data.DataTable table in dsUrls.Tables)
                    {
                        table.EndLoadData();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteExceptionLog(e.Message, e.StackTrace);
            }
            return dsUrls;
        }
    }

}
