/*
 * Edits an in-memory copy of the custom link list, read from Paths.Custom when the dialog is
 * built. The list box mirrors _urls by position: LoadList rebuilds it from the names after every
 * change, and the selected index picks the same entry in _urls. Add, Change and Delete touch only
 * that copy, and only OK writes it back through CustomUrls.SaveUrls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DRAMEVAN.Utils.CE.Misc;

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    /// <summary>
    /// Edits the named custom links. OK saves them to Paths.Custom and returns OK; Cancel keeps
    /// the stored ones.
    /// </summary>
    public class frmCustomUrls : Form
    {
        private MainMenu mainMenu1;
        private MenuItem mnuOK;
        private MenuItem mnuCancel;
        private ListBox lstUrls;
        private Label label1;
        private TextBox txtName;
        private Label label2;
        private TextBox txtUrl;
        private Button btnAdd;
        private Button btnChange;
        private Button btnDelete;
        private Label lblTags;

        private List<CustomUrlDto> _urls;

        public frmCustomUrls()
        {
            InitializeComponent();
            // Cancel stays the result unless OK is pressed, so closing the dialog any other way
            // saves nothing.
            base.DialogResult = DialogResult.Cancel;
            _urls = CustomUrls.GetUrls(Paths.Custom);
            LoadList();
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.mnuOK = new MenuItem();
            this.mnuCancel = new MenuItem();
            this.lstUrls = new ListBox();
            this.label1 = new Label();
            this.txtName = new TextBox();
            this.label2 = new Label();
            this.txtUrl = new TextBox();
            this.btnAdd = new Button();
            this.btnChange = new Button();
            this.btnDelete = new Button();
            this.lblTags = new Label();
            this.SuspendLayout();
            this.mainMenu1.MenuItems.Add(this.mnuOK);
            this.mainMenu1.MenuItems.Add(this.mnuCancel);
            this.mnuOK.Text = "OK";
            this.mnuOK.Click += new System.EventHandler(this.mnuOK_Click);
            this.mnuCancel.Text = "Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
            // 
            // lstUrls
            // 
            this.lstUrls.Location = new System.Drawing.Point(4, 4);
            this.lstUrls.Size = new System.Drawing.Size(232, 86);
            this.lstUrls.SelectedIndexChanged += new System.EventHandler(this.lstUrls_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(4, 98);
            this.label1.Size = new System.Drawing.Size(40, 18);
            this.label1.Text = "Name:";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(46, 96);
            this.txtName.Size = new System.Drawing.Size(190, 21);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(4, 124);
            this.label2.Size = new System.Drawing.Size(40, 18);
            this.label2.Text = "URL:";
            // 
            // txtUrl
            // 
            this.txtUrl.Location = new System.Drawing.Point(46, 122);
            this.txtUrl.Size = new System.Drawing.Size(190, 21);
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(4, 150);
            this.btnAdd.Size = new System.Drawing.Size(72, 22);
            this.btnAdd.Text = "Add";
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnChange
            // 
            this.btnChange.Location = new System.Drawing.Point(84, 150);
            this.btnChange.Size = new System.Drawing.Size(72, 22);
            this.btnChange.Text = "Change";
            this.btnChange.Click += new System.EventHandler(this.btnChange_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(164, 150);
            this.btnDelete.Size = new System.Drawing.Size(72, 22);
            this.btnDelete.Text = "Delete";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // lblTags
            // 
            this.lblTags.Location = new System.Drawing.Point(4, 180);
            this.lblTags.Size = new System.Drawing.Size(232, 84);
            this.lblTags.Text = "Tags: #lat# #lon# #city# #state# #zip# #country# #region# #culture# #geowidth# #radartype# #width# #height# #framecount# #interval# #animate#";
            // 
            // frmCustomUrls
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lstUrls);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtUrl);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnChange);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.lblTags);
            this.Menu = this.mainMenu1;
            this.Name = "frmCustomUrls";
            this.Text = "Custom";
            this.ResumeLayout(false);
        }
        #endregion

        private void LoadList()
        {
            lstUrls.Items.Clear();
            foreach (CustomUrlDto u in _urls)
            {
                lstUrls.Items.Add(u.Name);
            }
        }

        private void lstUrls_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstUrls.SelectedIndex >= 0)
            {
                txtName.Text = _urls[lstUrls.SelectedIndex].Name;
                txtUrl.Text = _urls[lstUrls.SelectedIndex].Url;
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(txtName.Text))
            {
                MessageBox.Show("Please enter a name", "Invalid parameter");
                return;
            }
            // Appended at the end; a repeated name becomes a second entry.
            _urls.Add(new CustomUrlDto { Name = txtName.Text, Url = txtUrl.Text });
            LoadList();
        }

        private void btnChange_Click(object sender, EventArgs e)
        {
            int i = lstUrls.SelectedIndex;
            if (i >= 0 && !String.IsNullOrEmpty(txtName.Text))
            {
                // The entry is replaced rather than edited in place. It is then reselected,
                // because LoadList clears the selection and the boxes should keep showing the
                // changed entry.
                _urls[i] = new CustomUrlDto { Name = txtName.Text, Url = txtUrl.Text };
                LoadList();
                lstUrls.SelectedIndex = i;
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (lstUrls.SelectedIndex >= 0)
            {
                // Removing by the list index keeps _urls and lstUrls aligned. The text boxes are
                // cleared because LoadList leaves nothing selected.
                _urls.RemoveAt(lstUrls.SelectedIndex);
                LoadList();
                txtName.Text = String.Empty;
                txtUrl.Text = String.Empty;
            }
        }

        private void mnuOK_Click(object sender, EventArgs e)
        {
            CustomUrls.SaveUrls(_urls, Paths.Custom);
            // Setting DialogResult closes a form shown modally, so the save runs first. If the
            // save throws, the dialog stays open.
            base.DialogResult = DialogResult.OK;
        }

        private void mnuCancel_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.Cancel;
        }
    }
}
