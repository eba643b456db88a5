/*
 * Checks the config, recent-locations and custom-URL files, activation, the log and the device
 * calls, each starting from the files ProgramFiles has just reset. The first test reads the
 * program's own source files to find each setting read without a default, and checks the key is in
 * the shipped config. The device test compares DpiHelper with the DPI worked out from the X
 * display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;
using Xunit;

namespace Tests
{
    public class SettingsTests : ProgramFiles
    {
        /// <summary>
        /// As frmRadar loads and saves: keys read without a default are in the shipped file,
        /// the others fall back, and each change is in the file at once.
        /// </summary>
        [Fact]
        public void SettingsLoadAndSaveAtOnce()
        {
            AppSettings settings = new AppSettings(Paths.Config);
            // Relative to the test's working folder, four levels up.
            string source = File.ReadAllText("../../../../GPSWeatherRadar/src/DRAMEVAN/Apps/CE/GPSWeatherRadar/frmRadar.cs") +
                File.ReadAllText("../../../../GPSWeatherRadar/src/DRAMEVAN/Apps/CE/GPSWeatherRadar/frmSettings.cs") +
                File.ReadAllText("../../../../DRAMEVAN.Utils.CE/src/RecentLocations.cs");
            // Matches only calls with a single argument of word characters, so keys read with a
            // default are not checked against the file.
            foreach (Match m in Regex.Matches(source, "GetSettingDefault\\(\"(\\w+)\"\\)"))
            {
                Assert.True(Regex.IsMatch(File.ReadAllText(Paths.Config), "key=\"" + m.Groups[1].Value + "\""), m.Groups[1].Value);
            }
            Assert.Equal("120000", settings.GetSettingDefault("Timeout", "120000"));
            // An unknown key read without a default gives an empty string.
            Assert.Equal("", settings.GetSettingDefault("NoSuchKey"));

            settings.SetSetting("LastGeoWidth", "400");
            settings.SetSetting("Timeout", "5000");
            // A fresh AppSettings reads the file again, so the asserts below pass only if
            // SetSetting wrote the file.
            AppSettings reread = new AppSettings(Paths.Config);
            Assert.Equal("400", reread.GetSettingDefault("LastGeoWidth"));
            Assert.Equal("5000", reread.GetSettingDefault("Timeout", "120000"));
        }

        [Fact]
        public void RecentLocationsKeepTheTenNewest()
        {
            // Thirteen saves at latitudes 39 to 51, so 51 is the newest before the extra save.
            for (int i = 0; i < 13; i++)
            {
                RecentLocations.SaveLocation("NAM", "US", "MO", "C" + i, "6410" + i, new Position(39 + i, -94), new Position(39, -94), Paths.Locations);
            }
            // Saving at a known spot moves it to the top instead of adding it again.
            RecentLocations.SaveLocation("NAM", "US", "MO", "AGAIN", "64100", new Position(39, -94), new Position(39, -94), Paths.Locations);
            DataView dv = RecentLocations.GetLocations(Paths.Locations);
            Assert.Equal(10, dv.Count);
            // pos is latitude|longitude, and loc is the five text fields followed by the position.
            Assert.Equal("39|-94", dv[0]["pos"]);
            Assert.Equal("NAM|US|MO|AGAIN|64100|39|-94", dv[0]["loc"]);
            Assert.Equal("51|-94", dv[1]["pos"]);
            Assert.Equal(10, RecentLocations.GetLocations(Paths.Locations).Count);

            // DeleteLocation takes the pos text and returns the remaining view; with 39|-94 gone,
            // the last location's city is C12, the newest of the rest.
            dv = RecentLocations.DeleteLocation("39|-94", Paths.Locations);
            Assert.Equal(9, dv.Count);
            Assert.Equal("C12", RecentLocations.GetLastLocation(Paths.Config, Paths.Locations)[3]);
        }

        [Fact]
        public void OldFiveFieldLocationUsesTheGpsPositionForTheCity()
        {
            // A loc with five fields and no city position.
            File.WriteAllText(Paths.Locations, "<lctn><dtLocations><loc>NAM|US|MO|KANSAS CITY|64106</loc><pos>39.1|-94.6</pos>" +
                "<dt>2026-01-01T00:00:00Z</dt></dtLocations></lctn>");
            // When loc has five fields, the pos text fills both the GPS position and the city
            // position.
            Assert.Equal(new[] { "NAM", "US", "MO", "KANSAS CITY", "64106", "39.1", "-94.6", "39.1", "-94.6" },
                RecentLocations.GetLastLocation(Paths.Config, Paths.Locations));
            File.Delete(Paths.Locations);
            // With no locations file, the last location comes from the shipped config.
            Assert.Equal(new[] { "NAM", "US", "MO", "KANSAS CITY", "64106", "39.0997", "-94.5786", "39.0997", "-94.5786" },
                RecentLocations.GetLastLocation(Paths.Config, Paths.Locations));
        }

        [Fact]
        public void CustomUrlsAreSavedAndListedByName()
        {
            // Saved as b then a, read back sorted by name, with the empty Url kept.
            CustomUrls.SaveUrls(new List<CustomUrlDto> { new CustomUrlDto { Name = "b", Url = "http://b/#lat#" }, new CustomUrlDto { Name = "a", Url = "" } }, Paths.Custom);
            List<CustomUrlDto> urls = CustomUrls.GetUrls(Paths.Custom);
            Assert.Equal(new[] { "a", "b" }, urls.ConvertAll(u => u.Name).ToArray());
            Assert.Equal("http://b/#lat#", urls[1].Url);
            // Saving an empty list leaves a file that reads back as no URLs.
            CustomUrls.SaveUrls(new List<CustomUrlDto>(), Paths.Custom);
            Assert.Empty(CustomUrls.GetUrls(Paths.Custom));
        }

        [Fact]
        public void ActivationIsOfferedAndRefused()
        {
            string msg;
            Assert.True(Misc.ActivationEnabled());
            // A key built from this device's own ID is still refused, with a non-empty message.
            Assert.False(Misc.Activate("a@b.c", "KEY|" + Device.DeviceID("KEY"), out msg));
            Assert.NotEmpty(msg);
        }

        /// <summary>
        /// A log that is due for rotation but cannot be rotated still takes the entry, after a
        /// note of the failure.
        /// </summary>
        [Fact]
        public void LogThatCannotBeRotatedStillTakesTheEntry()
        {
            // Unicode (UTF-16) text; with MaxLogSize 1 below, this short log is due for rotation.
            File.WriteAllText("log.txt", "old\n", System.Text.Encoding.Unicode);
            // The backup name is taken by a folder, so the copy fails.
            Directory.CreateDirectory("log1.txt/log.txt");
            try
            {
                Log.MaxLogSize = 1;
                Log.WriteExceptionLog("entry", "stack");
                string log = File.ReadAllText("log.txt");
                // Two ERROR entries, the note of the failed rotation and then the entry itself.
                Assert.Equal(2, Regex.Matches(log, "\\[ERROR\\]").Count);
                Assert.Contains("Msg: entry", log);
            }
            finally
            {
                // Removed even when an assert fails, so the folder does not stay in the test
                // folder for later tests.
                Directory.Delete("log1.txt", true);
            }
        }

        /// <summary>
        /// Xlib calls that read the width of screen 0 in pixels and millimetres; a null display
        /// name opens the display named by DISPLAY.
        /// </summary>
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")]
        private static extern int XDisplayWidth(IntPtr display, int screen);
        [DllImport("libX11.so.6")]
        private static extern int XDisplayWidthMM(IntPtr display, int screen);

        [Fact]
        public void DeviceCallsWorkOnTheStandIns()
        {
            string id = Device.DeviceID(Misc.DfltKey());
            // The ID is 40 lowercase hex digits, the same on each call for one key and different
            // for another key.
            Assert.Matches("^[0-9a-f]{40}$", id);
            Assert.Equal(id, Device.DeviceID(Misc.DfltKey()));
            Assert.NotEqual(id, Device.DeviceID("OTHER"));

            // The SIM number comes from GWR_SIM_NUMBER: a leading + gives the International type,
            // and an empty value makes SIMPhoneNumber throw.
            Environment.SetEnvironmentVariable("GWR_SIM_NUMBER", "+18165550123");
            Device.PhoneAddress sim = Device.SIMPhoneNumber();
            Assert.Equal("+18165550123", sim.Address);
            Assert.Equal(Device.AddressType.International, sim.AddressType);
            Environment.SetEnvironmentVariable("GWR_SIM_NUMBER", "");
            Assert.Throws<Exception>(() => Device.SIMPhoneNumber());

            IntPtr display = XOpenDisplay(null);
            // Pixels per inch, rounded: 1920 px over 508 mm gives 1920 · 25.4 / 508 = 96.
            int dpi = (int)(XDisplayWidth(display, 0) * 25.4 / XDisplayWidthMM(display, 0) + 0.5);
            // Must equal 10 · dpi / 96 in integer arithmetic, for example 15 at 144 dpi.
            Assert.Equal(10 * dpi / 96, DpiHelper.Scale(10));
            Assert.Equal(dpi == 96, DpiHelper.IsRegularDpi);
        }
    }
}
