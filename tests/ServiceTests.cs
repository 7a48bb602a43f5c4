using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using lastfmcore;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service started from a copy of the install folder, with this test as its user
    /// interface on the other end of the IPC.
    /// </summary>
    class CServiceRun : IDisposable
    {
        /// <summary>
        /// Each run gets its own temporary copy, so it never sees the settings, cache or log of an
        /// earlier run.
        /// </summary>
        public readonly string sDir = Support.CopyInstall();
        /// <summary>
        /// Every message the service sends to the user interface, in order of arrival, guarded by a
        /// lock on the list itself.
        /// </summary>
        public readonly List<string> Received = new List<string>();
        public readonly CInterProcComm UserInterface = new CInterProcComm();
        /// <summary>
        /// When false, the handler stays silent on UI READY?, so the service has no answering user
        /// interface until the test sends UI READY itself.
        /// </summary>
        public bool bAnswerReady = true;
        public Process Service;

        /// <summary>
        /// The receive handler is attached before the server thread is created, so the first
        /// message already finds it.
        /// </summary>
        public CServiceRun(string sScrobbleMode)
        {
            CWebServiceStandIn.Instance.LogIn(sDir, CWebServiceStandIn.sPassword);
            Support.SetOption(sDir, "ScrobbleMode", sScrobbleMode);
            Support.SetOption(sDir, "VerboseOutput", "True");
            UserInterface.OnReceive += delegate (object sender, string sData)
            {
                lock (Received)
                    Received.Add(sData);
                if (sData == "UI READY?" && bAnswerReady)
                    UserInterface.SendData(EAppRole.arUserInterface, "UI READY");
            };
            UserInterface.CreateServerThread(EAppRole.arUserInterface, true);
        }

        /// <summary>
        /// Launches the service with PocketPC as its platform. It then waits until this side's
        /// server runs and the service has asked its question, and idles for 2.5 s.
        /// </summary>
        public void Start()
        {
            Service = Support.StartProgram(sDir, "BackgroundService.exe", "", "PocketPC");
            Assert.True(Support.WaitFor(() => UserInterface.IsServerRunning(), 20000));
            // the service takes messages that arrive in its first two seconds a second late
            Assert.True(Support.WaitFor(() => Got("UI READY?"), 10000));
            // A condition that never holds makes WaitFor a plain 2.5 s pause, which outlasts the
            // two seconds named above.
            Support.WaitFor(() => false, 2500);
        }

        /// <summary>
        /// Matches by prefix, so callers can leave out the variable tail of a message.
        /// </summary>
        public bool Got(string sPrefix)
        {
            lock (Received)
                return Received.Exists(s => s.StartsWith(sPrefix));
        }

        public int Count(string sPrefix)
        {
            lock (Received)
                return Received.FindAll(s => s.StartsWith(sPrefix)).Count;
        }

        /// <summary>
        /// Empty until the service has written log.txt, so Contains checks fail instead of
        /// throwing.
        /// </summary>
        public string Log
        {
            get
            {
                string sFile = Path.Combine(sDir, "log.txt");
                return File.Exists(sFile) ? File.ReadAllText(sFile) : "";
            }
        }

        /// <summary>
        /// Reads back cache.xml and keeps only each TrackData's Track text. A missing file and an
        /// empty dataroot both give a count of zero.
        /// </summary>
        public IList<IAudioscrobblerTrack> Cached
        {
            get
            {
                List<IAudioscrobblerTrack> Tracks = new List<IAudioscrobblerTrack>();
                string sFile = Path.Combine(sDir, "cache.xml");
                if (File.Exists(sFile))
                {
                    XmlDocument Doc = new XmlDocument();
                    Doc.Load(sFile);
                    foreach (XmlNode Node in Doc.GetElementsByTagName("TrackData"))
                    {
                        CTrackData Track = new CTrackData();
                        Track.TrackName = Node["Track"].InnerText;
                        Tracks.Add(Track);
                    }
                }
                return Tracks;
            }
        }

        /// <summary>
        /// Writes cache.xml as the service writes it.
        /// </summary>
        public void Cache(string sTitle, int iCount)
        {
            StringBuilder sXml = new StringBuilder("<dataroot>");
            for (int i = 0; i < iCount; i++)
            {
                sXml.Append("<TrackData><Artist>Some Artist</Artist><Track>" + sTitle + "</Track><Album>Some Album</Album><Length>200</Length><DateTime>" +
                    DateTime.Now.AddMinutes(-10 - i).ToString(CCache.sDateTimeFormat, System.Globalization.CultureInfo.InvariantCulture) + "</DateTime></TrackData>");
            }
            File.WriteAllText(Path.Combine(sDir, "cache.xml"), sXml.Append("</dataroot>").ToString());
        }

        /// <summary>
        /// Service is null when Start was never called; the listener is closed in either case.
        /// </summary>
        public void Dispose()
        {
            if (Service != null)
                Support.Kill(Service);
            UserInterface.CloseServer();
        }
    }

    public class ServiceTests
    {
        private readonly CWebServiceStandIn WebService = CWebServiceStandIn.Instance;

        /// <summary>
        /// Clears the media player, desktop synchronization and WiFi state keys so that a value set
        /// by one test does not carry into the next. The false argument makes a missing key no
        /// error.
        /// </summary>
        public ServiceTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"System\State\MediaPlayer", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"System\State\ActiveSync", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"System\State\WiFi", false);
        }

        /// <summary>
        /// Titles are built from a prefix and a GUID, so each test counts only its own scrobbles in
        /// the shared store.
        /// </summary>
        private int Scrobbles(string sTitle)
        {
            return WebService.ReadStore().SelectNodes("//scrobbles/scrobble[@track='" + sTitle + "']").Count;
        }

        /// <summary>
        /// Besides the question the service asks, TestConnection must succeed and the log must show
        /// the service's server listening.
        /// </summary>
        [Fact]
        public void Start_ListensAndAsksTheUserInterface()
        {
            using (CServiceRun Run = new CServiceRun("ondemand"))
            {
                Run.Start();
                Assert.True(Support.WaitFor(() => Run.Got("UI READY?"), 10000));
                Assert.True(Run.UserInterface.TestConnection());
                Assert.Contains("[SERVER] arBackgroundProcess listening", Run.Log);
            }
        }

        [Fact]
        public void PlayedTrack_IsCachedOnceWhenHalfPlayed_AndForwardedToTheUserInterface()
        {
            string sTitle = "Cached " + Guid.NewGuid().ToString("N");
            using (CServiceRun Run = new CServiceRun("ondemand"))
            {
                Run.Start();
                Process Player = Support.Play("Some Artist", sTitle, "Some Album", 40, false);
                try
                {
                    Assert.True(Support.WaitFor(() => Run.Cached.Count > 0, 40000));
                    // the plugin's timer may stop at the tick that caches the track, so no count of ticks is awaited
                    Support.WaitFor(() => false, 3000);
                    Assert.True(Run.Got("TRACKDATA PLAYING Some Artist|" + sTitle + "|Some Album|"));
                    Assert.Single(Run.Cached);
                    Assert.Equal(sTitle, Run.Cached[0].TrackName);
                    // The NEW message ends in 0|40; the 40 matches the seconds passed to Play.
                    Assert.True(Run.Got("TRACKDATA NEW Some Artist|" + sTitle + "|Some Album|0|40"));
                    Assert.True(Run.Got("UPDATE CACHE"));
                    Assert.Equal(0, Scrobbles(sTitle));
                }
                finally
                {
                    Support.Kill(Player);
                }
            }
        }

        /// <summary>
        /// In always mode the played track is submitted on its own. That gives one scrobble, at
        /// least one now-playing entry and, within 5 s, an empty cache.
        /// </summary>
        [Fact]
        public void PlayedTrack_IsSubmittedAtOnceInTheAlwaysMode_WithNowPlaying()
        {
            string sTitle = "Always " + Guid.NewGuid().ToString("N");
            using (CServiceRun Run = new CServiceRun("always"))
            {
                Run.Start();
                Process Player = Support.Play("Some Artist", sTitle, "Some Album", 40, false);
                try
                {
                    Assert.True(Support.WaitFor(() => Scrobbles(sTitle) == 1, 45000));
                    Assert.NotEqual(0, WebService.ReadStore().SelectNodes("//nowplaying/entry[@track='" + sTitle + "']").Count);
                    Assert.True(Support.WaitFor(() => Run.Cached.Count == 0, 5000));
                }
                finally
                {
                    Support.Kill(Player);
                }
            }
        }

        /// <summary>
        /// Calls the service's private ShallScrobbleAtOnce in this process, so the CSettings writes
        /// in the test folder are what it reads. ResetState runs first for that reason. Trace:
        /// ondemand gives false and always gives true. With onservice and requireWLAN on, the
        /// result is false until WiFi Connected is 1. With requireWLAN off it is false again, even
        /// while connected.
        /// </summary>
        [Fact]
        public void ScrobbleAtOnce_FollowsTheModeAndTheWlan()
        {
            Support.ResetState();
            // The method is private and static, hence the NonPublic and Static flags; it takes no
            // arguments.
            MethodInfo ShallScrobbleAtOnce = Assembly.LoadFrom(Path.Combine(Support.InstallDir, "BackgroundService.exe"))
                .GetType("BackgroundService.Program").GetMethod("ShallScrobbleAtOnce", BindingFlags.Static | BindingFlags.NonPublic);
            CSettings Settings = new CSettings();
            Func<bool> AtOnce = () => (bool)ShallScrobbleAtOnce.Invoke(null, null);

            Settings.SetOption("ScrobbleMode", "ondemand");
            Assert.False(AtOnce());
            Settings.SetOption("ScrobbleMode", "always");
            Assert.True(AtOnce());
            Settings.SetOption("ScrobbleMode", "onservice");
            Settings.SetOption("requireWLAN", "True");
            Assert.False(AtOnce());
            // The constructor deleted the WiFi key, so until this line the WLAN counts as not
            // connected.
            Registry.CurrentUser.CreateSubKey(@"System\State\WiFi").SetValue("Connected", 1);
            Assert.True(AtOnce());
            Settings.SetOption("requireWLAN", "False");
            Assert.False(AtOnce());
        }

        [Fact]
        public void Scrobble_SubmitsTheCacheInPackets_ThenTheTags()
        {
            string sTitle = "Packet " + Guid.NewGuid().ToString("N");
            // A unique tag per run, the first 8 hex digits of a GUID, so the store query below
            // finds only this run's tagging.
            string sTag = "tag" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (CServiceRun Run = new CServiceRun("ondemand"))
            {
                // Cache and tags are written before the service starts, while no process is using
                // the copy's files.
                Run.Cache(sTitle, 60);
                File.WriteAllText(Path.Combine(Run.sDir, "tags.xml"), "<dataroot><TagData><Artist>Some Artist</Artist><Track></Track><TagStyle>0</TagStyle><Tags><AssignedTag>" +
                    sTag + "</AssignedTag></Tags></TagData></dataroot>");
                Run.Start();
                Run.UserInterface.SendData(EAppRole.arUserInterface, "SCROBBLE");

                // Both results are awaited in one condition; either one missing after 30 s fails
                // the test.
                Assert.True(Support.WaitFor(() => Run.Cached.Count == 0 && File.Exists(Path.Combine(Run.sDir, "TagHistory.xml")), 30000));
                Assert.Equal(60, Scrobbles(sTitle));
                Assert.Contains("Successfully submitted 60 track(s) out of 60 cached track(s).", Run.Log);
                Assert.Equal(1, WebService.ReadStore().SelectNodes("//tagging[tag='" + sTag + "']").Count);
                Assert.Contains(sTag, File.ReadAllText(Path.Combine(Run.sDir, "TagHistory.xml")));
                Assert.DoesNotContain(sTag, File.ReadAllText(Path.Combine(Run.sDir, "tags.xml")));
                Assert.True(Run.Got("UPDATE LOG"));
            }
        }

        /// <summary>
        /// SetOption drops the earlier password entry, so the service logs in with the wrong hash.
        /// The login is refused, and all 3 cached tracks must stay.
        /// </summary>
        [Fact]
        public void Scrobble_KeepsTheCacheWhenTheLoginIsRefused()
        {
            string sTitle = "Refused " + Guid.NewGuid().ToString("N");
            using (CServiceRun Run = new CServiceRun("ondemand"))
            {
                WebService.LogIn(Run.sDir, "wrong");
                Run.Cache(sTitle, 3);
                Run.Start();
                Run.UserInterface.SendData(EAppRole.arUserInterface, "SCROBBLE");

                Assert.True(Support.WaitFor(() => Run.Log.Contains("Successfully submitted 0 track(s) out of 3 cached track(s)."), 30000));
                Assert.Contains("The server did not accept your username and/or password.", Run.Log);
                Assert.Equal(3, Run.Cached.Count);
                Assert.Equal(0, Scrobbles(sTitle));
            }
        }

        /// <summary>
        /// With bAnswerReady false, the service gets no answer and forwards no TRACKDATA for 3 s.
        /// Sending UI READY starts forwarding, and UI CLOSED stops it, which the equal counts taken
        /// 2.5 s apart show. An unknown command is only logged, and EXIT ends the process within 10
        /// s.
        /// </summary>
        [Fact]
        public void Commands_SwitchForwarding_LogUnknownOnes_AndExit()
        {
            string sTitle = "Forward " + Guid.NewGuid().ToString("N");
            using (CServiceRun Run = new CServiceRun("ondemand"))
            {
                Run.bAnswerReady = false;
                Run.Start();
                Process Player = Support.Play("Some Artist", sTitle, "Some Album", 40, false);
                try
                {
                    Support.WaitFor(() => false, 3000);
                    Assert.False(Run.Got("TRACKDATA"));

                    Run.UserInterface.SendData(EAppRole.arUserInterface, "UI READY");
                    Assert.True(Support.WaitFor(() => Run.Got("TRACKDATA PLAYING Some Artist|" + sTitle), 5000));
                    Run.UserInterface.SendData(EAppRole.arUserInterface, "UI CLOSED");
                    // The first pause lets messages already on their way arrive before the count
                    // is taken; the second pause must add none.
                    Support.WaitFor(() => false, 2500);
                    int iForwarded = Run.Count("TRACKDATA");
                    Support.WaitFor(() => false, 2500);
                    Assert.Equal(iForwarded, Run.Count("TRACKDATA"));

                    Run.UserInterface.SendData(EAppRole.arUserInterface, "HELLO");
                    Assert.True(Support.WaitFor(() => Run.Log.Contains("BackgroundProcess received unknown command: HELLO"), 5000));
                    Run.UserInterface.SendData(EAppRole.arUserInterface, "EXIT");
                    Assert.True(Run.Service.WaitForExit(10000));
                }
                finally
                {
                    Support.Kill(Player);
                }
            }
        }

        /// <summary>
        /// Runs in onservice mode with the requireWDC option on. The desktop synchronization Status
        /// is 0 when the service starts and turns 1 two seconds later, and the service must then
        /// submit both cached tracks.
        /// </summary>
        [Fact]
        public void CradleSynchronization_StartsAScrobble()
        {
            string sTitle = "Cradle " + Guid.NewGuid().ToString("N");
            using (CServiceRun Run = new CServiceRun("onservice"))
            {
                Support.SetOption(Run.sDir, "requireWDC", "True");
                Run.Cache(sTitle, 2);
                Registry.CurrentUser.CreateSubKey(@"System\State\ActiveSync").SetValue("Status", 0);
                Run.Start();
                Support.WaitFor(() => false, 2000);
                // The change to 1 happens only after the service is running.
                Registry.CurrentUser.CreateSubKey(@"System\State\ActiveSync").SetValue("Status", 1);

                Assert.True(Support.WaitFor(() => Scrobbles(sTitle) == 2, 20000));
                Assert.Contains("Desktop synchronization triggered scrobbling", Run.Log);
            }
        }
    
        /// <summary>
        /// Loads the service executable into this process and returns its Program type, whose
        /// private static members the last two tests call.
        /// </summary>
        private static Type ServiceProgram()
        {
            return Assembly.LoadFrom(Path.Combine(Support.InstallDir, "BackgroundService.exe")).GetType("BackgroundService.Program");
        }

        [Fact]
        public void Crash_WritesTheStackTrace()
        {
            Support.ResetState();
            // An unclosed element, so the settings cannot be parsed.
            File.WriteAllText(Path.Combine(Support.TestDir, "settings.xml"), "<dataroot><Option>");
            Type Program = ServiceProgram();
            List<string> Messages = null;
            Thread Service = new Thread(delegate ()
            {
                // Join below blocks until Main returns, while CloseMessageBoxes closes each box on
                // this thread and collects its text.
                Messages = Support.CloseMessageBoxes(() => Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] }));
            });
            Service.Start();
            Service.Join();
            ((CInterProcComm)Program.GetField("IPC", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).CloseServer();
            // Read before ResetState, which deletes stacktrace.txt along with the broken settings.
            string sStackTrace = File.ReadAllText(Path.Combine(Support.TestDir, "stacktrace.txt"));
            Support.ResetState();

            Assert.StartsWith("A fatal error occured:", Messages[0]);
            Assert.Contains(" - Service: ", sStackTrace);
        }

        /// <summary>
        /// Two quick taps must start exactly one user interface. After LastLaunchTime is reset to
        /// DateTime.MinValue, a third tap, with the window there, must still leave only one.
        /// </summary>
        [Fact]
        public void TrayTap_StartsTheUserInterfaceOnceIn10Seconds_OrBringsItsWindowUp()
        {
            Support.ResetState();
            Type Program = ServiceProgram();
            MethodInfo Tap = Program.GetMethod("notifyIcon_Click", BindingFlags.Static | BindingFlags.NonPublic);
            string sProgram = CTools.GetApplicationFilename();
            CInterProcComm Service = new CInterProcComm();
            // A background-process server is created here in the service's place for the started
            // user interface.
            Service.CreateServerThread(EAppRole.arBackgroundProcess, true);
            try
            {
                Tap.Invoke(null, new object[] { null, EventArgs.Empty });
                Tap.Invoke(null, new object[] { null, EventArgs.Empty });
                Assert.True(Support.WaitFor(() => CTools.IsPocketScrobblerRunning(), 20000));
                Assert.Single(Support.Running(sProgram));

                // Looks the window up by its title and changes its show state before the third
                // tap.
                CWin32.ShowWindow(CWin32.FindWindow(0, "Pocket Scrobbler"), 6);
                // past the 10 seconds, a tap with the window there brings it up instead
                Program.GetField("LastLaunchTime", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, DateTime.MinValue);
                Tap.Invoke(null, new object[] { null, EventArgs.Empty });
                Support.WaitFor(() => false, 2000);
                Assert.Single(Support.Running(sProgram));
            }
            finally
            {
                // Kills every matching process, including any extra one that a failed assertion
                // left behind.
                foreach (int iId in Support.Running(sProgram))
                    Support.Kill(Process.GetProcessById(iId));
                Service.CloseServer();
            }
        }
    }
}
