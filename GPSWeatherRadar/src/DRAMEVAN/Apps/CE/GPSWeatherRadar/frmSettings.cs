/*
 * Runs a tabbed settings dialog. The constructor copies each value from the AppSettings it is
 * given into the controls, and frmSettings_Closing writes them back only after OK has set
 * _saveOnExit. On the Location tab, lat/lon and city fields are filled from a recent-locations
 * list, from a geographic lookup or by typing. _lookedUp tracks whether the last lookup still
 * matches the coordinates and is exposed through LookupCity. SaveLocation stores the location and
 * compares lat, lon and zoom with a snapshot taken in the constructor to set LocationZoomChanged.
 * Focus handlers raise the soft input panel, shrink panel1 and scroll the focused field into view,
 * while checkbox and radio handlers keep dependent controls enabled or disabled.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    /// <summary>
    /// The form edits the AppSettings passed to its constructor directly. Most values are written
    /// only in frmSettings_Closing, but activation writes the key and email as soon as it succeeds.
    /// </summary>
    public class frmSettings : Form
    {
        /// <summary>
        /// Holds inputPanel1, which is created with this container, so Dispose releases it together
        /// with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem mnuOK;
        private System.Windows.Forms.MenuItem mnuCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbPort;
        private System.Windows.Forms.ComboBox cmbBaud;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtMinHDOP;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox txtCity;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox txtState;
        private System.Windows.Forms.TextBox txtCountry;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox txtZip;
        private System.Windows.Forms.Label label9;
        /// <summary>
        /// Its EnabledChanged event drives the resizing of panel1. The focus handlers switch it on
        /// and off.
        /// </summary>
        private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
        /// <summary>
        /// Hosts the tab control and is the area resized around the soft keyboard. Its Height is
        /// the limit that the focus handlers compare a field's bottom edge against.
        /// </summary>
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox chkAnimate;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TextBox txtLon;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtLat;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.TextBox txtLogSize;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.RadioButton rbMSFT;
        private System.Windows.Forms.RadioButton rbRaw;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.NumericUpDown numFrames;
        private System.Windows.Forms.CheckBox chkLookup;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.CheckBox chkUseGPS;
        private System.Windows.Forms.CheckBox chkAutoAccept;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ComboBox cmbRecent;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.CheckBox chkClickable;
        private System.Windows.Forms.ComboBox cmbMapType;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.TrackBar trkAlpha;
        private System.Windows.Forms.Label lblAlpha;
        private System.Windows.Forms.RadioButton rbGoogle;
        private System.Windows.Forms.RadioButton rbAccu;
        private System.Windows.Forms.RadioButton rbTranspManual;
        private System.Windows.Forms.RadioButton rbTranspAuto;
        private System.Windows.Forms.Panel pnlGoogle;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.NumericUpDown numInterval;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.ComboBox cmbZoom;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox txtCityLon;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.TextBox txtCityLat;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Button btnLookup;
        /// <summary>
        /// A ComboBox despite its prefix. Only its Text is read and saved, so a region typed by
        /// hand is stored as it is.
        /// </summary>
        private System.Windows.Forms.ComboBox txtRegion;
        private System.Windows.Forms.Panel pnlActivate;
        private System.Windows.Forms.TextBox txtKey;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.TextBox txtEmail;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.Button butActivate;
        private System.Windows.Forms.TextBox txtTimeout;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.CheckBox chkDisplayCity;
        private System.Windows.Forms.CheckBox chkLegend;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.NumericUpDown numAutoUpdtInt;
        private System.Windows.Forms.CheckBox chkShowGps;

        /// <summary>
        /// Set only by the OK menu item. Closing checks it, so a Cancel or any other close writes
        /// nothing back from the controls.
        /// </summary>
        private bool _saveOnExit = false;
        /// <summary>
        /// Stays false until SaveLocation runs to its end.
        /// </summary>
        private bool _locationZoomChanged = false;
        /// <summary>
        /// Concatenated lat, lon and zoom text captured in the constructor, then compared with the
        /// same concatenation in SaveLocation.
        /// </summary>
        private string _originalLocationZoom = null;
        /// <summary>
        /// Every read in the constructor and every write on close or activation goes through this
        /// object.
        /// </summary>
        private AppSettings appSettings = null;
        /// <summary>
        /// Upper bound for the layer loop in btnClear_Click. A value of 0 deletes no layer files,
        /// only the map and combined images.
        /// </summary>
        private int _maxFrameCount = 0;
        /// <summary>
        /// Set true by a successful lookup or a recent-location pick. Set false by a keystroke in
        /// lat or lon, by a failed lookup, or by a lookup with no input.
        /// </summary>
        private bool _lookedUp = false;

        /// <summary>
        /// Get if location(zoom) is changed
        /// </summary>
        public bool LocationZoomChanged
        {
            get { return _locationZoomChanged; }
        }

        /// <summary>
        /// Get if need to lookup city
        /// </summary>
        public bool LookupCity
        {
            // A lookup is still needed unless a lookup or recent-location pick has succeeded since
            // the last lat/lon keystroke and a city name is present.
            get 
            {
                // For example, if the user looks up a city and then clears the city box, this
                // still returns true.
                return (_lookedUp == false) || (string.IsNullOrEmpty(txtCity.Text));
            }
        }

        /// <summary>
        /// maxFrameCount is kept only for clearing cached radar layers. Stored values that do not
        /// parse make the constructor throw. FrameCount must lie within 1 to 10, LoopInterval and
        /// AutoUpdtInt within 5 to 60, and Alpha within 0 to 255, matching the designer ranges.
        /// </summary>
        public frmSettings(AppSettings settings, int maxFrameCount)
        {
            // Must run first, because every control field is null until it does. It also wires the
            // handlers, so each assignment below that changes a control's value runs that
            // control's handler.
            InitializeComponent();
            _maxFrameCount = maxFrameCount;

            // The items are GMapType values rather than strings. The designer hides this combo and
            // its label.
            cmbMapType.Items.Add(GMapType.Terrain);
            cmbMapType.Items.Add(GMapType.Mobile);
            cmbMapType.Items.Add(GMapType.Roadmap);
            this.appSettings = settings;
            // Flags are stored as "1" or "0". Any value other than "1" leaves the box unchecked.
            this.chkLookup.Checked = appSettings.GetSettingDefault("LookupCity") == "1";
            this.chkAutoAccept.Checked = appSettings.GetSettingDefault("AutoAccept") == "1";
            this.chkAnimate.Checked = appSettings.GetSettingDefault("Animate") == "1";
            this.chkClickable.Checked = appSettings.GetSettingDefault("MapClickable") == "1";
            this.chkUseGPS.Checked = appSettings.GetSettingDefault("UseGPS") == "1";

            cmbPort.Text = appSettings.GetSettingDefault("GPSPort");
            cmbBaud.Text = appSettings.GetSettingDefault("GPSBaudRate");
            // The stored MinHDOP is scaled by 6 for display. For example, a stored "2.5" shows as
            // 15. This is read with invariant formatting because it is saved that way on close.
            // Keep the factor in step with the divide in frmSettings_Closing.
            double dMinHDOP = Double.Parse(appSettings.GetSettingDefault("MinHDOP"), System.Globalization.NumberFormatInfo.InvariantInfo) * 6;
            txtMinHDOP.Text = dMinHDOP.ToString();
            txtLogSize.Text = appSettings.GetSettingDefault("MaxLogSize");
            numFrames.Value = Decimal.Parse(appSettings.GetSettingDefault("FrameCount"), System.Globalization.CultureInfo.CurrentUICulture);
            numInterval.Value = Decimal.Parse(appSettings.GetSettingDefault("LoopInterval"), System.Globalization.CultureInfo.CurrentUICulture);
            // The stored text is compared with the enum's name, so any value other than RAW
            // selects the MSFT button.
            this.rbRaw.Checked = appSettings.GetSettingDefault("GpsConnect") == GPSConnect.RAW.ToString();
            this.rbMSFT.Checked = !this.rbRaw.Checked;

            // The zoom stays text both ways with no numeric parse, so whatever is in the box is
            // saved back as LastGeoWidth.
            cmbZoom.Text = appSettings.GetSettingDefault("LastGeoWidth");

            // load recent locations
            DataView dv = RecentLocations.GetLocations(Paths.Locations);
            // Binding can select the first row, which runs cmbRecent_SelectedIndexChanged. That
            // fills the location boxes and sets _lookedUp before the snapshot below.
            LoadLocations(dv);

            // This snapshot is taken after the recent-location data source is bound and is
            // compared on save. Any change to lat, lon or zoom text, including a change in
            // formatting only, sets LocationZoomChanged.
            _originalLocationZoom = txtLat.Text + txtLon.Text + cmbZoom.Text;

            // Convert.ToInt32 throws on non-numeric text. Changing the track bar also runs
            // trkAlpha_ValueChanged, which updates lblAlpha.
            trkAlpha.Value = Convert.ToInt32(appSettings.GetSettingDefault("Alpha"));
            // Both buttons are set explicitly so that exactly one ends up checked even when the
            // first assignment changes nothing. rbTranspAuto_CheckedChanged then enables the track
            // bar only for manual mode.
            this.rbTranspAuto.Checked = appSettings.GetSettingDefault("AlphaAuto") == "1";
            this.rbTranspManual.Checked = !this.rbTranspAuto.Checked;
            // Any stored provider other than MapProvider.OSM selects rbAccu, and its
            // CheckedChanged handler disables pnlGoogle.
            this.rbGoogle.Checked = appSettings.GetSettingDefault("MapProv") == MapProvider.OSM;
            this.rbAccu.Checked = !this.rbGoogle.Checked;
            // Set here as well as in rbGoogle_CheckedChanged, so numInterval matches the selection
            // even if no change event fired for rbGoogle.
            this.numInterval.Enabled = this.rbGoogle.Checked;

            // The designer starts with every GPS control enabled, and setting Checked to false
            // when it already is raises no event. This call makes sure the controls are disabled
            // to match.
            if (!this.chkUseGPS.Checked)
            {
                // The handler reads only chkUseGPS.Checked, so null sender and arguments are
                // harmless.
                chkUseGPS_CheckStateChanged(null, null); // emulate state change
            }

            // The activation panel is shown only when setting "ae" is "1".
            this.pnlActivate.Visible = (appSettings.GetSettingDefault("ae") == "1");
            // The fallback is the default key, so an unset licence compares equal to it below and
            // leaves the activation fields empty.
            string key = appSettings.GetSettingDefault("lic", Misc.DfltKey());
            // Email and key are prefilled only when a key other than the default has been stored.
            if (key != Misc.DfltKey())
            {
                txtKey.Text = key;
                txtEmail.Text = appSettings.GetSettingDefault("em");
            }

            // Read and saved as plain text with no parse. "120000" is used only when nothing is
            // stored.
            txtTimeout.Text = appSettings.GetSettingDefault("Timeout", "120000");
            // This must come before the call below. Otherwise a stored "1" would re-check the city
            // option after lookup had been found off.
            this.chkDisplayCity.Checked = appSettings.GetSettingDefault("DisplayCity", "1") == "1";
            // Setting an unchecked lookup to false raises no event, so the city option is cleared
            // and locked to match here.
            chkLookup_CheckStateChanged(null, null); // emulate state change
            this.chkLegend.Checked = appSettings.GetSettingDefault("ShowLegend", "1") == "1";
            // Parsed with the UI culture. "15" is used only when nothing is stored.
            this.numAutoUpdtInt.Value = Decimal.Parse(appSettings.GetSettingDefault("AutoUpdtInt", "15"), System.Globalization.CultureInfo.CurrentUICulture);
            this.chkShowGps.Checked = appSettings.GetSettingDefault("ShowGpsDetails", "1") == "1";
        }

        /// <summary>
        /// Disposing components releases inputPanel1 before the base form releases its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds four tabs (Location, GPS, Map, Misc) inside panel1 and wires every handler.
        /// Several events share one handler: OK and Cancel, the two provider buttons, the two
        /// transparency buttons, and the focus events of the text boxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSettings));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuOK = new System.Windows.Forms.MenuItem();
            this.mnuCancel = new System.Windows.Forms.MenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbPort = new System.Windows.Forms.ComboBox();
            this.cmbBaud = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtMinHDOP = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.txtCity = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.txtState = new System.Windows.Forms.TextBox();
            this.txtCountry = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.txtZip = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.txtRegion = new System.Windows.Forms.ComboBox();
            this.btnLookup = new System.Windows.Forms.Button();
            this.txtCityLon = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.txtCityLat = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.btnDelete = new System.Windows.Forms.Button();
            this.label16 = new System.Windows.Forms.Label();
            this.cmbRecent = new System.Windows.Forms.ComboBox();
            this.txtLon = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtLat = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.label15 = new System.Windows.Forms.Label();
            this.chkUseGPS = new System.Windows.Forms.CheckBox();
            this.label13 = new System.Windows.Forms.Label();
            this.rbMSFT = new System.Windows.Forms.RadioButton();
            this.rbRaw = new System.Windows.Forms.RadioButton();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.cmbZoom = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.btnClear = new System.Windows.Forms.Button();
            this.pnlGoogle = new System.Windows.Forms.Panel();
            this.rbTranspAuto = new System.Windows.Forms.RadioButton();
            this.rbTranspManual = new System.Windows.Forms.RadioButton();
            this.trkAlpha = new System.Windows.Forms.TrackBar();
            this.lblAlpha = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.cmbMapType = new System.Windows.Forms.ComboBox();
            this.label19 = new System.Windows.Forms.Label();
            this.rbGoogle = new System.Windows.Forms.RadioButton();
            this.rbAccu = new System.Windows.Forms.RadioButton();
            this.chkClickable = new System.Windows.Forms.CheckBox();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.label26 = new System.Windows.Forms.Label();
            this.numAutoUpdtInt = new System.Windows.Forms.NumericUpDown();
            this.chkLegend = new System.Windows.Forms.CheckBox();
            this.chkDisplayCity = new System.Windows.Forms.CheckBox();
            this.txtTimeout = new System.Windows.Forms.TextBox();
            this.label25 = new System.Windows.Forms.Label();
            this.pnlActivate = new System.Windows.Forms.Panel();
            this.butActivate = new System.Windows.Forms.Button();
            this.txtKey = new System.Windows.Forms.TextBox();
            this.label24 = new System.Windows.Forms.Label();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.label23 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.numInterval = new System.Windows.Forms.NumericUpDown();
            this.chkAutoAccept = new System.Windows.Forms.CheckBox();
            this.chkLookup = new System.Windows.Forms.CheckBox();
            this.label14 = new System.Windows.Forms.Label();
            this.numFrames = new System.Windows.Forms.NumericUpDown();
            this.txtLogSize = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.chkAnimate = new System.Windows.Forms.CheckBox();
            this.chkShowGps = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.pnlGoogle.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.pnlActivate.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuOK);
            this.mainMenu1.MenuItems.Add(this.mnuCancel);
            // 
            // mnuOK
            // 
            this.mnuOK.Text = "OK";
            this.mnuOK.Click += new System.EventHandler(this.mnuOKCancel_Click);
            // 
            // mnuCancel
            // 
            this.mnuCancel.Text = "Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuOKCancel_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(5, 135);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 18);
            this.label1.Text = "Region Code:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(23, 66);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(63, 18);
            this.label2.Text = "GPS Port:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // cmbPort
            // 
            this.cmbPort.Items.Add("COM1");
            this.cmbPort.Items.Add("COM2");
            this.cmbPort.Items.Add("COM3");
            this.cmbPort.Items.Add("COM4");
            this.cmbPort.Items.Add("COM5");
            this.cmbPort.Items.Add("COM6");
            this.cmbPort.Items.Add("COM7");
            this.cmbPort.Items.Add("COM8");
            this.cmbPort.Items.Add("COM9");
            this.cmbPort.Location = new System.Drawing.Point(88, 62);
            this.cmbPort.Name = "cmbPort";
            this.cmbPort.Size = new System.Drawing.Size(107, 22);
            this.cmbPort.TabIndex = 1;
            // 
            // cmbBaud
            // 
            this.cmbBaud.Items.Add("4800");
            this.cmbBaud.Items.Add("9600");
            this.cmbBaud.Items.Add("19200");
            this.cmbBaud.Items.Add("28800");
            this.cmbBaud.Items.Add("33600");
            this.cmbBaud.Items.Add("38400");
            this.cmbBaud.Items.Add("57600");
            this.cmbBaud.Items.Add("115200");
            this.cmbBaud.Location = new System.Drawing.Point(88, 90);
            this.cmbBaud.Name = "cmbBaud";
            this.cmbBaud.Size = new System.Drawing.Size(107, 22);
            this.cmbBaud.TabIndex = 2;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(23, 94);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(63, 18);
            this.label3.Text = "Baud rate:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtMinHDOP
            // 
            this.txtMinHDOP.Location = new System.Drawing.Point(125, 116);
            this.txtMinHDOP.Name = "txtMinHDOP";
            this.txtMinHDOP.Size = new System.Drawing.Size(70, 21);
            this.txtMinHDOP.TabIndex = 3;
            this.txtMinHDOP.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtMinHDOP.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(19, 119);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(101, 18);
            this.label5.Text = "Min precision (M):";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtCity
            // 
            this.txtCity.Location = new System.Drawing.Point(50, 182);
            this.txtCity.Name = "txtCity";
            this.txtCity.Size = new System.Drawing.Size(163, 21);
            this.txtCity.TabIndex = 7;
            this.txtCity.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtCity.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(13, 182);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(35, 18);
            this.label6.Text = "City:";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(6, 211);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(42, 18);
            this.label7.Text = "State:";
            this.label7.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtState
            // 
            this.txtState.Location = new System.Drawing.Point(50, 208);
            this.txtState.Name = "txtState";
            this.txtState.Size = new System.Drawing.Size(163, 21);
            this.txtState.TabIndex = 8;
            this.txtState.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtState.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // txtCountry
            // 
            this.txtCountry.Location = new System.Drawing.Point(100, 157);
            this.txtCountry.Name = "txtCountry";
            this.txtCountry.Size = new System.Drawing.Size(85, 21);
            this.txtCountry.TabIndex = 6;
            this.txtCountry.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtCountry.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(5, 159);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(89, 18);
            this.label8.Text = "Country Code:";
            this.label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtZip
            // 
            this.txtZip.Location = new System.Drawing.Point(102, 232);
            this.txtZip.Name = "txtZip";
            this.txtZip.Size = new System.Drawing.Size(85, 21);
            this.txtZip.TabIndex = 9;
            this.txtZip.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtZip.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(7, 234);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(89, 18);
            this.label9.Text = "Postal Code:";
            this.label9.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // inputPanel1
            // 
            this.inputPanel1.EnabledChanged += new System.EventHandler(this.inputPanel1_EnabledChanged);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.tabControl1);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(240, 267);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(240, 267);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.AutoScroll = true;
            this.tabPage1.Controls.Add(this.txtRegion);
            this.tabPage1.Controls.Add(this.btnLookup);
            this.tabPage1.Controls.Add(this.txtCityLon);
            this.tabPage1.Controls.Add(this.label21);
            this.tabPage1.Controls.Add(this.txtCityLat);
            this.tabPage1.Controls.Add(this.label22);
            this.tabPage1.Controls.Add(this.label20);
            this.tabPage1.Controls.Add(this.btnDelete);
            this.tabPage1.Controls.Add(this.label16);
            this.tabPage1.Controls.Add(this.cmbRecent);
            this.tabPage1.Controls.Add(this.txtLon);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Controls.Add(this.txtLat);
            this.tabPage1.Controls.Add(this.label10);
            this.tabPage1.Controls.Add(this.txtState);
            this.tabPage1.Controls.Add(this.label7);
            this.tabPage1.Controls.Add(this.txtCity);
            this.tabPage1.Controls.Add(this.txtCountry);
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this.txtZip);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this.label8);
            this.tabPage1.Controls.Add(this.label9);
            this.tabPage1.Location = new System.Drawing.Point(0, 0);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(240, 244);
            this.tabPage1.Text = "Location";
            // 
            // txtRegion
            // 
            this.txtRegion.Items.Add("NAM");
            this.txtRegion.Items.Add("EUR");
            this.txtRegion.Items.Add("ASI");
            this.txtRegion.Items.Add("AFR");
            this.txtRegion.Items.Add("OCN");
            this.txtRegion.Items.Add("SAM");
            this.txtRegion.Items.Add("CAC");
            this.txtRegion.Items.Add("MEA");
            this.txtRegion.Items.Add("ANT");
            this.txtRegion.Items.Add("ARC");
            this.txtRegion.Location = new System.Drawing.Point(100, 131);
            this.txtRegion.Name = "txtRegion";
            this.txtRegion.Size = new System.Drawing.Size(85, 22);
            this.txtRegion.TabIndex = 23;
            // 
            // btnLookup
            // 
            this.btnLookup.Location = new System.Drawing.Point(153, 110);
            this.btnLookup.Name = "btnLookup";
            this.btnLookup.Size = new System.Drawing.Size(60, 18);
            this.btnLookup.TabIndex = 4;
            this.btnLookup.Text = "Look up";
            this.btnLookup.Click += new System.EventHandler(this.btnLookup_Click);
            // 
            // txtCityLon
            // 
            this.txtCityLon.Location = new System.Drawing.Point(82, 284);
            this.txtCityLon.Name = "txtCityLon";
            this.txtCityLon.Size = new System.Drawing.Size(131, 21);
            this.txtCityLon.TabIndex = 11;
            this.txtCityLon.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtCityLon.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label21
            // 
            this.label21.Location = new System.Drawing.Point(7, 287);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(70, 18);
            this.label21.Text = "City Long:";
            this.label21.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtCityLat
            // 
            this.txtCityLat.Location = new System.Drawing.Point(82, 258);
            this.txtCityLat.Name = "txtCityLat";
            this.txtCityLat.Size = new System.Drawing.Size(131, 21);
            this.txtCityLat.TabIndex = 10;
            this.txtCityLat.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtCityLat.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label22
            // 
            this.label22.Location = new System.Drawing.Point(13, 258);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(63, 18);
            this.label22.Text = "City Lat:";
            this.label22.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label20
            // 
            this.label20.Location = new System.Drawing.Point(8, 110);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(86, 18);
            this.label20.Text = "Nearest city:";
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(153, 3);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(60, 18);
            this.btnDelete.TabIndex = 0;
            this.btnDelete.Text = "Delete";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(8, 3);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(112, 18);
            this.label16.Text = "Recent Locations:";
            // 
            // cmbRecent
            // 
            this.cmbRecent.Location = new System.Drawing.Point(13, 25);
            this.cmbRecent.Name = "cmbRecent";
            this.cmbRecent.Size = new System.Drawing.Size(200, 22);
            this.cmbRecent.TabIndex = 1;
            this.cmbRecent.SelectedIndexChanged += new System.EventHandler(this.cmbRecent_SelectedIndexChanged);
            // 
            // txtLon
            // 
            this.txtLon.Location = new System.Drawing.Point(50, 79);
            this.txtLon.Name = "txtLon";
            this.txtLon.Size = new System.Drawing.Size(163, 21);
            this.txtLon.TabIndex = 3;
            this.txtLon.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtLon.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtLatLon_KeyPress);
            this.txtLon.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(6, 82);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(42, 18);
            this.label4.Text = "Long:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtLat
            // 
            this.txtLat.Location = new System.Drawing.Point(50, 53);
            this.txtLat.Name = "txtLat";
            this.txtLat.Size = new System.Drawing.Size(163, 21);
            this.txtLat.TabIndex = 2;
            this.txtLat.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtLat.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtLatLon_KeyPress);
            this.txtLat.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(13, 53);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(35, 18);
            this.label10.Text = "Lat:";
            this.label10.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // tabPage2
            // 
            this.tabPage2.AutoScroll = true;
            this.tabPage2.Controls.Add(this.chkShowGps);
            this.tabPage2.Controls.Add(this.label15);
            this.tabPage2.Controls.Add(this.chkUseGPS);
            this.tabPage2.Controls.Add(this.label13);
            this.tabPage2.Controls.Add(this.rbMSFT);
            this.tabPage2.Controls.Add(this.rbRaw);
            this.tabPage2.Controls.Add(this.cmbPort);
            this.tabPage2.Controls.Add(this.cmbBaud);
            this.tabPage2.Controls.Add(this.label2);
            this.tabPage2.Controls.Add(this.txtMinHDOP);
            this.tabPage2.Controls.Add(this.label5);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Location = new System.Drawing.Point(0, 0);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(240, 244);
            this.tabPage2.Text = "GPS";
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(25, 29);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(194, 31);
            this.label15.Text = "If unchecked, will try to determine location by cell towers";
            // 
            // chkUseGPS
            // 
            this.chkUseGPS.Location = new System.Drawing.Point(6, 6);
            this.chkUseGPS.Name = "chkUseGPS";
            this.chkUseGPS.Size = new System.Drawing.Size(100, 20);
            this.chkUseGPS.TabIndex = 0;
            this.chkUseGPS.Text = "Use GPS";
            this.chkUseGPS.CheckStateChanged += new System.EventHandler(this.chkUseGPS_CheckStateChanged);
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(11, 147);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(92, 18);
            this.label13.Text = "Connect using:";
            this.label13.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // rbMSFT
            // 
            this.rbMSFT.Location = new System.Drawing.Point(51, 192);
            this.rbMSFT.Name = "rbMSFT";
            this.rbMSFT.Size = new System.Drawing.Size(100, 20);
            this.rbMSFT.TabIndex = 5;
            this.rbMSFT.TabStop = false;
            this.rbMSFT.Text = "MSFT API";
            // 
            // rbRaw
            // 
            this.rbRaw.Checked = true;
            this.rbRaw.Location = new System.Drawing.Point(51, 166);
            this.rbRaw.Name = "rbRaw";
            this.rbRaw.Size = new System.Drawing.Size(100, 20);
            this.rbRaw.TabIndex = 4;
            this.rbRaw.Text = "Raw interface";
            // 
            // tabPage3
            // 
            this.tabPage3.AutoScroll = true;
            this.tabPage3.Controls.Add(this.cmbZoom);
            this.tabPage3.Controls.Add(this.label11);
            this.tabPage3.Controls.Add(this.btnClear);
            this.tabPage3.Controls.Add(this.pnlGoogle);
            this.tabPage3.Controls.Add(this.cmbMapType);
            this.tabPage3.Controls.Add(this.label19);
            this.tabPage3.Controls.Add(this.rbGoogle);
            this.tabPage3.Controls.Add(this.rbAccu);
            this.tabPage3.Controls.Add(this.chkClickable);
            this.tabPage3.Location = new System.Drawing.Point(0, 0);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(232, 241);
            this.tabPage3.Text = "Map";
            // 
            // cmbZoom
            // 
            this.cmbZoom.Items.Add("6");
            this.cmbZoom.Items.Add("12");
            this.cmbZoom.Items.Add("25");
            this.cmbZoom.Items.Add("50");
            this.cmbZoom.Items.Add("100");
            this.cmbZoom.Items.Add("200");
            this.cmbZoom.Items.Add("400");
            this.cmbZoom.Items.Add("800");
            this.cmbZoom.Items.Add("1600");
            this.cmbZoom.Items.Add("3200");
            this.cmbZoom.Location = new System.Drawing.Point(76, 13);
            this.cmbZoom.Name = "cmbZoom";
            this.cmbZoom.Size = new System.Drawing.Size(76, 22);
            this.cmbZoom.TabIndex = 0;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(29, 15);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(44, 18);
            this.label11.Text = "Zoom:";
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(29, 184);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(78, 22);
            this.btnClear.TabIndex = 2;
            this.btnClear.Text = "Clear cache";
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // pnlGoogle
            // 
            this.pnlGoogle.Controls.Add(this.rbTranspAuto);
            this.pnlGoogle.Controls.Add(this.rbTranspManual);
            this.pnlGoogle.Controls.Add(this.trkAlpha);
            this.pnlGoogle.Controls.Add(this.lblAlpha);
            this.pnlGoogle.Controls.Add(this.label18);
            this.pnlGoogle.Location = new System.Drawing.Point(24, 41);
            this.pnlGoogle.Name = "pnlGoogle";
            this.pnlGoogle.Size = new System.Drawing.Size(196, 102);
            // 
            // rbTranspAuto
            // 
            this.rbTranspAuto.Location = new System.Drawing.Point(7, 32);
            this.rbTranspAuto.Name = "rbTranspAuto";
            this.rbTranspAuto.Size = new System.Drawing.Size(65, 20);
            this.rbTranspAuto.TabIndex = 0;
            this.rbTranspAuto.TabStop = false;
            this.rbTranspAuto.Text = "Auto";
            this.rbTranspAuto.CheckedChanged += new System.EventHandler(this.rbTranspAuto_CheckedChanged);
            // 
            // rbTranspManual
            // 
            this.rbTranspManual.Location = new System.Drawing.Point(78, 32);
            this.rbTranspManual.Name = "rbTranspManual";
            this.rbTranspManual.Size = new System.Drawing.Size(65, 20);
            this.rbTranspManual.TabIndex = 1;
            this.rbTranspManual.TabStop = false;
            this.rbTranspManual.Text = "Manual";
            this.rbTranspManual.CheckedChanged += new System.EventHandler(this.rbTranspAuto_CheckedChanged);
            // 
            // trkAlpha
            // 
            this.trkAlpha.Location = new System.Drawing.Point(1, 58);
            this.trkAlpha.Maximum = 255;
            this.trkAlpha.Name = "trkAlpha";
            this.trkAlpha.Size = new System.Drawing.Size(156, 31);
            this.trkAlpha.TabIndex = 2;
            this.trkAlpha.ValueChanged += new System.EventHandler(this.trkAlpha_ValueChanged);
            // 
            // lblAlpha
            // 
            this.lblAlpha.Location = new System.Drawing.Point(162, 69);
            this.lblAlpha.Name = "lblAlpha";
            this.lblAlpha.Size = new System.Drawing.Size(28, 20);
            this.lblAlpha.Text = "0";
            this.lblAlpha.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(3, 7);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(173, 18);
            this.label18.Text = "Radar overlay transparency:";
            // 
            // cmbMapType
            // 
            this.cmbMapType.Location = new System.Drawing.Point(102, 212);
            this.cmbMapType.Name = "cmbMapType";
            this.cmbMapType.Size = new System.Drawing.Size(105, 22);
            this.cmbMapType.TabIndex = 0;
            this.cmbMapType.Visible = false;
            // 
            // label19
            // 
            this.label19.Location = new System.Drawing.Point(36, 214);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(65, 18);
            this.label19.Text = "Map type:";
            this.label19.Visible = false;
            // 
            // rbGoogle
            // 
            this.rbGoogle.Location = new System.Drawing.Point(12, 196);
            this.rbGoogle.Name = "rbGoogle";
            this.rbGoogle.Size = new System.Drawing.Size(100, 20);
            this.rbGoogle.TabIndex = 1;
            this.rbGoogle.TabStop = false;
            this.rbGoogle.Text = "Google Maps";
            this.rbGoogle.Visible = false;
            this.rbGoogle.CheckedChanged += new System.EventHandler(this.rbGoogle_CheckedChanged);
            // 
            // rbAccu
            // 
            this.rbAccu.Location = new System.Drawing.Point(12, 214);
            this.rbAccu.Name = "rbAccu";
            this.rbAccu.Size = new System.Drawing.Size(100, 20);
            this.rbAccu.TabIndex = 2;
            this.rbAccu.TabStop = false;
            this.rbAccu.Text = "AccuWeather";
            this.rbAccu.Visible = false;
            this.rbAccu.CheckedChanged += new System.EventHandler(this.rbGoogle_CheckedChanged);
            // 
            // chkClickable
            // 
            this.chkClickable.Location = new System.Drawing.Point(24, 150);
            this.chkClickable.Name = "chkClickable";
            this.chkClickable.Size = new System.Drawing.Size(128, 20);
            this.chkClickable.TabIndex = 1;
            this.chkClickable.Text = "Clickable map";
            // 
            // tabPage4
            // 
            this.tabPage4.AutoScroll = true;
            this.tabPage4.Controls.Add(this.label26);
            this.tabPage4.Controls.Add(this.numAutoUpdtInt);
            this.tabPage4.Controls.Add(this.chkLegend);
            this.tabPage4.Controls.Add(this.chkDisplayCity);
            this.tabPage4.Controls.Add(this.txtTimeout);
            this.tabPage4.Controls.Add(this.label25);
            this.tabPage4.Controls.Add(this.pnlActivate);
            this.tabPage4.Controls.Add(this.label17);
            this.tabPage4.Controls.Add(this.numInterval);
            this.tabPage4.Controls.Add(this.chkAutoAccept);
            this.tabPage4.Controls.Add(this.chkLookup);
            this.tabPage4.Controls.Add(this.label14);
            this.tabPage4.Controls.Add(this.numFrames);
            this.tabPage4.Controls.Add(this.txtLogSize);
            this.tabPage4.Controls.Add(this.label12);
            this.tabPage4.Controls.Add(this.chkAnimate);
            this.tabPage4.Location = new System.Drawing.Point(0, 0);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Size = new System.Drawing.Size(232, 241);
            this.tabPage4.Text = "Misc";
            // 
            // label26
            // 
            this.label26.Location = new System.Drawing.Point(15, 182);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(135, 18);
            this.label26.Text = "Auto update interval:";
            this.label26.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // numAutoUpdtInt
            // 
            this.numAutoUpdtInt.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numAutoUpdtInt.Location = new System.Drawing.Point(154, 179);
            this.numAutoUpdtInt.Maximum = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.numAutoUpdtInt.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numAutoUpdtInt.Name = "numAutoUpdtInt";
            this.numAutoUpdtInt.Size = new System.Drawing.Size(52, 22);
            this.numAutoUpdtInt.TabIndex = 7;
            this.numAutoUpdtInt.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
            // 
            // chkLegend
            // 
            this.chkLegend.Location = new System.Drawing.Point(13, 77);
            this.chkLegend.Name = "chkLegend";
            this.chkLegend.Size = new System.Drawing.Size(200, 20);
            this.chkLegend.TabIndex = 3;
            this.chkLegend.Text = "Show legend";
            // 
            // chkDisplayCity
            // 
            this.chkDisplayCity.Location = new System.Drawing.Point(13, 53);
            this.chkDisplayCity.Name = "chkDisplayCity";
            this.chkDisplayCity.Size = new System.Drawing.Size(200, 20);
            this.chkDisplayCity.TabIndex = 2;
            this.chkDisplayCity.Text = "Display nearest city";
            // 
            // txtTimeout
            // 
            this.txtTimeout.Location = new System.Drawing.Point(142, 245);
            this.txtTimeout.Name = "txtTimeout";
            this.txtTimeout.Size = new System.Drawing.Size(71, 21);
            this.txtTimeout.TabIndex = 9;
            this.txtTimeout.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtTimeout.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label25
            // 
            this.label25.Location = new System.Drawing.Point(7, 248);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(129, 18);
            this.label25.Text = "Update timeout (sec):";
            this.label25.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // pnlActivate
            // 
            this.pnlActivate.Controls.Add(this.butActivate);
            this.pnlActivate.Controls.Add(this.txtKey);
            this.pnlActivate.Controls.Add(this.label24);
            this.pnlActivate.Controls.Add(this.txtEmail);
            this.pnlActivate.Controls.Add(this.label23);
            this.pnlActivate.Location = new System.Drawing.Point(3, 273);
            this.pnlActivate.Name = "pnlActivate";
            this.pnlActivate.Size = new System.Drawing.Size(220, 85);
            this.pnlActivate.Visible = false;
            // 
            // butActivate
            // 
            this.butActivate.Location = new System.Drawing.Point(139, 59);
            this.butActivate.Name = "butActivate";
            this.butActivate.Size = new System.Drawing.Size(72, 20);
            this.butActivate.TabIndex = 2;
            this.butActivate.Text = "Activate";
            this.butActivate.Click += new System.EventHandler(this.butActivate_Click);
            // 
            // txtKey
            // 
            this.txtKey.Location = new System.Drawing.Point(46, 32);
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new System.Drawing.Size(174, 21);
            this.txtKey.TabIndex = 1;
            this.txtKey.GotFocus += new System.EventHandler(this.txt_GotFocusActivate);
            // 
            // label24
            // 
            this.label24.Location = new System.Drawing.Point(12, 35);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(31, 18);
            this.label24.Text = "Key:";
            this.label24.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtEmail
            // 
            this.txtEmail.Location = new System.Drawing.Point(46, 10);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Size = new System.Drawing.Size(174, 21);
            this.txtEmail.TabIndex = 0;
            this.txtEmail.GotFocus += new System.EventHandler(this.txt_GotFocusActivate);
            // 
            // label23
            // 
            this.label23.Location = new System.Drawing.Point(3, 13);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(40, 18);
            this.label23.Text = "Email:";
            this.label23.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(42, 154);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(108, 18);
            this.label17.Text = "Loop interval:";
            this.label17.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // numInterval
            // 
            this.numInterval.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numInterval.Location = new System.Drawing.Point(154, 151);
            this.numInterval.Maximum = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.numInterval.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numInterval.Name = "numInterval";
            this.numInterval.Size = new System.Drawing.Size(52, 22);
            this.numInterval.TabIndex = 6;
            this.numInterval.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
            // 
            // chkAutoAccept
            // 
            this.chkAutoAccept.Location = new System.Drawing.Point(13, 6);
            this.chkAutoAccept.Name = "chkAutoAccept";
            this.chkAutoAccept.Size = new System.Drawing.Size(200, 20);
            this.chkAutoAccept.TabIndex = 0;
            this.chkAutoAccept.Text = "Auto accept location";
            // 
            // chkLookup
            // 
            this.chkLookup.Location = new System.Drawing.Point(13, 29);
            this.chkLookup.Name = "chkLookup";
            this.chkLookup.Size = new System.Drawing.Size(200, 20);
            this.chkLookup.TabIndex = 1;
            this.chkLookup.Text = "Lookup city/state on update";
            this.chkLookup.CheckStateChanged += new System.EventHandler(this.chkLookup_CheckStateChanged);
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(42, 128);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(108, 18);
            this.label14.Text = "Number of frames:";
            this.label14.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // numFrames
            // 
            this.numFrames.Location = new System.Drawing.Point(154, 125);
            this.numFrames.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numFrames.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numFrames.Name = "numFrames";
            this.numFrames.Size = new System.Drawing.Size(52, 22);
            this.numFrames.TabIndex = 5;
            this.numFrames.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // txtLogSize
            // 
            this.txtLogSize.Location = new System.Drawing.Point(142, 218);
            this.txtLogSize.Name = "txtLogSize";
            this.txtLogSize.Size = new System.Drawing.Size(71, 21);
            this.txtLogSize.TabIndex = 8;
            this.txtLogSize.GotFocus += new System.EventHandler(this.txt_GotFocus);
            this.txtLogSize.LostFocus += new System.EventHandler(this.txt_LostFocus);
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(7, 221);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(129, 18);
            this.label12.Text = "Max log file size (KB):";
            this.label12.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // chkAnimate
            // 
            this.chkAnimate.Location = new System.Drawing.Point(13, 103);
            this.chkAnimate.Name = "chkAnimate";
            this.chkAnimate.Size = new System.Drawing.Size(151, 20);
            this.chkAnimate.TabIndex = 4;
            this.chkAnimate.Text = "Animate radar";
            // 
            // chkShowGps
            // 
            this.chkShowGps.Location = new System.Drawing.Point(6, 218);
            this.chkShowGps.Name = "chkShowGps";
            this.chkShowGps.Size = new System.Drawing.Size(227, 20);
            this.chkShowGps.TabIndex = 9;
            this.chkShowGps.Text = "Show GPS details on radar update";
            // 
            // frmSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.mainMenu1;
            this.Name = "frmSettings";
            this.Text = "Settings";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmSettings_Closing);
            this.panel1.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.pnlGoogle.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.pnlActivate.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// The members are assigned before DataSource, so the first binding already shows the pos
        /// column as Text and gives loc as SelectedValue. cmbRecent_SelectedIndexChanged splits
        /// both. Rebinding after a delete runs the same path.
        /// </summary>
        private void LoadLocations(DataView dv)
        {
            cmbRecent.DisplayMember = "pos";
            cmbRecent.ValueMember = "loc";
            cmbRecent.DataSource = dv;
        }

        /// <summary>
        /// OK and Cancel share this handler and are told apart by their menu text, so renaming
        /// either item changes behaviour. Setting DialogResult closes the dialog, and saving is
        /// done in Closing only when _saveOnExit is set.
        /// </summary>
        private void mnuOKCancel_Click(object sender, EventArgs e)
        {
            // The cast relies on only the two menu items being wired to this handler.
            MenuItem mnu = (MenuItem)sender;
            if (mnu.Text == "OK")
            {
                _saveOnExit = true;
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                this.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Each setting is written in turn. If a parse fails partway, such as a non-numeric
        /// MinHDOP, the settings before it are already set and SaveLocation is skipped. The dialog
        /// still closes once the error is shown.
        /// </summary>
        private void frmSettings_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_saveOnExit)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // Each flag is written as "1" or "0", matching the constructor's test against
                    // "1".
                    appSettings.SetSetting("LookupCity", chkLookup.Checked ? "1" : "0");
                    appSettings.SetSetting("AutoAccept", chkAutoAccept.Checked ? "1" : "0");
                    appSettings.SetSetting("Animate", chkAnimate.Checked ? "1" : "0");
                    appSettings.SetSetting("MapClickable", chkClickable.Checked ? "1" : "0");
                    appSettings.SetSetting("GPSPort", cmbPort.Text);
                    appSettings.SetSetting("GPSBaudRate", cmbBaud.Text);
                    // The text box shows six times the stored MinHDOP (the constructor multiplies
                    // by 6), so divide by 6 before saving. For example, 30 typed here is stored as
                    // "5". The value is parsed with the UI culture but written with invariant
                    // formatting, to match how the constructor reads it back.
                    Double dMinHDOP = Double.Parse(txtMinHDOP.Text, System.Globalization.CultureInfo.CurrentUICulture) / 6;
                    appSettings.SetSetting("MinHDOP", dMinHDOP.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    appSettings.SetSetting("MaxLogSize", txtLogSize.Text);
                    // numFrames has no decimal places, so for example 3 is stored as "3", which
                    // the constructor parses back.
                    appSettings.SetSetting("FrameCount", numFrames.Value.ToString());
                    appSettings.SetSetting("GpsConnect", this.rbRaw.Checked ? GPSConnect.RAW.ToString() : GPSConnect.MSFT.ToString());
                    appSettings.SetSetting("UseGPS", chkUseGPS.Checked ? "1" : "0");
                    appSettings.SetSetting("Alpha", trkAlpha.Value.ToString());
                    appSettings.SetSetting("MapProv", this.rbGoogle.Checked ? MapProvider.OSM : MapProvider.Accu);
                    appSettings.SetSetting("AlphaAuto", this.rbTranspAuto.Checked ? "1" : "0");
                    // numInterval is saved even when it is disabled because rbAccu is selected. It
                    // then keeps the last value it held.
                    appSettings.SetSetting("LoopInterval", numInterval.Value.ToString());
                    appSettings.SetSetting("AutoUpdtInt", numAutoUpdtInt.Value.ToString());
                    appSettings.SetSetting("LastGeoWidth", cmbZoom.Text);
                    appSettings.SetSetting("Timeout", txtTimeout.Text);
                    appSettings.SetSetting("DisplayCity", this.chkDisplayCity.Checked ? "1" : "0");
                    appSettings.SetSetting("ShowLegend", this.chkLegend.Checked ? "1" : "0");
                    appSettings.SetSetting("ShowGpsDetails", this.chkShowGps.Checked ? "1" : "0");

                    // Runs last, so the location is stored only if every setting above it was
                    // written without an exception. Its own parse failures land in the same catch.
                    SaveLocation();
                }
                catch (Exception ex)
                {
                    // The exception is logged with its stack trace before the message box.
                    // e.Cancel is not set, so the form still closes.
                    Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                    MessageBox.Show("Error saving settings:\n" + ex.Message, "Error");
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Every text part is upper-cased before storing, so "Paris" and "PARIS" are saved
        /// identically. Coordinates are parsed with the UI culture, the culture the lookup and
        /// recent-pick handlers format with through Position.DefaultFormat.
        /// </summary>
        private void SaveLocation()
        {
            // Empty coordinate boxes are saved as 0. Non-numeric text throws here, which aborts
            // the location save.
            RecentLocations.SaveLocation(
                txtRegion.Text.ToUpper(),
                txtCountry.Text.ToUpper(),
                txtState.Text.ToUpper(),
                txtCity.Text.ToUpper(),
                txtZip.Text.ToUpper(),
                new Position(
                    String.IsNullOrEmpty(txtLat.Text) ? 0 : Double.Parse(txtLat.Text, System.Globalization.CultureInfo.CurrentUICulture),
                    String.IsNullOrEmpty(txtLon.Text) ? 0 : Double.Parse(txtLon.Text, System.Globalization.CultureInfo.CurrentUICulture)),
                new Position(
                    String.IsNullOrEmpty(txtCityLat.Text) ? 0 : Double.Parse(txtCityLat.Text, System.Globalization.CultureInfo.CurrentUICulture),
                    String.IsNullOrEmpty(txtCityLon.Text) ? 0 : Double.Parse(txtCityLon.Text, System.Globalization.CultureInfo.CurrentUICulture)),
                Paths.Locations);

            // This is set only when saving succeeds up to this point. A Cancel, or an exception
            // thrown earlier in the save, leaves it false.
            _locationZoomChanged = (txtLat.Text + txtLon.Text + cmbZoom.Text != _originalLocationZoom);
        }

        #region soft input stuff
        /// <summary>
        /// Shared by the text boxes that sit directly on a tab page. Their Location is relative to
        /// the page, which the scroll arithmetic below relies on.
        /// </summary>
        private void txt_GotFocus(object sender, EventArgs e)
        {
            // Enabling the panel raises EnabledChanged, which shrinks panel1 first. The height
            // checks below therefore see the reduced size.
            inputPanel1.Enabled = true;
            TextBox txt = (TextBox)sender;
            // Selecting everything lets typing replace the whole value instead of inserting into
            // it.
            txt.SelectAll();
            // scroll textbox into view
            Point p;
            Point pctl = txt.Location;
            // Only scrolls when the box's bottom edge lies below the visible panel, which shrinks
            // while the soft input panel is up. The AutoScrollPosition Y is typically negative or
            // zero, and this adds the overflow to it.
            if (pctl.Y + txt.Height > panel1.Height)
            {
                // For example, txtTimeout at Y 245 with height 21 has its bottom edge at 266. With
                // a page 157 tall and scroll position 0, p.Y becomes 0 + 245 + 21 - 157 = 109,
                // which scrolls the page by 109 pixels.
                p = tabControl1.TabPages[tabControl1.SelectedIndex].AutoScrollPosition;
                p.Y += txt.Location.Y + txt.Height - tabControl1.TabPages[tabControl1.SelectedIndex].Height;
                tabControl1.TabPages[tabControl1.SelectedIndex].AutoScrollPosition = p;
            }

        }

        /// <summary>
        /// txtEmail and txtKey sit inside pnlActivate, so their own Location is relative to that
        /// panel. This version adds pnlActivate's offset to reach page coordinates.
        /// </summary>
        private void txt_GotFocusActivate(object sender, EventArgs e)
        {
            inputPanel1.Enabled = true;
            TextBox txt = (TextBox)sender;
            txt.SelectAll();
            // scroll textbox into view
            Point p;
            Point pctl = pnlActivate.Location;
            // Scrolls so the Activate button, below both fields, is visible rather than only the
            // focused box.
            if (pctl.Y + butActivate.Location.Y + butActivate.Height > panel1.Height)
            {
                p = tabControl1.TabPages[tabControl1.SelectedIndex].AutoScrollPosition;
                // For example, the panel at Y 273 with the button at Y 59 and height 20 has its
                // bottom edge at 352. With a page 157 tall and scroll position 0, the page scrolls
                // by 195.
                p.Y += pnlActivate.Location.Y + butActivate.Location.Y + butActivate.Height - tabControl1.TabPages[tabControl1.SelectedIndex].Height;
                tabControl1.TabPages[tabControl1.SelectedIndex].AutoScrollPosition = p;
            }

        }

        private void txt_LostFocus(object sender, EventArgs e)
        {
            // LostFocus fires before the next box's GotFocus. Moving between two text boxes
            // therefore hides and then reshows the panel, resizing panel1 each time.
            inputPanel1.Enabled = false;
        }

        /// <summary>
        /// The panel is resized so that the soft keyboard does not cover the tabs. Errors during
        /// resizing are ignored.
        /// </summary>
        void inputPanel1_EnabledChanged(object sender, EventArgs e)
        {
            try
            {
                this.SuspendLayout();
                if (inputPanel1.Enabled)
                {
                    // For example, a form 268 pixels tall with an input panel 80 pixels tall
                    // leaves panel1 188 pixels tall. The tab control fills panel1, so it shrinks
                    // with it.
                    panel1.Height = this.Bounds.Height - inputPanel1.Bounds.Height;
                }
                else
                {
                    // Restores the full height when the keyboard is hidden.
                    panel1.Height = this.Bounds.Height;
                }
                this.ResumeLayout();
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Reads only chkUseGPS.Checked, so the constructor can call it with null arguments.
        /// chkShowGps is not affected.
        /// </summary>
        private void chkUseGPS_CheckStateChanged(object sender, EventArgs e)
        {
            this.cmbPort.Enabled = chkUseGPS.Checked;
            this.cmbBaud.Enabled = chkUseGPS.Checked;
            this.txtMinHDOP.Enabled = chkUseGPS.Checked;
            this.rbMSFT.Enabled = chkUseGPS.Checked;
            this.rbRaw.Enabled = chkUseGPS.Checked;
        }

        /// <summary>
        /// Load selected recent location lat/lon and set to controls
        /// </summary>
        private void cmbRecent_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Text (the "pos" column) starts with lat|lon. The value (the "loc" column) holds
            // region|country|state|city|zip, optionally followed by cityLat|cityLon. With exactly
            // 5 fields there is no city position, so the location's own lat/lon is reused for the
            // city.
            // After the last entry is deleted, nothing is selected.
            if (cmbRecent.SelectedValue == null)
            {
                return;
            }
            // For example, a value of "NAM|US|ST|CITY|12345" has 5 fields, so the city lat/lon are
            // taken from sel[0] and sel[1].
            string[] sel = cmbRecent.Text.Split('|');
            string[] val = cmbRecent.SelectedValue.ToString().Split('|');
            string cityLat;
            string cityLon;
            if (val.Length == 5)
            {
                cityLat = sel[0];
                cityLon = sel[1];
            }
            else
            {
                cityLat = val[5];
                cityLon = val[6];
            }
            txtRegion.Text = val[0];
            txtCountry.Text = val[1];
            txtState.Text = val[2];
            txtCity.Text = val[3];
            txtZip.Text = val[4];
            // Recent entries are parsed with the invariant culture. The text boxes are parsed
            // elsewhere with the UI culture, so they are refilled using Position.DefaultFormat.
            txtLat.Text = Double.Parse(sel[0], System.Globalization.CultureInfo.InvariantCulture).ToString(Position.DefaultFormat);
            txtLon.Text = Double.Parse(sel[1], System.Globalization.CultureInfo.InvariantCulture).ToString(Position.DefaultFormat);
            txtCityLat.Text = Double.Parse(cityLat, System.Globalization.CultureInfo.InvariantCulture).ToString(Position.DefaultFormat);
            txtCityLon.Text = Double.Parse(cityLon, System.Globalization.CultureInfo.InvariantCulture).ToString(Position.DefaultFormat);
            // Picking a recent entry counts as a lookup already done, so LookupCity reports false
            // as long as a city is filled in.
            _lookedUp = true;
        }

        /// <summary>
        /// Also runs when the constructor assigns the stored alpha. When the stored value is 0 the
        /// value does not change, and the designer's "0" text already matches.
        /// </summary>
        private void trkAlpha_ValueChanged(object sender, EventArgs e)
        {
            lblAlpha.Text = trkAlpha.Value.ToString();
        }

        /// <summary>
        /// Both provider buttons share this handler. Transparency settings and the loop interval
        /// apply only when rbGoogle, which is stored as MapProvider.OSM, is selected.
        /// </summary>
        private void rbGoogle_CheckedChanged(object sender, EventArgs e)
        {
            // Disabling pnlGoogle also disables the transparency buttons and the track bar inside
            // it, whatever their own Enabled state.
            this.pnlGoogle.Enabled = this.rbGoogle.Checked;
            this.numInterval.Enabled = this.rbGoogle.Checked;
        }

        /// <summary>
        /// The track bar is active only for manual transparency.
        /// </summary>
        private void rbTranspAuto_CheckedChanged(object sender, EventArgs e)
        {
            // Reads rbTranspManual instead of the sender, so the handler gives the same result
            // whichever of the two buttons raised the event.
            this.trkAlpha.Enabled = this.rbTranspManual.Checked;
            this.lblAlpha.Enabled = this.rbTranspManual.Checked;
        }

        /// <summary>
        /// The entry is deleted by its display text. The list is then rebound to the view that is
        /// returned, which fires SelectedIndexChanged again.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            // The entry to delete is identified by the display text, the pos column. If nothing is
            // selected, that text is whatever the box currently shows.
            DataView dv = RecentLocations.DeleteLocation(
                cmbRecent.Text,
                Paths.Locations);

            LoadLocations(dv);
        }

        /// <summary>
        /// The first exception stops the rest of the deletions. For example, a locked layer file
        /// leaves the later layers, the map and the combined image in place.
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // Only layers below the frame count passed to the constructor are removed. Missing
                // files are skipped.
                for (int i = 0; i < _maxFrameCount; i++)
                {
                    // With _maxFrameCount 3, layers 0, 1 and 2 are checked.
                    if (File.Exists(Paths.RadarImageLayer(i)))
                    {
                        File.Delete(Paths.RadarImageLayer(i));
                    }
                }
                if (File.Exists(Paths.RadarImageMap))
                {
                    File.Delete(Paths.RadarImageMap);
                }
                if (File.Exists(Paths.RadarImage))
                {
                    File.Delete(Paths.RadarImage);
                }
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                MessageBox.Show("Error clearing cache:\n" + ex.Message, "Error");
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Parse or lookup failures fall into the catch, which shows the message and clears
        /// _lookedUp. Unlike the save path, nothing is logged.
        /// </summary>
        private void btnLookup_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // Lat/lon takes priority. When both are present a reverse lookup is done and the
                // text in the city fields is ignored.
                if (!string.IsNullOrEmpty(txtLat.Text) && !string.IsNullOrEmpty(txtLon.Text))
                {   // lat/lon->city/state
                    // Parsed with the UI culture, the same culture SaveLocation uses for these
                    // boxes.
                    Position pos = new Position(Double.Parse(txtLat.Text, System.Globalization.CultureInfo.CurrentUICulture), Double.Parse(txtLon.Text, System.Globalization.CultureInfo.CurrentUICulture));
                    string region;
                    string country;
                    string state;
                    string city;
                    string postal;
                    Double distkm;
                    // "400" is passed through unchanged as the search argument. distkm is not
                    // used.
                    GeoLookup.GetNearestCity(pos, "400", out region, out country, out state, out city, out postal, out distkm);
                    // Geocoding the found names gives the city's own position, which is stored
                    // separately from the entered point.
                    Position cityPos = GeoLookup.GeoCode(country, city, state, postal);
                    // If the found city cannot be geocoded, its position falls back to the entered
                    // point.
                    if (cityPos.Empty)
                    {
                        cityPos = pos;
                    }
                    txtRegion.Text = region;
                    txtCountry.Text = country;
                    txtState.Text = state;
                    txtCity.Text = city;
                    txtZip.Text = postal;
                    // Formatted with Position.DefaultFormat, so SaveLocation can parse the values
                    // back.
                    txtCityLat.Text = cityPos.Latitude.ToString(Position.DefaultFormat);
                    txtCityLon.Text = cityPos.Longitude.ToString(Position.DefaultFormat);
                    _lookedUp = true;
                }
                else if (!string.IsNullOrEmpty(txtCity.Text) || !string.IsNullOrEmpty(txtState.Text) || !string.IsNullOrEmpty(txtZip.Text))
                {   // city/state -> lat/lon
                    // The geocoded point fills both the location and the city position.
                    Position pos = GeoLookup.GeoCode(
                        txtCountry.Text,
                        txtCity.Text,
                        txtState.Text,
                        txtZip.Text);
                    // The boxes are filled with whatever position GeoCode returns. No Empty check
                    // is made in this branch.
                    txtLat.Text = pos.Latitude.ToString(Position.DefaultFormat);
                    txtLon.Text = pos.Longitude.ToString(Position.DefaultFormat);
                    txtCityLat.Text = pos.Latitude.ToString(Position.DefaultFormat);  // city = exact match
                    txtCityLon.Text = pos.Longitude.ToString(Position.DefaultFormat);
                    _lookedUp = true;
                }
                else
                {
                    // Neither coordinates nor any city, state or postal text were given, so there
                    // is nothing to look up.
                    MessageBox.Show("Enter lat/long or city/state/postal code", "Error");
                    _lookedUp = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                _lookedUp = false;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Email is checked before the key, and focus moves to the first field that is empty.
        /// Activation is independent of OK and Cancel.
        /// </summary>
        private void butActivate_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(txtEmail.Text))
            {
                MessageBox.Show("Please enter email address", "Invalid parameter");
                txtEmail.Focus();
                return;
            }
            if (String.IsNullOrEmpty(txtKey.Text))
            {
                MessageBox.Show("Please enter license key", "Invalid parameter");
                txtKey.Focus();
                return;
            }
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                string error;
                // The key is upper-cased both for activation and for storage, so keys are compared
                // case-insensitively. The key and email are saved only when activation succeeds,
                // and a failure leaves the stored licence unchanged.
                if (Misc.Activate(txtEmail.Text, txtKey.Text.ToUpper() + "|" + Device.DeviceID(txtKey.Text.ToUpper()), out error))
                {
                    // Written to appSettings now rather than in Closing, so choosing Cancel
                    // afterwards does not undo it.
                    appSettings.SetSetting("lic", txtKey.Text.ToUpper());
                    appSettings.SetSetting("em", txtEmail.Text);
                    MessageBox.Show("Activation complete.", "Success");
                }
                else
                {
                    MessageBox.Show(error, "Error");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Only typed characters in lat or lon reach this handler. Filling the boxes from code, as
        /// the lookup and recent-pick handlers do, does not clear the flag.
        /// </summary>
        private void txtLatLon_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Any keystroke in lat or lon makes the earlier city lookup stale.
            this._lookedUp = false;
        }

        /// <summary>
        /// City display depends on city lookup, so turning lookup off also clears and locks that
        /// option.
        /// </summary>
        private void chkLookup_CheckStateChanged(object sender, EventArgs e)
        {
            // Re-checking lookup enables the city option again but leaves it unchecked.
            if (!chkLookup.Checked)
            {
                chkDisplayCity.Checked = false;
            }
            this.chkDisplayCity.Enabled = chkLookup.Checked;
        }
    }
}
