using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using lastfmcore;
using Xunit;

namespace Tests
{
    public class RadioTests
    {
        public RadioTests()
        {
            Support.ResetState();
            CWebServiceStandIn.Instance.LogIn(Support.TestDir, CWebServiceStandIn.sPassword);
        }

        /// <summary>
        /// Builds a playlist with one track per location, titled Added 0, Added 1 and so on, each
        /// with a duration of 40000. For example, Playlist(a, b) yields two track elements, a then
        /// b. Locations go in unescaped, so they must hold no XML special characters.
        /// </summary>
        private static string Playlist(params string[] Locations)
        {
            string sXspf = "<playlist><trackList>";
            for (int i = 0; i < Locations.Length; i++)
                sXspf += "<track><location>" + Locations[i] + "</location><title>Added " + i + "</title><album>A</album><creator>Some Artist</creator><duration>40000</duration></track>";
            return sXspf + "</trackList></playlist>";
        }

        [Fact]
        public void RadioServer_BuffersAStationsFirstTrackFirst_GoesOnAfterAFailedDownload_AndGivesUpAfterThree()
        {
            CRadioServer Server = new CRadioServer();
            List<string> Progress = new List<string>();
            int iFinished = 0;
            bool bFailed = false;
            Server.OnProgress += delegate (object sender, LogEventArgs e) { lock (Progress) Progress.Add(e.sMessage); };
            Server.OnFinish += delegate { iFinished++; };
            Server.OnFailure += delegate { bFailed = true; };
            Server.bIsRunning = true;
            // The password goes in as its MD5 hash, the same form that LogIn stores in the
            // settings.
            Server.InitializeRadio(RadioTypes.rtTag, "rock", null, CWebServiceStandIn.sUser, CTools.CalculateMD5(CWebServiceStandIn.sPassword));
            // The condition is an equality, so a second finish raised before the first poll would
            // make this wait time out.
            Assert.True(Support.WaitFor(() => iFinished == 1, 10000));
            // a station's first track is buffered first
            Assert.True(Server.RadioTracks[0].bDownloadCompleted);
            Assert.Contains("Buffering track #0", Progress);

            // the service serves no audio at a location it did not hand out
            string sMissing = "http://play.last.fm/user/missing.mp3";
            // Counted before the append, so the new tracks sit at iFirst (the missing location)
            // and at iFirst + 1 (track 0's URL again).
            int iFirst = Server.RadioTracks.Count;
            Server.ParseXSPF(Playlist(sMissing, Server.RadioTracks[0].sURL));
            // Each wait ends within its own iteration, so the lambda always sees the current i.
            for (int i = 0; i < iFirst; i++)
            {
                Assert.True(Support.WaitFor(() => Server.RadioTracks[i].bDownloadCompleted, 10000));
                Server.NextTrack();
            }
            // A completed download after the failed one at iFirst shows that the server went on
            // past it.
            Assert.True(Support.WaitFor(() => Server.RadioTracks[iFirst + 1].bDownloadCompleted, 10000));
            Assert.True(Server.RadioTracks[iFirst].bDownloadFailed);

            Server.ParseXSPF(Playlist(sMissing, sMissing, sMissing));
            Server.NextTrack();
            Assert.True(Support.WaitFor(() => bFailed, 10000));
            Assert.Contains("Too many connection errors, please restart radio.", Progress);
            Server.StopRadio();
        }

        [Fact]
        public void Radio_PlaysTheNextTrackWhenTheDecoderEndsATrack()
        {
            CRadio Radio = new CRadio();
            List<string> Tracks = new List<string>();
            // Records CurrentTrack's name at each new-track event.
            Radio.OnNewRadioTrack += delegate { lock (Tracks) Tracks.Add(Radio.CurrentTrack.TrackName); };
            CRadioInfo Station = new CRadioInfo();
            Station.sRadioParam1 = "rock";
            Station.sUsername = CWebServiceStandIn.sUser;
            Station.sPassword = CTools.CalculateMD5(CWebServiceStandIn.sPassword);
            try
            {
                Radio.StartRadio(Station);
                Assert.True(Support.WaitFor(() => Tracks.Count == 1, 15000));
                // Matching on the test folder as well counts only decoders started from this run's
                // folder.
                List<int> Decoders = Support.Running("madplay.exe", Support.TestDir);
                Assert.Single(Decoders);
                // Killing the decoder ends the current track early.
                Process.GetProcessById(Decoders[0]).Kill();

                Assert.True(Support.WaitFor(() => Tracks.Count == 2, 15000));
                Assert.NotEqual(Tracks[0], Tracks[1]);
                Assert.Single(Support.Running("madplay.exe", Support.TestDir));

                // the server gives up (as after three failed downloads) and removes the buffers: the
                // decoder's end, without a current track, asks for a next one, which the stopped
                // station cannot give, and the radio reports it
                List<string> Failures = new List<string>();
                Radio.OnFailure += delegate (object sender, LogEventArgs e) { lock (Failures) Failures.Add(e.sMessage); };
                ((CRadioServer)typeof(CRadio).GetField("RadioServer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Radio)).StopRadio();
                Assert.True(Support.WaitFor(() => { lock (Failures) return Failures.Count > 0; }, 10000));
                Assert.Contains("Failed to tune radio", Failures[0]);
            }
            finally
            {
                // Closes the radio even when an assertion failed.
                Radio.Close();
            }
        }
    }
}
