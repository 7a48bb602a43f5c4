// Stand-in for the remote last.fm web service, for running the client here.
// The web service 2.0 (ws.audioscrobbler.com/2.0/): checks api_key, api_sig and session keys,
// and answers each method from the data file and the store in an <lfm> document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;
using System.Xml.Linq;
using lastfmcore;

namespace LastfmService
{
    public class CApiError : Exception
    {
        public int iCode;
        public int iHttpStatus = 200;

        public CApiError(int iErrorCode, string sText) : base(sText)
        {
            iCode = iErrorCode;
        }
    }

    public class CWebServiceApi
    {
        private delegate XElement DHandler(CCall Call);

        private class CMethod
        {
            public DHandler Handler;
            public bool bSigned;
            public bool bSession;
            public bool bSecurePost;
        }

        private class CCall
        {
            public Dictionary<string, string> Parameters;
            public CUser SessionUser;
            public string sSessionKey = "";

            public string Require(string sKey)
            {
                string sValue;
                if (!Parameters.TryGetValue(sKey, out sValue) || sValue.Trim().Length == 0)
                    throw new CApiError(6, "Invalid parameters - Your request is missing a required parameter (" + sKey + ")");
                return sValue;
            }

            public string Optional(string sKey)
            {
                string sValue;
                return Parameters.TryGetValue(sKey, out sValue) ? sValue : "";
            }
        }

        private static readonly XNamespace Geo = "http://www.w3.org/2003/01/geo/wgs84_pos#";
        private static readonly XNamespace Xspf = "http://xspf.org/ns/0/";
        private static readonly CultureInfo EnGb = CreateEnGb();

        private CLibrary Library;
        private CRadioStations Radio;
        private Dictionary<string, CMethod> Methods = new Dictionary<string, CMethod>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, CTuning> Tunings = new Dictionary<string, CTuning>();

        public CWebServiceApi(CLibrary SharedLibrary)
        {
            Library = SharedLibrary;
            Radio = new CRadioStations(Library);

            // the password's token travels only encrypted, in the body
            Add("auth.getMobileSession", AuthGetMobileSession, true, false, true);
            Add("radio.tune", RadioTune, true, true);
            Add("radio.getPlaylist", RadioGetPlaylist, true, true);
            Add("user.getShouts", UserGetShouts, false, false);
            Add("user.shout", UserShout, true, true);
            Add("user.getEvents", UserGetEvents, false, false);
            Add("event.getInfo", EventGetInfo, false, false);
            Add("event.attend", EventAttend, true, true);
            Add("user.getPlaylists", UserGetPlaylists, false, false);
            Add("artist.getEvents", ArtistGetEvents, false, false);
            Add("user.getTopTags", UserGetTopTags, false, false);
            Add("album.getInfo", AlbumGetInfo, false, false);
            Add("artist.getInfo", ArtistGetInfo, false, false);
            Add("artist.getTopFans", ArtistGetTopFans, false, false);
            Add("artist.getTopTracks", ArtistGetTopTracks, false, false);
            Add("artist.getTopTags", ArtistGetTopTags, false, false);
            Add("track.getTopTags", TrackGetTopTags, false, false);
            Add("track.getSimilar", TrackGetSimilar, false, false);
            Add("track.getTopFans", TrackGetTopFans, false, false);
            Add("user.getInfo", UserGetInfo, false, false);
            Add("user.getFriends", UserGetFriends, false, false);
            Add("user.getNeighbours", UserGetNeighbours, false, false);
            Add("user.getTopArtists", UserGetTopArtists, false, false);
            Add("user.getTopTracks", UserGetTopTracks, false, false);
            Add("tasteometer.compare", TasteometerCompare, false, false);
        }

        private void Add(string sName, DHandler Handler, bool bSigned, bool bSession, bool bSecurePost = false)
        {
            CMethod Method = new CMethod();
            Method.Handler = Handler;
            Method.bSigned = bSigned;
            Method.bSession = bSession;
            Method.bSecurePost = bSecurePost;
            Methods[sName] = Method;
        }

        private static CultureInfo CreateEnGb()
        {
            try
            {
                return new CultureInfo("en-GB");
            }
            catch
            {
                return CultureInfo.InvariantCulture;
            }
        }

        private static string Format(DateTime Date)
        {
            return Date.ToString("ddd, dd MMM yyyy HH':'mm':'ss", EnGb);
        }

