using System;
using System.Collections.Generic;
using System.Xml;
using ESCore;
using lastfmcore;
using Xunit;

namespace Tests
{
    public class WebServiceTests
    {
        /// <summary>
        /// The same singleton the UI tests log in, so its login decides which credentials the
        /// clients' requests are checked against.
        /// </summary>
        private readonly CWebServiceStandIn Service = CWebServiceStandIn.Instance;

        public WebServiceTests()
        {
            Support.ResetState();
            Service.LogIn(Support.TestDir, CWebServiceStandIn.sPassword);
        }

        /// <summary>
        /// Builds a track played five minutes ago with length 200; only the title varies, so XPath
        /// can pick out the tracks of one step.
        /// </summary>
        private static CTrackData Track(string sTitle)
        {
            CTrackData Track = new CTrackData();
            Track.ArtistName = "Some Artist";
            Track.TrackName = sTitle;
            Track.AlbumName = "Some Album";
            Track.TrackLength = 200;
            Track.TrackPlayed = DateTime.Now.AddMinutes(-5);
            return Track;
        }

        private int Count(string sXPath)
        {
            // The store is read afresh on each call, so counts reflect every request made so far.
            return Service.ReadStore().SelectNodes(sXPath).Count;
        }

        [Fact]
        public void Submission_StoresABatchAndNowPlaying()
        {
            string sTitle = "Batch " + Guid.NewGuid().ToString("N");
            CAudioscrobblerRequest Request = new CAudioscrobblerRequest();
            Request.Proxy = CTools.GetProxy();

            // All three tracks go in one batch and each is stored as its own scrobble element.
            Assert.True(Request.SubmitTrack(new List<IAudioscrobblerTrack> { Track(sTitle), Track(sTitle), Track(sTitle) }));
            Request.SendNowPlaying(Track(sTitle + " now"));

            Assert.Equal(3, Count("//scrobbles/scrobble[@user='alice' and @track='" + sTitle + "' and @album='Some Album' and @length='200']"));
            Assert.Equal(1, Count("//nowplaying/entry[@track='" + sTitle + " now']"));

            // another client's handshake ends this session: the refused packet stays refused, the next one handshakes again
            CAudioscrobblerRequest Other = new CAudioscrobblerRequest();
            Other.Proxy = CTools.GetProxy();
            Other.SendNowPlaying(Track(sTitle + " other"));
            Assert.False(Request.SubmitTrack(new List<IAudioscrobblerTrack> { Track(sTitle + " later") }));
            Assert.True(Request.SubmitTrack(new List<IAudioscrobblerTrack> { Track(sTitle + " later") }));
            Assert.Equal(1, Count("//scrobbles/scrobble[@track='" + sTitle + " later']"));
        }

        [Fact]
        public void Submission_RefusesAWrongPassword()
        {
            Service.LogIn(Support.TestDir, "wrong");
            string sTitle = "Refused " + Guid.NewGuid().ToString("N");
            List<string> Messages = new List<string>();
            CAudioscrobblerRequest Request = new CAudioscrobblerRequest();
            Request.Proxy = CTools.GetProxy();
            // Progress messages are collected, so the handshake refusal text can be checked.
            Request.OnProgress += delegate (object sender, LogEventArgs e) { Messages.Add(e.sMessage); };

            Assert.False(Request.SubmitTrack(new List<IAudioscrobblerTrack> { Track(sTitle) }));
            Assert.Contains("Server error on handshake. The server did not accept your username and/or password.", Messages);
            // A refused handshake must leave no scrobble in the store.
            Assert.Equal(0, Count("//scrobble[@track='" + sTitle + "']"));
        }

        [Fact]
        public void Api_AuthenticatesAndTunesTheRadio()
        {
            Service.LogIn(Support.TestDir, "wrong");
            string sError = "";
            Assert.False(new CLastfmAPI().Authenticate(ref sError));
            // The error text starts with a numeric code and a colon; a refused login and an
            // unknown group give different codes.
            Assert.StartsWith("4: ", sError);

            Service.LogIn(Support.TestDir, CWebServiceStandIn.sPassword);
            CLastfmAPI Api = new CLastfmAPI();
            Assert.True(Api.Authenticate(ref sError));
            string sName;
            // Tuning returns a station name containing the tag, and the playlist is XML with at
            // least one track element.
            Assert.True(Api.RadioTune("lastfm://globaltags/rock", out sError, out sName));
            Assert.Contains("rock", sName);
            string sPlaylist;
            Assert.True(Api.RadioGetPlaylist(out sError, out sPlaylist));
            XmlDocument Playlist = new XmlDocument();
            Playlist.LoadXml(sPlaylist);
            Assert.NotEqual(0, Playlist.GetElementsByTagName("track").Count);

            Assert.False(Api.RadioTune("lastfm://group/nobody-such", out sError, out sName));
            Assert.StartsWith("6: ", sError);
        }

