/*
 * Drives the app's forms under xUnit, each inside a real modal message loop. A test opens a form
 * through Show, then does its typing, clicks and checks in the Shown handler while ShowDialog is
 * running. After the form closes, the test asserts on what it left behind: the settings file, the
 * locations file, the registry, a browser log or the form's own fields. Controls and menu items
 * are reached by their field names and pressed with PerformClick, so the forms' own handlers do
 * the work. Names and coordinates such as TOPEKA, Denver or KANSAS CITY depend on what the stub
 * server answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DRAMEVAN.Apps.CE.GPSWeatherRadar;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The forms, shown in the virtual display and worked through their own menu items and
    /// buttons.
    /// </summary>
    public class FormsTests : ProgramFiles
    {
        /// <summary>
        /// Shown fires once the form is on screen, so the action runs inside ShowDialog's loop. The
        /// action must close the form itself (Close, OK or Cancel), or ShowDialog never returns.
        /// The form is disposed afterwards, but the tests still read its plain properties, such as
        /// LocationZoomChanged or DialogResult.
        /// </summary>
        private static void Show(Form f, Action shown)
        {
            f.Shown += delegate { shown(); };
            f.ShowDialog();
            f.Dispose();
        }

        /// <summary>
        /// Only MenuItem and Button fields are handled; any other kind fails the cast with an
        /// InvalidCastException. Button.PerformClick does nothing unless the button can be
        /// selected, so a button on a hidden tab page must be brought into view first.
        /// </summary>
        private static void Click(Form f, string name)
        {
            object item = Field<object>(f, name);
            if (item is MenuItem)
            {
                ((MenuItem)item).PerformClick();
            }
            else
            {
                ((Button)item).PerformClick();
            }
        }

        [Fact]
        public void SettingsShowTheStoredValuesAndOkSavesThem()
        {
            // A stored recent location gives the settings form a city, latitude and recent-list
            // entry to show.
            RecentLocations.SaveLocation("NAM", "US", "KS", "OVERLAND PARK", "66212", new Position(38.98, -94.67), new Position(38.9822, -94.6708), Paths.Locations);
            AppSettings settings = new AppSettings(Paths.Config);
            frmSettings f = new frmSettings(settings, 10);
            Show(f, delegate
            {
                Assert.Equal("9", Field<TextBox>(f, "txtMinHDOP").Text);
                Assert.Equal("100", Field<ComboBox>(f, "cmbZoom").Text);
                Assert.True(Field<RadioButton>(f, "rbRaw").Checked);
                Assert.True(Field<RadioButton>(f, "rbGoogle").Checked);
                Assert.Equal("OVERLAND PARK", Field<TextBox>(f, "txtCity").Text);
                Assert.Equal(38.98.ToString(Position.DefaultFormat), Field<TextBox>(f, "txtLat").Text);
                Field<ComboBox>(f, "cmbZoom").Text = "200";
                Field<CheckBox>(f, "chkLookup").Checked = false;
                Field<RadioButton>(f, "rbMSFT").Checked = true;
                Field<TextBox>(f, "txtMinHDOP").Text = "12";
                Click(f, "mnuOK");
            });
            // The zoom went from 100 to 200, and the form is expected to report that through
            // LocationZoomChanged after OK.
            Assert.True(f.LocationZoomChanged);
            AppSettings saved = new AppSettings(Paths.Config);
            Assert.Equal("200", saved.GetSettingDefault("LastGeoWidth"));
            Assert.Equal("0", saved.GetSettingDefault("LookupCity"));
            Assert.Equal("MSFT", saved.GetSettingDefault("GpsConnect"));
            Assert.Equal("2", saved.GetSettingDefault("MinHDOP"));

            // The file is kept as text so the second run can prove that Cancel writes nothing
            // back, even though the zoom was changed to 400.
            string before = File.ReadAllText(Paths.Config);
            f = new frmSettings(saved, 10);
            Show(f, delegate
            {
                Field<ComboBox>(f, "cmbZoom").Text = "400";
                // Deleting the last recent location leaves none selected.
                Click(f, "btnDelete");
                Assert.Empty(Field<ComboBox>(f, "cmbRecent").Items);
                Click(f, "mnuCancel");
            });
            Assert.Equal(before, File.ReadAllText(Paths.Config));
            Assert.False(f.LocationZoomChanged);
            // The delete reached the locations file at once: after Cancel the config file is
            // unchanged, but the recent list is still empty.
            Assert.Empty(RecentLocations.GetLocations(Paths.Locations));
        }

        [Fact]
        public void LookUpFillsTheOtherFieldsAndClearCacheRemovesTheImages()
        {
            frmSettings f = new frmSettings(new AppSettings(Paths.Config), 10);
            // The image files are created empty beforehand, so that their absence at the end shows
            // the clear-cache button removed them.
            foreach (string image in new[] { Paths.RadarImage, Paths.RadarImageMap, Paths.RadarImageLayer(0), Paths.RadarImageLayer(9) })
            {
                File.WriteAllText(image, "");
            }
            Show(f, delegate
            {
                Field<TextBox>(f, "txtLat").Text = 38.43.ToString();
                Field<TextBox>(f, "txtLon").Text = (-96.55).ToString();
                Click(f, "btnLookup");
                // The look-up searches 400 km for a postal code.
                Assert.Equal("TOPEKA", Field<TextBox>(f, "txtCity").Text);
                Assert.Equal("US", Field<TextBox>(f, "txtCountry").Text);
                Assert.Equal("NAM", Field<ComboBox>(f, "txtRegion").Text);

                // With the latitude cleared and only city and state given, the second look-up is
                // expected to go by name and fill in that city's coordinates.
                Field<TextBox>(f, "txtLat").Text = "";
                Field<TextBox>(f, "txtCity").Text = "Denver";
                Field<TextBox>(f, "txtState").Text = "CO";
                Field<TextBox>(f, "txtZip").Text = "";
                Field<TextBox>(f, "txtCountry").Text = "";
                Click(f, "btnLookup");
                Assert.Equal(39.7392.ToString(Position.DefaultFormat), Field<TextBox>(f, "txtLat").Text);
                Assert.Equal((-104.9903).ToString(Position.DefaultFormat), Field<TextBox>(f, "txtCityLon").Text);

                // The clear button lives on another tab page, so that page is selected first;
                // otherwise PerformClick on the hidden button would have no effect.
                Field<TabControl>(f, "tabControl1").SelectedTab = Field<TabPage>(f, "tabPage3");
                Click(f, "btnClear");
                Click(f, "mnuCancel");
            });
            Assert.False(File.Exists(Paths.RadarImage) || File.Exists(Paths.RadarImageMap) || File.Exists(Paths.RadarImageLayer(0)) || File.Exists(Paths.RadarImageLayer(9)));
        }

        [Fact]
        public void CustomLinksAreEditedListedAndOpened()
        {
            frmCustomUrls edit = new frmCustomUrls();
            Show(edit, delegate
            {
                Field<TextBox>(edit, "txtName").Text = "Radar here";
                Field<TextBox>(edit, "txtUrl").Text = "http://example.org/?at=#lat#,#lon#&w=#geowidth#&c=#city#";
                Click(edit, "btnAdd");
                Field<TextBox>(edit, "txtName").Text = "Gone";
                Click(edit, "btnAdd");
                // Index 1 is the second entry, "Gone", so only "Radar here" should remain after
                // OK.
                Field<ListBox>(edit, "lstUrls").SelectedIndex = 1;
                Click(edit, "btnDelete");
                Click(edit, "mnuOK");
            });
            Assert.Equal(DialogResult.OK, edit.DialogResult);
            Assert.Equal(new[] { "Radar here" }, CustomUrls.GetUrls(Paths.Custom).ConvertAll(u => u.Name).ToArray());

            // The http open command is pointed at the stub browser, so the link opened from the
            // menu starts that program with the URL as its argument.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"http\shell\open\command"))
            {
                key.SetValue(null, "\"" + Path.GetFullPath("../../../../stubs/browser") + "\" \"%1\"");
            }
            // The old log is removed so the wait loop below can only see the one written by this
            // run.
            File.Delete("browser.log");
            AppSettings settings = new AppSettings(Paths.Config);
            settings.SetSetting("FirstRun", "0");
            frmRadar radar = new frmRadar();
            Show(radar, delegate
            {
                MenuItem custom = Field<MenuItem>(radar, "mnuCustom");
                Assert.Equal(new[] { "Radar here", "&Edit" }, new[] { custom.MenuItems[0].Text, custom.MenuItems[1].Text });
                custom.MenuItems[0].PerformClick();
                radar.Close();
            });
            // The browser runs as a separate process, so the test polls for up to 50 × 100 ms = 5
            // s for its log to appear.
            for (int i = 0; i < 50 && !File.Exists("browser.log"); i++)
            {
                Thread.Sleep(100);
            }
            // The link's #lat#, #lon#, #geowidth# and #city# are expected to be replaced by the
            // current position, a width of 100 and the city name. The 0* allows trailing zeros in
            // the coordinates, and the leading space and the \n frame the logged URL.
            Assert.Matches(@" http://example\.org/\?at=39\.09970*,-94\.57860*&w=100&c=KANSAS CITY\n", File.ReadAllText("browser.log"));
        }

        /// <summary>
        /// A tap on the weather site's map, before any image is shown, moves the position by the
        /// tap's offset from the centre: 24 px east at 100 miles across 240 px.
        /// </summary>
        [Fact]
        public void TapWithoutAnImageMovesTheWeatherSiteMap()
        {
            AppSettings settings = new AppSettings(Paths.Config);
            settings.SetSetting("FirstRun", "0");
            settings.SetSetting("MapProv", MapProvider.Accu);
            frmRadar radar = new frmRadar();
            Show(radar, delegate
            {
                PictureBox box = Field<PictureBox>(radar, "pictureBox1");
                Assert.Null(box.Image);
                // OnMouseUp is protected, so it is called through reflection to stand in for a tap
                // at (144, 134).
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 144, 134, 0) });
                Position ll = Field<Position>(radar, "_ll");
                Assert.Equal(39.0997, ll.Latitude, 3);
                // The tap is 144 − 120 = 24 px right of the centre of a 240 px image. At 100 miles
                // across, that is 10 miles, or 16.09 km, which is divided by about 111.2 km per
                // degree times cos(latitude) to give degrees of longitude. The row is 134, half of
                // 268, so the latitude stays put.
                Assert.Equal(-94.5786 + 16.09 / (111.2 * Math.Cos(39.0997 * Math.PI / 180)), ll.Longitude, 2);
                Assert.NotNull(box.Image);
                radar.Close();
            });
        }

        /// <summary>
        /// With auto update on, a location update makes the auto updates find the location again:
        /// here the cell, which has changed in between.
        /// </summary>
        [Fact]
        public void AutoUpdateAfterLocationUpdateFindsTheLocationAgain()
        {
            AppSettings settings = new AppSettings(Paths.Config);
            settings.SetSetting("FirstRun", "0");
            settings.SetSetting("UseGPS", "0");
            settings.SetSetting("ShowGpsDetails", "0");
            Environment.SetEnvironmentVariable("GWR_CELL", "310,410,5021,21001");
            frmRadar radar = new frmRadar();
            Show(radar, delegate
            {
                Click(radar, "mnuAuto");
                Click(radar, "mnuUpdateLocRadar");
                // The location update went through the first cell, since GPS is off, and is
                // expected to land on this latitude.
                Assert.Equal(39.1012, Field<Position>(radar, "_ll").Latitude);

                Environment.SetEnvironmentVariable("GWR_CELL", "310,410,5021,21002");
                // The cell is switched first, and the private _countdown is then set to 1 through
                // reflection. The loop below waits for the auto update that looks up the changed
                // cell.
                radar.GetType().GetField("_countdown", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(radar, 1);
                // The test is still running inside the Shown handler, so DoEvents is needed for
                // the form's timer and handlers to run. The loop gives up after 300 × 50 ms = 15
                // s.
                for (int i = 0; i < 300 && Field<Position>(radar, "_ll").Latitude != 38.979; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal(38.979, Field<Position>(radar, "_ll").Latitude);
                radar.Close();
            });
        }

        /// <summary>
        /// Exit writes the settings, the location and, where the home screen's key is, the weather
        /// page.
        /// </summary>
        [Fact]
        public void ExitWritesTheSettingsBack()
        {
            // The home screen's weather page key has to exist beforehand; the assertion at the end
            // expects Exit to write the SK2URL value there.
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\CHome\TitaniumWeather\Page9").Close();
            AppSettings settings = new AppSettings(Paths.Config);
            settings.SetSetting("FirstRun", "0");
            settings.SetSetting("Distance", "5");
            frmRadar radar = new frmRadar();
            Show(radar, delegate
            {
                // The sixth zoom item is expected to set the width to 400, which Exit then saves
                // as LastGeoWidth.
                Field<MenuItem>(radar, "mnuZoom6").PerformClick();
                radar.Close();
            });
            AppSettings saved = new AppSettings(Paths.Config);
            Assert.Equal("400", saved.GetSettingDefault("LastGeoWidth"));
            Assert.Equal("5", saved.GetSettingDefault("Distance"));
            // Index 3 of the last saved location is the city, the same place as in the
            // SaveLocation arguments of the first test.
            Assert.Equal("KANSAS CITY", RecentLocations.GetLastLocation(Paths.Config, Paths.Locations)[3]);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\CHome\TitaniumWeather\Page9"))
            {
                Assert.StartsWith(":DEFBROWSER; http://www.accuweather.com/m/", (string)key.GetValue("SK2URL"));
            }
        }
    }
}
