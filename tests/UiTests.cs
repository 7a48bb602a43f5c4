using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using lastfmcore;
using last.fm_Mobile__Smartphone_;
using Xunit;

namespace Tests
{
    public class UiTests
    {
        /// <summary>
        /// Every line the form has sent to the service, in arrival order; the receive handler adds
        /// to it from another thread, so every read and write locks the list.
        /// </summary>
        private readonly List<string> ToService = new List<string>();
        /// <summary>
        /// Server end that stands in for the background service; WithForm starts it before the form
        /// opens and closes it when the form is done.
        /// </summary>
        private readonly CInterProcComm Service = new CInterProcComm();

        public UiTests()
        {
            Support.ResetState();
            CWebServiceStandIn.Instance.LogIn(Support.TestDir, CWebServiceStandIn.sPassword);
        }

        /// <summary>
        /// Reads a private instance field of MainForm by name and casts it to T; a misspelled name
        /// makes GetField return null, so the GetValue call throws rather than returning a default.
        /// </summary>
        private static T Field<T>(object Form, string sName)
        {
            return (T)typeof(MainForm).GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>
        /// PerformClick raises the menu item's Click handler directly, so menus can be used without
        /// the form having focus.
        /// </summary>
        private static void Click(MainForm Form, string sMenuItem)
        {
            Field<MenuItem>(Form, sMenuItem).PerformClick();
        }

        private static string Text(MainForm Form, string sControl)
        {
            return Field<Control>(Form, sControl).Text;
        }

        /// <summary>
        /// Shows the main form on a thread of its own, with this test as the service on the other
        /// end of the IPC, and pumps it as its message loop would.
        /// </summary>
        private void WithForm(string[] args, Action<MainForm> Body)
        {
            // The handler is attached before the server thread starts, so lines sent while the
            // form starts up are not lost.
            Service.OnReceive += delegate (object sender, string sData) { lock (ToService) ToService.Add(sData); };
            Service.CreateServerThread(EAppRole.arBackgroundProcess, true);
            Exception Failure = null;
            // The form lives on its own thread, which runs both the UI and the assertions in Body,
            // while the test thread blocks on Join.
            Thread UserInterface = new Thread(delegate ()
            {
                MainForm Form = null;
                try
                {
                    Form = new MainForm(args);
                    Form.Show();
                    // A condition that is never true makes Pump simply process messages for the
                    // full 500 ms, letting the form finish starting before Body runs.
                    Support.Pump(() => false, 500);
                    Body(Form);
                }
                catch (Exception ex)
                {
                    // A failing assertion in Body would otherwise end only the form thread; it is
                    // kept here and rethrown on the test thread after Join.
                    Failure = ex;
                }
                finally
                {
                    // Runs whether Body passed or failed; a form that threw in its constructor
                    // leaves Form null, and then only the service end is closed.
                    if (Form != null)
                    {
                        Field<CInterProcComm>(Form, "IPC").CloseServer();
                        Field<IRadio>(Form, "Radio").Close();
                        Form.Dispose();
                    }
                    Service.CloseServer();
                }
            });
            UserInterface.Start();
            UserInterface.Join();
            if (Failure != null)
                throw new Exception(Failure.Message, Failure);
        }

        private void FromService(string sLine)
        {
            Service.SendData(EAppRole.arBackgroundProcess, sLine);
        }

        /// <summary>
        /// Locks because the receive handler may be adding lines at the same moment.
        /// </summary>
        private bool ServiceGot(string sLine)
        {
            lock (ToService)
                return ToService.Contains(sLine);
        }

        [Fact]
        public void StatusView_FollowsTheServicesTrackData()
        {
            WithForm(new string[0], Form =>
            {
                // The form announces itself with UI READY once it is connected; the test waits for
                // that before sending any track data.
                Assert.True(Support.Pump(() => ServiceGot("UI READY"), 5000));
                // After the state word come artist, title and album, then two numbers; the
                // expected time labels are half the last number minus the first: 200/2 − 0 = 100 s
                // shows 01:40, and with 30 the label reads 01:10 (70 s).
                FromService("TRACKDATA NEW Some Artist|Some Title|Some Album|0|200");
                Assert.True(Support.Pump(() => Text(Form, "lblTrackTitle") == "Some Title", 5000));
                Assert.Equal("Some Artist", Text(Form, "lblTrackArtist"));
                Assert.Equal("Some Album", Text(Form, "lblTrackAlbum"));
                Assert.Equal("01:40", Text(Form, "lblTrackTime"));
                FromService("TRACKDATA PLAYING Some Artist|Some Title|Some Album|30|200");
                Assert.True(Support.Pump(() => Text(Form, "lblTrackTime") == "01:10", 5000));
                // At 101 the first number is past half of 200, and the status is expected to
                // report the track as cached.
                FromService("TRACKDATA PLAYING Some Artist|Some Title|Some Album|101|200");
                Assert.True(Support.Pump(() => Text(Form, "lblPlayStatus") == "This track has been cached.", 5000));

                // An empty artist field must block scrobbling with a tag message instead of
                // caching the track.
                FromService("TRACKDATA NEW |Some Title|Some Album|0|200");
                Assert.True(Support.Pump(() => Text(Form, "lblPlayStatus") == "Can't scrobble: Tag incomplete.", 5000));
                // A 30 second track is refused as too short, and the title label is expected to
                // stay empty rather than show the new title.
                FromService("TRACKDATA NEW Some Artist|Short|Some Album|0|30");
                Assert.True(Support.Pump(() => Text(Form, "lblPlayStatus") == "Can't scrobble: Track too short.", 5000));
                Assert.Equal("", Text(Form, "lblTrackTitle"));

                // The form must answer this query with a second UI READY, so the count of that
                // line goes from one to two.
                FromService("UI READY?");
                Assert.True(Support.Pump(() => { lock (ToService) return ToService.FindAll(s => s == "UI READY").Count == 2; }, 5000));
            });
        }

        [Fact]
        public void CacheView_ListsTheCache_AndScrobbleNowAsksTheService()
        {
            // Tracks go into the shared cache before the form opens, so the cache view has entries
            // when it is first shown.
            CCache Cache = new CCache();
            for (int i = 0; i < 2; i++)
            {
                CTrackData Track = new CTrackData();
                Track.ArtistName = "Some Artist";
                Track.TrackName = "Title " + i;
                Track.TrackLength = 200;
                Track.TrackPlayed = DateTime.Now;
                Cache.AddToCache(Track);
            }
            WithForm(new string[0], Form =>
            {
                MenuItem Scrobble = Field<MenuItem>(Form, "mnScrobble");
                // Scrobble is expected to stay disabled until the cache view has been opened.
                Assert.False(Scrobble.Enabled);
                Click(Form, "mnCache");
                ListView Cached = Field<ListView>(Form, "lvwCache");
                // Two cached tracks are expected to give four rows, the first reading the artist,
                // a dash and the title.
                Assert.Equal(4, Cached.Items.Count);
                Assert.Equal("Some Artist - Title 0", Cached.Items[0].Text);
                Assert.True(Scrobble.Enabled);

                // Asking for a submission switches to the events panel at once and sends SCROBBLE
                // to the service.
                Scrobble.PerformClick();
                Assert.True(Field<Panel>(Form, "pnlEvents").Visible);
                Assert.True(Support.Pump(() => ServiceGot("SCROBBLE"), 5000));

                // The cache is emptied without the form's involvement; after the service's UPDATE
                // CACHE notice the list is expected to empty and Scrobble to be disabled again.
                Cache.Clear();
                Click(Form, "mnCache");
                FromService("UPDATE CACHE");
                Assert.True(Support.Pump(() => Cached.Items.Count == 0, 5000));
                Assert.False(Scrobble.Enabled);
            });
        }

        [Fact]
        public void EventsView_ShowsLogLinesWithIconsWrapped_WithoutVerboseOnes()
        {
            // Three entries are logged before the form opens: an info line, a verbose info line,
            // and an error line long enough to wrap in the list.
            CLogFile.Add(new CLogFileEntry("Handshake successful.", EEventType.Info));
            CLogFile.Add(new CLogFileEntry("A verbose line", EEventType.Info, EVerbosity.Verbose));
            CLogFile.Add(new CLogFileEntry("Submission failed for three tracks", EEventType.Error));
            WithForm(new string[0], Form =>
            {
                Click(Form, "mnEvents");
                FromService("UPDATE LOG");
                ListView Events = Field<ListView>(Form, "lvwEvents");
                // Pumping allows for the update arriving over IPC; the check accepts more than
                // three rows, so only the first three are compared.
                Assert.True(Support.Pump(() => Events.Items.Count >= 3, 5000));
                List<string> Rows = new List<string>();
                foreach (ListViewItem Row in Events.Items)
                    Rows.Add(Row.ImageIndex + " " + Row.Text);
                // Image index 1 marks info and 0 marks an error; the wrapped error continues on a
                // second row with index -1, that is without an icon, and the verbose line must not
                // appear.
                Assert.Equal(new string[] { "1 Handshake successful.", "0 Submission failed for", "-1 three tracks" }, Rows.GetRange(0, 3).ToArray());
                Assert.DoesNotContain(Rows, s => s.Contains("verbose"));
            });
        }

        [Fact]
        public void AccountData_SavesUsernameAndThePasswordsMd5_OnlyWithAPassword()
        {
            WithForm(new string[0], Form =>
            {
                Click(Form, "mnSettings");
                TextBox Password = Field<TextBox>(Form, "txtPassword");
                // The username is expected to come from the saved settings.
                Assert.Equal("alice", Text(Form, "txtUsername"));
                Field<TextBox>(Form, "txtUsername").Text = "bob";
                // CloseMessageBoxes dismisses the boxes raised during the click and returns their
                // texts.
                List<string> Messages = Support.CloseMessageBoxes(() => Click(Form, "mnSaveChanges"));
                Assert.Equal(new string[] { "Settings saved." }, Messages.ToArray());
                // With no password entered the save is confirmed, yet the stored username keeps
                // its old value.
                Assert.Equal("alice", new CSettings().GetOption("username"));

                // Surrounding spaces are trimmed before hashing: the stored password equals the
                // MD5 of the text without them, and the new username is saved with it.
                Password.Text = " hunter2 ";
                Support.CloseMessageBoxes(() => Click(Form, "mnSaveChanges"));
                Assert.Equal("bob", new CSettings().GetOption("username"));
                Assert.Equal(CTools.CalculateMD5("hunter2"), new CSettings().GetOption("password"));

                // Clicking the mask check box turns the password character from '*' to '\0', which
                // shows the text plainly.
                Assert.Equal('*', Password.PasswordChar);
                InvokeClick(Field<CheckBox>(Form, "chkMaskPwd"));
                Assert.Equal('\0', Password.PasswordChar);
            });
        }

        [Fact]
        public void AdvancedSettings_LoadAndSave()
        {
            // Stored before the form opens so the load path is exercised; this mode is expected to
            // select index 1.
            new CSettings().SetOption("ScrobbleMode", "always");
            WithForm(new string[0], Form =>
            {
                Click(Form, "mnAdvancedSettings");
                ComboBox Mode = Field<ComboBox>(Form, "cbxScrobbleMode");
                Assert.Equal(1, Mode.SelectedIndex);
                Assert.True(Field<CheckBox>(Form, "chkUsePersistentNotifications").Checked);
                // Index 2 is expected to be saved as onservice, together with requireWDC set to
                // True.
                Mode.SelectedIndex = 2;
                Field<CheckBox>(Form, "ckbVerbose").Checked = true;
                Field<CheckBox>(Form, "chkUsePersistentNotifications").Checked = false;
                Field<CheckBox>(Form, "chkScrobbleOneRequest").Checked = true;
                // Saving these settings raises two message boxes, both dismissed here.
                Assert.Equal(2, Support.CloseMessageBoxes(() => Click(Form, "mnSaveChanges")).Count);
            });
            // A fresh CSettings after the form is gone reads back what was persisted.
            CSettings Settings = new CSettings();
            Assert.Equal("onservice", Settings.GetOption("ScrobbleMode"));
            Assert.Equal("True", Settings.GetOption("requireWDC"));
            Assert.Equal("True", Settings.GetOption("VerboseOutput"));
            Assert.Equal("False", Settings.GetOption("UsePersistentNotifications"));
            Assert.Equal("True", Settings.GetOption("ScrobbleOneRequest"));
        }

        [Fact]
        public void Radio_StartsSkipsAndStops_WithItsStationHistory()
        {
            WithForm(new string[0], Form =>
            {
                Click(Form, "mnRadio");
                ComboBox StationType = Field<ComboBox>(Form, "cbxRadioStationType");
                // Index 8 is the user-tag station, which relabels the first parameter and shows a
                // second box; with only the first filled in, starting must be refused with a
                // message.
                StationType.SelectedIndex = 8;
                Assert.Equal("Usertag by:", Text(Form, "lblRadioParam1"));
                Assert.True(Field<TextBox>(Form, "txtRadioParam2").Visible);
                Field<TextBox>(Form, "txtRadioParam1").Text = "alice";
                LinkLabel Start = Field<LinkLabel>(Form, "lblStartRadio");
                Assert.Equal(new string[] { "You did not enter all parameters for starting the station." },
                    Support.CloseMessageBoxes(() => InvokeClick(Start)).ToArray());

                // Index 0 is the tag station, which needs only the first parameter.
                StationType.SelectedIndex = 0;
                Assert.Equal("Tag:", Text(Form, "lblRadioParam1"));
                Field<TextBox>(Form, "txtRadioParam1").Text = "rock";
                InvokeClick(Start);
                // The loading panel shows right after the click; the playback panel and a track
                // label that has moved off its initial text may take up to 20 seconds.
                Assert.True(Field<Panel>(Form, "pnlRadioLoading").Visible);
                Assert.True(Support.Pump(() => Field<Panel>(Form, "pnlRadioPlayback").Visible && Text(Form, "lblRadioTrack") != " foo - foo", 20000));
                string sFirst = Text(Form, "lblRadioTrack");
                // The time label must end with a closing parenthesis and no longer start at zero,
                // which shows that playback is progressing.
                Assert.True(Support.Pump(() => Text(Form, "lblRadioTime").EndsWith(")") && !Text(Form, "lblRadioTime").StartsWith(" 00:00"), 5000));
                Assert.NotNull(Field<PictureBox>(Form, "picAlbumCover").Image);
                Assert.StartsWith("Now listening to ", Text(Form, "lblPlayStatus"));

                InvokeClick(Field<LinkLabel>(Form, "lblSkip"));
                // Skipping is confirmed only by the track label changing away from the first
                // track.
                Assert.True(Support.Pump(() => Text(Form, "lblRadioTrack") != sFirst, 15000));

                InvokeClick(Field<LinkLabel>(Form, "lblStop"));
                // Stopping returns to the station panel, and the radio reports that it is no
                // longer running.
                Assert.True(Field<Panel>(Form, "pnlRadio").Visible);
                Assert.False(Field<IRadio>(Form, "Radio").bIsRunning);

                InvokeClick(Field<LinkLabel>(Form, "lblRadioRecentStations"));
                ComboBox Recent = Field<ComboBox>(Form, "cbxRecentStations");
                // The stopped station is expected last in the history, described by its tag;
                // choosing it refills the parameter box emptied just before.
                Assert.Equal("Tagged as rock", Recent.Items[Recent.Items.Count - 1].ToString());
                Recent.SelectedIndex = Recent.Items.Count - 1;
                Field<TextBox>(Form, "txtRadioParam1").Text = "";
                InvokeClick(Field<LinkLabel>(Form, "lblChooseRecent"));
                Assert.Equal("rock", Text(Form, "txtRadioParam1"));
                Assert.True(Field<Panel>(Form, "pnlRadio").Visible);

                // a station of another type keeps its second parameter
                CRadioHistoryEntry Usertag = new CRadioHistoryEntry();
                Usertag.RadioType = RadioTypes.rtUsertag;
                Usertag.sParam1 = "bob";
                Usertag.sParam2 = "chill";
                // Written straight into a fresh CRadioHistory; reopening the recent list must pick
                // it up, and choosing it switches the station type and fills both parameters.
                new CRadioHistory().Add(Usertag);
                InvokeClick(Field<LinkLabel>(Form, "lblRadioRecentStations"));
                Recent.SelectedIndex = Recent.Items.Count - 1;
                InvokeClick(Field<LinkLabel>(Form, "lblChooseRecent"));
                Assert.Equal("Usertag by:", Text(Form, "lblRadioParam1"));
                Assert.Equal("chill", Text(Form, "txtRadioParam2"));
            });
        }

        /// <summary>
        /// Invokes the protected OnClick through reflection, raising the control's Click event as a
        /// user click would, for controls here that are not menu items.
        /// </summary>
        private static void InvokeClick(Control Link)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Link, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ExitDynamically_ClosesAnIdleWindowInTheBackground()
        {
            // Runs once with the setting on and once off; UsePersistentNotifications is expected
            // to decide whether the exit timer is enabled.
            foreach (bool bExitDynamically in new bool[] { true, false })
            {
                new CSettings().SetOption("UsePersistentNotifications", bExitDynamically.ToString());
                WithForm(new string[0], Form =>
                {
                    System.Windows.Forms.Timer ExitTimer = Field<System.Windows.Forms.Timer>(Form, "ExitAppTimer");
                    Assert.Equal(bExitDynamically, ExitTimer.Enabled);
                    MethodInfo Tick = typeof(MainForm).GetMethod("ExitAppTimer_Tick_1", BindingFlags.Instance | BindingFlags.NonPublic);
                    // A tick while the window is still active and recently used must leave it
                    // shown.
                    Tick.Invoke(Form, new object[] { ExitTimer, EventArgs.Empty });
                    Assert.True(Form.Visible);

                    // another window takes the focus and nothing happens for ten minutes
                    typeof(Form).GetMethod("OnDeactivate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, new object[] { EventArgs.Empty });
                    // Deactivating the form and backdating the private LastActivity by ten minutes
                    // simulates an idle background window without waiting.
                    typeof(MainForm).GetField("LastActivity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, DateTime.Now.AddMinutes(-10));
                    // With the setting off the timer is disabled and gets no tick, so the window
                    // must stay visible; with it on, the window must be hidden.
                    if (ExitTimer.Enabled)
                        Tick.Invoke(Form, new object[] { ExitTimer, EventArgs.Empty });
                    Support.Pump(() => false, 300);
                    Assert.Equal(!bExitDynamically, Form.Visible);
                    // Hiding the window does not stop the service: EXIT is sent in neither case.
                    Assert.False(ServiceGot("EXIT"));
                });
            }
        }

        [Fact]
        public void Menu_AboutCloseAndCloseWithTheService_AndAutorunMinimizes()
        {
            // The autorun argument is expected to minimize the form shortly after start.
            WithForm(new string[] { "autorun" }, Form =>
            {
                Assert.True(Support.Pump(() => Form.WindowState == FormWindowState.Minimized, 3000));
                List<string> About = Support.CloseMessageBoxes(() => Click(Form, "mnAbout"));
                // The About text must name the UI assembly's version and include a line for the
                // core library.
                Assert.Contains("User interface: " + typeof(MainForm).Assembly.GetName().Version, About[0]);
                Assert.Contains("Core library: ", About[0]);

                // Exit only hides the form; the service is not asked to exit.
                Click(Form, "mnExit");
                Assert.True(Support.Pump(() => !Form.Visible, 3000));
                Assert.False(ServiceGot("EXIT"));
            });
            WithForm(new string[0], Form =>
            {
                Assert.Equal(FormWindowState.Normal, Form.WindowState);
                // Closing together with the service sends EXIT and hides the window.
                Click(Form, "mnCloseService");
                Assert.True(Support.Pump(() => ServiceGot("EXIT"), 5000));
                Assert.False(Form.Visible);
            });
        }
    }
}
