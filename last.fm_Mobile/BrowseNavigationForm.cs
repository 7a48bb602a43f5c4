/*
 * A Windows CE dialog where the user picks a page type (User, Artist or Track) and enters one or
 * two names, from which a cache file path for that page is built. Changing the combo box selection
 * shows or hides the second text box. OK checks the inputs before closing with DialogResult.OK,
 * and Cancel closes with DialogResult.Cancel. The caller then reads sAddress to get the path.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace last.fm_Mobile {
    public class BrowseNavigationForm : Form {

        #region Control Definitions

        private MainMenu mainMenu1;
        private System.Windows.Forms.ComboBox cbxPageType;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.Label lblNavDesc;
        private System.Windows.Forms.TextBox txtParam1;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.Label lblTrackDesc;
        private System.Windows.Forms.TextBox txtParam2;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Properties

        /// <summary>
        /// Recomputed on every read from the trimmed text boxes and the selected type, so it
        /// reflects whatever the controls hold at that moment. Returns an empty string when a
        /// required field is blank.
        /// </summary>
        public string sAddress {
            get {
                string sParam1 = this.txtParam1.Text.Trim();
                string sParam2 = this.txtParam2.Text.Trim();

                lastfmcore.CMetaBrowser cb = new lastfmcore.CMetaBrowser();

                string sRetVal = "";

                switch(this.cbxPageType.SelectedItem.ToString()) {
                    case "Track":
                        if (sParam1.Length > 0 && sParam2.Length > 0) {
                            // Example: artist "Muse" and title "Uprising" give the cache location
                            // followed by "/track/Muse-a_ps_t-Uprising.xml".
                            sRetVal = cb.GetCacheLocation() + "/track/" + sParam1 + "-a_ps_t-" + sParam2 + ".xml";
                        }
                        break;
                    default:
                        if (sParam1.Length > 0) {
                            // The lowercased type name becomes the folder, so Artist with "Muse"
                            // gives "/artist/Muse.xml".
                            sRetVal = cb.GetCacheLocation() + "/" + this.cbxPageType.SelectedItem.ToString().ToLower() + "/" + sParam1 + ".xml";                        
                        }
                        break;
                }
                return sRetVal;
            }
        }

        #endregion


        public BrowseNavigationForm() {
            InitializeComponent();

            // Selecting "User" up front gives sAddress a selected item to read.
            this.cbxPageType.SelectedIndex = 0;
        }

        private void cbxPageType_SelectedIndexChanged(object sender, EventArgs e) {
            // The second field and its hint are shown only for Track, which needs an artist and a
            // title.
            this.lblTrackDesc.Visible = (string)this.cbxPageType.SelectedItem == "Track";
            this.txtParam2.Visible = this.lblTrackDesc.Visible;                
        }

        // OK
        private void menuItem1_Click(object sender, EventArgs e) {
            // The second box counts only while it is visible. This matches the rules in sAddress,
            // so a dialog closed with OK yields a non-empty address.
            if (this.txtParam1.Text.Trim().Length == 0 || (this.txtParam2.Text.Trim().Length == 0 && this.txtParam2.Visible)) {
                MessageBox.Show("You didn't specified which page to open.", "Cannot continue", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            } else {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        // cancel
        private void menuItem2_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        #region Dirty Generated Code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.lblNavDesc = new System.Windows.Forms.Label();
            this.cbxPageType = new System.Windows.Forms.ComboBox();
            this.txtParam1 = new System.Windows.Forms.TextBox();
            this.lblTrackDesc = new System.Windows.Forms.Label();
            this.txtParam2 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "OK";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "Cancel";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // lblNavDesc
            // 
            this.lblNavDesc.Location = new System.Drawing.Point(3, 12);
            this.lblNavDesc.Name = "lblNavDesc";
            this.lblNavDesc.Size = new System.Drawing.Size(176, 20);
            this.lblNavDesc.Text = "Navigate to this  page:";
            // 
            // cbxPageType
            // 
            this.cbxPageType.Items.Add("User");
            this.cbxPageType.Items.Add("Artist");
            this.cbxPageType.Items.Add("Track");
            this.cbxPageType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxPageType.Location = new System.Drawing.Point(3, 47);
            this.cbxPageType.Name = "cbxPageType";
            this.cbxPageType.Size = new System.Drawing.Size(69, 22);
            this.cbxPageType.TabIndex = 1;
            this.cbxPageType.SelectedIndexChanged += new System.EventHandler(this.cbxPageType_SelectedIndexChanged);
            // 
            // txtParam1
            // 
            this.txtParam1.Location = new System.Drawing.Point(78, 47);
            this.txtParam1.Name = "txtParam1";
            this.txtParam1.Size = new System.Drawing.Size(159, 21);
            this.txtParam1.TabIndex = 2;
            // 
            // lblTrackDesc
            // 
            this.lblTrackDesc.Location = new System.Drawing.Point(3, 110);
            this.lblTrackDesc.Name = "lblTrackDesc";
            this.lblTrackDesc.Size = new System.Drawing.Size(234, 32);
            this.lblTrackDesc.Text = "Enter the artist in the first textbox, the track title in the second.";
            this.lblTrackDesc.Visible = false;
            // 
            // txtParam2
            // 
            this.txtParam2.Location = new System.Drawing.Point(78, 75);
            this.txtParam2.Name = "txtParam2";
            this.txtParam2.Size = new System.Drawing.Size(159, 21);
            this.txtParam2.TabIndex = 2;
            this.txtParam2.Visible = false;
            // 
            // BrowseNavigationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblTrackDesc);
            this.Controls.Add(this.txtParam2);
            this.Controls.Add(this.txtParam1);
            this.Controls.Add(this.cbxPageType);
            this.Controls.Add(this.lblNavDesc);
            this.Menu = this.mainMenu1;
            this.Name = "BrowseNavigationForm";
            this.Text = "Navigate to specific page";
            this.ResumeLayout(false);

        }
        #endregion
        #endregion
    }
}
