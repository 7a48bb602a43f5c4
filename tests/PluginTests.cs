/*
 * Integration tests that drive CMediaPlayer through each media-player plugin, picked by the
 * MediaPlayerInterface setting. Support plays a track in another process, or the radio writes its
 * track, and the test observes the result. Each test resets state and deletes the registry trees
 * that players and plugins use. It then starts monitoring, waits with time limits for the current
 * track or event counts to change, and disposes the player in finally. Further tests cover plugin
 * discovery, the launcher keys some plugins register, and the fallback when a plugin cannot be
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using lastfmcore;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        public PluginTests()
        {
            Support.ResetState();
            // Passing false lets each delete pass quietly when the tree is absent, as on a first
            // run.
            Registry.CurrentUser.DeleteSubKeyTree(@"System\State\MediaPlayer", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PocketScrobbler", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\HTC", false);
        }

        private static bool HasKey(RegistryKey Hive, string sKey)
        {
            // OpenSubKey yields null for a missing key; the opened key is disposed right after the
            // check.
            using (RegistryKey Key = Hive.OpenSubKey(sKey))
                return Key != null;
        }

        /// <summary>
        /// The stand-in plays a 40-second track while CMediaPlayer follows it through the plugin
        /// the setting picks, as the service does.
        /// </summary>
        private static void FollowsAPlayedTrack(string sPlugin, bool bHtc)
        {
            // Saved before monitoring starts, so CMediaPlayer loads this plugin rather than the
            // default.
            new CSettings().SetOption("MediaPlayerInterface", sPlugin);
            // the Audio Manager has been started once
            if (bHtc)
                Registry.LocalMachine.CreateSubKey(@"Software\HTC\AudioManager\information").Close();
            // A fresh title each run keeps a track left in the registry or player from an earlier
            // run from passing as this one.
            string sTitle = "Title " + Guid.NewGuid().ToString("N");
            CMediaPlayer MediaPlayer = new CMediaPlayer();
            Process Player = null;
            try
            {
                int iNewTracks = 0;
                int iPlaying = 0;
                MediaPlayer.OnNewTrack += delegate { iNewTracks++; };
                MediaPlayer.OnPlaying += delegate { iPlaying++; };
                MediaPlayer.StartMonitoring();
                // A condition that never holds makes this a fixed 1.5-second wait, giving
                // monitoring time to start before the track plays.
                Support.Pump(() => false, 1500);
                Player = Support.Play("Some Artist", sTitle, "Some Album", 40, bHtc);

                // For a 40-second track the mark is half, 20 seconds, so bScrobble turns true once
                // more than 20 have elapsed; read at that moment, iElapsed is 21, or 22 if a tick
                // slips in.
                Assert.True(Support.Pump(() => MediaPlayer.CurrentTrack.bScrobble, 40000));
                CTrackData Track = MediaPlayer.CurrentTrack;
                Assert.Equal("Some Artist", Track.ArtistName);
                Assert.Equal(sTitle, Track.TrackName);
                Assert.Equal("Some Album", Track.AlbumName);
                Assert.Equal(40, Track.TrackLength);
                Assert.InRange(Track.iElapsed, 21, 22);
                Assert.True(iNewTracks > 0, "new tracks: " + iNewTracks);
                // At least 21 OnPlaying events, in line with the 21 seconds that have elapsed.
                Assert.True(iPlaying >= 21, "playing: " + iPlaying);
            }
            finally
            {
                // The playing process is ended even after a failed assertion, as it would
                // otherwise play on into later tests.
                if (Player != null)
                    Support.Kill(Player);
                MediaPlayer.Dispose();
            }
        }

        [Fact]
        public void SnapiPlugin_FollowsAPlayedTrack()
        {
            FollowsAPlayedTrack(@"\snapiplugin.dll", false);
        }

        [Fact]
        public void RegPlugin_FollowsAPlayedTrack()
        {
            FollowsAPlayedTrack(@"\regplugin.dll", false);
        }

        [Fact]
        public void HtcPlugin_FollowsAPlayedTrack()
        {
            FollowsAPlayedTrack(@"\htcplugin.dll", true);
        }

        [Fact]
        public void RegPlugin_TakesATrackPlayedAgainFromItsStartAsANewOne()
        {
            new CSettings().SetOption("MediaPlayerInterface", @"\regplugin.dll");
            string sTitle = "Again " + Guid.NewGuid().ToString("N");
            CMediaPlayer MediaPlayer = new CMediaPlayer();
            Process Player = null;
            try
            {
                int iNewTracks = 0;
                MediaPlayer.OnNewTrack += delegate { iNewTracks++; };
                MediaPlayer.StartMonitoring();
                Support.Pump(() => false, 1500);
                Player = Support.Play("Some Artist", sTitle, "Some Album", 40, false);
                // Waits until at least 5 seconds have played, so a restart from zero differs
                // clearly from the track simply continuing.
                Assert.True(Support.Pump(() => MediaPlayer.CurrentTrack.iElapsed >= 5, 20000));
                // OnNewTrack count before the restart; playing the same artist and title again
                // from its start must raise it again and bring iElapsed back to 0–2 seconds.
                int iBefore = iNewTracks;
                Support.Kill(Player);
                Player = Support.Play("Some Artist", sTitle, "Some Album", 40, false);
                Assert.True(Support.Pump(() => iNewTracks > iBefore, 10000));
                Assert.InRange(MediaPlayer.CurrentTrack.iElapsed, 0, 2);
            }
            finally
            {
                if (Player != null)
                    Support.Kill(Player);
                MediaPlayer.Dispose();
            }
        }

        [Fact]
        public void RegPlugin_NeverCountsATrackWithoutArtist()
        {
            new CSettings().SetOption("MediaPlayerInterface", @"\regplugin.dll");
            // The track is played before monitoring starts; waiting for the player's registry key
            // makes sure it has been written before CMediaPlayer reads it.
            Process Player = Support.Play("", "No Artist", "Some Album", 40, false);
            CMediaPlayer MediaPlayer = new CMediaPlayer();
            try
            {
                Assert.True(Support.WaitFor(() => HasKey(Registry.CurrentUser, @"System\State\MediaPlayer"), 10000));
                MediaPlayer.StartMonitoring();
                // Five seconds of monitoring: the title is picked up, but with no artist iElapsed
                // stays at 0 and the track is never marked to scrobble.
                Support.Pump(() => false, 5000);
                Assert.Equal("No Artist", MediaPlayer.CurrentTrack.TrackName);
                Assert.Equal(0, MediaPlayer.CurrentTrack.iElapsed);
                Assert.False(MediaPlayer.CurrentTrack.bScrobble);
            }
            finally
            {
                Support.Kill(Player);
                MediaPlayer.Dispose();
            }
        }

        [Fact]
        public void RadioPlugin_ReportsTheRadiosTrackUntilItExpires()
        {
            new CSettings().SetOption("MediaPlayerInterface", @"\regplugin.dll");
            CRadioTrackData RadioTrack = new CRadioTrackData();
            RadioTrack.ArtistName = "Radio Artist";
            RadioTrack.TrackName = "Radio Title";
            RadioTrack.AlbumName = "Radio Album";
            RadioTrack.TrackLength = 100;
            RadioTrack.iElapsed = 10;
            // what the radio writes for the plugin, as it does once a second while playing
            typeof(CRadio).GetMethod("WriteTrackDataToRegistry", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new CRadio(), new object[] { RadioTrack, false });

            CMediaPlayer MediaPlayer = new CMediaPlayer();
            try
            {
                MediaPlayer.StartMonitoring();
                // The radio's track shows through even though regplugin is the chosen interface.
                Assert.True(Support.Pump(() => MediaPlayer.CurrentTrack.TrackName == "Radio Title", 3000));
                Assert.Equal("Radio Title", MediaPlayer.CurrentTrack.TrackName);
                Assert.Equal("Radio Artist", MediaPlayer.CurrentTrack.ArtistName);
                Assert.Equal(100, MediaPlayer.CurrentTrack.TrackLength);

                // The data is written only once, with no refresh, so within 8 seconds the radio
                // plugin drops it and the current track moves away from it.
                Assert.True(Support.Pump(() => MediaPlayer.RadioPlugin.CurrentTrack == null, 8000));
                Assert.NotEqual("Radio Title", MediaPlayer.CurrentTrack.TrackName);
            }
            finally
            {
                MediaPlayer.Dispose();
            }
        }

        [Fact]
        public void SnapiAndHtcPlugins_RegisterTheirLauncherOnlyToStartAndExitDynamically()
        {
            // the Audio Manager has been started once
            Registry.LocalMachine.CreateSubKey(@"Software\HTC\AudioManager\information").Close();
            // Each row pairs a plugin file with the launcher key name it registers.
            string[,] Plugins = { { @"\snapiplugin.dll", "PocketScrobbler.MediaPlayerTrackTitle" }, { @"\htcplugin.dll", "PocketScrobbler.HTCMediaPlayerTrackTitle" } };
            // False, True, False: the last pass checks that a launcher key left by the True pass
            // is removed again, not just never created.
            foreach (string sDynamically in new string[] { "False", "True", "False" })
            {
                for (int i = 0; i < Plugins.GetLength(0); i++)
                {
                    new CSettings().SetOption("MediaPlayerInterface", Plugins[i, 0]);
                    new CSettings().SetOption("UsePersistentNotifications", sDynamically);
                    CMediaPlayer MediaPlayer = new CMediaPlayer();
                    // Starting and disposing is enough for the plugin to register or remove its
                    // launcher; the key exists only when UsePersistentNotifications is True.
                    MediaPlayer.StartMonitoring();
                    MediaPlayer.Dispose();
                    Assert.Equal(sDynamically == "True", HasKey(Registry.CurrentUser, @"Software\Microsoft\WindowsMobile\Status\Launchers\" + Plugins[i, 1]));
                }
            }
        }

        [Fact]
        public void MediaPlayer_ListsThePluginsWithTheirNames()
        {
            CMediaPlayer MediaPlayer = new CMediaPlayer();
            // Scans the test directory; files for which GetPluginInfo returns null are skipped in
            // the loop below.
            MediaPlayer.FindPlugins(Support.TestDir);
            Dictionary<string, CPluginInfo> Plugins = new Dictionary<string, CPluginInfo>();
            foreach (string sFile in MediaPlayer.AvailablePlugins)
            {
                CPluginInfo Info = MediaPlayer.GetPluginInfo(sFile);
                if (Info != null)
                    Plugins[Info.sFilename] = Info;
            }

            // Keys are file names with a leading backslash; the SortedSet puts them in a fixed
            // order, so the comparison does not depend on scan order.
            Assert.Equal(new string[] { @"\htcplugin.dll", @"\radioplugin.dll", @"\regplugin.dll", @"\snapiplugin.dll" }, new SortedSet<string>(Plugins.Keys));
            Assert.Equal("Default media player interface", Plugins[@"\snapiplugin.dll"].sName);
            Assert.Equal("Compatibility interface", Plugins[@"\regplugin.dll"].sName);
            Assert.Equal("HTC Audio Manager interface", Plugins[@"\htcplugin.dll"].sName);
            Assert.True(Plugins[@"\radioplugin.dll"].bHidePlugin);
            Assert.True(Plugins[@"\snapiplugin.dll"].bRequiresWM5);
        }

        [Fact]
        public void MediaPlayer_FallsBackToRegPluginWhenAPluginCannotBeLoaded()
        {
            // Points the setting at a DLL that fails to load as a plugin, to force the fallback.
            new CSettings().SetOption("MediaPlayerInterface", @"\lastfmcore.dll");
            List<string> Messages = null;
            // Windows Forms is set up on this thread first: Mono's timers tick only while the
            // thread that first used it lives.
            System.Windows.Forms.Application.DoEvents();
            // Application.Exit after the message ends that thread's loop, so it runs on its own.
            Thread Starter = new Thread(delegate ()
            {
                // CloseMessageBoxes collects the text of the message boxes raised while monitoring
                // starts, so the test does not block on them.
                Messages = Support.CloseMessageBoxes(() => new CMediaPlayer().StartMonitoring());
            });
            Starter.Start();
            Starter.Join();

            Assert.Contains("could not be loaded", Messages[0]);
            // The setting itself is rewritten to regplugin, so later starts use it too.
            Assert.Equal(@"\regplugin.dll", new CSettings().GetOption("MediaPlayerInterface"));
        }
    }
}
