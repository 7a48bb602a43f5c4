/*
 * Unit tests for the core library's settings, track cache, track rules, station and tag histories,
 * tag cache, log and inter-process messaging. xUnit builds a new instance per test, so the reset
 * in the constructor runs before each one. Most tests write through one instance and read back
 * through a new one. That way they check what was stored, not just what an object holds in memory.
 * The mutex and messaging tests involve a second process or thread and wait with time limits, so
 * they depend on timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using lastfmcore;
using Xunit;

namespace Tests
{
    public class CoreTests
    {
        public CoreTests()
        {
            // Runs before every test so that no test sees settings, cache files or log lines left
            // by another.
            Support.ResetState();
        }

        /// <summary>
        /// Builds a track played now with a fixed album; iElapsed is the seconds already played,
        /// which drives bScrobble and iCountdown in the rule tests below.
        /// </summary>
        private static CTrackData Track(string sArtist, string sTitle, int iLength, int iElapsed)
        {
            CTrackData Track = new CTrackData();
            Track.ArtistName = sArtist;
            Track.TrackName = sTitle;
            Track.AlbumName = "Album";
            Track.TrackLength = iLength;
            Track.iElapsed = iElapsed;
            Track.TrackPlayed = DateTime.Now;
            return Track;
        }

        [Fact]
        public void Settings_MatchKeysWithoutCase_GiveDefaults_AndRewriteOneEntry()
        {
            CSettings Settings = new CSettings();
            // Before any option is stored, GetOption hands back the given default.
            Assert.Equal("ondemand", Settings.GetOption("ScrobbleMode", "ondemand"));
            Settings.SetOption("Username", "bob");
            Settings.SetOption("ScrobbleMode", "always");
            // Same key in other case: this rewrites the Username entry rather than adding a third,
            // which the count of two Option elements in the file checks.
            Settings.SetOption("USERNAME", "carol");

            // Fresh instances read what was stored, and lookups ignore case as well.
            Assert.Equal("carol", new CSettings().GetOption("username"));
            Assert.Equal("always", new CSettings().GetOption("scrobblemode", "ondemand"));
            XmlDocument Doc = new XmlDocument();
            Doc.Load(Path.Combine(Support.TestDir, "settings.xml"));
            Assert.Equal(2, Doc.GetElementsByTagName("Option").Count);

            // An empty value counts as unset, so the default comes back again.
            Settings.SetOption("ScrobbleMode", "");
            Assert.Equal("ondemand", Settings.GetOption("ScrobbleMode", "ondemand"));
        }

        [Fact]
        public void Cache_AddsListsAndDeletesTracks()
        {
            CCache Cache = new CCache();
            CTrackData First = Track("A", "One", 180, 100);
            CTrackData Second = Track("B", "Two", 200, 100);
            CTrackData Third = Track("C", "Three", 220, 100);
            // A fixed play time in whole seconds lets the equality check below show that the
            // cached time survives the round trip through the file.
            First.TrackPlayed = new DateTime(2026, 1, 2, 3, 4, 5);
            Cache.AddToCache(First);
            Cache.AddToCache(Second);
            Cache.AddToCache(Third);

            // Tracks come back in the order they were added.
            IList<IAudioscrobblerTrack> Cached = Cache.RetrieveCachedTracks();
            Assert.Equal(3, Cached.Count);
            Assert.Equal("One", Cached[0].TrackName);
            Assert.Equal(180, Cached[0].TrackLength);
            Assert.Equal(First.TrackPlayed, Cached[0].TrackPlayed);

            // Deleting the retrieved object removes just that entry; the list overload below
            // removes every track it is given.
            Cache.DeleteTrackFromCache(Cached[1]);
            Assert.Equal(new string[] { "One", "Three" }, Names(Cache.RetrieveCachedTracks()));
            Cache.DeleteTrackFromCache(Cache.RetrieveCachedTracks());
            Assert.Empty(Cache.RetrieveCachedTracks());
        }

        [Fact]
        public void Cache_CountsATrackAsCachedOnlyUntilItsLengthHasPassed()
        {
            CCache Cache = new CCache();
            CTrackData Recent = Track("A", "One", 180, 100);
            CTrackData Earlier = Track("B", "Two", 180, 100);
            // Recent was played now, so its 180 seconds have not passed; Earlier was played 240
            // seconds ago, more than its 180-second length, so it no longer counts as cached.
            Earlier.TrackPlayed = DateTime.Now.AddMinutes(-4);
            Cache.AddToCache(Recent);
            Cache.AddToCache(Earlier);

            // The lookup matches artist and title: a new track with Recent's pair is found, while
            // the same artist with another title is not.
            Assert.True(Cache.HasTrackBeenCachedYet(Track("A", "One", 180, 0)));
            Assert.False(Cache.HasTrackBeenCachedYet(Track("B", "Two", 180, 0)));
            Assert.False(Cache.HasTrackBeenCachedYet(Track("A", "Other", 180, 0)));
        }

        /// <summary>
        /// Reduces tracks to their titles, in order, so a whole list can be compared in one
        /// assertion.
        /// </summary>
        private static string[] Names(IList<IAudioscrobblerTrack> Tracks)
        {
            List<string> Result = new List<string>();
            foreach (IAudioscrobblerTrack Track in Tracks)
                Result.Add(Track.TrackName);
            return Result.ToArray();
        }

        [Fact]
        public void TrackData_ScrobblesAtHalfTheLengthOr240Seconds()
        {
            // For 300 seconds half is 150, so 150 elapsed is not enough and 151 is; for 600
            // seconds the 240-second cap comes before half (300), so 241 scrobbles; an empty
            // artist never does.
            Assert.False(Track("A", "T", 300, 150).bScrobble);
            Assert.True(Track("A", "T", 300, 151).bScrobble);
            Assert.False(Track("A", "T", 600, 240).bScrobble);
            Assert.True(Track("A", "T", 600, 241).bScrobble);
            Assert.False(Track("", "T", 300, 299).bScrobble);

            // iCountdown is the seconds still needed: 200/2 - 30 = 70, and min(1000/2, 240) - 40 =
            // 200; it is -1 once the mark has passed or, for a 20-second track, when it can never
            // be reached.
            Assert.Equal(70, Track("A", "T", 200, 30).iCountdown);
            Assert.Equal(200, Track("A", "T", 1000, 40).iCountdown);
            Assert.Equal(-1, Track("A", "T", 200, 150).iCountdown);
            Assert.Equal(-1, Track("A", "T", 20, 0).iCountdown);
        }

        [Fact]
        public void TrackData_IsValidOnlyWithArtistTitleAndMoreThan30Seconds()
        {
            // The cut is strictly above 30 seconds: 31 passes and 30 fails on length; a missing
            // artist or title reports INVALID_TAG even when the length would also fail, so the tag
            // check comes first.
            Assert.Equal(TrackDataValidity.VALID, Track("A", "T", 31, 0).ValidForScrobbling);
            Assert.Equal(TrackDataValidity.INVALID_LENGTH, Track("A", "T", 30, 0).ValidForScrobbling);
            Assert.Equal(TrackDataValidity.INVALID_TAG, Track("", "T", 30, 0).ValidForScrobbling);
            Assert.Equal(TrackDataValidity.INVALID_TAG, Track("A", "", 300, 0).ValidForScrobbling);
        }

        [Fact]
        public void TrackData_SerializesForTheUserInterface_AndRefusesBrokenData()
        {
            CTrackData Copy = new CTrackData();
            // Setting sSerialized on an empty track fills it from the text another track's getter
            // produced; the fields run artist, title, album, elapsed, length.
            Copy.sSerialized = Track("Artist", "Title", 200, 42).sSerialized;
            Assert.Equal("Artist|Title|Album|42|200", Copy.sSerialized);

            // Too few fields, or a number field that is not numeric, throws a plain Exception
            // carrying this message.
            Assert.Equal("Received invalid data", Assert.Throws<Exception>(() => Copy.sSerialized = "A|B|C|1").Message);
            Assert.Equal("Received invalid data", Assert.Throws<Exception>(() => Copy.sSerialized = "A|B|C|x|200").Message);
        }

        [Fact]
        public void RadioHistory_Keeps25StationsAndNoDuplicates()
        {
            CRadioHistory History = new CRadioHistory();
            // Adding 26 distinct tag stations to a history that keeps 25 pushes out the oldest,
            // tag0.
            for (int i = 0; i < 26; i++)
            {
                CRadioHistoryEntry Entry = new CRadioHistoryEntry();
                Entry.RadioType = RadioTypes.rtTag;
                Entry.sParam1 = "tag" + i;
                History.Add(Entry);
            }
            CRadioHistoryEntry Duplicate = new CRadioHistoryEntry();
            Duplicate.RadioType = RadioTypes.rtTag;
            // Differs from tag25 only in case; the count staying at 25 shows it is taken as the
            // same station.
            Duplicate.sParam1 = "TAG25";
            History.Add(Duplicate);

            // A new instance reads the stored history, oldest first, so tag1 is now at the front
            // and tag25 at the end.
            IList<CRadioHistoryEntry> Entries = new CRadioHistory().GetHistory();
            Assert.Equal(25, Entries.Count);
            Assert.Equal("tag1", Entries[0].sParam1);
            Assert.Equal("Tagged as tag25", Entries[24].ToString());
        }

        [Fact]
        public void TagHistory_AddsEachTagOnce_AndTagCacheKeepsEntriesInItsFile()
        {
            CTagHistory History = new CTagHistory();
            History.Add("rock");
            // Matches rock when case is ignored, so it is not added and the first spelling stays.
            History.Add("Rock");
            History.Add("indie");
            Assert.Equal(new string[] { "rock", "indie" }, new List<string>(new CTagHistory().GetHistory()).ToArray());

            // An artist entry with two tags and a love entry for a track check that both styles,
            // and the tag list in order, survive reloading from the file.
            CTagCache Cache = new CTagCache();
            CTagEntry Tag = new CTagEntry();
            Tag.sArtist = "A";
            Tag.TagStyle = CTagEntry.ETagStyle.tsArtistTag;
            Tag.Tags.Add("rock");
            Tag.Tags.Add("indie");
            CTagEntry Love = new CTagEntry();
            Love.sArtist = "A";
            Love.sTrack = "T";
            Love.TagStyle = CTagEntry.ETagStyle.tsLove;
            Cache.AddToCache(Tag);
            Cache.AddToCache(Love);

            IList<CTagEntry> Cached = new CTagCache().RetrieveCachedTags();
            Assert.Equal(2, Cached.Count);
            Assert.Equal(CTagEntry.ETagStyle.tsArtistTag, Cached[0].TagStyle);
            Assert.Equal(new string[] { "rock", "indie" }, new List<string>(Cached[0].Tags).ToArray());
            Assert.Equal("T", Cached[1].sTrack);

            // An entry read through another instance still deletes from the file, leaving only the
            // love entry; Clear then empties the file.
            Cache.DeleteTagFromCache(Cached[0]);
            Assert.Equal(CTagEntry.ETagStyle.tsLove, new CTagCache().RetrieveCachedTags()[0].TagStyle);
            Cache.Clear();
            Assert.Empty(new CTagCache().RetrieveCachedTags());
        }

        [Fact]
        public void Log_TagsLinesAsTheEventsViewReadsThem()
        {
            // With VerboseOutput not yet set, verbose and debugging entries are still written, but
            // tagged so that the events view can tell them apart.
            CLogFile.Add(new CLogFileEntry("plain"));
            CLogFile.Add(new CLogFileEntry("failed", EEventType.Error, new Exception("why")));
            CLogFile.Add(new CLogFileEntry("details", EEventType.Info, EVerbosity.Verbose));
            CLogFile.Add(new CLogFileEntry("internals", EEventType.Info, EVerbosity.Debugging));
            // Once VerboseOutput is True, a verbose entry is written without its [VERBOSE] tag.
            new CSettings().SetOption("VerboseOutput", "True");
            CLogFile.Add(new CLogFileEntry("shown details", EEventType.Info, EVerbosity.Verbose));

            // Passing -1 asks for every line: a bracketed timestamp of two-digit groups, then the
            // event type, any verbosity tag and the text, with an error's exception message in
            // parentheses.
            IList<string> Lines = CLogFile.Get(-1, false, "");
            Assert.Equal(5, Lines.Count);
            Assert.Matches(@"^\[\d\d\.\d\d\.\d\d \d\d:\d\d:\d\d\] \[INFO\] plain$", Lines[0]);
            Assert.EndsWith("] [ERROR] failed (why)", Lines[1]);
            Assert.EndsWith("] [INFO] [VERBOSE] details", Lines[2]);
            Assert.EndsWith("] [INFO] [DEBUG] internals", Lines[3]);
            Assert.EndsWith("] [INFO] shown details", Lines[4]);

            // A positive count limits the lines returned; with true and a line's text, only the
            // lines that follow that line come back.
            Assert.Equal(2, CLogFile.Get(2, false, "").Count);
            Assert.Equal(new string[] { Lines[3], Lines[4] }, new List<string>(CLogFile.Get(-1, true, Lines[2])).ToArray());
        }

        [Fact]
        public void CacheMutex_HeldByAnotherProcess_HoldsOffTheCache()
        {
            // Runs this test assembly again under mono with the hold arguments; that process takes
            // the named cache mutex for the given milliseconds and prints held once it has it, so
            // reading that line orders the two processes.
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + typeof(Support).Assembly.Location + "\" hold PocketScrobblerCache 3000");
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Process Holder = Process.Start(Info);
            Assert.Equal("held", Holder.StandardOutput.ReadLine());

            // AddToCache waits on the mutex, so it takes more than 2 of the 3 held seconds and
            // still adds the track afterwards.
            Stopwatch Watch = Stopwatch.StartNew();
            new CCache().AddToCache(Track("A", "One", 180, 100));
            Watch.Stop();
            Holder.WaitForExit();

            Assert.True(Watch.ElapsedMilliseconds > 2000, "waited " + Watch.ElapsedMilliseconds + " ms");
            Assert.Single(new CCache().RetrieveCachedTracks());

            // held past the 10 s wait: the new track is not added, and the cached ones stay
            Info.Arguments = Info.Arguments.Replace("3000", "12000");
            Holder = Process.Start(Info);
            Assert.Equal("held", Holder.StandardOutput.ReadLine());
            new CCache().AddToCache(Track("B", "Two", 180, 100));
            Holder.WaitForExit();
            Assert.Equal(new string[] { "One" }, Names(new CCache().RetrieveCachedTracks()));
        }

        [Fact]
        public void InterProcComm_DeliversMessagesAndAnswersTest()
        {
            // Two instances in one process play the background service and the user interface,
            // each running its own server thread.
            CInterProcComm Service = new CInterProcComm();
            CInterProcComm UserInterface = new CInterProcComm();
            List<string> Received = new List<string>();
            // Handlers run on a server thread, so Received is locked both here and in the polling
            // checks.
            Service.OnReceive += delegate (object sender, string sData) { lock (Received) Received.Add(sData); };
            Service.OnReceive += delegate (object sender, string sData) { if (sData == "BOOM") throw new InvalidOperationException(sData); };
            Service.CreateServerThread(EAppRole.arBackgroundProcess, true);
            UserInterface.CreateServerThread(EAppRole.arUserInterface, true);
            try
            {
                // Nothing is sent until the user interface side reports its server running.
                Assert.True(Support.WaitFor(() => UserInterface.IsServerRunning(), 5000));
                // a subscriber that throws loses its message only
                UserInterface.SendData(EAppRole.arUserInterface, "BOOM");
                Assert.True(Support.WaitFor(() => { lock (Received) return Received.Contains("BOOM"); }, 5000));
                // Sent after BOOM, this shows that delivery carries on once a handler has thrown.
                UserInterface.SendData(EAppRole.arUserInterface, "SCROBBLE");
                Assert.True(Support.WaitFor(() => { lock (Received) return Received.Contains("SCROBBLE"); }, 5000));
                Assert.True(UserInterface.TestConnection());
            }
            finally
            {
                // Both servers are closed even when an assertion fails, so their threads do not
                // outlive the test.
                Service.CloseServer();
                UserInterface.CloseServer();
            }
        }
    }
}
