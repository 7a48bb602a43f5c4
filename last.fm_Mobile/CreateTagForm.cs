/*
 * A dialog that lets the user attach one or more comma-separated tags to an artist or a track, and
 * keeps a reusable list of past tags. The caller sets sArtist and sTrack before showing it. Each
 * activation writes them into the header label, resets the type choice to the artist option and
 * reloads the history list. Tapping a history item appends that tag to the text box. OK copies the
 * artist, track, tag style and parsed tags into TagEntry, records each tag in History, and closes
 * with DialogResult.OK so the caller can read TagEntry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace last.fm_Mobile
{
    public class CreateTagForm : Form
    {
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private MenuItem menuItem1;
        private MenuItem menuItem2;
        private Panel pnlAddTag;
        private TextBox txtTags;
        private Label lblAddTags2;
        private ComboBox cbxTagType;
        private Label lblAddTag;
        /// <summary>
        /// Only the OK handler fills this; the caller reads it after the dialog returns OK.
        /// </summary>
        public lastfmcore.CTagEntry TagEntry = new lastfmcore.CTagEntry();
        public string sArtist = "";
        public string sTrack = "";
        private ListView lvwTagHistory;
        private Label lblTagHistory;
        private lastfmcore.CTagHistory History = new lastfmcore.CTagHistory();
        private ContextMenu ctxTagHistory;
        private MenuItem mnUpdateFromServer;
        private ImageList imgTagHistory;

        public CreateTagForm()
        {
            this.InitializeComponent();
            // History icons are 32 pixels on a VGA screen and 16 otherwise, which replaces the
            // 32-pixel size set in InitializeComponent.
            if (lastfmcore.CTools.IsVGA())
            {
                imgTagHistory.ImageSize = new System.Drawing.Size(32, 32);
            }
            else
            {
                imgTagHistory.ImageSize = new System.Drawing.Size(16, 16);
            }
        }

        private void menuItem1_Click(object sender, EventArgs e)
        {
            TagEntry.sArtist = sArtist;
            TagEntry.sTrack = sTrack;
            // Index 0 is the first combo entry, the artist option; any other index, including -1
            // when nothing is selected, gives a track tag.
            if (cbxTagType.SelectedIndex == 0) TagEntry.TagStyle = lastfmcore.CTagEntry.ETagStyle.tsArtistTag; else TagEntry.TagStyle = lastfmcore.CTagEntry.ETagStyle.tsTrackTag;
            // Blank or whitespace-only input adds no tags, but the dialog still closes with OK.
            if (txtTags.Text.Trim().Length > 0)
            {
                if (txtTags.Text.IndexOf(",") == -1)
                {
                    // add just one tag
                    TagEntry.Tags.Add(txtTags.Text.Trim());
                    History.Add(txtTags.Text.Trim());
                }
                else
                {
                    // add multiple tags
                    string[] sTmpTags = txtTags.Text.Split(',');
                    // Empty pieces are skipped and the rest are trimmed, so "rock, indie,, jazz"
                    // gives rock, indie and jazz.
                    foreach (string sTmpTag in sTmpTags)
                    {
                        if (sTmpTag.Trim() != "")
                        {
                            TagEntry.Tags.Add(sTmpTag.Replace(",", "").Trim());
                            History.Add(sTmpTag.Replace(",", "").Trim());
                        }
                    }
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void menuItem2_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void CreateTagForm_Activated(object sender, EventArgs e)
        {
            this.lblAddTag.Text = lastfmcore.CTools.Truncate(sArtist, 14) + " - " + lastfmcore.CTools.Truncate(sTrack, 14);
            // This runs on every activation, so coming back to the dialog resets the type choice
            // to the artist option.
            cbxTagType.SelectedIndex = 0;
            UpdatePastTags();
        }

        private void UpdatePastTags()
        {
            lvwTagHistory.Items.Clear();
            IList<string> PastTags = History.GetHistory();
            ListViewItem newTag = null;
            foreach (string sTag in PastTags)
            {
                newTag = new ListViewItem(sTag);
                newTag.ImageIndex = 0;
                lvwTagHistory.Items.Add(newTag);
            }
        }

        private void lvwTagHistory_ItemActivate(object sender, EventArgs e)
        {
            if (lvwTagHistory.SelectedIndices.Count > 0)
            {
                // Appends with a comma separator so the OK handler splits the text again: "rock"
                // plus the selected "jazz" becomes "rock, jazz".
                if (txtTags.Text.Length > 0)
                    txtTags.Text = txtTags.Text.Trim() + ", " + lvwTagHistory.Items[lvwTagHistory.SelectedIndices[0]].Text.Trim();
                else
                    txtTags.Text = lvwTagHistory.Items[lvwTagHistory.SelectedIndices[0]].Text.Trim();
            }
        }

        private void mnUpdateFromServer_Click(object sender, EventArgs e)
        {
            // Refreshes History, then rebuilds the list so the view matches it.
            History.UpdateFromServer();
            UpdatePastTags();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CreateTagForm));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.pnlAddTag = new System.Windows.Forms.Panel();
            this.lvwTagHistory = new System.Windows.Forms.ListView();
            this.ctxTagHistory = new System.Windows.Forms.ContextMenu();
            this.mnUpdateFromServer = new System.Windows.Forms.MenuItem();
            this.imgTagHistory = new System.Windows.Forms.ImageList();
            this.lblTagHistory = new System.Windows.Forms.Label();
            this.txtTags = new System.Windows.Forms.TextBox();
            this.lblAddTags2 = new System.Windows.Forms.Label();
            this.cbxTagType = new System.Windows.Forms.ComboBox();
            this.lblAddTag = new System.Windows.Forms.Label();
            this.pnlAddTag.SuspendLayout();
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
            // pnlAddTag
            // 
            this.pnlAddTag.Controls.Add(this.lvwTagHistory);
            this.pnlAddTag.Controls.Add(this.lblTagHistory);
            this.pnlAddTag.Controls.Add(this.txtTags);
            this.pnlAddTag.Controls.Add(this.lblAddTags2);
            this.pnlAddTag.Controls.Add(this.cbxTagType);
            this.pnlAddTag.Controls.Add(this.lblAddTag);
            this.pnlAddTag.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlAddTag.Location = new System.Drawing.Point(0, 0);
            this.pnlAddTag.Name = "pnlAddTag";
            this.pnlAddTag.Size = new System.Drawing.Size(240, 268);
            // 
            // lvwTagHistory
            // 
            this.lvwTagHistory.ContextMenu = this.ctxTagHistory;
            this.lvwTagHistory.Location = new System.Drawing.Point(13, 175);
            this.lvwTagHistory.Name = "lvwTagHistory";
            this.lvwTagHistory.Size = new System.Drawing.Size(211, 87);
            this.lvwTagHistory.SmallImageList = this.imgTagHistory;
            this.lvwTagHistory.TabIndex = 8;
            this.lvwTagHistory.View = System.Windows.Forms.View.List;
            this.lvwTagHistory.ItemActivate += new System.EventHandler(this.lvwTagHistory_ItemActivate);
            // 
            // ctxTagHistory
            // 
            this.ctxTagHistory.MenuItems.Add(this.mnUpdateFromServer);
            // 
            // mnUpdateFromServer
            // 
            this.mnUpdateFromServer.Text = "Update from last.fm";
            this.mnUpdateFromServer.Click += new System.EventHandler(this.mnUpdateFromServer_Click);
            // 
            // imgTagHistory
            // 
            this.imgTagHistory.ImageSize = new System.Drawing.Size(32, 32);
            this.imgTagHistory.Images.Clear();
            this.imgTagHistory.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
            this.imgTagHistory.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
            // 
            // lblTagHistory
            // 
            this.lblTagHistory.Location = new System.Drawing.Point(13, 142);
            this.lblTagHistory.Name = "lblTagHistory";
            this.lblTagHistory.Size = new System.Drawing.Size(211, 33);
            this.lblTagHistory.Text = "Below you see tags you used before - tap a tag twice to add it:";
            // 
            // txtTags
            // 
            this.txtTags.Location = new System.Drawing.Point(13, 94);
            this.txtTags.Multiline = true;
            this.txtTags.Name = "txtTags";
            this.txtTags.Size = new System.Drawing.Size(211, 45);
            this.txtTags.TabIndex = 3;
            // 
            // lblAddTags2
            // 
            this.lblAddTags2.Location = new System.Drawing.Point(13, 61);
            this.lblAddTags2.Name = "lblAddTags2";
            this.lblAddTags2.Size = new System.Drawing.Size(211, 43);
            this.lblAddTags2.Text = "Enter the tags you wish to assign. Separate multiple tags with commas.";
            // 
            // cbxTagType
            // 
            this.cbxTagType.Items.Add("Add an artist tag");
            this.cbxTagType.Items.Add("Add a track tag");
            this.cbxTagType.Location = new System.Drawing.Point(13, 35);
            this.cbxTagType.Name = "cbxTagType";
            this.cbxTagType.Size = new System.Drawing.Size(211, 22);
            this.cbxTagType.TabIndex = 1;
            // 
            // lblAddTag
            // 
            this.lblAddTag.Location = new System.Drawing.Point(13, 12);
            this.lblAddTag.Name = "lblAddTag";
            this.lblAddTag.Size = new System.Drawing.Size(211, 22);
            this.lblAddTag.Text = "foo - fubar";
            this.lblAddTag.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // CreateTagForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.pnlAddTag);
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "CreateTagForm";
            this.Text = "Add a tag";
            this.Activated += new System.EventHandler(this.CreateTagForm_Activated);
            this.pnlAddTag.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
