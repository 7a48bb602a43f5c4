/*
 * This form is the phone user interface. It shows the playing track, the cache of tracks waiting
 * to be sent, the event log and the settings, and it drives an in-process last.fm radio player.
 * Scrobbling work is left to a background service, reached through an inter-process channel: the
 * form announces "UI READY", receives track, cache and log notices, and sends "SCROBBLE" or
 * "EXIT". Nine docked panels fill the same area, and ChangeView shows one at a time while
 * recording ActiveView, which decides whether incoming notices redraw anything. Callbacks from the
 * IPC and radio threads are marshalled onto the UI thread before they touch controls. LastActivity
 * and bIsActive let ExitAppTimer close a window that has sat idle in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using lastfmcore;

namespace last.fm_Mobile__Smartphone_
{
	public partial class MainForm : System.Windows.Forms.Form
	{

		/// <summary>
		/// Read only by RefreshCacheView, which lists the tracks it returns.
		/// </summary>
		CCache Cache = new CCache();
		/// <summary>
		/// Holds the process arguments joined by single spaces. timer1_Tick compares it with
		/// "autorun".
		/// </summary>
		String sApplicationCommandLine = "";
		/// <summary>
		/// Reset by user actions, new tracks and activation changes. ExitAppTimer closes the window
		/// once this is iMinutesToExit in the past while the window is inactive.
		/// </summary>
		DateTime LastActivity = DateTime.Now;
		/// <summary>
		/// Starts true, so a window that is never deactivated is never closed by the idle timer.
		/// </summary>
		bool bIsActive = true;
		/// <summary>
		/// ExitAppTimer checks every 60000 ms, so the window closes between five and six minutes
		/// after its last recorded activity.
		/// </summary>
		const int iMinutesToExit = 5;

		/// <summary>
		/// Raises its events on its own threads. Each handler below marshals to the UI thread
		/// before touching controls.
		/// </summary>
		IRadio Radio = new CRadio();

		object oScrobblingLock = new object();

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem mnStatus;
		private System.Windows.Forms.MenuItem mnCache;
		private System.Windows.Forms.MenuItem mnEvents;
		private System.Windows.Forms.MenuItem mnSettings;
		private System.Windows.Forms.Panel pnlStatus;
		private System.Windows.Forms.Panel pnlTrackData;
		private System.Windows.Forms.Label lblTrackTime;
		private System.Windows.Forms.Label lblTrackAlbum;
		private System.Windows.Forms.Label lblTrackTitle;
		private System.Windows.Forms.Label lblTrackArtist;
		private System.Windows.Forms.Label lblPlayStatus;
		private System.Windows.Forms.PictureBox picLogo;
		private System.Windows.Forms.Panel pnlCache;
		private System.Windows.Forms.ListView lvwCache;
		private System.Windows.Forms.Panel pnlSettings;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.Label lblUsername;
		private System.Windows.Forms.Label lblEnterData;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem mnSaveChanges;
		private System.Windows.Forms.MenuItem mnScrobble;
		private System.Windows.Forms.Panel pnlEvents;
		private System.Windows.Forms.ListView lvwEvents;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ImageList imgEvents;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem mnExit;
		private System.Windows.Forms.MenuItem mnAbout;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label lblSaveChanges;
		private System.Windows.Forms.MenuItem mnAdvancedSettings;
		private System.Windows.Forms.Panel pnlAdvancedSettings;
		private System.Windows.Forms.CheckBox ckbVerbose;
		private System.Windows.Forms.ComboBox cbxScrobbleMode;
		private System.Windows.Forms.Label lblSubmissionOptions;
		private System.Windows.Forms.Label lblSaveSettings2;
		private System.Windows.Forms.CheckBox chkUsePersistentNotifications;
		private System.Windows.Forms.Timer ExitAppTimer;
		private System.Windows.Forms.ImageList imgCache;
		private System.Windows.Forms.MenuItem mnRadio;
		private System.Windows.Forms.Panel pnlRadio;
		private System.Windows.Forms.TextBox txtRadioParam2;
		private System.Windows.Forms.Label lblRadioType;
		private System.Windows.Forms.Label lblRadioParam2;
		private System.Windows.Forms.Label lblRadioParam1;
		private System.Windows.Forms.ComboBox cbxRadioStationType;
		private System.Windows.Forms.TextBox txtRadioParam1;
		private System.Windows.Forms.LinkLabel lblRadioRecentStations;
		private System.Windows.Forms.LinkLabel lblStartRadio;
		private System.Windows.Forms.Panel pnlRadioRecent;
		private System.Windows.Forms.LinkLabel lblChooseRecent;
		private System.Windows.Forms.ComboBox cbxRecentStations;
		private System.Windows.Forms.LinkLabel lblReturn;
		private System.Windows.Forms.Panel pnlRadioPlayback;
		private System.Windows.Forms.LinkLabel lblStop;
		private System.Windows.Forms.LinkLabel lblSkip;
		private System.Windows.Forms.Label lblRadioTrack;
		private System.Windows.Forms.Label lblRadioTime;
		private System.Windows.Forms.PictureBox picAlbumCover;
		private System.Windows.Forms.Panel pnlRadioLoading;
		private System.Windows.Forms.LinkLabel lnkStopRadio2;
		private System.Windows.Forms.Label lblLoading;
		private System.Windows.Forms.PictureBox picRadioLoading;
		private CheckBox chkScrobbleOneRequest;
		private MenuItem mnCloseService;
		private CheckBox chkMaskPwd;

		/// <summary>
		/// The order matters. Controls must exist before the timer setting and the station combo
		/// are touched, and the IPC link starts last so the radio handlers and every control are
		/// ready before the service can answer.
		/// </summary>
		public MainForm(String[] args)
		{
			InitializeComponent();

			// The setting is read once, so a change takes effect when the application restarts.
			CSettings Settings = new CSettings();
			// The designer enables the timer. This line turns it off unless the stored option is
			// exactly "True", which is also the default when the option is unset.
			ExitAppTimer.Enabled = Settings.GetOption("UsePersistentNotifications", "True") == "True";

			// Joins the arguments with single spaces; the trailing space is trimmed below.
			foreach (String s in args)
				sApplicationCommandLine += s + " ";
			sApplicationCommandLine = sApplicationCommandLine.Trim();

			InitializeRadio();

			InitializeInterProcessCommunication();
		}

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
		/// Stacks nine full-size panels, all docked Fill, in the form. Layout is suspended until
		/// every control is configured, and ChangeView later decides which panel is visible.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.mnStatus = new System.Windows.Forms.MenuItem();
			this.mnCache = new System.Windows.Forms.MenuItem();
			this.mnRadio = new System.Windows.Forms.MenuItem();
			this.mnEvents = new System.Windows.Forms.MenuItem();
			this.mnSettings = new System.Windows.Forms.MenuItem();
			this.mnAdvancedSettings = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.mnSaveChanges = new System.Windows.Forms.MenuItem();
			this.mnScrobble = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.mnAbout = new System.Windows.Forms.MenuItem();
			this.mnExit = new System.Windows.Forms.MenuItem();
			this.mnCloseService = new System.Windows.Forms.MenuItem();
			this.pnlStatus = new System.Windows.Forms.Panel();
			this.picLogo = new System.Windows.Forms.PictureBox();
			this.pnlTrackData = new System.Windows.Forms.Panel();
			this.lblTrackTime = new System.Windows.Forms.Label();
			this.lblTrackAlbum = new System.Windows.Forms.Label();
			this.lblTrackTitle = new System.Windows.Forms.Label();
			this.lblTrackArtist = new System.Windows.Forms.Label();
			this.lblPlayStatus = new System.Windows.Forms.Label();
			this.pnlCache = new System.Windows.Forms.Panel();
			this.lvwCache = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.imgCache = new System.Windows.Forms.ImageList();
			this.pnlSettings = new System.Windows.Forms.Panel();
			this.lblSaveChanges = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.lblUsername = new System.Windows.Forms.Label();
			this.lblEnterData = new System.Windows.Forms.Label();
			this.pnlEvents = new System.Windows.Forms.Panel();
			this.lvwEvents = new System.Windows.Forms.ListView();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.imgEvents = new System.Windows.Forms.ImageList();
			this.timer1 = new System.Windows.Forms.Timer();
			this.pnlAdvancedSettings = new System.Windows.Forms.Panel();
			this.chkScrobbleOneRequest = new System.Windows.Forms.CheckBox();
			this.chkUsePersistentNotifications = new System.Windows.Forms.CheckBox();
			this.lblSaveSettings2 = new System.Windows.Forms.Label();
			this.ckbVerbose = new System.Windows.Forms.CheckBox();
			this.cbxScrobbleMode = new System.Windows.Forms.ComboBox();
			this.lblSubmissionOptions = new System.Windows.Forms.Label();
			this.ExitAppTimer = new System.Windows.Forms.Timer();
			this.pnlRadio = new System.Windows.Forms.Panel();
			this.lblRadioRecentStations = new System.Windows.Forms.LinkLabel();
			this.lblStartRadio = new System.Windows.Forms.LinkLabel();
			this.txtRadioParam1 = new System.Windows.Forms.TextBox();
			this.txtRadioParam2 = new System.Windows.Forms.TextBox();
			this.lblRadioType = new System.Windows.Forms.Label();
			this.lblRadioParam2 = new System.Windows.Forms.Label();
			this.lblRadioParam1 = new System.Windows.Forms.Label();
			this.cbxRadioStationType = new System.Windows.Forms.ComboBox();
			this.pnlRadioRecent = new System.Windows.Forms.Panel();
			this.lblReturn = new System.Windows.Forms.LinkLabel();
			this.cbxRecentStations = new System.Windows.Forms.ComboBox();
			this.lblChooseRecent = new System.Windows.Forms.LinkLabel();
			this.pnlRadioPlayback = new System.Windows.Forms.Panel();
			this.picAlbumCover = new System.Windows.Forms.PictureBox();
			this.lblRadioTime = new System.Windows.Forms.Label();
			this.lblStop = new System.Windows.Forms.LinkLabel();
			this.lblSkip = new System.Windows.Forms.LinkLabel();
			this.lblRadioTrack = new System.Windows.Forms.Label();
			this.pnlRadioLoading = new System.Windows.Forms.Panel();
			this.lnkStopRadio2 = new System.Windows.Forms.LinkLabel();
			this.lblLoading = new System.Windows.Forms.Label();
			this.picRadioLoading = new System.Windows.Forms.PictureBox();
			this.chkMaskPwd = new System.Windows.Forms.CheckBox();
			this.pnlStatus.SuspendLayout();
			this.pnlTrackData.SuspendLayout();
			this.pnlCache.SuspendLayout();
			this.pnlSettings.SuspendLayout();
			this.pnlEvents.SuspendLayout();
			this.pnlAdvancedSettings.SuspendLayout();
			this.pnlRadio.SuspendLayout();
			this.pnlRadioRecent.SuspendLayout();
			this.pnlRadioPlayback.SuspendLayout();
			this.pnlRadioLoading.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem6);
			// 
			// menuItem1
			// 
			this.menuItem1.MenuItems.Add(this.mnStatus);
			this.menuItem1.MenuItems.Add(this.mnCache);
			this.menuItem1.MenuItems.Add(this.mnRadio);
			this.menuItem1.MenuItems.Add(this.mnEvents);
			this.menuItem1.MenuItems.Add(this.mnSettings);
			this.menuItem1.MenuItems.Add(this.mnAdvancedSettings);
			this.menuItem1.Text = "Switch to";
			// 
			// mnStatus
			// 
			this.mnStatus.Text = "Status";
			this.mnStatus.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// mnCache
			// 
			this.mnCache.Text = "Cache";
			this.mnCache.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// mnRadio
			// 
			this.mnRadio.Text = "Radio";
			this.mnRadio.Click += new System.EventHandler(this.mnRadio_Click);
			// 
			// mnEvents
			// 
			this.mnEvents.Text = "Events";
			this.mnEvents.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// mnSettings
			// 
			this.mnSettings.Text = "Enter account data";
			this.mnSettings.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// mnAdvancedSettings
			// 
			this.mnAdvancedSettings.Text = "Advanced Settings";
			this.mnAdvancedSettings.Click += new System.EventHandler(this.menuItem2_Click_1);
			// 
			// menuItem6
			// 
			this.menuItem6.MenuItems.Add(this.mnSaveChanges);
			this.menuItem6.MenuItems.Add(this.mnScrobble);
			this.menuItem6.MenuItems.Add(this.menuItem8);
			this.menuItem6.MenuItems.Add(this.mnAbout);
			this.menuItem6.MenuItems.Add(this.mnExit);
			this.menuItem6.MenuItems.Add(this.mnCloseService);
			this.menuItem6.Text = "Menu";
			// 
			// mnSaveChanges
			// 
			this.mnSaveChanges.Enabled = false;
			this.mnSaveChanges.Text = "Save changes";
			this.mnSaveChanges.Click += new System.EventHandler(this.menuItem7_Click);
			// 
			// mnScrobble
			// 
			this.mnScrobble.Enabled = false;
			this.mnScrobble.Text = "Scrobble now!";
			this.mnScrobble.Click += new System.EventHandler(this.menuItem10_Click);
			// 
			// menuItem8
			// 
			this.menuItem8.Text = "-";
			// 
			// mnAbout
			// 
			this.mnAbout.Text = "About Pocket Scrobbler";
			this.mnAbout.Click += new System.EventHandler(this.menuItem12_Click);
			// 
			// mnExit
			// 
			this.mnExit.Text = "Close this window";
			this.mnExit.Click += new System.EventHandler(this.menuItem11_Click);
			// 
			// mnCloseService
			// 
			this.mnCloseService.Text = "Close window && service";
			this.mnCloseService.Click += new System.EventHandler(this.mnCloseService_Click);
			// 
			// pnlStatus
			// 
			this.pnlStatus.AutoScroll = true;
			this.pnlStatus.Controls.Add(this.picLogo);
			this.pnlStatus.Controls.Add(this.pnlTrackData);
			this.pnlStatus.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlStatus.Location = new System.Drawing.Point(0, 0);
			this.pnlStatus.Name = "pnlStatus";
			this.pnlStatus.Size = new System.Drawing.Size(176, 180);
			// 
			// picLogo
			// 
			this.picLogo.Image = ((System.Drawing.Image)(resources.GetObject("picLogo.Image")));
			this.picLogo.Location = new System.Drawing.Point(2, 2);
			this.picLogo.Name = "picLogo";
			this.picLogo.Size = new System.Drawing.Size(112, 45);
			// 
			// pnlTrackData
			// 
			this.pnlTrackData.Controls.Add(this.lblTrackTime);
			this.pnlTrackData.Controls.Add(this.lblTrackAlbum);
			this.pnlTrackData.Controls.Add(this.lblTrackTitle);
			this.pnlTrackData.Controls.Add(this.lblTrackArtist);
			this.pnlTrackData.Controls.Add(this.lblPlayStatus);
			this.pnlTrackData.Location = new System.Drawing.Point(2, 51);
			this.pnlTrackData.Name = "pnlTrackData";
			this.pnlTrackData.Size = new System.Drawing.Size(173, 121);
			// 
			// lblTrackTime
			// 
			this.lblTrackTime.Location = new System.Drawing.Point(4, 92);
			this.lblTrackTime.Name = "lblTrackTime";
			this.lblTrackTime.Size = new System.Drawing.Size(158, 18);
			// 
			// lblTrackAlbum
			// 
			this.lblTrackAlbum.Location = new System.Drawing.Point(4, 74);
			this.lblTrackAlbum.Name = "lblTrackAlbum";
			this.lblTrackAlbum.Size = new System.Drawing.Size(158, 18);
			// 
			// lblTrackTitle
			// 
			this.lblTrackTitle.Location = new System.Drawing.Point(4, 56);
			this.lblTrackTitle.Name = "lblTrackTitle";
			this.lblTrackTitle.Size = new System.Drawing.Size(158, 18);
			// 
			// lblTrackArtist
			// 
			this.lblTrackArtist.Location = new System.Drawing.Point(4, 38);
			this.lblTrackArtist.Name = "lblTrackArtist";
			this.lblTrackArtist.Size = new System.Drawing.Size(158, 18);
			// 
			// lblPlayStatus
			// 
			this.lblPlayStatus.Location = new System.Drawing.Point(4, 4);
			this.lblPlayStatus.Name = "lblPlayStatus";
			this.lblPlayStatus.Size = new System.Drawing.Size(158, 30);
			this.lblPlayStatus.Text = "Now playing:";
			// 
			// pnlCache
			// 
			this.pnlCache.AutoScroll = true;
			this.pnlCache.Controls.Add(this.lvwCache);
			this.pnlCache.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlCache.Location = new System.Drawing.Point(0, 0);
			this.pnlCache.Name = "pnlCache";
			this.pnlCache.Size = new System.Drawing.Size(176, 180);
			// 
			// lvwCache
			// 
			this.lvwCache.Columns.Add(this.columnHeader1);
			this.lvwCache.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvwCache.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			listViewItem1.ImageIndex = 0;
			listViewItem1.Text = "Bloc Party - Mercury";
			this.lvwCache.Items.Add(listViewItem1);
			this.lvwCache.Location = new System.Drawing.Point(0, 0);
			this.lvwCache.Name = "lvwCache";
			this.lvwCache.Size = new System.Drawing.Size(176, 180);
			this.lvwCache.SmallImageList = this.imgCache;
			this.lvwCache.TabIndex = 1;
			this.lvwCache.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Track";
			this.columnHeader1.Width = 150;
			this.imgCache.Images.Clear();
			this.imgCache.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			// 
			// pnlSettings
			// 
			this.pnlSettings.AutoScroll = true;
			this.pnlSettings.Controls.Add(this.chkMaskPwd);
			this.pnlSettings.Controls.Add(this.lblSaveChanges);
			this.pnlSettings.Controls.Add(this.txtPassword);
			this.pnlSettings.Controls.Add(this.txtUsername);
			this.pnlSettings.Controls.Add(this.lblPassword);
			this.pnlSettings.Controls.Add(this.lblUsername);
			this.pnlSettings.Controls.Add(this.lblEnterData);
			this.pnlSettings.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlSettings.Location = new System.Drawing.Point(0, 0);
			this.pnlSettings.Name = "pnlSettings";
			this.pnlSettings.Size = new System.Drawing.Size(176, 180);
			// 
			// lblSaveChanges
			// 
			this.lblSaveChanges.Location = new System.Drawing.Point(4, 141);
			this.lblSaveChanges.Name = "lblSaveChanges";
			this.lblSaveChanges.Size = new System.Drawing.Size(160, 32);
			this.lblSaveChanges.Text = "Use Menu > Save changes to apply your settings.";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(64, 52);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(100, 22);
			this.txtPassword.TabIndex = 11;
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(64, 24);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(100, 22);
			this.txtUsername.TabIndex = 10;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(3, 56);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(64, 28);
			this.lblPassword.Text = "Password:";
			// 
			// lblUsername
			// 
			this.lblUsername.Location = new System.Drawing.Point(3, 28);
			this.lblUsername.Name = "lblUsername";
			this.lblUsername.Size = new System.Drawing.Size(67, 28);
			this.lblUsername.Text = "Username:";
			// 
			// lblEnterData
			// 
			this.lblEnterData.Location = new System.Drawing.Point(3, 3);
			this.lblEnterData.Name = "lblEnterData";
			this.lblEnterData.Size = new System.Drawing.Size(170, 23);
			this.lblEnterData.Text = "Enter your last.fm account data:";
			// 
			// pnlEvents
			// 
			this.pnlEvents.AutoScroll = true;
			this.pnlEvents.Controls.Add(this.lvwEvents);
			this.pnlEvents.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlEvents.Location = new System.Drawing.Point(0, 0);
			this.pnlEvents.Name = "pnlEvents";
			this.pnlEvents.Size = new System.Drawing.Size(176, 180);
			// 
			// lvwEvents
			// 
			this.lvwEvents.Columns.Add(this.columnHeader3);
			this.lvwEvents.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvwEvents.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lvwEvents.Location = new System.Drawing.Point(0, 0);
			this.lvwEvents.Name = "lvwEvents";
			this.lvwEvents.Size = new System.Drawing.Size(176, 180);
			this.lvwEvents.SmallImageList = this.imgEvents;
			this.lvwEvents.TabIndex = 0;
			this.lvwEvents.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "ColumnHeader";
			this.columnHeader3.Width = 150;
			this.imgEvents.Images.Clear();
			this.imgEvents.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.imgEvents.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// pnlAdvancedSettings
			// 
			this.pnlAdvancedSettings.AutoScroll = true;
			this.pnlAdvancedSettings.Controls.Add(this.chkScrobbleOneRequest);
			this.pnlAdvancedSettings.Controls.Add(this.chkUsePersistentNotifications);
			this.pnlAdvancedSettings.Controls.Add(this.lblSaveSettings2);
			this.pnlAdvancedSettings.Controls.Add(this.ckbVerbose);
			this.pnlAdvancedSettings.Controls.Add(this.cbxScrobbleMode);
			this.pnlAdvancedSettings.Controls.Add(this.lblSubmissionOptions);
			this.pnlAdvancedSettings.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlAdvancedSettings.Location = new System.Drawing.Point(0, 0);
			this.pnlAdvancedSettings.Name = "pnlAdvancedSettings";
			this.pnlAdvancedSettings.Size = new System.Drawing.Size(176, 180);
			this.pnlAdvancedSettings.Visible = false;
			// 
			// chkScrobbleOneRequest
			// 
			this.chkScrobbleOneRequest.Location = new System.Drawing.Point(3, 115);
			this.chkScrobbleOneRequest.Name = "chkScrobbleOneRequest";
			this.chkScrobbleOneRequest.Size = new System.Drawing.Size(152, 22);
			this.chkScrobbleOneRequest.TabIndex = 22;
			this.chkScrobbleOneRequest.Text = "Submit in one request";
			// 
			// chkUsePersistentNotifications
			// 
			this.chkUsePersistentNotifications.Location = new System.Drawing.Point(3, 86);
			this.chkUsePersistentNotifications.Name = "chkUsePersistentNotifications";
			this.chkUsePersistentNotifications.Size = new System.Drawing.Size(136, 25);
			this.chkUsePersistentNotifications.TabIndex = 0;
			this.chkUsePersistentNotifications.Text = "Start/Exit dynamically";
			// 
			// lblSaveSettings2
			// 
			this.lblSaveSettings2.Location = new System.Drawing.Point(5, 140);
			this.lblSaveSettings2.Name = "lblSaveSettings2";
			this.lblSaveSettings2.Size = new System.Drawing.Size(159, 32);
			this.lblSaveSettings2.Text = "Use Menu > Save changes to apply your settings.";
			// 
			// ckbVerbose
			// 
			this.ckbVerbose.Location = new System.Drawing.Point(3, 59);
			this.ckbVerbose.Name = "ckbVerbose";
			this.ckbVerbose.Size = new System.Drawing.Size(152, 22);
			this.ckbVerbose.TabIndex = 20;
			this.ckbVerbose.Text = "Show verbose messages";
			// 
			// cbxScrobbleMode
			// 
			this.cbxScrobbleMode.Items.Add("on demand only");
			this.cbxScrobbleMode.Items.Add("every track at once");
			this.cbxScrobbleMode.Items.Add("on synchronization");
			this.cbxScrobbleMode.Location = new System.Drawing.Point(6, 23);
			this.cbxScrobbleMode.Name = "cbxScrobbleMode";
			this.cbxScrobbleMode.Size = new System.Drawing.Size(161, 22);
			this.cbxScrobbleMode.TabIndex = 19;
			// 
			// lblSubmissionOptions
			// 
			this.lblSubmissionOptions.Location = new System.Drawing.Point(6, 5);
			this.lblSubmissionOptions.Name = "lblSubmissionOptions";
			this.lblSubmissionOptions.Size = new System.Drawing.Size(149, 23);
			this.lblSubmissionOptions.Text = "Pocket Scrobbler scrobbles:";
			// 
			// ExitAppTimer
			// 
			this.ExitAppTimer.Enabled = true;
			this.ExitAppTimer.Interval = 60000;
			this.ExitAppTimer.Tick += new System.EventHandler(this.ExitAppTimer_Tick_1);
			// 
			// pnlRadio
			// 
			this.pnlRadio.AutoScroll = true;
			this.pnlRadio.Controls.Add(this.lblRadioRecentStations);
			this.pnlRadio.Controls.Add(this.lblStartRadio);
			this.pnlRadio.Controls.Add(this.txtRadioParam1);
			this.pnlRadio.Controls.Add(this.txtRadioParam2);
			this.pnlRadio.Controls.Add(this.lblRadioType);
			this.pnlRadio.Controls.Add(this.lblRadioParam2);
			this.pnlRadio.Controls.Add(this.lblRadioParam1);
			this.pnlRadio.Controls.Add(this.cbxRadioStationType);
			this.pnlRadio.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlRadio.Location = new System.Drawing.Point(0, 0);
			this.pnlRadio.Name = "pnlRadio";
			this.pnlRadio.Size = new System.Drawing.Size(176, 180);
			// 
			// lblRadioRecentStations
			// 
			this.lblRadioRecentStations.Location = new System.Drawing.Point(77, 152);
			this.lblRadioRecentStations.Name = "lblRadioRecentStations";
			this.lblRadioRecentStations.Size = new System.Drawing.Size(95, 22);
			this.lblRadioRecentStations.TabIndex = 4;
			this.lblRadioRecentStations.Text = "Recent stations";
			this.lblRadioRecentStations.Click += new System.EventHandler(this.linkLabel1_Click);
			// 
			// lblStartRadio
			// 
			this.lblStartRadio.Location = new System.Drawing.Point(6, 152);
			this.lblStartRadio.Name = "lblStartRadio";
			this.lblStartRadio.Size = new System.Drawing.Size(64, 22);
			this.lblStartRadio.TabIndex = 3;
			this.lblStartRadio.Text = "Start radio";
			this.lblStartRadio.Click += new System.EventHandler(this.lblStartRadio_Click);
			// 
			// txtRadioParam1
			// 
			this.txtRadioParam1.Location = new System.Drawing.Point(6, 80);
			this.txtRadioParam1.Name = "txtRadioParam1";
			this.txtRadioParam1.Size = new System.Drawing.Size(167, 22);
			this.txtRadioParam1.TabIndex = 1;
			// 
			// txtRadioParam2
			// 
			this.txtRadioParam2.Location = new System.Drawing.Point(6, 125);
			this.txtRadioParam2.Name = "txtRadioParam2";
			this.txtRadioParam2.Size = new System.Drawing.Size(166, 22);
			this.txtRadioParam2.TabIndex = 2;
			this.txtRadioParam2.Visible = false;
			// 
			// lblRadioType
			// 
			this.lblRadioType.Location = new System.Drawing.Point(6, 8);
			this.lblRadioType.Name = "lblRadioType";
			this.lblRadioType.Size = new System.Drawing.Size(52, 16);
			this.lblRadioType.Text = "Station:";
			// 
			// lblRadioParam2
			// 
			this.lblRadioParam2.Location = new System.Drawing.Point(6, 106);
			this.lblRadioParam2.Name = "lblRadioParam2";
			this.lblRadioParam2.Size = new System.Drawing.Size(166, 20);
			this.lblRadioParam2.Text = "Tag:";
			this.lblRadioParam2.Visible = false;
			// 
			// lblRadioParam1
			// 
			this.lblRadioParam1.Location = new System.Drawing.Point(6, 59);
			this.lblRadioParam1.Name = "lblRadioParam1";
			this.lblRadioParam1.Size = new System.Drawing.Size(166, 21);
			this.lblRadioParam1.Text = "Username:";
			// 
			// cbxRadioStationType
			// 
			this.cbxRadioStationType.DisplayMember = "Username";
			this.cbxRadioStationType.Items.Add("Globaltag");
			this.cbxRadioStationType.Items.Add("Group");
			this.cbxRadioStationType.Items.Add("Neighbours of");
			this.cbxRadioStationType.Items.Add("Recommended to ");
			this.cbxRadioStationType.Items.Add("Artists similiar to");
			this.cbxRadioStationType.Items.Add("User");
			this.cbxRadioStationType.Items.Add("Loved by");
			this.cbxRadioStationType.Items.Add("Playlist by");
			this.cbxRadioStationType.Items.Add("Usertag by");
			this.cbxRadioStationType.Location = new System.Drawing.Point(6, 27);
			this.cbxRadioStationType.Name = "cbxRadioStationType";
			this.cbxRadioStationType.Size = new System.Drawing.Size(166, 22);
			this.cbxRadioStationType.TabIndex = 0;
			this.cbxRadioStationType.SelectedIndexChanged += new System.EventHandler(this.cbxRadioStationType_SelectedIndexChanged);
			// 
			// pnlRadioRecent
			// 
			this.pnlRadioRecent.AutoScroll = true;
			this.pnlRadioRecent.Controls.Add(this.lblReturn);
			this.pnlRadioRecent.Controls.Add(this.cbxRecentStations);
			this.pnlRadioRecent.Controls.Add(this.lblChooseRecent);
			this.pnlRadioRecent.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlRadioRecent.Location = new System.Drawing.Point(0, 0);
			this.pnlRadioRecent.Name = "pnlRadioRecent";
			this.pnlRadioRecent.Size = new System.Drawing.Size(176, 180);
			// 
			// lblReturn
			// 
			this.lblReturn.Location = new System.Drawing.Point(6, 94);
			this.lblReturn.Name = "lblReturn";
			this.lblReturn.Size = new System.Drawing.Size(152, 22);
			this.lblReturn.TabIndex = 2;
			this.lblReturn.Text = "Cancel";
			this.lblReturn.Click += new System.EventHandler(this.lblReturn_Click);
			// 
			// cbxRecentStations
			// 
			this.cbxRecentStations.Location = new System.Drawing.Point(0, 31);
			this.cbxRecentStations.Name = "cbxRecentStations";
			this.cbxRecentStations.Size = new System.Drawing.Size(173, 22);
			this.cbxRecentStations.TabIndex = 0;
			// 
			// lblChooseRecent
			// 
			this.lblChooseRecent.Location = new System.Drawing.Point(6, 72);
			this.lblChooseRecent.Name = "lblChooseRecent";
			this.lblChooseRecent.Size = new System.Drawing.Size(164, 22);
			this.lblChooseRecent.TabIndex = 1;
			this.lblChooseRecent.Text = "Select this station and return";
			this.lblChooseRecent.Click += new System.EventHandler(this.lblChooseRecent_Click);
			// 
			// pnlRadioPlayback
			// 
			this.pnlRadioPlayback.Controls.Add(this.picAlbumCover);
			this.pnlRadioPlayback.Controls.Add(this.lblRadioTime);
			this.pnlRadioPlayback.Controls.Add(this.lblStop);
			this.pnlRadioPlayback.Controls.Add(this.lblSkip);
			this.pnlRadioPlayback.Controls.Add(this.lblRadioTrack);
			this.pnlRadioPlayback.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlRadioPlayback.Location = new System.Drawing.Point(0, 0);
			this.pnlRadioPlayback.Name = "pnlRadioPlayback";
			this.pnlRadioPlayback.Size = new System.Drawing.Size(176, 180);
			// 
			// picAlbumCover
			// 
			this.picAlbumCover.Location = new System.Drawing.Point(31, 5);
			this.picAlbumCover.Name = "picAlbumCover";
			this.picAlbumCover.Size = new System.Drawing.Size(114, 114);
			// 
			// lblRadioTime
			// 
			this.lblRadioTime.Location = new System.Drawing.Point(0, 138);
			this.lblRadioTime.Name = "lblRadioTime";
			this.lblRadioTime.Size = new System.Drawing.Size(176, 16);
			this.lblRadioTime.Text = " 00:00 (00:00)";
			this.lblRadioTime.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// lblStop
			// 
			this.lblStop.Location = new System.Drawing.Point(96, 158);
			this.lblStop.Name = "lblStop";
			this.lblStop.Size = new System.Drawing.Size(77, 22);
			this.lblStop.TabIndex = 3;
			this.lblStop.Text = "Stop radio";
			this.lblStop.Click += new System.EventHandler(this.lblStop_Click);
			// 
			// lblSkip
			// 
			this.lblSkip.Location = new System.Drawing.Point(6, 158);
			this.lblSkip.Name = "lblSkip";
			this.lblSkip.Size = new System.Drawing.Size(85, 22);
			this.lblSkip.TabIndex = 2;
			this.lblSkip.Text = "Skip this track";
			this.lblSkip.Click += new System.EventHandler(this.lblSkip_Click);
			// 
			// lblRadioTrack
			// 
			this.lblRadioTrack.Location = new System.Drawing.Point(2, 123);
			this.lblRadioTrack.Name = "lblRadioTrack";
			this.lblRadioTrack.Size = new System.Drawing.Size(171, 17);
			this.lblRadioTrack.Text = " foo - foo";
			this.lblRadioTrack.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// pnlRadioLoading
			// 
			this.pnlRadioLoading.Controls.Add(this.lnkStopRadio2);
			this.pnlRadioLoading.Controls.Add(this.lblLoading);
			this.pnlRadioLoading.Controls.Add(this.picRadioLoading);
			this.pnlRadioLoading.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlRadioLoading.Location = new System.Drawing.Point(0, 0);
			this.pnlRadioLoading.Name = "pnlRadioLoading";
			this.pnlRadioLoading.Size = new System.Drawing.Size(176, 180);
			this.pnlRadioLoading.Visible = false;
			// 
			// lnkStopRadio2
			// 
			this.lnkStopRadio2.Location = new System.Drawing.Point(50, 152);
			this.lnkStopRadio2.Name = "lnkStopRadio2";
			this.lnkStopRadio2.Size = new System.Drawing.Size(76, 22);
			this.lnkStopRadio2.TabIndex = 5;
			this.lnkStopRadio2.Text = "Stop radio";
			this.lnkStopRadio2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.lnkStopRadio2.Click += new System.EventHandler(this.lnkStopRadio2_Click);
			// 
			// lblLoading
			// 
			this.lblLoading.Location = new System.Drawing.Point(12, 84);
			this.lblLoading.Name = "lblLoading";
			this.lblLoading.Size = new System.Drawing.Size(152, 64);
			this.lblLoading.Text = "Starting radio...";
			this.lblLoading.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// picRadioLoading
			// 
			this.picRadioLoading.Image = ((System.Drawing.Image)(resources.GetObject("picRadioLoading.Image")));
			this.picRadioLoading.Location = new System.Drawing.Point(38, 3);
			this.picRadioLoading.Name = "picRadioLoading";
			this.picRadioLoading.Size = new System.Drawing.Size(100, 81);
			this.picRadioLoading.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			// 
			// chkMaskPwd
			// 
			this.chkMaskPwd.Checked = true;
			this.chkMaskPwd.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkMaskPwd.Location = new System.Drawing.Point(8, 79);
			this.chkMaskPwd.Name = "chkMaskPwd";
			this.chkMaskPwd.Size = new System.Drawing.Size(152, 22);
			this.chkMaskPwd.TabIndex = 16;
			this.chkMaskPwd.Text = "Mask password";
			this.chkMaskPwd.CheckStateChanged += new System.EventHandler(this.chkMaskPwd_CheckStateChanged);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(176, 180);
			this.Controls.Add(this.pnlStatus);
			this.Controls.Add(this.pnlAdvancedSettings);
			this.Controls.Add(this.pnlEvents);
			this.Controls.Add(this.pnlCache);
			this.Controls.Add(this.pnlRadioRecent);
			this.Controls.Add(this.pnlRadioLoading);
			this.Controls.Add(this.pnlRadioPlayback);
			this.Controls.Add(this.pnlRadio);
			this.Controls.Add(this.pnlSettings);
			this.KeyPreview = true;
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "Pocket Scrobbler";
			this.Deactivate += new System.EventHandler(this.MainForm_Deactivate);
			this.Activated += new System.EventHandler(this.MainForm_Activated);
			this.pnlStatus.ResumeLayout(false);
			this.pnlTrackData.ResumeLayout(false);
			this.pnlCache.ResumeLayout(false);
			this.pnlSettings.ResumeLayout(false);
			this.pnlEvents.ResumeLayout(false);
			this.pnlAdvancedSettings.ResumeLayout(false);
			this.pnlRadio.ResumeLayout(false);
			this.pnlRadioRecent.ResumeLayout(false);
			this.pnlRadioPlayback.ResumeLayout(false);
			this.pnlRadioLoading.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		/// <summary>
		/// Channel to the background service. It is started by InitializeInterProcessCommunication
		/// and also used by Scrobble and mnCloseService_Click.
		/// </summary>
		CInterProcComm IPC = new CInterProcComm();

		/// <summary>
		/// Replaced by each TRACKDATA message handled in IPC_OnReceive.
		/// </summary>
		CTrackData CurrentTrack = new CTrackData();

		#region Non-Radio Methods

		/// <summary>
		/// Launches the service first, then starts this side's listener thread under the
		/// user-interface role. Only after both does the announcement go out.
		/// </summary>
		void InitializeInterProcessCommunication()
		{
			IPC.LaunchBackgroundService();
			IPC.CreateServerThread(EAppRole.arUserInterface, true);
			// Subscribes before announcing "UI READY", so the service's replies reach the handler.
			// A later "UI READY?" from the service gets the same answer.
			IPC.OnReceive += new IPCEvent(IPC_OnReceive);
			IPC.SendData(EAppRole.arUserInterface, "UI READY");
		}

		/// <summary>
		/// Passed to CLogFile.Get as the line to read after. While it is empty, bAfterLine is
		/// false.
		/// </summary>
		string sLastLogLine = "";

		private delegate void OnReceiveMethodInvoker(object sender, string sData);
		/// <summary>
		/// Raised on the IPC thread. The first call only queues itself on the UI thread, and the
		/// queued call does the work.
		/// </summary>
		void IPC_OnReceive(object sender, string sData)
		{
			if (this.InvokeRequired)
			{
				try
				{
					// BeginInvoke queues the call on the UI thread without blocking the IPC
					// thread. Failures, such as when the form is already disposed, are dropped.
					this.BeginInvoke(new OnReceiveMethodInvoker(IPC_OnReceive), new object[] { sender, sData });
				}
				catch { }
				return;
			}
			// Messages are matched by substring and the checks do not exclude each other, so one
			// message can trigger several branches. The prefix plus its trailing space is removed
			// before deserializing.
			if (sData.IndexOf("TRACKDATA NEW") > -1)
			{
				string s = sData.Replace("TRACKDATA NEW ", "");
				CTrackData Data = new CTrackData();
				Data.sSerialized = s;
				UpdateNewTrack(Data);
				// Assigned after the labels are updated, so the update sees the new data while
				// CurrentTrack still holds the previous track.
				CurrentTrack = Data;
			}
			if (sData.IndexOf("TRACKDATA PLAYING") > -1)
			{
				string s = sData.Replace("TRACKDATA PLAYING ", "");
				CTrackData Data = new CTrackData();
				Data.sSerialized = s;
				UpdateNowPlaying(Data);
				CurrentTrack = Data;
			}
			// Cache and log notices are ignored unless their view is showing. ChangeView rebuilds
			// the cache list on entry, while the events view shows what UpdateEventTab added
			// earlier.
			if ((sData.IndexOf("UPDATE CACHE") > -1) && (ActiveView == Views.viewCache))
			{
				RefreshCacheView();
			}
			if (sData.IndexOf("UI READY?") > -1)
			{
				IPC.SendData(EAppRole.arUserInterface, "UI READY");
			}
			if ((sData.IndexOf("UPDATE LOG") > -1) && (ActiveView == Views.viewEvents))
			{
				UpdateEventTab();
			}
		}

		/// <summary>
		/// Called on every progress tick, so each label is written only when its text would change.
		/// The result reports whether the track has already been scrobbled.
		/// </summary>
		private bool UpdateNowPlaying(CTrackData Track)
		{
			try
			{

				// The countdown shows only while a valid track still waits to be scrobbled.
				if (Track.bHasBeenScrobbled == false && Track.ValidForScrobbling == TrackDataValidity.VALID)
				{
					lblTrackTime.Text = ToTimeString(Track.iCountdown);
					lblTrackTime.Visible = true;
				}
				else
					lblTrackTime.Visible = false;

				// The comparison is with the untruncated name, so a name that Truncate shortens is
				// assigned again on every call.
				if (lblTrackAlbum.Text != Track.AlbumName) lblTrackAlbum.Text = CTools.Truncate(Track.AlbumName); ;
				if (lblTrackArtist.Text != Track.ArtistName) lblTrackArtist.Text = CTools.Truncate(Track.ArtistName);
				if (lblTrackTitle.Text != Track.TrackName) lblTrackTitle.Text = CTools.Truncate(Track.TrackName);

				// For a track flagged bScrobble, the cached notice replaces the status line. The
				// text check makes DoEvents run only on the change, not on every tick.
				if (Track.bScrobble)
				{
					if (lblPlayStatus.Text != "This track has been cached.")
					{
						lblPlayStatus.Visible = true;
						lblPlayStatus.Text = "This track has been cached.";
						lblTrackTime.Visible = false;
						Application.DoEvents();
					}
				}
				else
				{
					UpdateValidForScrobbling(Track);
				}
			}
			catch { }
			// A null Track throws inside the try, which is swallowed, so this returns false.
			return Track == null ? false : Track.bHasBeenScrobbled;
		}

		/// <summary>
		/// An empty track resets the status to "Now playing:". Otherwise the status explains why
		/// the track cannot be scrobbled.
		/// </summary>
		private void UpdateValidForScrobbling(CTrackData Track)
		{
			if (Track.IsEmpty == false)
				switch (Track.ValidForScrobbling)
				{
					case TrackDataValidity.INVALID_TAG:
						lblPlayStatus.Text = "Can't scrobble: Tag incomplete.";
						break;
					case TrackDataValidity.INVALID_LENGTH:
						lblPlayStatus.Text = "Can't scrobble: Track too short.";
						break;
					default:
						// Any value other than the two handled throws, including VALID.
						// UpdateNowPlaying swallows it, and UpdateNewTrack calls this only for
						// tracks that are not VALID.
						throw new Exception("Internal error: TrackDataValidity flag corrupted.");
				}

			else
				lblPlayStatus.Text = "Now playing:";
		}


		/// <summary>
		/// Fills the track labels for a valid track, and clears them and shows the reason for an
		/// invalid one. Unlike UpdateNowPlaying, which swallows errors, this writes a failure to
		/// the event log.
		/// </summary>
		private void UpdateNewTrack(CTrackData Track)
		{
			try
			{
				if (Track.ValidForScrobbling == TrackDataValidity.VALID)
				{
					lblPlayStatus.Text = "Now playing:";
					lblTrackArtist.Text = TruncateString(Track.ArtistName);
					lblTrackTitle.Text = TruncateString(Track.TrackName);
					lblTrackAlbum.Text = TruncateString(Track.AlbumName);
					// The countdown text is refreshed only when an artist name is present.
					if (Track.ArtistName.Length > 0)
						lblTrackTime.Text = ToTimeString(Track.iCountdown);
					lblTrackTime.Visible = true;
				}
				else
				{
					UpdateValidForScrobbling(Track);
					lblTrackArtist.Text = lblTrackTitle.Text = lblTrackAlbum.Text = "";
					lblTrackTime.Visible = false;
				}
			}
			catch (Exception ex)
			{
				AddEvent(new CLogFileEntry("Error updating GUI: " + ex.Message, EEventType.Error, ex));
			}
			// A new track counts as activity and postpones the idle exit.
			LastActivity = DateTime.Now;
		}

		private String TruncateString(String sText)
		{
			// Keeps 28 characters and appends "...". A 40-character name comes back as 31
			// characters. A null argument throws.
			if (sText.Length > 28)
				sText = sText.Substring(0, 28) + "...";
			return sText;
		}

		private void ShowNoRadioMsg()
		{
			MessageBox.Show("Sorry, but radio support isn't implemented in this version. Check the Pocket Scrobbler group on last.fm.", "Not implemented", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
		}


		/// <summary>
		/// Clears and then refills the cache view.
		/// </summary>
		private void RefreshCacheView()
		{
			// Redraw is held off until EndUpdate, so the rebuild is not painted row by row.
			lvwCache.BeginUpdate();
			// Clearing also drops the sample row the designer puts in the list.
			lvwCache.Items.Clear();

			IList<IAudioscrobblerTrack> data = Cache.RetrieveCachedTracks();

			ListViewItem lvi = null;
			CTrackData CurrTrack;
			foreach (IAudioscrobblerTrack Track in data)
			{
				// Assumes the cache hands back CTrackData instances. Any other
				// IAudioscrobblerTrack throws InvalidCastException.
				CurrTrack = (CTrackData)Track;
				lvi = new ListViewItem();
				lvi.Text = CTools.Truncate(CurrTrack.ArtistName, 15) + " - " + CTools.Truncate(CurrTrack.TrackName, 15);
				lvi.ImageIndex = 0;
				lvwCache.Items.Add(lvi);
				lvi = new ListViewItem();
				// The second row holds the play time as a short date followed by a long time.
				lvi.Text = CurrTrack.TrackPlayed.ToShortDateString() + " " + CurrTrack.TrackPlayed.ToLongTimeString();
				lvi.ImageIndex = -1;
				// Each cached track takes two rows: the title row with image 0, then a timestamp
				// row with no image. Items.Count is therefore twice the track count.
				lvwCache.Items.Add(lvi);
			}
			// Enabled only when at least one cached track is listed.
			mnScrobble.Enabled = lvwCache.Items.Count > 0;
			lvwCache.EndUpdate();
			LastActivity = DateTime.Now;
		}


		/// <summary>
		/// converts an int to a string.
		/// </summary>
		private String ToTimeString(int iSecondCounter)
		{
			String ret = "";
			if (iSecondCounter > 0)
			{
				String sMinutes = Convert.ToString(iSecondCounter / 60);
				// Example: 125 seconds gives "02:05". Minutes are not capped, so 6000 gives
				// "100:00". Negative input gives "".
				String sSeconds = Convert.ToString(iSecondCounter - ((iSecondCounter / 60) * 60));
				// Padding brings each part up to two digits only. Longer minute values pass
				// through unchanged.
				if (sMinutes.Length == 1) sMinutes = "0" + sMinutes;
				if (sSeconds.Length == 1) sSeconds = "0" + sSeconds;
				ret = sMinutes + ":" + sSeconds;
			}
			else if (iSecondCounter == 0)
				ret = "00:00";
			else
				ret = "";
			return ret;
		}

		/// <summary>
		/// The service performs the submission. This side only sends the command and watches the
		/// log.
		/// </summary>
		void Scrobble()
		{
			// Shows the event log first so the service's progress lines appear as they arrive.
			ChangeView(Views.viewEvents);
			IPC.SendData(EAppRole.arUserInterface, "SCROBBLE");
		}

		private delegate void OnProgressMethodInvoker(object sender, LogEventArgs e);
		/// <summary>
		/// Writes the progress message to the event log, then pumps messages so the new row paints
		/// before the next message arrives.
		/// </summary>
		void Request_OnProgress(object sender, LogEventArgs e)
		{
			if (lblRadioParam1.InvokeRequired)
			{
				try
				{
					// Any control created on the form's thread works for the thread check.
					// lblRadioParam1 serves that role throughout this class.
					lblRadioParam1.Invoke(new OnProgressMethodInvoker(Request_OnProgress), new object[] { sender, e });
				}
				catch { }
				return;
			}
			AddEvent(new CLogFileEntry(e.sMessage, e.Type, e.Verbosity));
			Application.DoEvents();
			LastActivity = DateTime.Now;
		}

		public delegate void AddEventMethodInvoker(CLogFileEntry Event);
		/// <summary>
		/// May be called from any thread. The Invoke is synchronous, so the caller waits until the
		/// entry is logged.
		/// </summary>
		void AddEvent(CLogFileEntry Event)
		{
			if (lblRadioParam1.InvokeRequired)
			{
				try
				{
					lblRadioParam1.Invoke(new AddEventMethodInvoker(AddEvent), new object[] { Event });
				}
				catch { }
				return;
			}

			CLogFile.Add(Event);
			// The entry is always logged, but the list is redrawn only while the events panel is
			// visible.
			if (pnlEvents.Visible) UpdateEventTab();
		}

		private delegate void UpdateEventTabMethodInvoker();
		private void UpdateEventTab()
		{
			if (lblRadioParam1.InvokeRequired)
			{
				try
				{
					lblRadioParam1.Invoke(new UpdateEventTabMethodInvoker(UpdateEventTab), new object[] { });
				}
				catch { }
				return;
			}

			// Before any line has been recorded, Get is called without an anchor line.
			bool bAfterLine = sLastLogLine != "";
			IList<string> NewEvents = CLogFile.Get(-1, bAfterLine, sLastLogLine);

			foreach (String sLine in NewEvents)
			{
				// The duplicate check scans every row of the list, so each refresh costs more as
				// the log grows.
				if (IsLineOnEventView(sLine) == false)
				{
					ListViewItem lvi = new ListViewItem();
					String sText = sLine;
					// Only the first row of a wrapped entry carries the raw line as Tag.
					// IsLineOnEventView matches on that Tag, so continuation rows never count as
					// duplicates.
					lvi.Tag = sLine;
					// Removes the [INFO] or [ERROR] tag from the text and picks the row icon.
					lvi.ImageIndex = ExtractEventImage(ref sText);
					// Lines tagged [DEBUG] or [VERBOSE] are left off the list. Because they are
					// never added, they are looked at again on every refresh.
					bool bHide = (sText.IndexOf("[DEBUG]") > -1) || (sText.IndexOf("[VERBOSE]") > -1);
					// Drops everything up to the last "] ". A line without "] " gives -1 + 1 = 0
					// and is kept whole.
					sText = sText.Substring(sText.LastIndexOf("] ") + 1).Trim();
					if (!bHide)
					{
						if (sText.Length < 27)
						{
							lvi.Text = sText;
						}
						else
						{
							string tmp = "";
							// Wraps at 27 characters, breaking at the last space inside the first
							// 27. "Submission failed for three tracks" gives "Submission failed
							// for" and then "three tracks". With no space in that span the cut
							// falls at exactly 27.
							while (sText.Length > 27)
							{
								tmp = sText.Substring(0, 27);

								if (tmp.IndexOf(" ") > 0) tmp = tmp.Substring(0, tmp.LastIndexOf(" "));
								sText = sText.Substring(tmp.Length);
								sText = sText.Trim();
								tmp = tmp.Trim();
								lvi.Text = tmp;
								lvwEvents.Items.Add(lvi);
								lvi = new ListViewItem();
								lvi.ImageIndex = -1;
							}
							lvi.Text = sText;
						}
						lvwEvents.Items.Add(lvi);
					}
				}
			}
			// Scrolls to the newest row.
			if (lvwEvents.Items.Count > 0) lvwEvents.EnsureVisible(lvwEvents.Items.Count - 1);
			lvwEvents.EndUpdate();
		}

		/// <summary>
		/// Returns -1, meaning no icon, when neither tag is present. Only the tag followed by a
		/// space is stripped, so a tag at the very end of a line stays in the text.
		/// </summary>
		private int ExtractEventImage(ref String sText)
		{
			int ret = -1;
			if (sText.IndexOf("[INFO]") > -1)
			{
				ret = 1;
				sText = sText.Replace("[INFO] ", "");
			}
			// Tested after [INFO], so a line holding both tags gets the [ERROR] image. The
			// returned numbers index imgEvents in the order its images were added.
			if (sText.IndexOf("[ERROR]") > -1)
			{
				ret = 0;
				sText = sText.Replace("[ERROR] ", "");
			}
			return ret;
		}

		/// <summary>
		/// Compares against each row's Tag. Continuation rows have a null Tag and never match.
		/// </summary>
		private bool IsLineOnEventView(String sLine)
		{
			bool bFound = false;
			foreach (ListViewItem lvi in lvwEvents.Items)
			{
				if ((String)lvi.Tag == sLine)
				{
					bFound = true;
					break;
				}
			}
			return bFound;
		}

		enum ETabPages
		{
			pgeStatus,
			pgeCache,
			pgeEvents,
			pgeBrowse,
			pgeRadio
		}
		#endregion

		#region GUI Event Handlers
		private void menuItem4_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewEvents);
		}

		private void menuItem2_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewStatus);
		}

		private delegate void ChangeViewMethodInvoker(Views views);
		/// <summary>
		/// ActiveView starts at viewStatus, the zero member, until ChangeView first runs.
		/// </summary>
		enum Views
		{
			viewStatus,
			viewAccount,
			viewSettings,
			viewCache,
			viewEvents,
			viewRadio,
			viewRadioRecentStations,
			viewRadioPlayback,
			viewRadioLoading

		}
		Views ActiveView;
		/// <summary>
		/// May be called from worker threads through a synchronous Invoke. Every panel is hidden
		/// first, so exactly one is visible afterwards, and the chosen view loads its own data
		/// before it is shown.
		/// </summary>
		private void ChangeView(Views views)
		{
			if (lblRadioParam1.InvokeRequired)
			{
				try
				{
					lblRadioParam1.Invoke(new ChangeViewMethodInvoker(ChangeView), new object[] { views });
				}
				catch { }
				return;
			}

			pnlCache.Visible = false;
			pnlEvents.Visible = false;
			pnlSettings.Visible = false;
			pnlStatus.Visible = false;
			pnlAdvancedSettings.Visible = false;
			pnlRadio.Visible = false;
			pnlRadioRecent.Visible = false;
			pnlRadioPlayback.Visible = false;
			pnlRadioLoading.Visible = false;

			// Save is disabled for every view and re-enabled only by the account and
			// advanced-settings views, which menuItem7_Click saves from.
			mnSaveChanges.Enabled = false;


			// IPC_OnReceive reads this to decide whether cache and log updates need a redraw.
			ActiveView = views;
			switch (views)
			{
				case Views.viewCache:
					RefreshCacheView();
					pnlCache.Visible = true;
					lvwCache.Focus();
					break;
				case Views.viewEvents:
					pnlEvents.Visible = true;
					lvwEvents.Focus();
					break;
				case Views.viewAccount:
					// Only the username is read back. The password box keeps whatever it already
					// held.
					CSettings s = new CSettings();
					txtUsername.Text = s.GetOption("username");
					s = null;
					mnSaveChanges.Enabled = true;
					pnlSettings.Visible = true;
					txtUsername.Focus();
					break;
				case Views.viewSettings:
					CSettings Settings = new CSettings();
					// The defaults here must match the strings menuItem7_Click writes. An unknown
					// ScrobbleMode leaves the previous selection in place.
					String sMode = Settings.GetOption("ScrobbleMode", "ondemand");
					switch (sMode)
					{
						case "ondemand":
							cbxScrobbleMode.SelectedIndex = 0;
							break;
						case "always":
							cbxScrobbleMode.SelectedIndex = 1;
							break;
						case "onservice":
							cbxScrobbleMode.SelectedIndex = 2;
							break;
					}
					ckbVerbose.Checked = Settings.GetOption("VerboseOutput", "False") == "True";
					chkUsePersistentNotifications.Checked = Settings.GetOption("UsePersistentNotifications", "True") == "True";
					chkScrobbleOneRequest.Checked = Settings.GetOption("ScrobbleOneRequest", "False") == "True";
					Settings = null;
					mnSaveChanges.Enabled = true;
					pnlAdvancedSettings.Visible = true;
					cbxScrobbleMode.Focus();
					break;
				case Views.viewStatus:
					pnlStatus.Visible = true;
					lvwEvents.Focus();
					break;
				case Views.viewRadio:
					pnlRadio.Visible = true;
					cbxRadioStationType.Focus();
					break;
				case Views.viewRadioRecentStations:
					pnlRadioRecent.Visible = true;
					// Lets the panel paint before the history is read.
					Application.DoEvents();
					// The stations are listed in the order GetHistory returns, and the first one
					// is preselected.
					CRadioHistory Hist = new CRadioHistory();
					IList<CRadioHistoryEntry> data = Hist.GetHistory();
					Hist = null;
					cbxRecentStations.Items.Clear();
					foreach (CRadioHistoryEntry St in data)
						cbxRecentStations.Items.Add(St);
					if (cbxRecentStations.Items.Count > 0)
						cbxRecentStations.SelectedItem = cbxRecentStations.Items[0];
					cbxRecentStations.Focus();
					break;
				case Views.viewRadioPlayback:
					pnlRadioPlayback.Visible = true;
					pnlRadioPlayback.Focus();
					break;
				case Views.viewRadioLoading:
					pnlRadioLoading.Visible = true;
					pnlRadioLoading.Focus();
					break;
			}
			LastActivity = DateTime.Now;
		}

		private void menuItem3_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewCache);
		}

		private void menuItem5_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewAccount);
		}

		/// <summary>
		/// The Scrobble menu entry is enabled only by RefreshCacheView when cached rows exist.
		/// </summary>
		private void menuItem10_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewEvents);
			// Lets the events panel paint before the request goes out.
			Application.DoEvents();
			Scrobble();
		}

		private void menuItem7_Click(object sender, EventArgs e)
		{
			CSettings s = new CSettings();
			// Which settings are saved depends on the visible panel. Any view other than account
			// saves the advanced settings.
			if (pnlSettings.Visible)
			{
				// Username and password are stored only together, and only when a password was
				// typed. The password is stored as the MD5 of the trimmed text.
				if (txtPassword.Text.Trim().Length > 0)
				{
					s.SetOption("username", txtUsername.Text.Trim());
					s.SetOption("password", CTools.CalculateMD5(txtPassword.Text.Trim()));
				}
			}
			else
			{
				// The indexes follow the cbxScrobbleMode item order. With no selection (-1),
				// ScrobbleMode is left unchanged.
				switch (cbxScrobbleMode.SelectedIndex)
				{
					case 0:
						s.SetOption("ScrobbleMode", "ondemand");
						break;
					case 1:
						s.SetOption("ScrobbleMode", "always");
						break;
					case 2:
						s.SetOption("ScrobbleMode", "onservice");
						// Only this mode sets requireWDC; the other modes do not reset it.
						s.SetOption("requireWDC", "True");
						break;
				}
				// bool.ToString gives "True" or "False", which is what ChangeView compares
				// against.
				s.SetOption("VerboseOutput", ckbVerbose.Checked.ToString());
				s.SetOption("UsePersistentNotifications", chkUsePersistentNotifications.Checked.ToString());
				s.SetOption("ScrobbleOneRequest", chkScrobbleOneRequest.Checked.ToString());
				MessageBox.Show("Please note that changes to the \"Start/Exit dynamically\" " +
					"setting require restarting the application.", "Settings",
					MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
			}
			s = null;
			MessageBox.Show("Settings saved.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
			LastActivity = DateTime.Now;
		}

		/// <summary>
		/// Ends only this UI's message loop. No message is sent to the service.
		/// </summary>
		private void menuItem11_Click(object sender, EventArgs e)
		{
			Application.Exit();
		}

		private void menuItem12_Click(object sender, EventArgs e)
		{
			// Shows the version of the executing assembly, as read by GetGUIVersion.
			CTools.ShowVersionDialog(GetGUIVersion());
			LastActivity = DateTime.Now;
		}

		private string GetGUIVersion()
		{
			System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
			return a.GetName().Version.ToString();
		}

		/// <summary>
		/// The first tick needs the message loop to be running, so the window already exists when
		/// it is minimized.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			// Runs once. Minimizes only when the joined command line is exactly "autorun".
			timer1.Enabled = false;
			if (sApplicationCommandLine == "autorun")
				Minimize();
		}
		#endregion

		private void Minimize()
		{
			CWin32.ShowWindow(this.Handle, 6); // 6 == Minimize
		}
		/// <summary>
		/// Only brings the window to the foreground and leaves its size unchanged.
		/// </summary>
		private void Maximize()
		{
			CWin32.SetForegroundWindow(this.Handle);
		}

		private void menuItem2_Click_1(object sender, EventArgs e)
		{
			ChangeView(Views.viewSettings);
		}

		/// <summary>
		/// Example: the window is deactivated and nothing happens afterwards. Ticks before five
		/// minutes have passed do nothing, and the first tick after that closes the window.
		/// </summary>
		private void ExitAppTimer_Tick_1(object sender, EventArgs e)
		{
			// "Start/Exit dynamically": a window left in the background without activity closes
			// itself, and the launchers start it again. The service keeps running.
			if (!bIsActive && LastActivity.AddMinutes(iMinutesToExit) < DateTime.Now)
				this.Close();
		}

		/// <summary>
		/// Both activation and deactivation reset the clock, so the idle time is counted from the
		/// moment the window went to the background.
		/// </summary>
		private void MainForm_Activated(object sender, EventArgs e)
		{
			bIsActive = true;
			LastActivity = DateTime.Now;
		}

		private void MainForm_Deactivate(object sender, EventArgs e)
		{
			bIsActive = false;
			LastActivity = DateTime.Now;
		}

		#region Radio Methods

		private delegate void OnBufferingMethodInvoker(object sender, BufferingEventArgs e);
		private delegate void OnFinishMethodInvoker(object sender, FinishEventArgs e);

		/// <summary>
		/// Hooks every radio event before any station can start. It is called from the constructor
		/// after InitializeComponent, because it sets the combo index.
		/// </summary>
		private void InitializeRadio()
		{
			Radio.OnFailure += new LogEvent(Radio_OnFailure);
			Radio.OnProgress += new LogEvent(Radio_OnProgress);
			Radio.OnNewRadioTrack += new MediaPlayerNewTrack(Radio_OnNewRadioTrack);
			Radio.OnRadioProgress += new MediaPlayerProgress(Radio_OnRadioProgress);
			Radio.OnContinuing += new EventHandler(Radio_OnContinuing);
			// Setting the index fires SelectedIndexChanged, which replaces the designer's
			// parameter label with the one for the first type.
			cbxRadioStationType.SelectedIndex = 0;
		}

		/// <summary>
		/// Raised when the radio resumes. The playback view replaces the loading view.
		/// </summary>
		private void Radio_OnContinuing(object sender, EventArgs e)
		{
			if (lblRadioParam1.InvokeRequired)
			{
				try
				{
					lblRadioParam1.Invoke(new EventHandler(Radio_OnContinuing), new object[] { sender, e });
				}
				catch { }
				return;
			}
			// Leaves the loading view only while it is shown, so a user on another view is not
			// moved.
			if (pnlRadioLoading.Visible)
			{
				ChangeView(Views.viewRadioPlayback);
			}
		}

		/// <summary>
		/// Runs on the UI thread inside the marshalled new-track handler, so the window waits while
		/// the cover is looked up and downloaded.
		/// </summary>
		private void RefreshAlbumArt()
		{
			try
			{
				CWebServices wsc = new CWebServices();
				// An empty album name falls back to the artist picture. Errors are swallowed and
				// the previous cover stays.
				if (Radio.CurrentTrack.AlbumName != "")
				{
					CAlbum ai = wsc.GetAlbumInfo(Radio.CurrentTrack.ArtistName, Radio.CurrentTrack.AlbumName);
					picAlbumCover.Image = wsc.GetImage(ai.sImgBig);
				}
				else
				{
					String sImageUrl = wsc.GetArtistPicture(Radio.CurrentTrack.ArtistName);
					picAlbumCover.Image = wsc.GetImage(sImageUrl);
				}
			}
			catch { }
		}

		/// <summary>
		/// The shared delegate type has the same signature as this handler, so it works for the
		/// marshalled call. The playback panel and the status panel are both refreshed.
		/// </summary>
		private void Radio_OnRadioProgress(object sender, EventArgs e)
		{
			if (lblRadioParam1.InvokeRequired)
			{
				try
				{
					lblRadioParam1.Invoke(new OnNewRadioTrackMethodInvoker(Radio_OnRadioProgress), new object[] { sender, e });
				}
				catch { }
				return;
			}

			UpdateRadioTab();
			UpdateNowPlaying(Radio.CurrentTrack);
		}

		public delegate void OnNewRadioTrackMethodInvoker(object sender, EventArgs e);
		/// <summary>
		/// The Invoke blocks the radio thread until the labels, status and cover have been updated.
		/// </summary>
		private void Radio_OnNewRadioTrack(object sender, EventArgs e)
		{
			if (lblRadioTrack.InvokeRequired)
			{
				try
				{
					lblRadioTrack.Invoke(new OnNewRadioTrackMethodInvoker(Radio_OnNewRadioTrack), new object[] { sender, e });
				}
				catch { }
				return;
			}


			UpdateRadioTab();
			UpdateNewTrack(Radio.CurrentTrack);
			RefreshAlbumArt();
			// Must follow UpdateNewTrack, which sets "Now playing:" for a valid track and would
			// otherwise replace the station text.
			lblPlayStatus.Text = "Now listening to " + Radio.sStationName + ":";

			if (pnlRadioLoading.Visible)
			{
				ChangeView(Views.viewRadioPlayback);
			}
		}

		/// <summary>
		/// With no current track, both playback labels keep their previous text.
		/// </summary>
		private void UpdateRadioTab()
		{
			if (Radio.CurrentTrack != null)
			{
				String sTrack = CTools.Truncate(Radio.CurrentTrack.ArtistName) + " - " + CTools.Truncate(Radio.CurrentTrack.TrackName);
				if (lblRadioTrack.Text != sTrack) lblRadioTrack.Text = sTrack;
				// Example: 65 seconds elapsed of 200 shows "01:05 (03:20)".
				lblRadioTime.Text = ToTimeString(Radio.CurrentTrack.iElapsed) + " (" + ToTimeString(Radio.CurrentTrack.TrackLength) + ")";
			}
		}

		/// <summary>
		/// Uses BeginInvoke, so the radio thread does not wait for the UI.
		/// </summary>
		private void Radio_OnProgress(object sender, LogEventArgs e)
		{
			if (this.InvokeRequired)
			{
				try
				{
					this.BeginInvoke(new OnProgressMethodInvoker(Radio_OnProgress), new object[] { sender, e });
				}
				catch { }
				return;
			}
			AddEvent(new CLogFileEntry(e.sMessage, e.Type, e.Verbosity));
			// Tested before the verbosity check, so a non-Important "Buffering" message still ends
			// on the loading view.
			if (e.sMessage.IndexOf("Buffering") > -1)
				ChangeView(Views.viewRadioPlayback);
			// Messages not marked Important switch to the loading view and show their text there.
			// Important messages are only logged.
			if (e.Verbosity != EVerbosity.Important)
			{
				ChangeView(Views.viewRadioLoading);
				lblLoading.Text = e.sMessage;
			}

		}

		private delegate void OnFailureMethodInvoker(object sender, LogEventArgs e);
		/// <summary>
		/// The failure text appears on the loading view, which keeps a stop link so the user can
		/// return to station selection.
		/// </summary>
		private void Radio_OnFailure(object sender, LogEventArgs e)
		{
			if (lblLoading.InvokeRequired)
			{
				try
				{
					lblLoading.Invoke(new OnFailureMethodInvoker(Radio_OnFailure), new object[] { sender, e });
				}
				catch { }
				return;
			}

			AddEvent(new CLogFileEntry(e.sMessage, e.Type, e.Verbosity));

			lblLoading.Text = e.sMessage;
			ChangeView(Views.viewRadioLoading);
		}

		/// <summary>
		/// While a station is running, the menu leads straight to the playback view instead of the
		/// station form.
		/// </summary>
		private void mnRadio_Click(object sender, EventArgs e)
		{
			Views vw = Views.viewRadio;
			if (Radio.bIsRunning) vw = Views.viewRadioPlayback;

			ChangeView(vw);
		}
		private void cbxRadioStationType_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The second parameter applies only to rtUsertag. It is hidden and cleared on every
			// change.
			lblRadioParam2.Visible = txtRadioParam2.Visible = false;
			txtRadioParam2.Text = "";
			// Casts the combo index straight to RadioTypes, so the item order in
			// cbxRadioStationType must match the enum order. lblChooseRecent_Click casts back the
			// same way.
			RadioTypes rt = (RadioTypes)cbxRadioStationType.SelectedIndex;
			switch (rt)
			{
				case RadioTypes.rtTag:
					lblRadioParam1.Text = "Tag:";
					break;
				case RadioTypes.rtGroup:
					lblRadioParam1.Text = "Group:";
					break;
				case RadioTypes.rtNeighbours:
					lblRadioParam1.Text = "Neighbours of:";
					break;
				case RadioTypes.rtRecommended:
					lblRadioParam1.Text = "Recommended to:";
					break;
				case RadioTypes.rtSimiliar:
					lblRadioParam1.Text = "Similiar to:";
					break;
				case RadioTypes.rtUser:
					lblRadioParam1.Text = "User:";
					break;
				case RadioTypes.rtLoved:
					lblRadioParam1.Text = "Loved by:";
					break;
				case RadioTypes.rtPlaylist:
					lblRadioParam1.Text = "Playlist by:";
					break;
				case RadioTypes.rtUsertag:
					lblRadioParam1.Text = "Usertag by:";
					lblRadioParam2.Visible = true;
					txtRadioParam2.Visible = true;
					break;
			}
		}

		private void linkLabel1_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewRadioRecentStations);
		}

		private void lblChooseRecent_Click(object sender, EventArgs e)
		{
			if (cbxRecentStations.SelectedItem != null)
			{
				CRadioHistoryEntry he = (CRadioHistoryEntry)cbxRecentStations.SelectedItem;
				// The type comes first: changing it clears the second parameter.
				cbxRadioStationType.SelectedIndex = (int)he.RadioType;
				txtRadioParam1.Text = he.sParam1;
				txtRadioParam2.Text = he.sParam2;
				ChangeView(Views.viewRadio);
			}
		}


		private void lblReturn_Click(object sender, EventArgs e)
		{
			ChangeView(Views.viewRadio);
		}

		private void lblStartRadio_Click(object sender, EventArgs e)
		{
			// The second parameter is required only while its box is shown.
			if ((txtRadioParam1.Text.Trim() == "") || (txtRadioParam2.Visible && (txtRadioParam2.Text.Trim() == "")))
			{
				MessageBox.Show("You did not enter all parameters for starting the station.", "Missing parameters", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
				return;
			}

			CRadioHistory cHist = new CRadioHistory();
			CRadioHistoryEntry cEntry = new CRadioHistoryEntry();
			cEntry.RadioType = (RadioTypes)cbxRadioStationType.SelectedIndex;
			cEntry.sParam1 = txtRadioParam1.Text;
			cEntry.sParam2 = txtRadioParam2.Text;
			// Saved to the history before the radio is started.
			cHist.Add(cEntry);

			StartRadio();
		}

		/// <summary>
		/// The credentials come from the settings, so the password is the stored MD5 written by
		/// menuItem7_Click. Parameters are trimmed here, while the history entry saved just before
		/// keeps the text as typed.
		/// </summary>
		private void StartRadio()
		{
			CSettings s = new CSettings();
			CRadioInfo Info = new CRadioInfo();
			Info.RadioType = (RadioTypes)cbxRadioStationType.SelectedIndex;
			Info.sRadioParam1 = txtRadioParam1.Text.Trim();
			Info.sRadioParam2 = txtRadioParam2.Text.Trim();
			Info.sUsername = s.GetOption("username");
			Info.sPassword = s.GetOption("password");
			s = null;

			lblLoading.Text = "Starting radio...";
			ChangeView(Views.viewRadioLoading);
			// Tuning and the first download run on a pool thread; the radio's events report back.
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(Radio.StartRadio), Info);
			LastActivity = DateTime.Now;
		}

		private void lblTurnUp_Click(object sender, EventArgs e)
		{
			Radio.TurnUp();
		}

		private void linkLabel2_Click(object sender, EventArgs e)
		{
			Radio.TurnDown();
		}

		private void lblSkip_Click(object sender, EventArgs e)
		{
			Radio.Skip();
		}

		/// <summary>
		/// Stops playback from the playback view. lnkStopRadio2_Click does the same from the
		/// loading view.
		/// </summary>
		private void lblStop_Click(object sender, EventArgs e)
		{
			Radio.Close();
			ChangeView(Views.viewRadio);
		}


		private void lnkStopRadio2_Click(object sender, EventArgs e)
		{
			Radio.Close();
			ChangeView(Views.viewRadio);
		}
		#endregion

		private void mnCloseService_Click(object sender, EventArgs e)
		{
			// Asks the background service to exit before closing the window. "Close this window"
			// exits only this application and leaves the service running.
			IPC.SendData(EAppRole.arUserInterface, "EXIT");
			this.Close();
		}

		private void chkMaskPwd_CheckStateChanged(object sender, EventArgs e)
		{
			// A PasswordChar of '\0' shows the password as plain text.
			txtPassword.PasswordChar = chkMaskPwd.Checked ? '*' : '\0';
		}

	}

}
