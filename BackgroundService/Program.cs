/*
 * Runs a windowless process that watches the media player, caches tracks that qualify for
 * scrobbling and submits them to the Last.fm server, reporting to the user interface process
 * through IPC text commands. Main records the main thread id, wires up IPC, media player
 * monitoring, an optional tray icon and balloon, then blocks in a Win32 message loop until an EXIT
 * command posts WM_QUIT to that thread. Player and IPC events set or read bUserInterfaceReady,
 * which gates most messages to the UI. Submissions and now-playing requests run on thread-pool
 * threads and are serialized by oScrobbleLock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;
using lastfmcore;
using System.Windows.Forms;
namespace BackgroundService
{
    class Program
    {
        /// <summary>
        /// Stays null when the ShowTrayIcon option is not "True", which is why RemoveTrayIcon
        /// checks it.
        /// </summary>
        private static CNotifyIcon notifyIcon = null;
        private static CInterProcComm IPC = new CInterProcComm();
        /// <summary>
        /// Needed by ExitApplication, which runs on whatever thread delivers the EXIT command yet
        /// must stop the loop on the main thread.
        /// </summary>
        private static int iMainThreadID = 0;
        private static CMediaPlayer MediaPlayer = new CMediaPlayer();
        /// <summary>
        /// Replaced by a fresh instance in InitializeMediaPlayer on OS versions above 4, where it
        /// is also wired up.
        /// </summary>
        private static CConnectionTrigger ConnectionTrigger = new CConnectionTrigger();
        /// <summary>
        /// Set by "UI READY" and "SCROBBLE", cleared by "UI CLOSED" and after each new-track
        /// message; while false, track and log updates are not sent to the UI.
        /// </summary>
        private static bool bUserInterfaceReady = false;
        /// <summary>
        /// Held for a whole scrobble run or now-playing request, so a queued request waits until
        /// the running one ends.
        /// </summary>
        private static Object oScrobbleLock = new Object();
        private static Notification Balloon = null;
        /// <summary>
        /// MinValue means nothing has been launched yet; LaunchPocketScrobbler uses this to allow
        /// at most one launch per 10 seconds.
        /// </summary>
        private static DateTime LastLaunchTime = DateTime.MinValue;
        static void Main(string[] args)
        {
            try
            {
                // Captured before anything else so ExitApplication has a valid target even if EXIT
                // arrives during startup.
                iMainThreadID = Thread.CurrentThread.ManagedThreadId;

                Cursor.Current = Cursors.Default;

                InitializeIPC();
                InitializeMediaPlayer();
                CreateTrayIcon();
                ShowBalloon();

                // Blocks until WM_QUIT is posted; everything after it runs only on shutdown.
                RunMessageLoop();

                RemoveTrayIcon();
            }
            catch (Exception ex)
            {
                MessageBox.Show("A fatal error occured:\r\n\r\n" + ex.Message + "\r\n\r\nSee stacktrace.txt for details. Background Service will be closed.");
                // stacktrace.txt is written into the install folder.
                string sFilename = CTools.GetAssemblyDir();
                sFilename += "\\stacktrace.txt";
                System.IO.StreamWriter sw = null;
                // Appending keeps traces from earlier crashes in the same file.
                if (System.IO.File.Exists(sFilename))
                {
                    sw = System.IO.File.AppendText(sFilename);
                }
                else
                {
                    sw = System.IO.File.CreateText(sFilename);
                }
                sw.WriteLine(System.DateTime.Now.ToShortTimeString() + " - Service: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n");
                sw.Flush();
                sw.Close();
            }
        }
        /// <summary>
        /// Shows the startup note only on Pocket PC and only while ShowBalloonOnServiceLaunch is
        /// "True" (the default when unset).
        /// </summary>
        private static void ShowBalloon()
        {
            // We currently support a balloon note on Pocket PC only

            if (CTools.IsPocketPC())
            {
                CSettings Settings = new CSettings();
                if (Settings.GetOption("ShowBalloonOnServiceLaunch", "True") == "True")
                {
                    Balloon = new Notification();
                    Balloon.Caption = "Pocket Scrobbler";
                    Balloon.InitialDuration = 30; // seconds
                    // Tapping the link in this text raises ResponseSubmitted, which closes the
                    // balloon.
                    Balloon.Text = "The background service has been started and tracks you play in your media player are added to the cache from now on. <a href=\"#\">Tap here to close this balloon.</a>";
                    Balloon.BalloonChanged += new BalloonChangedEventHandler(Balloon_BalloonChanged);
                    Balloon.ResponseSubmitted += new ResponseSubmittedEventHandler(Balloon_ResponseSubmitted);
                    Balloon.Visible = true;
                }
            }
        }
        /// <summary>
        /// Hides and disposes the balloon, then clears the field so it is not touched again.
        /// </summary>
        private static void Balloon_ResponseSubmitted(object sender, ResponseSubmittedEventArgs e)
        {
            Balloon.Visible = false;
            Balloon.Dispose();
            Balloon = null;
        }
        private static void Balloon_BalloonChanged(object sender, BalloonChangedEventArgs e)
        {
        }
        /// <summary>
        /// The handler is attached before the server thread starts, so no early incoming command is
        /// missed. "UI READY?" asks an already running UI to announce itself; its "UI READY" reply
        /// sets bUserInterfaceReady.
        /// </summary>
        private static void InitializeIPC()
        {
            IPC.OnReceive += new IPCEvent(IPC_OnReceive);
            IPC.CreateServerThread(EAppRole.arBackgroundProcess, false);

            IPC.SendData(EAppRole.arBackgroundProcess, "UI READY?");
        }
        /// <summary>
        /// Handlers are attached before StartMonitoring so the first track events reach them.
        /// </summary>
        private static void InitializeMediaPlayer()
        {
            MediaPlayer.OnNewTrack += new MediaPlayerNewTrack(WMP_OnNewTrack);
            MediaPlayer.OnPlaying += new MediaPlayerProgress(WMP_OnPlaying);
            MediaPlayer.OnError += new MediaPlayerError(WMP_OnError);
            MediaPlayer.StartMonitoring();
            // ActiveSync notifications are set up only when the OS version is above 4.
            if (CTools.GetOSVersion() > 4)
            {
                ConnectionTrigger = new CConnectionTrigger();
                ConnectionTrigger.OnActiveSyncStatusChange += new ActiveSyncStatusChange(ActiveSyncStatus_Changed);
                ConnectionTrigger.StartMonitoringEvents();
                ConnectionTrigger.RegisterPersistentNotifications();
            }
        }
        /// <summary>
        /// Runs on a pool thread and reads MediaPlayer.CurrentTrack when it runs, which may already
        /// be a later track than the one that queued it.
        /// </summary>
        private static void SendNowPlaying(object state)
        {
            lock (oScrobbleLock)
            {
                CAudioscrobblerRequest Request = new CAudioscrobblerRequest();
                Request.Proxy = CTools.GetProxy();
                Request.SendNowPlaying(MediaPlayer.CurrentTrack);
                IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE LOG");
            }
        }
        /// <summary>
        /// Scrobbles only when requireWDC is "True", ScrobbleMode is not "ondemand" and the cache
        /// holds at least one track.
        /// </summary>
        private static void ActiveSyncStatus_Changed()
        {
            bool bScrobbleAfterAS = false;
            CSettings Settings = new CSettings();
            string sRequireWDC = Settings.GetOption("requireWDC");
            bScrobbleAfterAS = (sRequireWDC == "True" && Settings.GetOption("ScrobbleMode") != "ondemand");
            Settings = null;
            CCache Cache = new CCache();
            if (bScrobbleAfterAS && Cache.RetrieveCachedTracks().Count > 0)
            {
                ScrobbleThreaded("Desktop synchronization triggered scrobbling");
            }
        }
        /// <summary>
        /// state is the log text passed to ScrobbleThreaded, or null when the UI sent "SCROBBLE",
        /// in which case no reason line is logged.
        /// </summary>
        private static void Scrobble(object state)
        {
            lock (oScrobbleLock)
            {
                string sMessage = (string)state;
                if (sMessage != null)
                {
                    CLogFile.Add(new CLogFileEntry(sMessage, EEventType.Info));
                }
                CLogFile.Add(new CLogFileEntry("Connecting to Last.fm server...", EEventType.Info));
                IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE LOG");

                CCache Cache = new CCache();
                IList<IAudioscrobblerTrack> CachedTracks = Cache.RetrieveCachedTracks();
                CAudioscrobblerRequest Request = new CAudioscrobblerRequest();
                Request.Proxy = CTools.GetProxy();
                Request.OnProgress += new LogEvent(Request_OnProgress);
                bool bSuccess = false;
                // Taken before packets drain CachedTracks, so the summary can report submitted
                // against the original count.
                int iCachedTrackCount = CachedTracks.Count;
                if (iCachedTrackCount > 0)
                {
                    int nSubmittedCount = 0;
                    do
                    {
                        // We will submit the tracks in packets, eg. a maximum of 50 tracks
                        // per request in order to meet the API specifications.
                        IList<IAudioscrobblerTrack> currentPacket = new List<IAudioscrobblerTrack>();
                        // Lists of 50 or more are split by the loop below into packets of 49; for
                        // example 120 cached tracks go out as 49, 49 and then a last packet of 22.
                        if (CachedTracks.Count < 50)
                        {
                            // Shortcut, when less than 50 tracks available, ship them em masse',
                            // rather than to clear them one by one using the expensive RemoveAt
                            // method.
                            foreach (IAudioscrobblerTrack Track in CachedTracks)
                            {
                                currentPacket.Add(Track);
                            }
                            CachedTracks.Clear();
                        }
                        else
                        {
                            while (currentPacket.Count < (50 - 1))
                            {
                                currentPacket.Add(CachedTracks[0]);
                                CachedTracks.RemoveAt(0);
                            }
                        }
                        // Tracks are deleted from the cache only after their packet succeeds; on
                        // failure the loop stops and that packet plus the rest stay cached for a
                        // later run.
                        bSuccess = Request.SubmitTrack(currentPacket);
                        if (bSuccess)
                        {
                            Cache.DeleteTrackFromCache(currentPacket);
                            nSubmittedCount += currentPacket.Count;
                        }
                    } while (CachedTracks.Count > 0 && bSuccess == true);
                    // Logged as important so it appears even at low verbosity; for example
                    // "Successfully submitted 49 track(s) out of 120" after a failure on the
                    // second packet.
                    CLogFile.Add(new CLogFileEntry("Successfully submitted " + nSubmittedCount.ToString() + " track(s) out of " + iCachedTrackCount.ToString() + " cached track(s).", EEventType.Info, EVerbosity.Important));
                    IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE LOG");
                }
                // bSuccess holds the last packet's result, and the loop ends at the first failure,
                // so this branch runs only when every packet went through or nothing was cached.
                if (bSuccess || iCachedTrackCount == 0)
                {
                    // If everything went ok and the scrobble request was successful we
                    // check wether the tag cache contains tags to be submitted.
                    try
                    {
                        // Any exception from reading settings, submitting tags or downloading
                        // history is swallowed, so the UPDATE messages below are still sent.
                        CSettings settings = new CSettings();
                        String sUsername = settings.GetOption("username");
                        String sPassword = settings.GetOption("password");
                        CTagCache tagCache = new CTagCache();
                        // The tag cache is cleared only after Submit reports success, so failed
                        // tags are retried on the next run.
                        if (tagCache.Submit(sUsername, sPassword))
                        {
                            tagCache.Clear();
                        }
                        // Convert.ToBoolean throws on text other than "True" or "False", which the
                        // empty catch turns into skipping the history download.
                        if (Convert.ToBoolean(settings.GetOption("DownloadTags", "True")))
                        {
                            CTagHistory tagHistory = new CTagHistory();
                            tagHistory.UpdateFromServer();
                            tagHistory = null;
                        }
                    }
                    catch
                    { }
                }
                // Unlike the progress handler, these two notifications are sent whether or not the
                // UI has reported ready.
                IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE LOG");
                IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE CACHE");
            }
        }
        /// <summary>
        /// Forwards the request's progress text to the log file, and asks the UI to refresh only
        /// when it is known to be listening.
        /// </summary>
        private static void Request_OnProgress(Object sender, LogEventArgs e)
        {
            CLogFile.Add(new CLogFileEntry(e.sMessage, e.Type, e.Verbosity));
            if (bUserInterfaceReady)
            {
                IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE LOG");
            }
        }
        /// <summary>
        /// Returns at once; Scrobble then waits for both a pool thread and oScrobbleLock.
        /// </summary>
        private static void ScrobbleThreaded(String sMessage)
        {
            // Queue user work items will use threads from pool; if limit is reached the work item
            // will be queued and must wait until any thread from the pool is available.
            ThreadPool.QueueUserWorkItem(new WaitCallback(Scrobble), sMessage);
        }
        /// <summary>
        /// After sending the new track the ready flag is cleared and the UI asked again, so later
        /// updates wait until the UI confirms it still listens. A now-playing request is queued
        /// only in immediate mode and for a track marked VALID.
        /// </summary>
        private static void WMP_OnNewTrack(object sender, EventArgs e)
        {
            if (bUserInterfaceReady)
            {
                IPC.SendData(EAppRole.arBackgroundProcess, "TRACKDATA NEW " + MediaPlayer.CurrentTrack.sSerialized);
                bUserInterfaceReady = false;
                IPC.SendData(EAppRole.arBackgroundProcess, "UI READY?");
            }
            if (ShallScrobbleAtOnce() && MediaPlayer.CurrentTrack.ValidForScrobbling == TrackDataValidity.VALID)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(SendNowPlaying));
            }
        }
        /// <summary>
        /// bHasBeenScrobbled is set before caching, so a track is cached at most once however often
        /// this event repeats for it.
        /// </summary>
        private static void WMP_OnPlaying(object sender, EventArgs e)
        {
            if (bUserInterfaceReady)
            {
                IPC.SendData(EAppRole.arBackgroundProcess, "TRACKDATA PLAYING " + MediaPlayer.CurrentTrack.sSerialized);
            }
            if (MediaPlayer.CurrentTrack.bScrobble && !MediaPlayer.CurrentTrack.bHasBeenScrobbled)
            {
                MediaPlayer.CurrentTrack.bHasBeenScrobbled = true;
                CCache Cache = new CCache();
                Cache.AddToCache(MediaPlayer.CurrentTrack);
                if (bUserInterfaceReady)
                {
                    IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE CACHE");
                }
                if (ShallScrobbleAtOnce())
                {
                    ScrobbleThreaded("Currently configured to scrobble every track at once");
                }
            }
        }
        /// <summary>
        /// True in "always" mode, or on OS versions above 4 in "onservice" mode when requireWLAN is
        /// "True" and a WLAN is connected; for example "onservice" with no WLAN gives false and
        /// tracks just stay cached.
        /// </summary>
        private static bool ShallScrobbleAtOnce()
        {
            bool bResult = false;
            CSettings Settings = new CSettings();
            bResult = (Settings.GetOption("ScrobbleMode") == "always");
            if (CTools.GetOSVersion() > 4)
            {
                bool bScrobbleOnService = false;
                bScrobbleOnService = (Settings.GetOption("ScrobbleMode") == "onservice" &&
                    Settings.GetOption("requireWLAN") == "True" &&
                    CConnectionTrigger.IsWLANConnected());
                bResult |= (bScrobbleOnService == true);
            }
            Settings = null;
            return bResult;
        }
        private static void WMP_OnError(object sender, string sMessage)
        {
            CLogFile.Add(new CLogFileEntry(sMessage, EEventType.Error));
            if (bUserInterfaceReady)
            {
                IPC.SendData(EAppRole.arBackgroundProcess, "UPDATE LOG");
            }
        }
        /// <summary>
        /// Blank messages are ignored; others must match a command exactly, so a command with extra
        /// whitespace falls to the default branch and is logged as unknown.
        /// </summary>
        private static void IPC_OnReceive(object sender, string sData)
        {
            if (sData.Trim().Length > 0)
            {
                switch (sData)
                {
                    case "EXIT":
                        // WM_QUIT is only posted here, so the server is closed while the main loop
                        // is still unwinding.
                        ExitApplication();
                        IPC.CloseServer();
                        return;
                    case "UI READY":
                        bUserInterfaceReady = true;
                        break;
                    case "UI CLOSED":
                        bUserInterfaceReady = false;
                        break;
                    case "SCROBBLE":
                        // A scrobble request comes from the UI, so it is also treated as proof
                        // that the UI is listening.
                        bUserInterfaceReady = true;
                        ScrobbleThreaded(null);
                        break;
                    default:
                        CLogFile.Add(new CLogFileEntry("BackgroundProcess received unknown command: " + sData, EEventType.Error, EVerbosity.Verbose));
                        break;
                }
            }
        }
        private static void ExitApplication()
        {
            // Posting a WM_QUIT message to our main thread will exit our message loop and causing the
            // service to terminate gracefully.
            CWin32.PostThreadMessage(iMainThreadID, CWin32.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        }
        private static void RemoveTrayIcon()
        {
            if (notifyIcon != null)
            {
                notifyIcon.Remove();
            }
        }
        private static void CreateTrayIcon()
        {
            CSettings Settings = new CSettings();
            String sShowTrayIcon = Settings.GetOption("ShowTrayIcon", "True");
            // Any value other than "True" leaves the service running without a tray icon.
            if (sShowTrayIcon == "True")
            {
                notifyIcon = new CNotifyIcon();
                notifyIcon.OnClick += new EventHandler(notifyIcon_Click);
                // The icon is loaded from this executable's own module resources.
                IntPtr hIconTray = CWin32.LoadIcon(CWin32.GetModuleHandle(null), "#32512");
                notifyIcon.Add(hIconTray);
            }
        }
        /// <summary>
        /// Brings an already running UI to the front instead of starting a second one.
        /// </summary>
        private static void notifyIcon_Click(object sender, EventArgs e)
        {
            if (CTools.IsPocketScrobblerRunning())
            {
                CTools.BringPSToFront();
            }
            else
            {
                // The wait cursor covers the launch, then is reset.
                Cursor.Current = Cursors.WaitCursor;
                LaunchPocketScrobbler(new string[] { });
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Launches only if none was started in the last 10 seconds: a click at 12:00:05 after a
        /// launch at 12:00:00 is ignored. Arguments are joined with single spaces and not quoted,
        /// and an empty array gives an empty argument string.
        /// </summary>
        private static void LaunchPocketScrobbler(string[] args)
        {
            if (LastLaunchTime == DateTime.MinValue || LastLaunchTime.AddSeconds(10) < DateTime.Now)
            {
                LastLaunchTime = DateTime.Now;
                string arg = "";
                foreach (string sArg in args)
                {
                    arg += sArg + " ";
                }
                arg = arg.Trim();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = CTools.GetApplicationFilename();
                startInfo.Arguments = arg;
                Process.Start(startInfo);
            }
        }
        /// <summary>
        /// GetMessage returns 0 for WM_QUIT, ending the loop, and -1 on error, which the uint cast
        /// turns into MaxValue; that case throws to Main's catch block.
        /// </summary>
        private static void RunMessageLoop()
        {
            CWin32.MSG message = new CWin32.MSG();
            uint uiErr = 0;
            while ((uiErr = (uint)CWin32.GetMessage(out message, IntPtr.Zero, 0, 0)) != 0)
            {
                if (uiErr == uint.MaxValue)
                {
                    throw new Exception("CWin32.GetMessage returned an error. GetLastError returned: " + Marshal.GetLastWin32Error().ToString());
                }
                else
                {
                    CWin32.TranslateMessage(out message);
                    CWin32.DispatchMessage(ref message);
                }
            }
        }
    }
}
