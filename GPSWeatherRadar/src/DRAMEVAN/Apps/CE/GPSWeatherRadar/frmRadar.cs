/*
 * Shows a weather radar image for a position that comes from GPS, a cell tower, the saved last
 * location or a tap on the map, and can replay a set of radar frames as a loop. The constructor
 * loads settings and the last location, and then UpdateRadar does each refresh: it may acquire a
 * position and look up the nearest city, then gets an image from RadarImage. In the OSM mode the
 * request is asynchronous, and the code pumps messages until ri_ImageCreated clears _gettingImage.
 * In the other mode the image is fetched synchronously. FinishRadarUpdate and SetImage show and
 * save the result and restart the auto-update countdown. Loop frames are saved to numbered layer
 * files and replayed by timer1, which also animates the tap marker, while a threading timer counts
 * down auto updates through an event marshalled back to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

using DRAMEVAN.Utils.CE.Misc;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Graphic;

using drawing = System.Drawing;


namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    public class frmRadar : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.MenuItem mnuUpdate;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.MenuItem mnuMain;
        private System.Windows.Forms.MenuItem mnuSettings;
        private System.Windows.Forms.MenuItem mnuZoom;
        private System.Windows.Forms.MenuItem mnuZoom1;
        private System.Windows.Forms.MenuItem mnuZoom2;
        private System.Windows.Forms.MenuItem mnuZoom4;
        private System.Windows.Forms.MenuItem mnuZoom5;
        private System.Windows.Forms.MenuItem mnuZoom6;
        private System.Windows.Forms.MenuItem mnuZoom7;
        private System.Windows.Forms.MenuItem mnuZoom8;
        private System.Windows.Forms.MenuItem mnuZoom9;
        private System.Windows.Forms.MenuItem mnuExit;
        private System.Windows.Forms.MenuItem mnuGPS;
        private System.Windows.Forms.MenuItem mnuUseGPS;
        private System.Windows.Forms.MenuItem mnuGPSInfo;
        private System.Windows.Forms.MenuItem mnuUpdateLocRadar;
        private System.Windows.Forms.MenuItem mnuUpdateRadar;
        private System.Windows.Forms.MenuItem mnuZoom3;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.MenuItem mnuAbout;
        private System.Windows.Forms.MenuItem mnuLoop;
        private System.Windows.Forms.MenuItem mnuZoom0;
        private System.Windows.Forms.MenuItem mnuCancel;
        private System.Windows.Forms.MenuItem mnuAuto;
        private System.Windows.Forms.Label lblCountdown;
        private System.Windows.Forms.MenuItem mnuCustom;

        private string _lic;
        private string _devId;
        /// <summary>
        /// Upper bound for the frame layer files: DeleteLoopPictures clears indices 0 to 9 no
        /// matter what _frameCount is, and the settings form receives this value.
        /// </summary>
        private int _maxFrameCount = 10;
        /// <summary>
        /// Cleared when the first-run dialog is declined or construction fails, so frmRadar_Closing
        /// skips SaveSettings.
        /// </summary>
        private bool _saveOnExit = true;
        /// <summary>
        /// Passed as text to getRadarImageAsync: "true" after an update that acquires a location,
        /// "false" otherwise.
        /// </summary>
        private string _sensor = "false";
        /// <summary>
        /// Current UI culture; its Name is part of the key that decides whether ri is rebuilt, and
        /// it fills the culture tag in custom and registry URLs.
        /// </summary>
        private CultureInfo _cl;

        /// <summary>
        /// Rebuilt by CreateRadarImage only when the culture or the location key changes; its
        /// ImageCreated event drives ri_ImageCreated.
        /// </summary>
        private RadarImage ri;
        private AppSettings appSettings;

        private frmGPS _gps = null;
        private frmSettings _settings = null;
        private frmAbout _about = null;
        private frmAnimate _frmAnimate = null;
        private frmFirst _fst = null;

        /// <summary>
        /// Loaded from the "MinHDOP" setting and handed to frmGPS or LocationProvider as the DOP
        /// limit.
        /// </summary>
        private double _maximumDOPAllowed;
        private bool _autoAccept;
        /// <summary>
        /// Current position; a latitude and longitude both equal to 0 is treated throughout as "no
        /// position".
        /// </summary>
        private Position _ll;
        private bool _updateCancelled;
        /// <summary>
        /// Zoom width kept as text; it matches one of the zoom menu texts when set from the menu,
        /// and CalculateNewPosition parses it as a number.
        /// </summary>
        private string _geowidth;
        private bool _cityLookupEnabled;
        private string _imageType;
        private string _region = "";
        private string _city = "";
        private string _state = "";
        private string _country = "";
        private string _zip = "";
        private double _distance;
        private Position _nearestCityPos;
        private bool _clickable;
        private GPSConnect _connType;
        private bool _useAdvanced;
        /// <summary>
        /// Position before the current update, formatted to two decimals; GetRadarImage skips the
        /// city lookup when the new position rounds to the same text.
        /// </summary>
        private string _prevLat;
        private string _prevLon;
        private bool _loop;
        private bool _useGpsForLocation;
        private int _alpha;
        private string _mapType;
        private string _mapProvider;
        private bool _alphaAuto;
        private int _frameCount;
        private bool _mapClicked;
        private int _loopInterval;
        private string _version;
        private bool _animate;
        /// <summary>
        /// Copied from each successful ImageCreated result; LoopRadar refuses to loop when it is
        /// true.
        /// </summary>
        private bool _noLoop;
        private int _imageHeight;
        private int _imageWidth;
        private int _updateTimeout;
        private bool _drawCity;
        private bool _showLegend;
        private int _autoUpdtInterval;
        private bool _showGpsDetails;
        List<CustomUrlDto> _customUrls;
        private LocationProvider _gpsProvider;
        /// <summary>
        /// True while an asynchronous image request is outstanding; the busy-wait loops spin on it,
        /// and ri_ImageCreated or a cancel clears it.
        /// </summary>
        private bool _gettingImage;
        /// <summary>
        /// Set only by the Cancel menu; every message-pumping wait loop polls it and aborts its
        /// work.
        /// </summary>
        private bool _cancelUpdate;
        /// <summary>
        /// Tells ri_ImageCreated to write results to the layer file of _curLoopUpdtIx instead of
        /// showing them as the main image.
        /// </summary>
        private bool _updatingLoop;
        /// <summary>
        /// Frame index being requested in LoopRadar; ri_ImageCreated saves to this index and
        /// changes it when a frame fails.
        /// </summary>
        private int _curLoopUpdtIx;
        /// <summary>
        /// Created lazily by StartAutoUpdate and paused, not disposed, by StopAutoUpdate; its
        /// callback runs off the UI thread.
        /// </summary>
        private System.Threading.Timer _autoUpdtTimer;
        /// <summary>
        /// Seconds left before the next auto update; set to _autoUpdtInterval * 60 and decremented
        /// once per tick.
        /// </summary>
        private int _countdown;
        /// <summary>
        /// When true, auto updates also reacquire the location and repeat the city lookup; set from
        /// the Location + Radar menu while Auto is checked.
        /// </summary>
        private bool _autoUpdtWithGPS;
        private delegate void AutoUpdateHandler();
        /// <summary>
        /// Raised from the threading timer callback; the constructor subscribes
        /// frmRadar_AutoUpdateEvent, which marshals to the UI thread.
        /// </summary>
        private event AutoUpdateHandler AutoUpdateEvent;

        /// <summary>
        /// Step of the tap marker animation: pictureBox1_Paint draws the marker while it is above
        /// 0, and timer1_Tick advances it.
        /// </summary>
        private int _tickCnt;
        /// <summary>
        /// Position in loop playback, wrapped to 0 when it reaches _frameCount.
        /// </summary>
        private int _loopCnt;

        /// <summary>
        /// Tap target in picture box coordinates; both the marker centre and the point
        /// CalculateNewPosition moves to.
        /// </summary>
        private int _tapX, _tapY;
        /// <summary>
        /// Mouse-down point plus the box's offset at that moment, used by MouseMove to measure a
        /// drag.
        /// </summary>
        private int _downX, _downY;
        /// <summary>
        /// Box position at mouse down; MouseUp compares it with the current position to tell a drag
        /// from a tap.
        /// </summary>
        private int _startX, _startY;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the menus and controls and wires every handler. Both update items share
        /// mnuUpdate_Click and are told apart by their Text, and all ten zoom items share
        /// mnuZoomLevel_Click, using their Text as the geowidth value.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmRadar));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuUpdate = new System.Windows.Forms.MenuItem();
            this.mnuUpdateLocRadar = new System.Windows.Forms.MenuItem();
            this.mnuUpdateRadar = new System.Windows.Forms.MenuItem();
            this.mnuCancel = new System.Windows.Forms.MenuItem();
            this.mnuAuto = new System.Windows.Forms.MenuItem();
            this.mnuMain = new System.Windows.Forms.MenuItem();
            this.mnuGPS = new System.Windows.Forms.MenuItem();
            this.mnuUseGPS = new System.Windows.Forms.MenuItem();
            this.mnuGPSInfo = new System.Windows.Forms.MenuItem();
            this.mnuZoom = new System.Windows.Forms.MenuItem();
            this.mnuZoom0 = new System.Windows.Forms.MenuItem();
            this.mnuZoom1 = new System.Windows.Forms.MenuItem();
            this.mnuZoom2 = new System.Windows.Forms.MenuItem();
            this.mnuZoom3 = new System.Windows.Forms.MenuItem();
            this.mnuZoom4 = new System.Windows.Forms.MenuItem();
            this.mnuZoom5 = new System.Windows.Forms.MenuItem();
            this.mnuZoom6 = new System.Windows.Forms.MenuItem();
            this.mnuZoom7 = new System.Windows.Forms.MenuItem();
            this.mnuZoom8 = new System.Windows.Forms.MenuItem();
            this.mnuZoom9 = new System.Windows.Forms.MenuItem();
            this.mnuLoop = new System.Windows.Forms.MenuItem();
            this.mnuSettings = new System.Windows.Forms.MenuItem();
            this.mnuCustom = new System.Windows.Forms.MenuItem();
            this.mnuAbout = new System.Windows.Forms.MenuItem();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.lblStatus = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblCountdown = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuUpdate);
            this.mainMenu1.MenuItems.Add(this.mnuMain);
            // 
            // mnuUpdate
            // 
            this.mnuUpdate.MenuItems.Add(this.mnuUpdateLocRadar);
            this.mnuUpdate.MenuItems.Add(this.mnuUpdateRadar);
            this.mnuUpdate.MenuItems.Add(this.mnuCancel);
            this.mnuUpdate.MenuItems.Add(this.mnuAuto);
            this.mnuUpdate.Text = "Update";
            // 
            // mnuUpdateLocRadar
            // 
            this.mnuUpdateLocRadar.Text = "&Location + Radar";
            this.mnuUpdateLocRadar.Click += new System.EventHandler(this.mnuUpdate_Click);
            // 
            // mnuUpdateRadar
            // 
            this.mnuUpdateRadar.Text = "Radar &Only";
            this.mnuUpdateRadar.Click += new System.EventHandler(this.mnuUpdate_Click);
            // 
            // mnuCancel
            // 
            this.mnuCancel.Enabled = false;
            this.mnuCancel.Text = "&Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
            // 
            // mnuAuto
            // 
            this.mnuAuto.Text = "&Auto Update";
            this.mnuAuto.Click += new System.EventHandler(this.mnuAuto_Click);
            // 
            // mnuMain
            // 
            this.mnuMain.MenuItems.Add(this.mnuGPS);
            this.mnuMain.MenuItems.Add(this.mnuZoom);
            this.mnuMain.MenuItems.Add(this.mnuLoop);
            this.mnuMain.MenuItems.Add(this.mnuSettings);
            this.mnuMain.MenuItems.Add(this.mnuCustom);
            this.mnuMain.MenuItems.Add(this.mnuAbout);
            this.mnuMain.MenuItems.Add(this.mnuExit);
            this.mnuMain.Text = "Menu";
            // 
            // mnuGPS
            // 
            this.mnuGPS.MenuItems.Add(this.mnuUseGPS);
            this.mnuGPS.MenuItems.Add(this.mnuGPSInfo);
            this.mnuGPS.Text = "&GPS";
            // 
            // mnuUseGPS
            // 
            this.mnuUseGPS.Text = "Open &GPS";
            this.mnuUseGPS.Click += new System.EventHandler(this.mnuGPS_Click);
            // 
            // mnuGPSInfo
            // 
            this.mnuGPSInfo.Text = "&Info";
            this.mnuGPSInfo.Click += new System.EventHandler(this.mnuGPSInfo_Click);
            // 
            // mnuZoom
            // 
            this.mnuZoom.MenuItems.Add(this.mnuZoom0);
            this.mnuZoom.MenuItems.Add(this.mnuZoom1);
            this.mnuZoom.MenuItems.Add(this.mnuZoom2);
            this.mnuZoom.MenuItems.Add(this.mnuZoom3);
            this.mnuZoom.MenuItems.Add(this.mnuZoom4);
            this.mnuZoom.MenuItems.Add(this.mnuZoom5);
            this.mnuZoom.MenuItems.Add(this.mnuZoom6);
            this.mnuZoom.MenuItems.Add(this.mnuZoom7);
            this.mnuZoom.MenuItems.Add(this.mnuZoom8);
            this.mnuZoom.MenuItems.Add(this.mnuZoom9);
            this.mnuZoom.Text = "&Zoom";
            // 
            // mnuZoom0
            // 
            this.mnuZoom0.Text = "6";
            this.mnuZoom0.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom1
            // 
            this.mnuZoom1.Text = "12";
            this.mnuZoom1.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom2
            // 
            this.mnuZoom2.Text = "25";
            this.mnuZoom2.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom3
            // 
            this.mnuZoom3.Text = "50";
            this.mnuZoom3.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom4
            // 
            this.mnuZoom4.Text = "100";
            this.mnuZoom4.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom5
            // 
            this.mnuZoom5.Text = "200";
            this.mnuZoom5.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom6
            // 
            this.mnuZoom6.Text = "400";
            this.mnuZoom6.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom7
            // 
            this.mnuZoom7.Text = "800";
            this.mnuZoom7.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom8
            // 
            this.mnuZoom8.Text = "1600";
            this.mnuZoom8.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuZoom9
            // 
            this.mnuZoom9.Text = "3200";
            this.mnuZoom9.Click += new System.EventHandler(this.mnuZoomLevel_Click);
            // 
            // mnuLoop
            // 
            this.mnuLoop.Text = "&Loop";
            this.mnuLoop.Click += new System.EventHandler(this.mnuLoop_Click);
            // 
            // mnuSettings
            // 
            this.mnuSettings.Text = "&Settings";
            this.mnuSettings.Click += new System.EventHandler(this.mnuSettings_Click);
            // 
            // mnuCustom
            // 
            this.mnuCustom.Text = "&Custom";
            // 
            // mnuAbout
            // 
            this.mnuAbout.Text = "&About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Text = "E&xit";
            this.mnuExit.Click += new System.EventHandler(this.menuExit_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(224)))), ((int)(((byte)(255)))));
            this.lblStatus.Location = new System.Drawing.Point(3, 28);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(234, 18);
            this.lblStatus.Visible = false;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(224)))), ((int)(((byte)(255)))));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(240, 268);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseMove);
            this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown);
            this.pictureBox1.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint);
            this.pictureBox1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseUp);
            // 
            // lblCountdown
            // 
            this.lblCountdown.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblCountdown.Location = new System.Drawing.Point(2, 10);
            this.lblCountdown.Name = "lblCountdown";
            this.lblCountdown.Size = new System.Drawing.Size(32, 14);
            this.lblCountdown.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.lblCountdown.Visible = false;
            // 
            // frmRadar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(224)))), ((int)(((byte)(255)))));
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblCountdown);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.pictureBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.mainMenu1;
            this.Name = "frmRadar";
            this.Text = "GPS WR";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmRadar_Closing);
            this.Activated += new System.EventHandler(this.frmRadar_Activated);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Loads state in a fixed order, handles the first run, sets the "ae" flag, and builds the
        /// custom menu; any failure closes the form without saving.
        /// </summary>
        public frmRadar()
        {
            InitializeComponent();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            try
            {
                System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                _version = "v. " + v.Major + "." + v.Minor + "." + v.Build.ToString("00") + "." +
                   v.Revision.ToString() + " PRO";
                _cl = CultureInfo.CurrentUICulture;

                // LoadSettings has to come first: it creates appSettings and sets _loop,
                // _imageType and _mapProvider, which LoadPicture reads to decide whether to start
                // playback.
                LoadSettings();
                LoadPicture(Paths.RadarImage);

                // On the first run, accepting the dialog clears the flag and deletes cached images
                // and frames; declining closes the form with saving turned off.
                if (appSettings.GetSettingDefault("FirstRun") == "1")
                {
                    _fst = new frmFirst();
                    DialogResult r = _fst.ShowDialog();
                    if (r == DialogResult.OK)
                    {
                        try
                        {
                            appSettings.SetSetting("FirstRun", "0");
                            DeletePicture(Paths.RadarImageMap);
                            DeletePicture(Paths.RadarImage);
                            DeleteLoopPictures();
                        }
                        catch { }
                    }
                    else
                    {
                        // Cleared before Close so the Closing handler does not write settings for
                        // a run the user declined.
                        _saveOnExit = false;
                        this.Close();
                    }
                    _fst.Dispose();
                    _fst = null;
                }

                try
                {
                    // The activation check only runs while the stored flag is not "1"; a stored
                    // "0" is evaluated again on the next start.
                    bool ae = appSettings.GetSettingDefault("ae") == "1";
                    if (!ae)
                    {
                        appSettings.SetSetting("ae", Misc.ActivationEnabled() ? "1" : "0");
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                }

                // Connects the auto-update event so ProcessTimerEvent's ticks reach
                // frmRadar_AutoUpdateEvent.
                this.AutoUpdateEvent += new frmRadar.AutoUpdateHandler(frmRadar_AutoUpdateEvent);

                LoadCustomMenu();
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                MessageBox.Show("Error Occured:\n" + ex.Message);
                _saveOnExit = false;
                this.Close();
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Reads the last location, then every setting, into fields; it is called again after the
        /// settings dialog returns OK, so fields are overwritten from storage.
        /// </summary>
        private void LoadSettings()
        {
            string[] lastLocation = RecentLocations.GetLastLocation(Paths.Config, Paths.Locations);
            _region = lastLocation[0];
            _country = lastLocation[1];
            _state = lastLocation[2];
            _city = lastLocation[3];
            _zip = lastLocation[4];
            // Stored numbers may use a comma as decimal mark; it is replaced and parsed
            // invariantly, so "47,25" reads as 47.25.
            _ll = new Position(double.Parse(lastLocation[5].Replace(",", "."), NumberFormatInfo.InvariantInfo), 
                double.Parse(lastLocation[6].Replace(",", "."), NumberFormatInfo.InvariantInfo));
            _nearestCityPos = new Position(double.Parse(lastLocation[7].Replace(",", "."), NumberFormatInfo.InvariantInfo), 
                double.Parse(lastLocation[8].Replace(",", "."), NumberFormatInfo.InvariantInfo));

            appSettings = new AppSettings(Paths.Config);

            _geowidth = appSettings.GetSettingDefault("LastGeoWidth");
            _cityLookupEnabled = appSettings.GetSettingDefault("LookupCity") == "1";
            _imageType = appSettings.GetSettingDefault("LastType");
            _autoAccept = appSettings.GetSettingDefault("AutoAccept") == "1";
            _clickable = appSettings.GetSettingDefault("MapClickable") == "1";
            
            _maximumDOPAllowed = double.Parse(appSettings.GetSettingDefault("MinHDOP"), NumberFormatInfo.InvariantInfo);
            _distance = double.Parse(appSettings.GetSettingDefault("Distance"), NumberFormatInfo.InvariantInfo);
            _loop = appSettings.GetSettingDefault("Loop") == "1";
            _useGpsForLocation = appSettings.GetSettingDefault("UseGPS") == "1";
            // The setting is in kilobytes; "100" gives 102400 bytes.
            Log.MaxLogSize = Convert.ToInt32(appSettings.GetSettingDefault("MaxLogSize")) * 1024;
            // Any stored value other than the MSFT name selects RAW.
            _connType = appSettings.GetSettingDefault("GpsConnect") == GPSConnect.MSFT.ToString() ? 
                GPSConnect.MSFT : GPSConnect.RAW;
            _alpha = Convert.ToInt32(appSettings.GetSettingDefault("Alpha"));
            _mapType = appSettings.GetSettingDefault("MapType");
            _alphaAuto = appSettings.GetSettingDefault("AlphaAuto") == "1";
            _mapProvider = appSettings.GetSettingDefault("MapProv");
            _frameCount = Convert.ToInt32(appSettings.GetSettingDefault("FrameCount"));
            _loopInterval = Convert.ToInt32(appSettings.GetSettingDefault("LoopInterval"));
            _animate = appSettings.GetSettingDefault("Animate") == "1";
            // Defaults apply when a key is missing: 120000 for the timeout and 15 minutes for the
            // auto-update interval.
            _updateTimeout = Convert.ToInt32(appSettings.GetSettingDefault("Timeout", "120000"));
            _drawCity = appSettings.GetSettingDefault("DisplayCity", "1") == "1";
            _showLegend = appSettings.GetSettingDefault("ShowLegend", "1") == "1";
            _autoUpdtInterval = Convert.ToInt32(appSettings.GetSettingDefault("AutoUpdtInt", "15"));
            _showGpsDetails = appSettings.GetSettingDefault("ShowGpsDetails", "1") == "1";

            // Must follow the _geowidth load so the checkmark matches the stored zoom.
            UpdateZoomMenuCheckmarks();

            // Looping can only be turned on from the menu when the Animate setting is "1".
            mnuLoop.Enabled = _animate;
            mnuLoop.Checked = _loop;

            // License or device-id failures are only logged; _devId then keeps its earlier value.
            try
            {
                _lic = appSettings.GetSettingDefault("lic", Misc.DfltKey());
                _devId = Device.DeviceID(_lic);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Picks the mode from the menu text: "&amp;Location + Radar" contains "Location", "Radar
        /// &amp;Only" does not.
        /// </summary>
        private void mnuUpdate_Click(object sender, EventArgs e)
        {
            MenuItem mnu = (MenuItem)sender;
            bool updateLocation = mnu.Text.IndexOf("Location") > -1;

            // With Auto Update on, choosing the location update makes later auto updates also
            // reacquire the location and accept the fix automatically.
            if (mnuAuto.Checked)
            {
                if (updateLocation)
                {
                    _autoUpdtWithGPS = true;
                    _autoAccept = true;
                }
            }
            // One flag drives the location acquisition, the city lookup and the map update
            // together.
            UpdateRadar(updateLocation, updateLocation, updateLocation);
        }

        /// <summary>
        /// Ensures ri matches the current culture and place, and reloads the loop interval from
        /// settings.
        /// </summary>
        private void CreateRadarImage()
        {
            // Example: region R, country C, city X, state S, empty zip gives "R|C|X|S|"; note city
            // comes before state.
            string location = _region + "|" + _country + "|" + _city + "|" + _state + "|" + _zip;

            // The comparison joins culture and location without a separator; any change in either
            // builds a new RadarImage.
            if (ri == null || ri.Culture + ri.Location != _cl.Name + location)
            {
                if (ri != null)
                {
                    // The old instance is unhooked so a late result from it cannot reach
                    // ri_ImageCreated.
                    ri.ImageCreated -= new ImageCreatedEventHandler(ri_ImageCreated);
                }
                ri = new RadarImage(_cl.Name, location, _useAdvanced);
                ri.ImageCreated += new ImageCreatedEventHandler(ri_ImageCreated);
            }
            // Resets any interval that ri_ImageCreated copied from an earlier result back to the
            // stored setting.
            _loopInterval = Convert.ToInt32(appSettings.GetSettingDefault("LoopInterval"));
        }

        /// <summary>
        /// Every fix overwrites _ll, good or not. Once the provider reports a good HDOP, the
        /// handler unsubscribes and stops GPS, which ends the IsGpsRunning wait loop in
        /// UpdateRadar.
        /// </summary>
        private void gps_PositionReceived(object sender, PositionReceivedEventArgs e)
        {
            _ll = e.Position;

            if (_gpsProvider.GoodHDOPReceived)
            {
                _gpsProvider.PositionReceived -= new LocationProvider.PositionReceivedEventHandler(gps_PositionReceived);
                _gpsProvider.StopGPS();
            }
            else
            {
                // Shows how many satellites have a signal-to-noise ratio of at least 5, or "Tower"
                // in tower mode.
                displayStatus("Acquiring " + (_useGpsForLocation ? "GPS (" + _gpsProvider.Satellites.Where(t => t.Value.SignalToNoiseRatio >= 5).Count().ToString() + ")" : "Tower") + " location...");
            }
        }

        /// <summary>
        /// Single entry point for refreshes from menus, zoom, settings, taps and auto update. It
        /// blocks the menus, optionally acquires a position, fetches the image, and then restarts
        /// looping if it is on.
        /// </summary>
        private void UpdateRadar(bool updateLocation, bool useCityLookup, bool updateMap)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // Stopping timer1 halts loop playback so frames do not replace the picture during the
            // update.
            timer1.Enabled = false;
            ChangeMenuEnable(false);
            displayStatus("Initializing radar ...");

            // Flags left over from a previous update or a cancel are reset so they cannot abort
            // this one.
            _updateCancelled = false;
            _gettingImage = false;
            _cancelUpdate = false;
            _updatingLoop = false;
            StopAutoUpdate();

            try
            {
                if (updateLocation) // GPS location
                {
                    _sensor = "true";
                    frmGPS gps = null;
                    try
                    {
                        // The previous position is captured before acquisition so GetRadarImage
                        // can tell whether the city lookup is needed.
                        _prevLat = _ll.Latitude.ToString("0.00");
                        _prevLon = _ll.Longitude.ToString("0.00");

                        displayStatus("Acquiring " + (_useGpsForLocation ? "GPS (0)" : "Tower") + " location...");
                        // Saved before the new fix arrives, so the stored recent location is the
                        // previous one.
                        SaveLocation();

                         // With details on, a modal frmGPS returns the position; otherwise a
                         // LocationProvider runs in the background while messages are pumped.
                         if (_showGpsDetails)
                        {
                            _gps = gps = new frmGPS(appSettings.GetSettingDefault("GPSPort"),
                                Convert.ToInt32(appSettings.GetSettingDefault("GPSBaudRate")),
                                _useGpsForLocation ? GPSMode.GPS : GPSMode.Tower,
                                _maximumDOPAllowed,
                                _autoAccept, _connType);
                            try
                            {
                                DialogResult d = _gps.ShowDialog();
                                if (d == DialogResult.OK)
                                {
                                    _ll = _gps.Position;
                                    // Only tower mode treats an empty position as an error here;
                                    // in GPS mode an empty result passes on to GetRadarImage,
                                    // which geocodes the stored city.
                                    if (!_useGpsForLocation && _ll.Empty)
                                    {
                                        MessageBox.Show("Unable to determine location", "Location Error");
                                        _updateCancelled = true;
                                    }
                                }
                                else
                                {
                                    _updateCancelled = true;
                                }
                            }
                            finally
                            {
                                if (gps != null)
                                {
                                    gps.Dispose();
                                }
                            }
                        }
                        else
                         {
                             // The provider is disposed when the block ends; gps_PositionReceived
                             // stops it once a good fix arrives.
                             using (_gpsProvider = new LocationProvider(appSettings.GetSettingDefault("GPSPort"), Convert.ToInt32(appSettings.GetSettingDefault("GPSBaudRate")),
                                 _useGpsForLocation ? LocationMode.GPS : LocationMode.Tower, _maximumDOPAllowed,
                                 _connType))
                             {                                
                                 _gpsProvider.PositionReceived += new LocationProvider.PositionReceivedEventHandler(gps_PositionReceived);
                                 _gpsProvider.StartGPS();

                                 // Application.DoEvents keeps the form and the Cancel menu
                                 // responsive; a cancel stops GPS, which ends the loop.
                                 while (_gpsProvider.IsGpsRunning)
                                 {
                                     Application.DoEvents();
                                     if (_cancelUpdate)
                                     {
                                         _gpsProvider.StopGPS();
                                         MessageBox.Show("Update canceled.");
                                     }
                                 }

                                 if (!_cancelUpdate)
                                 {
                                     if (!_useGpsForLocation && _ll.Empty)
                                     {
                                         MessageBox.Show("Unable to determine location", "Location Error");
                                         _updateCancelled = true;
                                     }
                                 }
                                 else
                                 {
                                     _updateCancelled = true;
                                 }
                             }
                         }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error acquiring location:\n" + ex.Message, "GPS Error");
                        Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                        _updateCancelled = true;
                    }
                    finally
                    {
                        // References are cleared so frmRadar_Activated no longer tries to activate
                        // a disposed form.
                        _gps = null;
                        _gpsProvider = null;
                    }
                }
                else
                {
                    _sensor = "false"; // no GPS location
                }
                // Returns at once when acquisition was cancelled or failed, because
                // _updateCancelled is checked first.
                GetRadarImage(_prevLat, _prevLon, useCityLookup, updateMap);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error updating radar:\n" + ex.Message, "Error");
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
            finally
            {
                // Runs even after errors, so the menus are re-enabled and the status bar is
                // hidden.
                displayStatus(String.Empty);
                ChangeMenuEnable(true);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

            // After a cancel the loop is switched off; otherwise LoopRadar(true) reuses the image
            // just shown as frame 0 and fetches the rest.
            if (_loop)
            {
                if (_cancelUpdate)
                {
                    mnuLoop_Click(null, null);
                }
                else
                {
                    LoopRadar(true);
                }
            }
        }

        /// <summary>
        /// Resolves the position and nearest city, then requests the image; errors are thrown to
        /// UpdateRadar, which shows them.
        /// </summary>
        private void GetRadarImage(string prevLat, string prevLon, bool useCityLookup, bool updateMap)
        {
            if (_updateCancelled)
            {
                return;
            }

            string label = appSettings.GetSettingDefault("MapLocationLabel");
            string animateFlag = "0";
            // Images are requested at the current picture box size.
            _imageHeight = pictureBox1.Height;
            _imageWidth = pictureBox1.Width;

            if (useCityLookup)
            {
                if ((_ll.Latitude != 0) || (_ll.Longitude != 0))
                {
                    // Example: a previous 47.12 and a new latitude of 47.119 both format as
                    // "47.12", so when the longitude matches too, the lookup is skipped.
                    if (!((prevLat == _ll.Latitude.ToString("0.00")) && (prevLon == _ll.Longitude.ToString("0.00"))))
                    {
                        // Lookup nearest city
                        if (_cityLookupEnabled)
                        {
                            displayStatus("Looking up nearest city ...");
                            // GetNearestCity fills the place fields; the distance is then
                            // recomputed in km from the position to the geocoded city centre.
                            GeoLookup.GetNearestCity(_ll, _geowidth,
                                out _region, out _country, out _state, out _city, out _zip, out _distance);
                            // calc city lat lon                                   
                            _nearestCityPos = GeoLookup.GeoCode(_country, _city, _state, _zip);
                            _distance = PositionConvert.DistHaversine(_ll, _nearestCityPos, "km");
                        }
                    }
                }
            }

            Cursor.Current = Cursors.WaitCursor;
            displayStatus("Acquiring radar image ...");
            // Clears the shown picture and its saved file before the request, so a failed update
            // leaves no stale image.
            DeletePicture(Paths.RadarImage);

            // With no position at all, the stored place names are geocoded and the distance
            // becomes 0.
            if ((_ll.Latitude == 0) && (_ll.Longitude == 0))
            {
                _ll = GeoLookup.GeoCode(_country, _city, _state, _zip);
                _distance = 0;
            }

            // Raised when the geocoding also gives (0,0); UpdateRadar catches it and shows "Error
            // updating radar".
            if (_ll.Latitude == 0 && _ll.Longitude == 0)
            {
                throw new Exception("Unable to determine geo position.");
            } 

            CreateRadarImage();

            drawing.Image bm;

            // OSM mode: old loop frames are deleted because they no longer match, and the alpha is
            // either the stored value or a preset for the zoom width.
            if (_useOSM)
            {
                DeleteLoopPictures();
                Int32 presetAlpha;
                if (!_alphaAuto)
                {
                    presetAlpha = _alpha;
                }
                else
                {
                    presetAlpha = MapHelpers.GetPresetAlpha(_geowidth);
                }

                ri.InitializeLoopStartTime();
                _gettingImage = true;
                // Frame index 0 requests the current image; the result arrives through
                // ri_ImageCreated, which clears _gettingImage.
                ri.getRadarImageAsync(_ll, _geowidth, _imageWidth, _imageHeight, _sensor,
                    _mapType, presetAlpha, 0, _loopInterval, updateMap, _drawCity, 
                    _nearestCityPos, _city, _devId, _version, _updateTimeout, _showLegend);

                // Busy-waits while pumping messages; a cancel stops the wait and asks RadarImage
                // to stop.
                while (_gettingImage)
                {
                    Application.DoEvents();
                    if (_cancelUpdate)
                    {
                        _gettingImage = false;
                        ri.CancelUpdate();
                        MessageBox.Show("Update canceled.");
                    }
                }

                // OSM is handling the image - returning here
                return;
            }

            // Non-OSM mode fetches synchronously and passes the result straight to
            // FinishRadarUpdate.
            bm = ri.getRadarImage(_city, _state, _imageType, _geowidth, _imageWidth.ToString(), 
                _imageHeight.ToString(), animateFlag, _frameCount.ToString(), _ll.Latitude, _ll.Longitude);

            FinishRadarUpdate(bm);
        }

        /// <summary>
        /// Handles each asynchronous result. Errors or cancels are reported, adjusted for loop
        /// frames, or passed on; successes go to a layer file or the main picture; the final line
        /// releases whichever wait loop is running.
        /// </summary>
        private void ri_ImageCreated(object sender, ImageCreatedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Message) || _cancelUpdate)
            {
                if (!_cancelUpdate)
                {
                    MessageBox.Show(e.Message, "Error");
                }

                if (_updatingLoop)
                {
                    if (!_cancelUpdate)
                    {
                        // When a loop frame with index above 0 fails, the index is raised by one,
                        // capped at frameCount. The decrement in LoopRadar then brings it back
                        // to the same index. When frame 0 fails, looping is switched off.
                        if (_curLoopUpdtIx > 0) // could not get first image
                        {
                            _curLoopUpdtIx++;
                            if (_curLoopUpdtIx > _frameCount)
                            {
                                _curLoopUpdtIx = _frameCount;
                            }
                        }
                        else // could not get last image
                        {
                            mnuLoop_Click(null, null);
                        }
                    }
                }
                else
                {
                    // Outside a loop, even a failed result goes to FinishRadarUpdate, which
                    // reports a null or 1x1 image.
                    FinishRadarUpdate(e.Img);
                }
            }
            else
            {
                // A zero interval in the result keeps the current loop interval.
                if (e.LoopInt != 0)
                {
                    _loopInterval = e.LoopInt;
                }

                _noLoop = e.NoLoop;
                if (_updatingLoop) // updating layers
                {
                    // Frames are saved to the file for the index being fetched; SetImage also
                    // shows each one as it arrives.
                    SetImage(e.Img, Paths.RadarImageLayer(_curLoopUpdtIx));
                }
                else
                {
                    FinishRadarUpdate(e.Img);
                }
            }
            // Reached on every path, so the waiting loop in GetRadarImage or LoopRadar ends.
            _gettingImage = false;
        }

        /// <summary>
        /// Only raises the flag; the wait loops in UpdateRadar, GetRadarImage and LoopRadar poll
        /// it. The item is enabled only while the other menus are disabled.
        /// </summary>
        private void mnuCancel_Click(object sender, EventArgs e)
        {
            _cancelUpdate = true;
        }

        /// <summary>
        /// Updates the radar in the winform
        /// </summary>
        private void FinishRadarUpdate(drawing.Image bm)
        {
            // Does nothing when acquisition was cancelled; otherwise it shows and saves the image
            // and restarts the auto-update countdown.
            if (!_updateCancelled)
            {
                // Reads as null, or height 1 and width 1; such a placeholder is treated as no
                // image, and auto update is not restarted.
                if (bm == null || bm.Height == 1 && bm.Width == 1)
                {
                    MessageBox.Show("Could not get radar image.\nPlease try again", "Image not available");
                    return;
                }

                SetImage(bm, Paths.RadarImage);
                StartAutoUpdate();
            }
        }

        /// <summary>
        /// SetImage takes an Image yet binds to this delegate's Bitmap parameter, which delegate
        /// parameter contravariance allows.
        /// </summary>
        private delegate void SetImageCallback(drawing.Bitmap bm, string savePath);
        /// <summary>
        /// Set the current image
        /// </summary>
        private void SetImage(drawing.Image bm, string savePath)
        {
            // BeginInvoke queues the call on the UI thread and returns without waiting.
            if (pictureBox1.InvokeRequired)
            {
                pictureBox1.BeginInvoke(
                    new SetImageCallback(SetImage), new object[] { bm, savePath });
            }
            else
            {
                // The previous image is disposed before being replaced; resetting Left and Top
                // undoes any drag offset left by MouseMove.
                ClearPicture();
                pictureBox1.Left = 0;
                pictureBox1.Top = 0;
                pictureBox1.Image = bm;
                pictureBox1.Refresh();
                // Saved as JPEG after display, so the file on disk matches what is shown.
                SavePicture(bm, savePath);
            }
        }

        /// <summary>
        /// clear the image from the winform
        /// </summary>
        private void ClearPicture()
        {
            // A Bitmap loaded from a file keeps that file open, so disposing here lets
            // DeletePicture remove the file afterwards.
            if (pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
                pictureBox1.Image = null;
            }
        }

        private delegate void DisplayStatusCallback(string message);
        /// <summary>
        /// displays the message in the winform
        /// </summary>
        private void displayStatus(string text)
        {
            if (lblStatus.InvokeRequired)
            {
                lblStatus.BeginInvoke(
                    new DisplayStatusCallback(displayStatus), new object[] { text });
            }
            else
            {
                lblStatus.Text = text;
                // An empty text hides the label, so passing String.Empty clears the status bar.
                lblStatus.Visible = !string.IsNullOrEmpty(text);
                lblStatus.Refresh();
            }
        }

        private delegate void MenuEnabledCallback(bool enable);
        /// <summary>
        /// Enables / disables the menu of the winform
        /// </summary>
        private void ChangeMenuEnable(bool enable)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(
                    new MenuEnabledCallback(ChangeMenuEnable), new object[] { enable });
                return;
            }

            mnuMain.Enabled = enable;
            mnuUpdateRadar.Enabled = enable;
            mnuUpdateLocRadar.Enabled = enable;
            // Cancel is enabled exactly while the rest of the menu is disabled.
            mnuCancel.Enabled = !enable;
            mnuAuto.Enabled = enable;
        }

        private delegate void ToggleLoopMenuCallback();
        /// <summary>
        /// Flips looping. Turning it on fetches every frame fresh through LoopRadar(false); turning
        /// it off stops playback and shows layer 0 again.
        /// </summary>
        private void ToggleLoopMenu()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new ToggleLoopMenuCallback(ToggleLoopMenu));
                return;
            }

            _loop = !_loop;
            mnuLoop.Checked = _loop;
            if (_loop)
            {
                _imageHeight = pictureBox1.Height;
                _imageWidth = pictureBox1.Width;
                LoopRadar(false);
            }
            else
            {
                timer1.Enabled = false;
                // Layer 0 is the current image: LoopRadar saves it there or fetches it there
                // first.
                LoadPicture(Paths.RadarImageLayer(0));
            }
        }

        private void SavePicture(drawing.Image bitmap, string path)
        {
            ImageUtils.SaveImage(bitmap, path, drawing.Imaging.ImageFormat.Jpeg);
        }

        /// <summary>
        /// Deletes layer files 0 to _maxFrameCount - 1 that exist; missing ones are skipped.
        /// </summary>
        private void DeleteLoopPictures()
        {
            // delete all frame pictures
            for (int i = 0; i < _maxFrameCount; i++)
            {
                if (System.IO.File.Exists(Paths.RadarImageLayer(i)))
                {
                    System.IO.File.Delete(Paths.RadarImageLayer(i));
                }
            }
        }

        /// <summary>
        /// Clears the displayed picture even when the path is not the one shown, and swallows any
        /// file error.
        /// </summary>
        private void DeletePicture(string path)
        {
            try
            {
                ClearPicture();
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the file exists and loads; in OSM loop mode it also starts
        /// playback from the saved frames.
        /// </summary>
        private bool LoadPicture(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    drawing.Bitmap bm = new drawing.Bitmap(path);
                    pictureBox1.Image = bm;
                    if (_loop && _useOSM)
                    {
                        StartLoop();
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// True only for the Radar type with the OSM provider; it selects the asynchronous,
        /// file-based path in GetRadarImage and LoopRadar and the Mercator tap calculation.
        /// </summary>
        private bool _useOSM
        {
            get
            {
                return (_imageType == RadarType.Radar && _mapProvider == MapProvider.OSM);
            }
        }

        /// <summary>
        /// The clicked item's text becomes the zoom width, for example "100"; the radar reloads
        /// only if it changed, keeping the location and skipping the city lookup.
        /// </summary>
        private void mnuZoomLevel_Click(object sender, EventArgs e)
        {
            MenuItem mnu = (MenuItem)sender;
            bool zoomChanged = _geowidth != mnu.Text;
            _geowidth = mnu.Text;

            UpdateZoomMenuCheckmarks();

            if (zoomChanged)
            {
                UpdateRadar(false, false, true);
            }
        }

        /// <summary>
        /// Checks the item whose text equals _geowidth; if none matches, all stay unchecked.
        /// </summary>
        private void UpdateZoomMenuCheckmarks()
        {
            mnuZoom0.Checked = _geowidth == mnuZoom0.Text;
            mnuZoom1.Checked = _geowidth == mnuZoom1.Text;
            mnuZoom2.Checked = _geowidth == mnuZoom2.Text;
            mnuZoom3.Checked = _geowidth == mnuZoom3.Text;
            mnuZoom4.Checked = _geowidth == mnuZoom4.Text;
            mnuZoom5.Checked = _geowidth == mnuZoom5.Text;
            mnuZoom6.Checked = _geowidth == mnuZoom6.Text;
            mnuZoom7.Checked = _geowidth == mnuZoom7.Text;
            mnuZoom8.Checked = _geowidth == mnuZoom8.Text;
            mnuZoom9.Checked = _geowidth == mnuZoom9.Text;
        }

        /// <summary>
        /// Opens the GPS form in Database mode; its result is not read here, and keeping _gps set
        /// lets frmRadar_Activated bring it forward.
        /// </summary>
        private void mnuGPS_Click(object sender, EventArgs e)
        {
            try
            {
                _gps = new frmGPS(appSettings.GetSettingDefault("GPSPort"),
                    Convert.ToInt32(appSettings.GetSettingDefault("GPSBaudRate")),
                    GPSMode.Database,
                    _maximumDOPAllowed,
                    _autoAccept, _connType);
                _gps.ShowDialog();
                _gps.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error acquiring location:\n" + ex.Message, "GPS Error");
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
            finally
            {
                _gps = null;
            }
        }

        private void mnuGPSInfo_Click(object sender, EventArgs e)
        {
            // _distance is in km; for example 16.09 km shows as "10.0 mi / 16.1 kM".
            MessageBox.Show("Lat: " + _ll.LatDMS + "\nLon: " + _ll.LonDMS +
                "\nNearest City:\n" + _city + ", " + _state + "\nDistance: " + (_distance / 1.609).ToString("0.0") +
                " mi / " + _distance.ToString("0.0") + " kM", "Last Aquired Position");
        }

        private void menuExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Stops looping and saves the current state before opening settings; on OK the settings
        /// are reloaded, and the radar refreshes only if the location or zoom changed.
        /// </summary>
        private void mnuSettings_Click(object sender, EventArgs e)
        {
            bool locationChanged = false;
            bool lookupCity = false;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                if (_loop)
                {
                    mnuLoop_Click(null, null);
                }
                // Saved first so the settings dialog reads the current zoom, type and location
                // rather than older stored values.
                SaveSettings(String.Empty);
                Cursor.Current = Cursors.Default;

                _settings = new frmSettings(appSettings, _maxFrameCount);
                DialogResult r = _settings.ShowDialog();

                if (r == DialogResult.OK)
                {
                    locationChanged = _settings.LocationZoomChanged;
                    lookupCity = _settings.LookupCity;
                    LoadSettings();
                }
                _settings.Dispose();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
            finally
            {
                _settings = null;
                Cursor.Current = Cursors.Default;
            }
            // Runs after the finally block so the cursor is reset and the dialog is disposed
            // before the update starts.
            if (locationChanged)
            {
                UpdateRadar(false, lookupCity, true);
            }
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            _about = new frmAbout();
            _about.ShowDialog();
            _about.Dispose();
            _about = null;
        }

        /// <summary>
        /// Only toggles; the code also calls it with null arguments to turn looping off.
        /// </summary>
        private void mnuLoop_Click(object sender, EventArgs e)
        {
            ToggleLoopMenu();
        }

        /// <summary>
        /// Menu items are told apart only by Text: any item whose text contains "Edit" opens the
        /// editor, and the others look up their URL by name.
        /// </summary>
        private void mnuCustom_Click(object sender, EventArgs e)
        {
            try
            {
                MenuItem mnu = sender as MenuItem;
                if (mnu != null)
                {
                    if (mnu.Text.Contains("Edit"))
                    {
                        frmCustomUrls fcu = new frmCustomUrls();
                        DialogResult r = fcu.ShowDialog();
                        if (r == DialogResult.OK)
                        {
                            LoadCustomMenu();
                        }
                        fcu.Dispose();
                    }
                    else
                    {
                        // The first entry whose name matches is used, so of several entries
                        // sharing a name only the first is reachable.
                        string url = _customUrls.Where(t => t.Name == mnu.Text).Select(t => t.Url).FirstOrDefault();
                        if (String.IsNullOrEmpty(url))
                        {
                            MessageBox.Show("No URL specified for selected location.", "Error");
                        }
                        else
                        {
                            // Each placeholder tag in the stored URL is replaced with the current
                            // value. Latitude and longitude use up to 13 decimals and drop
                            // trailing zeros, with a '.' whatever the current culture.
                            url = url.Replace(CustomUrlTags.Culture, _cl.Name);
                            url = url.Replace(CustomUrlTags.Region, _region);
                            url = url.Replace(CustomUrlTags.Country, _country);
                            url = url.Replace(CustomUrlTags.State, _state);
                            url = url.Replace(CustomUrlTags.City, _city);
                            url = url.Replace(CustomUrlTags.Zip, _zip);
                            url = url.Replace(CustomUrlTags.Animate, appSettings.GetSettingDefault("Animate"));
                            url = url.Replace(CustomUrlTags.Lat, _ll.Latitude.ToString("##.############0", NumberFormatInfo.InvariantInfo));
                            url = url.Replace(CustomUrlTags.Lon, _ll.Longitude.ToString("##.############0", NumberFormatInfo.InvariantInfo));
                            url = url.Replace(CustomUrlTags.Geowidth, _geowidth);
                            url = url.Replace(CustomUrlTags.RadarType, _imageType);
                            url = url.Replace(CustomUrlTags.Height, pictureBox1.Height.ToString());
                            url = url.Replace(CustomUrlTags.Width, pictureBox1.Width.ToString());
                            url = url.Replace(CustomUrlTags.Framecount, _frameCount.ToString());
                            url = url.Replace(CustomUrlTags.Interval, _loopInterval.ToString());

                            // The default browser is launched with the filled-in URL as its
                            // argument.
                            System.Diagnostics.Process p = new System.Diagnostics.Process();
                            p.StartInfo.FileName = Misc.GetDefaultBrowserPath();
                            p.StartInfo.Arguments = url;
                            p.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reloads the stored URLs and rebuilds the submenu, one item per entry followed by
        /// "&amp;Edit".
        /// </summary>
        private void LoadCustomMenu()
        {
            _customUrls = CustomUrls.GetUrls(Paths.Custom);

            foreach (MenuItem m in mnuCustom.MenuItems)
            {
                // Handlers are detached before the items are cleared.
                m.Click -= new EventHandler(mnuCustom_Click);
            }

            mnuCustom.MenuItems.Clear();
            foreach (CustomUrlDto u in _customUrls)
            {
                MenuItem mnuNew = new MenuItem();
                mnuNew.Text = u.Name;
                mnuNew.Click += new EventHandler(mnuCustom_Click);
                mnuCustom.MenuItems.Add(mnuNew);
            }

            MenuItem mnuEdit = new MenuItem();
            mnuEdit.Text = "&Edit";
            mnuEdit.Click += new EventHandler(mnuCustom_Click);
            mnuCustom.MenuItems.Add(mnuEdit);
        }

        private delegate void StartLoopCallback();
        /// <summary>
        /// Starts frame playback at one frame per second from position 0; it also resets the
        /// interval that tap animation sets to 10 ms.
        /// </summary>
        private void StartLoop()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new StartLoopCallback(StartLoop));
                return;
            }

            _loopCnt = 0;
            _mapClicked = false;
            timer1.Interval = 1000;
            timer1.Enabled = true;
        }

        /// <summary>
        /// OSM mode fills layer files 0 to _frameCount - 1 and then starts playback; other modes
        /// show frmAnimate modally. newUpdate true means the current picture is already fresh and
        /// becomes layer 0.
        /// </summary>
        private void LoopRadar(bool newUpdate)
        {
            try
            {
                // The countdown is paused while frames load and restarted in finally.
                StopAutoUpdate();
                ChangeMenuEnable(false);
                _gettingImage = false;
                _cancelUpdate = false;

                if (_useOSM)
                {
                    _noLoop = false;
                    _updatingLoop = true;
                    Cursor.Current = Cursors.WaitCursor;
                    displayStatus("Loading frames (1 of " + _frameCount.ToString() + ")");

                    CreateRadarImage();

                    int presetAlpha;
                    if (!_alphaAuto)
                    {
                        presetAlpha = _alpha;
                    }
                    else
                    {
                        presetAlpha = MapHelpers.GetPresetAlpha(_geowidth);
                    }

                    // Kept so the interval can be restored after the frame requests, since
                    // ri_ImageCreated copies intervals from results.
                    int loopInt = _loopInterval;

                    if (newUpdate)
                    {
                        // Saves the image UpdateRadar just displayed as frame 0 instead of
                        // fetching it again.
                        SavePicture(pictureBox1.Image, Paths.RadarImageLayer(0));
                    }
                    else
                    {
                        ri.InitializeLoopStartTime();
                        _gettingImage = true;
                        _curLoopUpdtIx = 0;

                        ri.getRadarImageAsync(_ll, _geowidth, _imageWidth, _imageHeight, _sensor,
                            _mapType, presetAlpha, 0, _loopInterval, false, _drawCity, _nearestCityPos, _city, 
                            _devId, _version, _updateTimeout, _showLegend);

                        while (_gettingImage)
                        {
                            Application.DoEvents();
                            if (_cancelUpdate)
                            {
                                _gettingImage = false;
                                ri.CancelUpdate();
                            }
                        }

                        if (_cancelUpdate)
                        {
                            MessageBox.Show("Update canceled.");
                            mnuLoop_Click(null, null);
                            return;
                        }
                    }

                    // Reflects the last successful result, so either the frame 0 just fetched or
                    // the image from the preceding update.
                    if (_noLoop)
                    {
                        MessageBox.Show("Loop is not available for current location.");
                        mnuLoop_Click(null, null);
                        return;
                    }

                    // load the rest of the images
                    _curLoopUpdtIx = _frameCount - 1;
                    // Fetches frames from _frameCount - 1 down to 1. With 5 frames, index 4 shows
                    // "2 of 5" and index 1 shows "5 of 5".
                    while (_curLoopUpdtIx > 0)
                    {
                        displayStatus("Loading frames (" + (_frameCount - _curLoopUpdtIx + 1).ToString() +
                            " of " + _frameCount.ToString() + ")");
                        _gettingImage = true;

                        ri.getRadarImageAsync(_ll, _geowidth, _imageWidth, _imageHeight, _sensor,
                            _mapType, presetAlpha, _curLoopUpdtIx, _loopInterval, false, _drawCity,
                            _nearestCityPos, _city, _devId, _version, _updateTimeout, _showLegend);

                        while (_gettingImage)
                        {
                            Application.DoEvents();
                            if (_cancelUpdate)
                            {
                                _gettingImage = false;
                                ri.CancelUpdate();
                            }
                        }

                        if (_cancelUpdate)
                        {
                            MessageBox.Show("Update canceled.");
                            mnuLoop_Click(null, null);
                            return;
                        }

                        // Together with the handling in ri_ImageCreated, this moves on to the next
                        // lower frame only after a success.
                        _curLoopUpdtIx--;
                    }
                    _loopInterval = loopInt;
                    StartLoop();
                }
                else
                {
                    // Non-OSM animation is handled entirely by the modal frmAnimate.
                    _frmAnimate = new frmAnimate(_ll.Latitude, _ll.Longitude, _city, _state, _imageType, _geowidth,
                        _frameCount.ToString(), _animate ? "1" : "0");
                    _frmAnimate.ShowDialog();
                    _frmAnimate.Dispose();
                    _frmAnimate = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
            finally
            {
                // Runs after errors and cancels too, so the menus come back and the countdown
                // restarts if Auto is on.
                ChangeMenuEnable(true);
                displayStatus(String.Empty);
                StartAutoUpdate();
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Stops both timers before saving so no tick fires during shutdown; save errors are shown
        /// but closing goes ahead.
        /// </summary>
        private void frmRadar_Closing(object sender, CancelEventArgs e)
        {
            timer1.Enabled = false;
            StopAutoUpdate();
            if (_saveOnExit)
            {
                try
                {
                    SaveSettings("Saving settings ...");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving settings:\n" + ex.Message, "Error");
                    Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                }
                displayStatus(String.Empty);
            }
        }

        /// <summary>
        /// Persists zoom, type, distance (invariant format), loop flag and location, then writes a
        /// weather URL prefixed ":DEFBROWSER; " as a string value under HKLM.
        /// </summary>
        private void SaveSettings(string status)
        {
            displayStatus(status);
            appSettings.SetSetting("LastGeoWidth", _geowidth);
            appSettings.SetSetting("LastType", _imageType);
            appSettings.SetSetting("Distance", _distance.ToString(NumberFormatInfo.InvariantInfo));
            appSettings.SetSetting("Loop", _loop ? "1" : "0");

            SaveLocation();
            
            try
            {
                Misc.WriteToRegistryHKLM(
                   @"Software\Microsoft\CHome\TitaniumWeather\Page9", "SK2URL",
                   ":DEFBROWSER; " + 
                   urls.WeatherURL(_cl.Name, _region, _country, _state, _city, _zip,
                       appSettings.GetSettingDefault("Animate"),
                       _ll.Latitude, _ll.Longitude, _geowidth, _imageType),
                   Microsoft.Win32.RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                // A failed registry write is only logged, so the settings saved before it are
                // kept.
                Log.WriteExceptionLog("Saving reg key: " + ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Failures are logged and not rethrown, so callers continue their update.
        /// </summary>
        private void SaveLocation()
        {
            try
            {
                RecentLocations.SaveLocation(_region, _country, _state, _city,
                    _zip, _ll, _nearestCityPos, Paths.Locations);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog("Saving location: " + ex.Message, ex.StackTrace);
            }
        }

        private void OnAutoUpdateEvent()
        {
            if (AutoUpdateEvent != null)
            {
                AutoUpdateEvent();
            }
        }

        /// <summary>
        /// Checking only sets flags; the countdown starts at the next StartAutoUpdate, which runs
        /// after an update or loop finishes.
        /// </summary>
        private void mnuAuto_Click(Object sender, EventArgs e)
        {
            mnuAuto.Checked = !mnuAuto.Checked;

            if (!mnuAuto.Checked)
            {
                StopAutoUpdate();
                // Turning auto update off also drops the "update location too" mode, so it must be
                // chosen again for the next auto update.
                _autoUpdtWithGPS = false;
                // Unchecking restores the stored AutoAccept preference; checking forces automatic
                // acceptance.
                _autoAccept = appSettings.GetSettingDefault("AutoAccept") == "1";
            }
            else
            {
                _autoAccept = true;
            }
        }

        private delegate void UpdateRadarCallback();
        /// <summary>
        /// Runs once per timer second on the UI thread. At zero it starts an update, which stops
        /// the timer until StartAutoUpdate runs again; otherwise it shows mm:ss.
        /// </summary>
        private void frmRadar_AutoUpdateEvent()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateRadarCallback(frmRadar_AutoUpdateEvent));
                return;
            }
            _countdown--;
            if (_countdown <= 0)
            {
                UpdateRadar(_autoUpdtWithGPS, _autoUpdtWithGPS, _autoUpdtWithGPS);
            }
            else
            {
                lblCountdown.Visible = true;
                // Example: 899 seconds shows "14:59".
                lblCountdown.Text = (_countdown / 60).ToString("00") + ":" + (_countdown % 60).ToString("00");
                lblCountdown.Refresh();
            }
        }

        /// <summary>
        /// Does nothing unless Auto is checked. Each call resets the countdown, for example 15
        /// minutes to 900 seconds, and starts ticking every second.
        /// </summary>
        private void StartAutoUpdate()
        {
            if (mnuAuto.Checked)
            {
                _countdown = _autoUpdtInterval * 60;
                if (_autoUpdtTimer == null)
                {
                    System.Threading.TimerCallback tc = new System.Threading.TimerCallback(ProcessTimerEvent);
                    // A due time of -1 creates the timer stopped; Change then starts it.
                    _autoUpdtTimer = new System.Threading.Timer(tc, null, -1, -1);
                }
                _autoUpdtTimer.Change(1000, 1000);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, which is why the handler marshals to the UI thread.
        /// </summary>
        private void ProcessTimerEvent(Object obj)
        {
            OnAutoUpdateEvent();
        }

        /// <summary>
        /// Pauses the timer without resetting _countdown; StartAutoUpdate sets it again.
        /// </summary>
        private void StopAutoUpdate()
        {
            lblCountdown.Visible = false;
            if (_autoUpdtTimer != null)
            {
                _autoUpdtTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Shared timer with two roles: while a tap is being shown it animates the marker,
        /// otherwise it shows the next loop frame.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (_mapClicked)
            {
                _tickCnt++;
                pictureBox1.Refresh();
                // After 7 ticks the timer stops itself, which ends the wait loop in
                // GetRadarForClickedLocation.
                if (_tickCnt > 6)
                {
                    timer1.Enabled = false;
                    _tickCnt = 0;
                    _mapClicked = false;
                }
                return;
            }

            if (_loopCnt == _frameCount)
            {
                _loopCnt = 0;
            }

            // Plays the highest index first and layer 0 last; with 5 frames, _loopCnt 0 to 4 shows
            // layers 4, 3, 2, 1, 0. A missing file is skipped but still counts.
            string path = Paths.RadarImageLayer(_frameCount - _loopCnt - 1);
            if (System.IO.File.Exists(path))
            {
                drawing.Bitmap bm = new drawing.Bitmap(path);
                if (pictureBox1.Image != null)
                {
                   pictureBox1.Image.Dispose();
                   pictureBox1.Image = null;
                }

                // Draw frame #
                string frames = "-";
                // Builds one dash per frame and marks the current position, so 5 frames at
                // _loopCnt 2 gives "--+--".
                for (int i=0; i<_frameCount-1; i++)
                {
                    frames += "-";
                }
                char[] arr = frames.ToCharArray();
                arr[_loopCnt] = '+';
                frames = new string(arr);

                drawing.Graphics g = drawing.Graphics.FromImage(bm);
                drawing.SolidBrush fontBrush = new System.Drawing.SolidBrush(drawing.Color.Black);
                drawing.SolidBrush fillBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(192, 224, 255));
                using (drawing.Font font = new System.Drawing.Font("Arial", 6, System.Drawing.FontStyle.Bold))
                {
                    float w = g.MeasureString(frames, font).Width;
                    float h = g.MeasureString(frames, font).Height;
                    // A box in the form's background colour, padded 4 px each side, is centred at
                    // the top behind the indicator.
                    g.FillRectangle(fillBrush, (int)((bm.Width / 2) - (w / 2) - 4), 4, (int)(w + 8), (int)(h - 6));
                    g.DrawString(frames, font, fontBrush, ((bm.Width / 2) - (w / 2)), 0);
                }

                fontBrush.Dispose();
                fillBrush.Dispose();
                g.Dispose();

                pictureBox1.Image = bm;
                pictureBox1.Refresh();
            }
            _loopCnt++;
        }

        /// <summary>
        /// Whenever the main form is activated, it brings forward the first open child dialog,
        /// checked in this order: GPS, settings, about, animate, first run.
        /// </summary>
        private void frmRadar_Activated(object sender, EventArgs e)
        {
            if (_gps != null)
            {
                _gps.Activate();
            }
            else if (_settings != null)
            {
                _settings.Activate();
            }
            else if (_about != null)
            {
                _about.Activate();
            }
            else if (_frmAnimate != null)
            {
                _frmAnimate.Activate();
            }
            else if (_fst != null)
            {
                _fst.Activate();
            }
        }

        /// <summary>
        /// Draws a red circle of radius _tickCnt with crosshair lines at the tap point; at _tickCnt
        /// 3 and tap (100,50) the circle's box is 6x6 at (97,47).
        /// </summary>
        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {
            if (_tickCnt > 0)
            {
                drawing.Graphics g = e.Graphics;
                drawing.Pen myPen = new drawing.Pen(drawing.Color.Red, 2);
                g.DrawEllipse(myPen, (_tapX - _tickCnt), (_tapY - _tickCnt), (_tickCnt * 2), (_tickCnt * 2));
                g.DrawLine(myPen, (_tapX - _tickCnt) - 3, (_tapY) + 1, (_tapX + _tickCnt) + 4, (_tapY) + 1);
                g.DrawLine(myPen, (_tapX) + 1, (_tapY - _tickCnt) - 3, (_tapX) + 1, (_tapY + _tickCnt) + 4);
                myPen.Dispose();
            }
        }

        /// <summary>
        /// Runs only when map taps are allowed and no image is being fetched. It plays the marker
        /// animation, moves the position by the tap offset and updates with the city lookup but
        /// without GPS.
        /// </summary>
        private void GetRadarForClickedLocation()
        {
            if (_clickable && !_gettingImage)
            {
                _tickCnt = 0;
                _mapClicked = true;
                // Reusing timer1 at 10 ms also stops loop playback; with _mapClicked set, ticks
                // only advance the marker.
                timer1.Enabled = false;
                timer1.Interval = 10;
                timer1.Enabled = true;
                // Pumps messages until timer1_Tick disables the timer after 7 ticks.
                while (timer1.Enabled)
                {
                    Application.DoEvents();
                }

                if (_ll.Longitude == 0 && _ll.Latitude == 0)
                {
                    MessageBox.Show("Current location is not set.\nPlease update your gps location.", "No location");
                    pictureBox1.Refresh();   
                    return;
                }

                // The position before the tap is recorded, so the city lookup runs when the tap
                // moves it at two decimals.
                _prevLat = _ll.Latitude.ToString("0.00");
                _prevLon = _ll.Longitude.ToString("0.00");

                SaveLocation();

                CalculateNewPosition(_useOSM);

                UpdateRadar(false, true, true);
            }
        }

        /// <summary>
        /// The down point is stored relative to where the box sits, so a drag can be measured after
        /// the box has moved.
        /// </summary>
        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                _downX = e.X + pictureBox1.Left;
                _downY = e.Y + pictureBox1.Top;

                _startX = pictureBox1.Left;
                _startY = pictureBox1.Top;
            }
        }

        /// <summary>
        /// A release after the box moved more than 10 px counts as a drag; otherwise it counts as a
        /// tap if it is more than 5 px from the previous tap point.
        /// </summary>
        private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                int xMoved = _startX - pictureBox1.Left;
                int yMoved = _startY - pictureBox1.Top;
                if (Math.Abs(xMoved) > 10 || Math.Abs(yMoved) > 10)
                {
                    // The target is the point that was under the centre before the drag: with
                    // width 240 and Left moved to 30, xMoved is -30 and _tapX is 90.
                    _tapX = (pictureBox1.Width / 2) + xMoved;
                    _tapY = (pictureBox1.Height / 2) + yMoved;
                    GetRadarForClickedLocation();
                }
                else if (Math.Abs(_tapX - e.X) > 5 || Math.Abs(_tapY - e.Y) > 5)
                {
                    _tapX = e.X;
                    _tapY = e.Y;
                    GetRadarForClickedLocation();
                }
            }
        }

        /// <summary>
        /// While the left button is held, the box is shifted by the pointer's distance from the
        /// down point once it passes 10 px on either axis; with the box at 0, pressing at (50,50)
        /// and moving to (65,50) shifts it 15 px right.
        /// </summary>
        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            if (_clickable && !_gettingImage)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    int xx = e.X - _downX;
                    int yy = e.Y - _downY;
                    if (Math.Abs(xx) > 10 || Math.Abs(yy) > 10)
                    {
                        pictureBox1.Left += xx;
                        pictureBox1.Top += yy;
                    }
                }
            }
        }

        /// <summary>
        /// Moves _ll by the tap's offset from the picture box centre, in Mercator pixels for OSM
        /// and through MapProjection in metres otherwise.
        /// </summary>
        private void CalculateNewPosition(bool mercator) // used for tap navigation to calc distance of tap
        {
            if (mercator)
            {
                // Example: a tap at (150,134) in a 240x268 box gives dx 30 and dy 0.
                int cx = pictureBox1.Width / 2;
                int cy = pictureBox1.Height / 2;
                int dx = _tapX - cx;
                int dy = _tapY - cy;
                // The zoom level comes from the geowidth; the position is converted to pixels,
                // shifted by the offset and converted back.
                MercatorCS merc = new MercatorCS(MapHelpers.GetMapZoomLevel(_geowidth));
                int xx = merc.lonToX(_ll.Longitude);
                int yy = merc.latToY(_ll.Latitude);
                double lon = merc.xToLon(xx + dx);
                double lat = merc.yToLat(yy + dy);
                _ll = new Position(lat, lon);
            }
            else
            {
                int cx = pictureBox1.Width / 2;
                int cy = pictureBox1.Height / 2;
                // _geowidth is spread over the image width, or the box's, which images are asked
                // for at, when none is shown. 100 over 240 px gives about 0.417 per pixel, so a 24
                // px offset is 10 units, and times 1609 (metres per mile) is 16090 m.
                double milesPerPixel = double.Parse(_geowidth, NumberFormatInfo.InvariantInfo) / (pictureBox1.Image != null ? pictureBox1.Image.Width : pictureBox1.Width);
                double mx = (_tapX - cx) * milesPerPixel * 1609;
                double my = (_tapY - cy) * milesPerPixel * 1609;
                MapProjection mp = new MapProjection();
                PointD p = mp.Project(new PointD(_ll.Longitude, _ll.Latitude));
                
                PointD dp = new PointD();
                dp.X = p.X + mx;
                // Screen y grows downward, so the y offset is subtracted from the projected Y; X
                // carries longitude and Y latitude.
                dp.Y = p.Y - my;
                dp = mp.Deproject(dp);
                _ll = new Position(dp.Y, dp.X);
            }
        }
    }
}
