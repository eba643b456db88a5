using System;
using System.Collections.Generic;
using System.IO;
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
        private static void Show(Form f, Action shown)
        {
            f.Shown += delegate { shown(); };
            f.ShowDialog();
            f.Dispose();
        }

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
            Assert.True(f.LocationZoomChanged);
            AppSettings saved = new AppSettings(Paths.Config);
            Assert.Equal("200", saved.GetSettingDefault("LastGeoWidth"));
            Assert.Equal("0", saved.GetSettingDefault("LookupCity"));
            Assert.Equal("MSFT", saved.GetSettingDefault("GpsConnect"));
            Assert.Equal("2", saved.GetSettingDefault("MinHDOP"));

            string before = File.ReadAllText(Paths.Config);
            f = new frmSettings(saved, 10);
            Show(f, delegate
            {
                Field<ComboBox>(f, "cmbZoom").Text = "400";
                Click(f, "mnuCancel");
            });
            Assert.Equal(before, File.ReadAllText(Paths.Config));
            Assert.False(f.LocationZoomChanged);
        }

        [Fact]
        public void LookUpFillsTheOtherFieldsAndClearCacheRemovesTheImages()
        {
            frmSettings f = new frmSettings(new AppSettings(Paths.Config), 10);
            foreach (string image in new[] { Paths.RadarImage, Paths.RadarImageMap, Paths.RadarImageLayer(0), Paths.RadarImageLayer(9) })
            {
                File.WriteAllText(image, "");
            }
            Show(f, delegate
            {
                Field<TextBox>(f, "txtLat").Text = 38.43.ToString();
                Field<TextBox>(f, "txtLon").Text = (-96.55).ToString();
                Click(f, "cmbLookup");
                // The look-up searches 400 km for a postal code.
                Assert.Equal("TOPEKA", Field<TextBox>(f, "txtCity").Text);
                Assert.Equal("US", Field<TextBox>(f, "txtCountry").Text);
                Assert.Equal("NAM", Field<ComboBox>(f, "txtRegion").Text);

                Field<TextBox>(f, "txtLat").Text = "";
                Field<TextBox>(f, "txtCity").Text = "Denver";
                Field<TextBox>(f, "txtState").Text = "CO";
                Field<TextBox>(f, "txtZip").Text = "";
                Field<TextBox>(f, "txtCountry").Text = "";
                Click(f, "cmbLookup");
                Assert.Equal(39.7392.ToString(Position.DefaultFormat), Field<TextBox>(f, "txtLat").Text);
                Assert.Equal((-104.9903).ToString(Position.DefaultFormat), Field<TextBox>(f, "txtCityLon").Text);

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
                Field<ListBox>(edit, "lstUrls").SelectedIndex = 1;
                Click(edit, "btnDelete");
                Click(edit, "mnuOK");
            });
            Assert.Equal(DialogResult.OK, edit.DialogResult);
            Assert.Equal(new[] { "Radar here" }, CustomUrls.GetUrls(Paths.Custom).ConvertAll(u => u.Name).ToArray());

            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"http\shell\open\command"))
            {
                key.SetValue(null, "\"" + Path.GetFullPath("../../../../stubs/browser") + "\" \"%1\"");
            }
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
            for (int i = 0; i < 50 && !File.Exists("browser.log"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Matches(@" http://example\.org/\?at=39\.09970*,-94\.57860*&w=100&c=KANSAS CITY\n", File.ReadAllText("browser.log"));
        }

        /// <summary>
        /// Exit writes the settings, the location and, where the home screen's key is, the weather
        /// page.
        /// </summary>
        [Fact]
        public void ExitWritesTheSettingsBack()
        {
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\CHome\TitaniumWeather\Page9").Close();
            AppSettings settings = new AppSettings(Paths.Config);
            settings.SetSetting("FirstRun", "0");
            settings.SetSetting("Distance", "5");
            frmRadar radar = new frmRadar();
            Show(radar, delegate
            {
                Field<MenuItem>(radar, "mnuZoom6").PerformClick();
                radar.Close();
            });
            AppSettings saved = new AppSettings(Paths.Config);
            Assert.Equal("400", saved.GetSettingDefault("LastGeoWidth"));
            Assert.Equal("5", saved.GetSettingDefault("Distance"));
            Assert.Equal("KANSAS CITY", RecentLocations.GetLastLocation(Paths.Config, Paths.Locations)[3]);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\CHome\TitaniumWeather\Page9"))
            {
                Assert.StartsWith(":DEFBROWSER; http://www.accuweather.com/m/", (string)key.GetValue("SK2URL"));
            }
        }
    }
}
