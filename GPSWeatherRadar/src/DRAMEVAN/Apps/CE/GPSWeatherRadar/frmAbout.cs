/*
 * Shows an About dialog with the program name and the running assembly's version; OK closes it.
 */
using System;
using System.Windows.Forms;

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    public class frmAbout : Form
    {
        private MainMenu mainMenu1;
        private MenuItem mnuOK;
        private Label lblText;

        public frmAbout()
        {
            InitializeComponent();
            // The same version text that frmRadar builds.
            System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            lblText.Text = "GPS WR\n\nv. " + v.Major + "." + v.Minor + "." + v.Build.ToString("00") + "." +
                v.Revision.ToString() + " PRO";
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.mnuOK = new MenuItem();
            this.lblText = new Label();
            this.SuspendLayout();
            this.mainMenu1.MenuItems.Add(this.mnuOK);
            this.mnuOK.Text = "OK";
            this.mnuOK.Click += new System.EventHandler(this.mnuOK_Click);
            // 
            // lblText
            // 
            this.lblText.Location = new System.Drawing.Point(6, 40);
            this.lblText.Size = new System.Drawing.Size(228, 80);
            this.lblText.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // frmAbout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblText);
            this.Menu = this.mainMenu1;
            this.Name = "frmAbout";
            this.Text = "About";
            this.ResumeLayout(false);
        }
        #endregion

        private void mnuOK_Click(object sender, EventArgs e)
        {
            base.Close();
        }
    }
}
