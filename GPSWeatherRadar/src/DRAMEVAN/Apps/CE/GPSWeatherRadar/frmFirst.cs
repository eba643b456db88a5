/*
 * Shows the first-run notice and reports the user's choice only through DialogResult; the form
 * itself starts or ends nothing.
 */
using System;
using System.Windows.Forms;

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    /// <summary>
    /// First-run dialog: OK accepts and starts the program, Cancel ends it.
    /// </summary>
    public class frmFirst : Form
    {
        private MainMenu mainMenu1;
        private MenuItem mnuOK;
        private MenuItem mnuCancel;
        private Label lblText;

        public frmFirst()
        {
            InitializeComponent();
            // Defaults to Cancel, so closing the dialog without a menu choice counts as declining.
            base.DialogResult = DialogResult.Cancel;
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.mnuOK = new MenuItem();
            this.mnuCancel = new MenuItem();
            this.lblText = new Label();
            this.SuspendLayout();
            this.mainMenu1.MenuItems.Add(this.mnuOK);
            this.mainMenu1.MenuItems.Add(this.mnuCancel);
            this.mnuOK.Text = "OK";
            this.mnuOK.Click += new System.EventHandler(this.mnuOK_Click);
            this.mnuCancel.Text = "Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
            // 
            // lblText
            // 
            this.lblText.Location = new System.Drawing.Point(6, 6);
            this.lblText.Size = new System.Drawing.Size(228, 256);
            this.lblText.Text = "Welcome to GPS WR.\n\nThe program shows the weather radar around you. It takes your position from the GPS receiver or the cell tower and sends it to the map, weather and place lookup services to get the nearest city and the radar image.\n\nThe radar image is for information only; do not rely on it for safety.\n\nPress OK to start, or Cancel to exit.";
            // 
            // frmFirst
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblText);
            this.Menu = this.mainMenu1;
            this.Name = "frmFirst";
            this.Text = "GPS WR";
            this.ResumeLayout(false);
        }
        #endregion

        private void mnuOK_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.OK;
        }

        private void mnuCancel_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.Cancel;
        }
    }
}