        [Fact]
        public void Api_PostsAndReadsShouts_AndSetsAttendance()
        {
            string sShout = "Hello " + Guid.NewGuid().ToString("N");
            string sError;
            CLastfmAPI Api = new CLastfmAPI();
            // sError is passed as the assertion message, so a failure shows the service's reason.
            Assert.True(Api.UserShout("bob", sShout, out sError), sError);
            IList<WebServices_Shout> Shouts;
            Assert.True(Api.UserGetShouts("bob", 10, out Shouts, out sError));
            // The shout just posted is expected first, with the logged-in user as its author.
            Assert.Equal(sShout, Shouts[0].Body);
            Assert.Equal("alice", Shouts[0].Author);

            // Attendance status 1 is set and then read back through the user's events; the last
            // call sets the status to 2.
            Assert.True(Api.EventAttend(1002, 1, out sError), sError);
            IList<WebServices_Event> Events;
            Assert.True(Api.UserGetEvents("alice", out Events, out sError));
            WebServices_Event Folk = null;
            foreach (WebServices_Event Event in Events)
                if (Event.iID == 1002)
                    Folk = Event;
            Assert.Equal(1, Folk.iAttendanceStatus);
            Assert.Equal("Uferhalle", Folk.sVenueName);
            Assert.Equal(new DateTime(2026, 7, 11, 18, 30, 0), Folk.StartDate);
            Api.EventAttend(1002, 2, out sError);
        }

        [Fact]
        public void WebServices_ReadAUserPageAndAnArtistPage()
        {
            CWebServices WebServices = new CWebServices();
            // The second argument is the viewing user, which is why a positive compatibility can
            // be checked.
            CLastfmUser User = WebServices.GetUserData("bob", "alice");
            Assert.Equal("Bob Builder", User.sRealname);
            Assert.True(User.bStaff);
            Assert.True(User.iCompatibility > 0);
            Assert.NotEqual("", User.sAvatar);

            CArtist Artist = WebServices.GetArtist("Some Artist");
            Assert.NotEqual("", Artist.sBio);
            Assert.NotEmpty(Artist.Similiar);
            Assert.Contains("Some Title", new List<CTrack>(Artist.TopTracks).ConvertAll(t => t.sName));
            Assert.Contains("rock", new List<CTag>(Artist.Tags).ConvertAll(t => t.sName));

            // An unknown artist makes GetArtist throw a plain Exception whose message carries the
            // failure and the service's error code.
            Assert.Contains("failed: 6: ", Assert.Throws<Exception>(() => WebServices.GetArtist("Nobody " + Guid.NewGuid())).Message);
        }

        [Fact]
        public void TagCache_SubmitsTagsAndLoves_AndTheTagHistoryFollows()
        {
            string sTag = "tag" + Guid.NewGuid().ToString("N").Substring(0, 8);
            CTagCache Cache = new CTagCache();
            Cache.AddToCache(Entry(CTagEntry.ETagStyle.tsArtistTag, sTag));
            // A love entry carries no tag text.
            Cache.AddToCache(Entry(CTagEntry.ETagStyle.tsLove, null));

            // The password is passed as its MD5 hash.
            Assert.True(Cache.Submit(CWebServiceStandIn.sUser, CTools.CalculateMD5(CWebServiceStandIn.sPassword)));
            // The tag is a child element of tagging, while user and artist are attributes.
            Assert.Equal(1, Count("//tagging[@user='alice' and @artist='Some Artist' and tag='" + sTag + "']"));
            Assert.NotEqual(0, Count("//loves/love[@user='alice' and @track='Some Title']"));

            // The history refreshed from the server must contain the newly submitted tag.
            new CTagHistory().UpdateFromServer();
            Assert.Contains(sTag, new CTagHistory().GetHistory());
        }

        [Fact]
        public void TagCache_StopsAtTheFirstRefusedEntry()
        {
            string sTag = "tag" + Guid.NewGuid().ToString("N").Substring(0, 8);
            CTagCache Cache = new CTagCache();
            Cache.AddToCache(Entry(CTagEntry.ETagStyle.tsArtistTag, sTag));
            Cache.AddToCache(Entry(CTagEntry.ETagStyle.tsTrackTag, sTag));

            // With a wrong hash the submission fails, nothing is stored, and a fresh CTagCache
            // still holds both entries, so refused entries remain cached.
            Assert.False(Cache.Submit(CWebServiceStandIn.sUser, CTools.CalculateMD5("wrong")));
            Assert.Equal(0, Count("//tagging[tag='" + sTag + "']"));
            Assert.Equal(2, new CTagCache().RetrieveCachedTags().Count);
        }

        private static CTagEntry Entry(CTagEntry.ETagStyle Style, string sTag)
        {
            CTagEntry Entry = new CTagEntry();
            Entry.sArtist = "Some Artist";
            Entry.sTrack = "Some Title";
            Entry.TagStyle = Style;
            // A null tag leaves Tags empty, as needed for love entries.
            if (sTag != null)
                Entry.Tags.Add(sTag);
            return Entry;
        }
    }
}