        private static string Number(double dValue)
        {
            return dValue.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// md5 of every parameter but api_sig as key + raw value, keys in ordinal order, then the
        /// shared secret.
        /// </summary>
        public static string Signature(Dictionary<string, string> Parameters)
        {
            // Every parameter other than api_sig goes into the signed string, including format and
            // callback. The real service leaves those two out, so a client that signs without them
            // but sends them gets error 13 here.
            List<string> Keys = new List<string>(Parameters.Keys);
            Keys.Remove("api_sig");
            Keys.Sort(string.CompareOrdinal);
            StringBuilder sUnsigned = new StringBuilder();
            foreach (string sKey in Keys)
                sUnsigned.Append(sKey).Append(Parameters[sKey]);
            sUnsigned.Append(CAPIKeys.sSecret);
            return CLibrary.Md5(sUnsigned.ToString());
        }

        /// <summary>
        /// A user's mobile session key: it stays the same, as the real ones do.
        /// </summary>
        private static string SessionKey(CUser User)
        {
            return CLibrary.Md5("mobilesession\n" + User.sName.ToLowerInvariant() + "\n" + CAPIKeys.sSecret);
        }

        public CHttpResponse Handle(Dictionary<string, string> Parameters, bool bSecurePost)
        {
            try
            {
                string sApiKey;
                if (!Parameters.TryGetValue("api_key", out sApiKey) || sApiKey != CAPIKeys.sPrivateKey)
                    throw new CApiError(10, "Invalid API key - You must be granted a valid key by last.fm");
                string sMethod;
                CMethod Method;
                if (!Parameters.TryGetValue("method", out sMethod) || !Methods.TryGetValue(sMethod, out Method))
                    throw new CApiError(3, "Invalid Method - No method with that name in this package");
                if (Method.bSecurePost && !bSecurePost)
                    throw new CApiError(6, "Invalid parameters - " + sMethod + " must be sent as a POST over HTTPS");
                string sSignature;
                if (Parameters.TryGetValue("api_sig", out sSignature))
                {
                    if (sSignature.ToLowerInvariant() != Signature(Parameters))
                        throw new CApiError(13, "Invalid method signature supplied");
                }
                else if (Method.bSigned)
                {
                    throw new CApiError(13, "Invalid method signature supplied");
                }

                lock (Library.Lock)
                {
                    CCall Call = new CCall();
                    Call.Parameters = Parameters;
                    if (Method.bSession)
                    {
                        string sKey = Call.Optional("sk");
                        foreach (CUser User in Library.Data.Users)
                        {
                            if (SessionKey(User) == sKey)
                                Call.SessionUser = User;
                        }
                        if (Call.SessionUser == null)
                            throw new CApiError(9, "Invalid session key - Please re-authenticate");
                        Call.sSessionKey = sKey;
                    }
                    XElement Content = Method.Handler(Call);
                    // The answer is always this XML form. No handler reads a format parameter, so
                    // format=json has no effect here, while the real service answers it in JSON.
                    string sXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<lfm status=\"ok\">\n"
                        + (Content == null ? "" : Content.ToString() + "\n") + "</lfm>\n";
                    return CHttpResponse.Xml(200, sXml);
                }
            }
            catch (CApiError Error)
            {
                XElement Failed = new XElement("error", new XAttribute("code", Error.iCode), Error.Message);
                string sXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<lfm status=\"failed\">\n" + Failed.ToString() + "\n</lfm>\n";
                return CHttpResponse.Xml(Error.iHttpStatus, sXml);
            }
        }

        private CUser RequireUser(CCall Call, string sKey)
        {
            CUser User = Library.FindUser(Call.Require(sKey));
            if (User == null)
                throw new CApiError(6, "User not found");
            return User;
        }

        private string RequireArtist(CCall Call)
        {
            string sArtist = Library.ArtistName(Call.Require("artist"));
            if (sArtist == null)
                throw new CApiError(6, "The artist you supplied could not be found");
            return sArtist;
        }

        private CTrack RequireTrack(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            CTrack Track = Library.FindTrack(sArtist, Call.Require("track"));
            if (Track == null)
                throw new CApiError(6, "Track not found");
            return Track;
        }

        private static IEnumerable<XElement> Images(string sImage, string sKind, bool bExtraLarge)
        {
            List<XElement> Result = new List<XElement>();
            foreach (string sSize in new string[] { "small", "medium", "large", "extralarge" })
            {
                if (sSize == "extralarge" && !bExtraLarge)
                    continue;
                Result.Add(new XElement("image", new XAttribute("size", sSize), CLibrary.ImageUrl(sImage, sSize, sKind)));
            }
            return Result;
        }

        private static string UserUrl(string sName)
        {
            return "http://www.last.fm/user/" + HttpUtility.UrlEncode(sName);
        }

        private static string ArtistUrl(string sName)
        {
            return "http://www.last.fm/music/" + HttpUtility.UrlEncode(sName);
        }

        private static string TrackUrl(string sArtist, string sTrack)
        {
            return ArtistUrl(sArtist) + "/_/" + HttpUtility.UrlEncode(sTrack);
        }

        private string ArtistImage(string sArtist)
        {
            CArtist Artist = Library.FindArtist(sArtist);
            return Artist == null ? "" : Artist.sImage;
        }

        // ---- auth and radio ----

        private XElement AuthGetMobileSession(CCall Call)
        {
            string sUsername = Call.Require("username");
            string sToken = Call.Require("authToken");
            CUser User = Library.FindUser(sUsername);
            if (User == null || CLibrary.Md5(sUsername + User.sPasswordMd5) != sToken.ToLowerInvariant())
                throw new CApiError(4, "Authentication Failed - You do not have permissions to access the service");
            return new XElement("session",
                new XElement("name", User.sName),
                new XElement("key", SessionKey(User)),
                new XElement("subscriber", User.bSubscriber ? "1" : "0"));
        }

        private XElement RadioTune(CCall Call)
        {
            CStation Station = Radio.Parse(Call.Require("station"));
            if (!Call.SessionUser.bSubscriber)
            {
                CApiError Error = new CApiError(12, "Subscribers Only - This station is only available to paid last.fm subscribers");
                Error.iHttpStatus = 403;
                throw Error;
            }
            CTuning Tuning = new CTuning();
            Tuning.Station = Station;
            Tunings[Call.sSessionKey] = Tuning;
            return new XElement("station",
                new XElement("type", Station.sType),
                new XElement("name", Station.sName),
                new XElement("url", Station.sUrl),
                new XElement("supportsdiscovery", "0"));
        }

        /// <summary>
        /// Up to five tracks of the tuned station, going on from where the last playlist ended.
        /// </summary>
        private XElement RadioGetPlaylist(CCall Call)
        {
            CTuning Tuning;
            if (!Tunings.TryGetValue(Call.sSessionKey, out Tuning))
                throw new CApiError(6, "Invalid parameters - No station is tuned; call radio.tune first");
            List<CTrack> Tracks = Radio.Tracks(Tuning.Station, Call.SessionUser.sName);

            XElement TrackList = new XElement(Xspf + "trackList");
            int iTake = Math.Min(5, Tracks.Count);
            for (int i = 0; i < iTake; i++)
            {
                CTrack Track = Tracks[(Tuning.iOffset + i) % Tracks.Count];
                string sId = CLibrary.TrackId(Track.sArtist, Track.sTitle);
                CAlbum Album = Library.FindAlbum(Track.sArtist, Track.sAlbum);
                string sImage = Album != null && Album.sImage.Length > 0 ? Album.sImage : ArtistImage(Track.sArtist);
                TrackList.Add(new XElement(Xspf + "track",
                    new XElement(Xspf + "location", CMedia.sTrackServer + sId + ".mp3"),
                    new XElement(Xspf + "title", Track.sTitle),
                    new XElement(Xspf + "identifier", sId),
                    new XElement(Xspf + "album", Track.sAlbum),
                    new XElement(Xspf + "creator", Track.sArtist),
                    new XElement(Xspf + "duration", (Track.iDuration * 1000).ToString(CultureInfo.InvariantCulture)),
                    new XElement(Xspf + "image", CLibrary.ImageUrl(sImage, "large", "album"))));
            }
            if (Tracks.Count > 0)
                Tuning.iOffset = (Tuning.iOffset + iTake) % Tracks.Count;

            return new XElement(Xspf + "playlist", new XAttribute("version", "1"),
                new XElement(Xspf + "title", "+" + Tuning.Station.sName),
                new XElement(Xspf + "creator", "Last.fm"),
                new XElement(Xspf + "date", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement(Xspf + "link", new XAttribute("rel", "http://www.last.fm/expiry"), "3600"),
                TrackList);
        }

        // ---- shouts ----

        private XElement UserGetShouts(CCall Call)
        {
            // No limit or page parameter is read, so every shout is returned at once, while the
            // real service returns one page of them.
            CUser User = RequireUser(Call, "user");
            List<CShout> Shouts = Library.Shouts(User.sName);
            XElement Root = new XElement("shouts", new XAttribute("user", User.sName), new XAttribute("total", Shouts.Count));
            foreach (CShout Shout in Shouts)
            {
                Root.Add(new XElement("shout",
                    new XElement("body", Shout.sBody),
                    new XElement("author", Shout.sAuthor),
                    new XElement("date", Format(Shout.Date))));
            }
            return Root;
        }

        private XElement UserShout(CCall Call)
        {
            CUser Target = RequireUser(Call, "user");
            string sMessage = Call.Require("message");
            CShout Shout = new CShout();
            Shout.sTo = Target.sName;
            Shout.sAuthor = Call.SessionUser.sName;
            DateTime Now = DateTime.Now;
            Shout.Date = new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, Now.Minute, Now.Second);
            Shout.sBody = sMessage;
            Library.Store.Shouts.Add(Shout);
            Library.Store.Save();
            return null;
        }

        // ---- events ----

        /// <summary>
        /// An event element; iStatus below 0 leaves out the status attribute.
        /// </summary>
        private XElement EventElement(CEvent Event, int iStatus)
        {
            XElement Artists = new XElement("artists");
            foreach (string sArtist in Event.Artists)
                Artists.Add(new XElement("artist", sArtist));
            Artists.Add(new XElement("headliner", Event.sHeadliner));

            XElement Element = new XElement("event",
                new XElement("id", Event.iId),
                new XElement("title", Event.sTitle),
                Artists,
                new XElement("venue",
                    new XElement("name", Event.sVenue),
                    new XElement("location",
                        new XElement("city", Event.sCity),
                        new XElement("country", Event.sCountry),
                        new XElement("street", Event.sStreet),
                        new XElement("postalcode", Event.sPostalCode),
                        new XElement(Geo + "point",
                            new XElement(Geo + "lat", Event.sLat),
                            new XElement(Geo + "long", Event.sLong))),
                    new XElement("url", "http://www.last.fm/venue/" + HttpUtility.UrlEncode(Event.sVenue))),
                new XElement("startDate", Format(Event.Start)),
                new XElement("description", new XCData(Event.sDescription)),
                Images(Event.sImage, "event", false),
                new XElement("attendance", Library.Attendance(Event)),
                new XElement("url", "http://www.last.fm/event/" + Event.iId));
            if (iStatus >= 0)
                Element.Add(new XAttribute("status", iStatus));
            return Element;
        }

        private XElement EventList(string sAttribute, string sValue, List<XElement> Events)
        {
            return new XElement("events",
                new XAttribute(XNamespace.Xmlns + "geo", Geo.NamespaceName),
                new XAttribute(sAttribute, sValue),
                new XAttribute("total", Events.Count),
                Events);
        }

        /// <summary>
        /// Events are not filtered by date, so past events the user attends or may attend are
        /// listed along with coming ones. The real method lists only upcoming events.
        /// </summary>
        private XElement UserGetEvents(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            List<CEvent> Attended = new List<CEvent>(Library.Data.Events);
            Attended.Sort(delegate (CEvent A, CEvent B) { return A.Start.CompareTo(B.Start); });
            List<XElement> Events = new List<XElement>();
            foreach (CEvent Event in Attended)
            {
                int iStatus = Library.EventStatus(Event, User.sName);
                if (iStatus == 0 || iStatus == 1)
                    Events.Add(EventElement(Event, iStatus));
            }
            return EventList("user", User.sName, Events);
        }

        private CEvent RequireEvent(CCall Call)
        {
            int iId;
            CEvent Event = int.TryParse(Call.Require("event"), NumberStyles.Integer, CultureInfo.InvariantCulture, out iId) ? Library.FindEvent(iId) : null;
            if (Event == null)
                throw new CApiError(6, "Invalid event id - Event not found");
            return Event;
        }

        private XElement EventGetInfo(CCall Call)
        {
            XElement Element = EventElement(RequireEvent(Call), -1);
            Element.Add(new XAttribute(XNamespace.Xmlns + "geo", Geo.NamespaceName));
            return Element;
        }

        private XElement EventAttend(CCall Call)
        {
            CEvent Event = RequireEvent(Call);
            string sStatus = Call.Require("status");
            if (sStatus != "0" && sStatus != "1" && sStatus != "2")
                throw new CApiError(6, "Invalid parameters - status must be 0 (attending), 1 (maybe) or 2 (not attending)");
            CAttendance Attend = new CAttendance();
            Attend.sUser = Call.SessionUser.sName;
            Attend.iEvent = Event.iId;
            Attend.iStatus = CData.Int(sStatus);
            Attend.lTime = CStore.Now();
            Library.Store.Attendance.Add(Attend);
            Library.Store.Save();
            return null;
        }

        /// <summary>
        /// There is no date filter here either, so an artist's past events are listed too, unlike
        /// the real method, which returns upcoming events only.
        /// </summary>
        private XElement ArtistGetEvents(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            List<CEvent> Found = new List<CEvent>();
            foreach (CEvent Event in Library.Data.Events)
            {
                bool bPlays = CLibrary.Same(Event.sHeadliner, sArtist);
                foreach (string sName in Event.Artists)
                    bPlays = bPlays || CLibrary.Same(sName, sArtist);
                if (bPlays)
                    Found.Add(Event);
            }
            Found.Sort(delegate (CEvent A, CEvent B) { return A.Start.CompareTo(B.Start); });
            List<XElement> Events = new List<XElement>();
            foreach (CEvent Event in Found)
                Events.Add(EventElement(Event, -1));
            return EventList("artist", sArtist, Events);
        }

        // ---- playlists ----

        private XElement UserGetPlaylists(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            XElement Root = new XElement("playlists", new XAttribute("user", User.sName));
            foreach (CPlaylist Playlist in Library.Playlists(User.sName))
            {
                int iDuration = 0;
                foreach (CTrackRef Ref in Playlist.Tracks)
                {
                    CTrack Track = Library.FindTrack(Ref.sArtist, Ref.sTrack);
                    if (Track != null)
                        iDuration += Track.iDuration;
                }
                Root.Add(new XElement("playlist",
                    new XElement("id", Playlist.lId),
                    new XElement("title", Playlist.sTitle),
                    new XElement("description", Playlist.sDescription),
                    new XElement("date", Playlist.Created == DateTime.MinValue ? "" : Playlist.Created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement("size", Playlist.Tracks.Count),
                    new XElement("duration", iDuration),
                    new XElement("creator", UserUrl(Playlist.sOwner))));
            }
            return Root;
        }

        // ---- tags ----

        private static XElement TagList(List<CCount> Counts, XAttribute Owner, XAttribute Second)
        {
            XElement Root = new XElement("toptags", Owner, Second);
            foreach (CCount Count in Counts)
            {
                Root.Add(new XElement("tag",
                    new XElement("name", Count.sName),
                    new XElement("count", Count.iCount),
                    new XElement("url", "http://www.last.fm/tag/" + HttpUtility.UrlEncode(Count.sName))));
            }
            return Root;
        }

        private XElement UserGetTopTags(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            return TagList(Library.TagCounts(User.sName, null, null, null), new XAttribute("user", User.sName), null);
        }

        private XElement ArtistGetTopTags(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            CArtist Artist = Library.FindArtist(sArtist);
            return TagList(Library.TagCounts(null, sArtist, null, Artist == null ? null : Artist.Tags), new XAttribute("artist", sArtist), null);
        }

        private XElement TrackGetTopTags(CCall Call)
        {
            CTrack Track = RequireTrack(Call);
            // the data file lists a track's tags most used first
            List<CTagCount> Base = new List<CTagCount>();
            for (int i = 0; i < Track.Tags.Count; i++)
            {
                CTagCount Tag = new CTagCount();
                Tag.sName = Track.Tags[i];
                Tag.iCount = Math.Max(10, 100 - 20 * i);
                Base.Add(Tag);
            }
            return TagList(Library.TagCounts(null, Track.sArtist, Track.sTitle, Base),
                new XAttribute("artist", Track.sArtist), new XAttribute("track", Track.sTitle));
        }

        // ---- albums, artists, tracks ----

        private XElement AlbumGetInfo(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            CAlbum Album = Library.FindAlbum(sArtist, Call.Require("album"));
            if (Album == null)
                throw new CApiError(6, "Album not found");
            int iPlays = 0;
            int iListeners = 0;
            XElement Tracks = new XElement("tracks");
            int iRank = 1;
            foreach (CTrack Track in Library.Catalogue())
            {
                if (CLibrary.Same(Track.sArtist, Album.sArtist) && CLibrary.Same(Track.sAlbum, Album.sName))
                {
                    iPlays += Library.TrackPlaycount(Track.sArtist, Track.sTitle);
                    iListeners = Math.Max(iListeners, Library.TrackListeners(Track));
                    Tracks.Add(new XElement("track", new XAttribute("rank", iRank++),
                        new XElement("name", Track.sTitle),
                        new XElement("duration", Track.iDuration),
                        new XElement("url", TrackUrl(Track.sArtist, Track.sTitle))));
                }
            }
            // The mbid is always empty here, while the real service fills it in when it knows the
            // release.
            return new XElement("album",
                new XElement("name", Album.sName),
                new XElement("artist", Album.sArtist),
                new XElement("id", Convert.ToInt32(CLibrary.Md5(CLibrary.Key(Album.sArtist, Album.sName)).Substring(0, 6), 16)),
                new XElement("mbid", ""),
                new XElement("url", ArtistUrl(Album.sArtist) + "/" + HttpUtility.UrlEncode(Album.sName)),
                new XElement("releasedate", Album.Released == DateTime.MinValue ? "" : Album.Released.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture)),
                Images(Album.sImage, "album", true),
                new XElement("listeners", iListeners),
                new XElement("playcount", iPlays),
                Tracks);
        }

        private XElement ArtistGetInfo(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            CArtist Artist = Library.FindArtist(sArtist);
            List<CCount> Fans = Library.Fans(sArtist, null);
            int iPlays = 0;
            foreach (CCount Fan in Fans)
                iPlays += Fan.iCount;
            int iListeners = Fans.Count;
            foreach (CTrack Track in Library.Data.Tracks)
            {
                if (CLibrary.Same(Track.sArtist, sArtist))
                    iListeners = Math.Max(iListeners, Library.TrackListeners(Track));
            }

            XElement Similar = new XElement("similar");
            XElement Tags = new XElement("tags");
            string sImage = "";
            string sSummary = "";
            string sContent = "";
            if (Artist != null)
            {
                sImage = Artist.sImage;
                sSummary = Artist.sSummary;
                sContent = Artist.sContent;
                List<CSimilar> Ordered = new List<CSimilar>(Artist.Similar);
                Ordered.Sort(delegate (CSimilar A, CSimilar B) { return B.dMatch.CompareTo(A.dMatch); });
                foreach (CSimilar Other in Ordered)
                {
                    Similar.Add(new XElement("artist",
                        new XElement("name", Other.sName),
                        new XElement("url", ArtistUrl(Other.sName)),
                        Images(ArtistImage(Other.sName), "artist", false)));
                }
                foreach (CCount Tag in Library.TagCounts(null, sArtist, null, Artist.Tags))
                {
                    Tags.Add(new XElement("tag",
                        new XElement("name", Tag.sName),
                        new XElement("url", "http://www.last.fm/tag/" + HttpUtility.UrlEncode(Tag.sName))));
                }
            }
            // The mbid, streamable and bio/published values are fixed here. The real service gives
            // the artist's own values for them.
            return new XElement("artist",
                new XElement("name", sArtist),
                new XElement("mbid", ""),
                new XElement("url", ArtistUrl(sArtist)),
                Images(sImage, "artist", true),
                new XElement("streamable", "1"),
                new XElement("stats",
                    new XElement("listeners", iListeners),
                    new XElement("playcount", iPlays)),
                Similar,
                Tags,
                new XElement("bio",
                    new XElement("published", ""),
                    new XElement("summary", new XCData(sSummary)),
                    new XElement("content", new XCData(sContent))));
        }

        private XElement FanList(List<CCount> Fans, XAttribute Owner, XAttribute Second)
        {
            XElement Root = new XElement("topfans", Owner, Second);
            foreach (CCount Fan in Fans)
            {
                CUser User = Library.FindUser(Fan.sName);
                Root.Add(new XElement("user",
                    new XElement("name", User.sName),
                    new XElement("realname", User.sRealname),
                    new XElement("url", UserUrl(User.sName)),
                    Images(User.sAvatar, "user", false),
                    new XElement("weight", Fan.iCount)));
            }
            return Root;
        }

        private XElement ArtistGetTopFans(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            return FanList(Library.Fans(sArtist, null), new XAttribute("artist", sArtist), null);
        }

        private XElement TrackGetTopFans(CCall Call)
        {
            CTrack Track = RequireTrack(Call);
            return FanList(Library.Fans(Track.sArtist, Track.sTitle), new XAttribute("artist", Track.sArtist), new XAttribute("track", Track.sTitle));
        }

        private XElement ArtistGetTopTracks(CCall Call)
        {
            string sArtist = RequireArtist(Call);
            List<CTrack> Tracks = new List<CTrack>();
            foreach (CTrack Track in Library.Catalogue())
            {
                if (CLibrary.Same(Track.sArtist, sArtist))
                    Tracks.Add(Track);
            }
            Dictionary<CTrack, int> Plays = new Dictionary<CTrack, int>();
            Dictionary<CTrack, int> Listeners = new Dictionary<CTrack, int>();
            foreach (CTrack Track in Tracks)
            {
                Plays[Track] = Library.TrackPlaycount(Track.sArtist, Track.sTitle);
                Listeners[Track] = Library.TrackListeners(Track);
            }
            Tracks.Sort(delegate (CTrack A, CTrack B)
            {
                int iOrder = Plays[B].CompareTo(Plays[A]);
                if (iOrder == 0)
                    iOrder = Listeners[B].CompareTo(Listeners[A]);
                return iOrder != 0 ? iOrder : string.Compare(A.sTitle, B.sTitle, StringComparison.OrdinalIgnoreCase);
            });
            XElement Root = new XElement("toptracks", new XAttribute("artist", sArtist));
            int iRank = 1;
            foreach (CTrack Track in Tracks)
            {
                Root.Add(new XElement("track", new XAttribute("rank", iRank++),
                    new XElement("name", Track.sTitle),
                    new XElement("playcount", Plays[Track]),
                    new XElement("listeners", Listeners[Track]),
                    new XElement("url", TrackUrl(Track.sArtist, Track.sTitle)),
                    new XElement("artist",
                        new XElement("name", Track.sArtist),
                        new XElement("url", ArtistUrl(Track.sArtist)))));
            }
            return Root;
        }

        /// <summary>
        /// Other tracks by match: 0.6 times the artists' similarity plus 0.4 times the share of
        /// tags they have in common.
        /// </summary>
        private XElement TrackGetSimilar(CCall Call)
        {
            // No limit parameter is read: every track whose match is above 0 is returned. The real
            // method cuts the list to the requested limit.
            CTrack Track = RequireTrack(Call);
            List<CTrack> Others = new List<CTrack>();
            Dictionary<CTrack, double> Matches = new Dictionary<CTrack, double>();
            foreach (CTrack Other in Library.Catalogue())
            {
                if (Other == Track || (CLibrary.Same(Other.sArtist, Track.sArtist) && CLibrary.Same(Other.sTitle, Track.sTitle)))
                    continue;
                int iCommon = 0;
                foreach (string sTag in Track.Tags)
                {
                    foreach (string sOther in Other.Tags)
                    {
                        if (CLibrary.Same(sTag, sOther))
                            iCommon++;
                    }
                }
                int iUnion = Track.Tags.Count + Other.Tags.Count - iCommon;
                double dTags = iUnion == 0 ? 0 : (double)iCommon / iUnion;
                double dMatch = Math.Round(0.6 * Library.ArtistSimilarity(Track.sArtist, Other.sArtist) + 0.4 * dTags, 4);
                if (dMatch > 0)
                {
                    Others.Add(Other);
                    Matches[Other] = dMatch;
                }
            }
            Others.Sort(delegate (CTrack A, CTrack B)
            {
                int iOrder = Matches[B].CompareTo(Matches[A]);
                return iOrder != 0 ? iOrder : string.Compare(A.sTitle, B.sTitle, StringComparison.OrdinalIgnoreCase);
            });
            XElement Root = new XElement("similartracks", new XAttribute("artist", Track.sArtist), new XAttribute("track", Track.sTitle));
            foreach (CTrack Other in Others)
            {
                Root.Add(new XElement("track",
                    new XElement("name", Other.sTitle),
                    new XElement("playcount", Library.TrackPlaycount(Other.sArtist, Other.sTitle)),
                    new XElement("match", Number(Matches[Other])),
                    new XElement("url", TrackUrl(Other.sArtist, Other.sTitle)),
                    new XElement("duration", Other.iDuration * 1000),
                    new XElement("artist",
                        new XElement("name", Other.sArtist),
                        new XElement("url", ArtistUrl(Other.sArtist)))));
            }
            return Root;
        }

        // ---- users ----

        private XElement UserGetInfo(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            int iPlays = 0;
            foreach (CPlay Play in Library.Plays())
            {
                if (CLibrary.Same(Play.sUser, User.sName))
                    iPlays += Play.iCount;
            }
            // The lang value is fixed to en for every user, while the real service reports each
            // user's own language.
            return new XElement("user",
                new XElement("name", User.sName),
                new XElement("realname", User.sRealname),
                new XElement("url", UserUrl(User.sName)),
                Images(User.sAvatar, "user", false),
                new XElement("lang", "en"),
                new XElement("country", User.sCountry),
                new XElement("age", User.iAge),
                new XElement("gender", User.sGender),
                new XElement("subscriber", User.bSubscriber ? "1" : "0"),
                new XElement("type", User.sType),
                new XElement("playcount", iPlays),
                new XElement("playlists", Library.Playlists(User.sName).Count));
        }

        private XElement UserGetFriends(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            List<CUser> Friends = Library.Friends(User);
            XElement Root = new XElement("friends", new XAttribute("user", User.sName), new XAttribute("total", Friends.Count));
            foreach (CUser Friend in Friends)
            {
                Root.Add(new XElement("user",
                    new XElement("name", Friend.sName),
                    new XElement("realname", Friend.sRealname),
                    Images(Friend.sAvatar, "user", false),
                    new XElement("url", UserUrl(Friend.sName))));
            }
            return Root;
        }

        private XElement UserGetNeighbours(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            List<CNeighbour> Neighbours = new List<CNeighbour>(User.Neighbours);
            Neighbours.Sort(delegate (CNeighbour A, CNeighbour B) { return B.dMatch.CompareTo(A.dMatch); });
            XElement Root = new XElement("neighbours", new XAttribute("user", User.sName));
            foreach (CNeighbour Neighbour in Neighbours)
            {
                CUser Other = Library.FindUser(Neighbour.sName);
                if (Other == null)
                    continue;
                Root.Add(new XElement("user",
                    new XElement("name", Other.sName),
                    new XElement("url", UserUrl(Other.sName)),
                    Images(Other.sAvatar, "user", false),
                    new XElement("match", Number(Neighbour.dMatch))));
            }
            return Root;
        }

        /// <summary>
        /// The first unix time a chart period covers; 0 for overall.
        /// </summary>
        private static long PeriodStart(string sPeriod)
        {
            DateTime Now = DateTime.Now;
            switch (sPeriod)
            {
                case "":
                case "overall":
                    return 0;
                case "7day":
                    return CStore.ToUnix(Now.AddDays(-7));
                case "1month":
                    return CStore.ToUnix(Now.AddMonths(-1));
                case "3month":
                    return CStore.ToUnix(Now.AddMonths(-3));
                case "6month":
                    return CStore.ToUnix(Now.AddMonths(-6));
                case "12month":
                    return CStore.ToUnix(Now.AddMonths(-12));
                default:
                    throw new CApiError(6, "Invalid parameters - unknown period '" + sPeriod + "' (overall, 7day, 1month, 3month, 6month, 12month)");
            }
        }

        /// <summary>
        /// Neither limit nor page is read, so the whole chart comes back in one answer. The real
        /// service returns one page of limit entries (50 unless given).
        /// </summary>
        private XElement UserGetTopArtists(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            string sPeriod = Call.Optional("period");
            List<CCount> Counts = Library.UserCharts(User.sName, PeriodStart(sPeriod), false);
            XElement Root = new XElement("topartists", new XAttribute("user", User.sName), new XAttribute("type", sPeriod == "" ? "overall" : sPeriod));
            int iRank = 1;
            foreach (CCount Count in Counts)
            {
                Root.Add(new XElement("artist", new XAttribute("rank", iRank++),
                    new XElement("name", Count.sName),
                    new XElement("playcount", Count.iCount),
                    new XElement("url", ArtistUrl(Count.sName)),
                    Images(ArtistImage(Count.sName), "artist", false)));
            }
            return Root;
        }

        private XElement UserGetTopTracks(CCall Call)
        {
            CUser User = RequireUser(Call, "user");
            string sPeriod = Call.Optional("period");
            List<CCount> Counts = Library.UserCharts(User.sName, PeriodStart(sPeriod), true);
            XElement Root = new XElement("toptracks", new XAttribute("user", User.sName), new XAttribute("type", sPeriod == "" ? "overall" : sPeriod));
            int iRank = 1;
            foreach (CCount Count in Counts)
            {
                Root.Add(new XElement("track", new XAttribute("rank", iRank++),
                    new XElement("name", Count.sName),
                    new XElement("playcount", Count.iCount),
                    new XElement("url", TrackUrl(Count.sArtist, Count.sName)),
                    new XElement("artist",
                        new XElement("name", Count.sArtist),
                        new XElement("url", ArtistUrl(Count.sArtist)))));
            }
            return Root;
        }

        /// <summary>
        /// The cosine of the two users' artist play counts, and the artists both play.
        /// </summary>
        private XElement TasteometerCompare(CCall Call)
        {
            // Only user against user can be compared here. The real method also accepts a list of
            // artists as either value.
            if (Call.Require("type1") != "user" || Call.Require("type2") != "user")
                throw new CApiError(6, "Invalid parameters - only type user is supported");
            CUser First = RequireUser(Call, "value1");
            CUser Second = RequireUser(Call, "value2");
            int iLimit = CData.Int(Call.Optional("limit"));
            if (iLimit <= 0)
                iLimit = 5;

            List<CCount> FirstArtists = Library.UserCharts(First.sName, 0, false);
            List<CCount> SecondArtists = Library.UserCharts(Second.sName, 0, false);
            double dDot = 0;
            double dFirst = 0;
            double dSecond = 0;
            List<CCount> Common = new List<CCount>();
            foreach (CCount A in FirstArtists)
            {
                dFirst += (double)A.iCount * A.iCount;
                foreach (CCount B in SecondArtists)
                {
                    if (CLibrary.Same(A.sName, B.sName))
                    {
                        dDot += (double)A.iCount * B.iCount;
                        CCount Both = new CCount();
                        Both.sName = A.sName;
                        Both.iCount = Math.Min(A.iCount, B.iCount);
                        Common.Add(Both);
                    }
                }
            }
            foreach (CCount B in SecondArtists)
                dSecond += (double)B.iCount * B.iCount;
            double dScore = (dFirst == 0 || dSecond == 0) ? 0 : dDot / Math.Sqrt(dFirst * dSecond);
            CLibrary.SortCounts(Common);

            XElement Artists = new XElement("artists", new XAttribute("matches", Common.Count));
            for (int i = 0; i < Common.Count && i < iLimit; i++)
            {
                Artists.Add(new XElement("artist",
                    new XElement("name", Common[i].sName),
                    new XElement("url", ArtistUrl(Common[i].sName)),
                    Images(ArtistImage(Common[i].sName), "artist", false)));
            }
            return new XElement("comparison",
                new XElement("result",
                    new XElement("score", Number(Math.Round(dScore, 6))),
                    Artists),
                new XElement("input",
                    new XElement("user", new XElement("name", First.sName), new XElement("url", UserUrl(First.sName))),
                    new XElement("user", new XElement("name", Second.sName), new XElement("url", UserUrl(Second.sName)))));
        }
    }
}
