/*
 * On Load, this form asks RadarImage for a radar image of the place passed to the constructor,
 * sized to the form's client area, and shows it centred. The constructor only stores the place and
 * request values, so nothing is fetched before Load. A failed fetch is logged and shown in a
 * message box and leaves the picture empty. Whatever image was fetched is disposed with the form.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using DRAMEVAN.Utils.CE.Misc;

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    /// <summary>
    /// Shows the weather site's radar animation for a place.
    /// </summary>
    public class frmAnimate : Form
    {
        private MainMenu mainMenu1;
        private MenuItem mnuClose;
        private PictureBox pictureBox1;

        private double _lat;
        private double _lon;
        private string _city;
        private string _state;
        private string _type;
        private string _geowidth;
        private string _framecount;
        private string _animate;

        public frmAnimate(double lat, double lon, string city, string state, string type, string geowidth, string framecount, string animate)
        {
            InitializeComponent();
            _lat = lat;
            _lon = lon;
            _city = city;
            _state = state;
            _type = type;
            _geowidth = geowidth;
            _framecount = framecount;
            _animate = animate;
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.mnuClose = new MenuItem();
            this.pictureBox1 = new PictureBox();
            this.SuspendLayout();
            this.mainMenu1.MenuItems.Add(this.mnuClose);
            this.mnuClose.Text = "Close";
            this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = DockStyle.Fill;
            this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            // 
            // frmAnimate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.pictureBox1);
            this.Menu = this.mainMenu1;
            this.Name = "frmAnimate";
            this.Text = "Animation";
            this.Load += new System.EventHandler(this.frmAnimate_Load);
            this.ResumeLayout(false);
        }
        #endregion

        private void frmAnimate_Load(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                RadarImage ri = new RadarImage(CultureInfo.CurrentUICulture.Name, String.Empty, false);
                // The size is the client area at Load time, passed as text; at the designed size
                // that is "240" by "268".
                pictureBox1.Image = ri.getRadarImage(_city, _state, _type, _geowidth, ClientSize.Width.ToString(),
                    ClientSize.Height.ToString(), _animate, _framecount, _lat, _lon);
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                MessageBox.Show("Could not get the animation:\n" + ex.Message, "Error");
            }
            finally
            {
                // This sits in finally so the wait cursor is cleared whether or not the fetch
                // threw.
                Cursor.Current = Cursors.Default;
            }
        }

        private void mnuClose_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the fetched image along with the form. The null check covers a Load that
            // failed.
            if (disposing && pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
