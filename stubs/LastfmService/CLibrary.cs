// Stand-in for the remote last.fm web service, for running the client here.
// The data file and the store seen together: plays, tags, loves, attendance and shouts are
// computed from both, names are compared without regard to case.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LastfmService
{
    public class CPlay
    {
        public string sUser = "";
        public string sArtist = "";
        public string sTrack = "";
        public int iCount;
        /// <summary>
        /// 0 for the data file's plays, which have no date.
        /// </summary>
        public long lTime;
    }

    public class CCount
    {
        public string sName = "";
        public string sArtist = "";
        public int iCount;
    }

    public class CLibrary
    {
        public const string sImageServer = "http://userserve-ak.last.fm/serve/";
        public readonly object Lock = new object();
        public CData Data;
        public CStore Store;

        public CLibrary(CData LoadedData, CStore LoadedStore)
        {
            Data = LoadedData;
            Store = LoadedStore;
        }

        public static bool Same(string sA, string sB)
        {
            return string.Equals((sA ?? "").Trim(), (sB ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static string Key(string sArtist, string sTrack)
        {
            return (sArtist ?? "").Trim().ToLowerInvariant() + "\u0001" + (sTrack ?? "").Trim().ToLowerInvariant();
        }

        public static string Md5(string sText)
        {
            using (MD5 Hasher = MD5.Create())
            {
                byte[] Hash = Hasher.ComputeHash(Encoding.UTF8.GetBytes(sText));
                StringBuilder sResult = new StringBuilder();
                foreach (byte b in Hash)
                    sResult.Append(b.ToString("x2"));
                return sResult.ToString();
            }
        }

        /// <summary>
        /// The identifier in a track's audio URL.
        /// </summary>
        public static string TrackId(string sArtist, string sTitle)
        {
            return Md5(Key(sArtist, sTitle)).Substring(0, 16);
        }

        /// <summary>
        /// sSize is small, medium, large or extralarge; a bare file name is served from the image
        /// server in that size, an empty one gives the default picture of that kind.
        /// </summary>
        public static string ImageUrl(string sImage, string sSize, string sKind)
        {
            if (sImage == null || sImage.Length == 0)
                return "http://cdn.last.fm/flatness/catalogue/noimage/2/default_" + sKind + "_" + (sSize == "extralarge" ? "large" : sSize) + ".png";
            if (sImage.StartsWith("http://") || sImage.StartsWith("https://"))
                return sImage;
            string sPixels = sSize == "small" ? "34" : sSize == "medium" ? "64" : sSize == "large" ? "126" : "252";
            return sImageServer + sPixels + "/" + sImage;
        }

        public CUser FindUser(string sName)
        {
            foreach (CUser User in Data.Users)
            {
                if (Same(User.sName, sName))
                    return User;
            }
            return null;
        }

        public CArtist FindArtist(string sName)
        {
            foreach (CArtist Artist in Data.Artists)
            {
                if (Same(Artist.sName, sName))
                    return Artist;
            }
            return null;
        }

        /// <summary>
        /// The spelling of a known artist (from the data file or a scrobble), or null.
        /// </summary>
        public string ArtistName(string sName)
        {
            CArtist Artist = FindArtist(sName);
            if (Artist != null)
                return Artist.sName;
            foreach (CTrack Track in Catalogue())
            {
                if (Same(Track.sArtist, sName))
                    return Track.sArtist;
            }
            foreach (CAlbum Album in Data.Albums)
            {
                if (Same(Album.sArtist, sName))
                    return Album.sArtist;
            }
            foreach (CEvent Event in Data.Events)
            {
                foreach (string sArtist in Event.Artists)
                {
                    if (Same(sArtist, sName))
                        return sArtist;
                }
            }
            foreach (CPlay Play in Plays())
            {
                if (Same(Play.sArtist, sName))
                    return Play.sArtist;
            }
            return null;
        }

        /// <summary>
        /// The data file's tracks and, after them, tracks known only from scrobbles (their length
        /// and album from the latest scrobble that has them).
        /// </summary>
        public List<CTrack> Catalogue()
        {
            List<CTrack> Tracks = new List<CTrack>(Data.Tracks);
            Dictionary<string, CTrack> Known = new Dictionary<string, CTrack>();
            foreach (CTrack Track in Data.Tracks)
                Known[Key(Track.sArtist, Track.sTitle)] = Track;
            foreach (CScrobble Scrobble in Store.Scrobbles)
            {
                string sKey = Key(Scrobble.sArtist, Scrobble.sTrack);
                CTrack Track;
                if (!Known.TryGetValue(sKey, out Track))
                {
                    Track = new CTrack();
                    Track.sArtist = Scrobble.sArtist;
                    Track.sTitle = Scrobble.sTrack;
                    Known[sKey] = Track;
                    Tracks.Add(Track);
                }
                else if (Data.Tracks.Contains(Track))
                {
                    continue;
                }
                if (Scrobble.iLength > 0)
                    Track.iDuration = Scrobble.iLength;
                if (Scrobble.sAlbum.Length > 0)
                    Track.sAlbum = Scrobble.sAlbum;
            }
            return Tracks;
        }

        public CTrack FindTrack(string sArtist, string sTitle)
        {
            foreach (CTrack Track in Catalogue())
            {
                if (Same(Track.sArtist, sArtist) && Same(Track.sTitle, sTitle))
                    return Track;
            }
            return null;
        }

        public CTrack FindTrackById(string sId)
        {
            foreach (CTrack Track in Catalogue())
            {
                if (TrackId(Track.sArtist, Track.sTitle) == sId)
                    return Track;
            }
            return null;
        }

        public CAlbum FindAlbum(string sArtist, string sName)
        {
            foreach (CAlbum Album in Data.Albums)
            {
                if (Same(Album.sArtist, sArtist) && Same(Album.sName, sName))
                    return Album;
            }
            foreach (CTrack Track in Catalogue())
            {
                if (Same(Track.sArtist, sArtist) && Same(Track.sAlbum, sName))
                {
                    CAlbum Album = new CAlbum();
                    Album.sArtist = Track.sArtist;
                    Album.sName = Track.sAlbum;
                    return Album;
                }
            }
            return null;
        }

        /// <summary>
        /// Every play: the data file's counts and each stored scrobble.
        /// </summary>
        public List<CPlay> Plays()
        {
            List<CPlay> All = new List<CPlay>();
            foreach (CUser User in Data.Users)
            {
                foreach (CPlays Plays in User.Plays)
                {
                    CPlay Play = new CPlay();
                    Play.sUser = User.sName;
                    Play.sArtist = Plays.sArtist;
                    Play.sTrack = Plays.sTrack;
                    Play.iCount = Plays.iCount;
                    All.Add(Play);
                }
            }
            foreach (CScrobble Scrobble in Store.Scrobbles)
            {
                CPlay Play = new CPlay();
                Play.sUser = Scrobble.sUser;
                Play.sArtist = Scrobble.sArtist;
                Play.sTrack = Scrobble.sTrack;
                Play.iCount = 1;
                Play.lTime = Scrobble.lTime;
                All.Add(Play);
            }
            return All;
        }

        /// <summary>
        /// Plays of a user since lSince (0: all, with the data file's counts), summed per artist
        /// (bByTrack false) or per track, most played first.
        /// </summary>
        public List<CCount> UserCharts(string sUser, long lSince, bool bByTrack)
        {
            List<CCount> Counts = new List<CCount>();
            Dictionary<string, CCount> Index = new Dictionary<string, CCount>();
            foreach (CPlay Play in Plays())
            {
                if (!Same(Play.sUser, sUser))
                    continue;
                if (lSince > 0 && Play.lTime < lSince)
                    continue;
                string sKey = bByTrack ? Key(Play.sArtist, Play.sTrack) : Key(Play.sArtist, "");
                CCount Count;
                if (!Index.TryGetValue(sKey, out Count))
                {
                    Count = new CCount();
                    Count.sArtist = Play.sArtist;
                    Count.sName = bByTrack ? Play.sTrack : Play.sArtist;
                    Index[sKey] = Count;
                    Counts.Add(Count);
                }
                Count.iCount += Play.iCount;
            }
            SortCounts(Counts);
            return Counts;
        }

        /// <summary>
        /// Users by how often they played an artist (sTrack null) or a track, most first.
        /// </summary>
        public List<CCount> Fans(string sArtist, string sTrack)
        {
            List<CCount> Counts = new List<CCount>();
            Dictionary<string, CCount> Index = new Dictionary<string, CCount>();
            foreach (CPlay Play in Plays())
            {
                if (!Same(Play.sArtist, sArtist) || (sTrack != null && !Same(Play.sTrack, sTrack)))
                    continue;
                CUser User = FindUser(Play.sUser);
                if (User == null)
                    continue;
                CCount Count;
                if (!Index.TryGetValue(User.sName, out Count))
                {
                    Count = new CCount();
                    Count.sName = User.sName;
                    Index[User.sName] = Count;
                    Counts.Add(Count);
                }
                Count.iCount += Play.iCount;
            }
            SortCounts(Counts);
            return Counts;
        }

        public static void SortCounts(List<CCount> Counts)
        {
            Counts.Sort(delegate (CCount A, CCount B)
            {
                int iOrder = B.iCount.CompareTo(A.iCount);
                return iOrder != 0 ? iOrder : string.Compare(A.sName, B.sName, StringComparison.OrdinalIgnoreCase);
            });
        }

        public int TrackPlaycount(string sArtist, string sTrack)
        {
            int iCount = 0;
            foreach (CPlay Play in Plays())
            {
                if (Same(Play.sArtist, sArtist) && Same(Play.sTrack, sTrack))
                    iCount += Play.iCount;
            }
            return iCount;
        }

        /// <summary>
        /// The data file's listeners plus every user who has played the track here.
        /// </summary>
        public int TrackListeners(CTrack Track)
        {
            return Track.iListeners + Fans(Track.sArtist, Track.sTitle).Count;
        }

        /// <summary>
        /// The tags each user gave each artist or track, data file first, then the store in the
        /// order received; mode "set" replaces that user's earlier tags of the item.
        /// </summary>
        public List<CTagging> Taggings()
        {
            List<CTagging> Result = new List<CTagging>();
            Dictionary<string, CTagging> Index = new Dictionary<string, CTagging>();
            List<CTagging> All = new List<CTagging>();
            foreach (CUser User in Data.Users)
                All.AddRange(User.Tagged);
            All.AddRange(Store.Taggings);
            foreach (CTagging Tagging in All)
            {
                string sKey = Tagging.sUser.ToLowerInvariant() + "\u0002" + Key(Tagging.sArtist, Tagging.sTrack);
                CTagging Merged;
                if (!Index.TryGetValue(sKey, out Merged))
                {
                    Merged = new CTagging();
                    Merged.sUser = Tagging.sUser;
                    Merged.sArtist = Tagging.sArtist;
                    Merged.sTrack = Tagging.sTrack;
                    Index[sKey] = Merged;
                    Result.Add(Merged);
                }
                if (Tagging.bReplace)
                    Merged.Tags.Clear();
                foreach (string sTag in Tagging.Tags)
                {
                    bool bHave = false;
                    foreach (string sOld in Merged.Tags)
                        bHave = bHave || Same(sOld, sTag);
                    if (!bHave)
                        Merged.Tags.Add(sTag.Trim());
                }
            }
            return Result;
        }

        /// <summary>
        /// How often each tag was used: per user (sUser set), or on an artist (sTrack null) or a
        /// track; added to the given base counts.
        /// </summary>
        public List<CCount> TagCounts(string sUser, string sArtist, string sTrack, IEnumerable<CTagCount> BaseCounts)
        {
            List<CCount> Counts = new List<CCount>();
            Dictionary<string, CCount> Index = new Dictionary<string, CCount>();
            if (BaseCounts != null)
            {
                foreach (CTagCount Tag in BaseCounts)
                    AddCount(Counts, Index, Tag.sName, Tag.iCount);
            }
            foreach (CTagging Tagging in Taggings())
            {
                if (sUser != null && !Same(Tagging.sUser, sUser))
                    continue;
                if (sArtist != null && !Same(Tagging.sArtist, sArtist))
                    continue;
                if (sArtist != null && !Same(Tagging.sTrack, sTrack ?? ""))
                    continue;
                foreach (string sTag in Tagging.Tags)
                    AddCount(Counts, Index, sTag, 1);
            }
            SortCounts(Counts);
            return Counts;
        }

        private static void AddCount(List<CCount> Counts, Dictionary<string, CCount> Index, string sName, int iAdd)
        {
            CCount Count;
            string sKey = sName.Trim().ToLowerInvariant();
            if (!Index.TryGetValue(sKey, out Count))
            {
                Count = new CCount();
                Count.sName = sName.Trim();
                Index[sKey] = Count;
                Counts.Add(Count);
            }
            Count.iCount += iAdd;
        }

        public bool TrackHasTag(CTrack Track, string sTag)
        {
            foreach (string sOwn in Track.Tags)
            {
                if (Same(sOwn, sTag))
                    return true;
            }
            CArtist Artist = FindArtist(Track.sArtist);
            if (Artist != null)
            {
                foreach (CTagCount Tag in Artist.Tags)
                {
                    if (Same(Tag.sName, sTag))
                        return true;
                }
            }
            return false;
        }

        public List<CTrackRef> Loved(string sUser)
        {
            List<CTrackRef> Tracks = new List<CTrackRef>();
            CUser User = FindUser(sUser);
            if (User != null)
                Tracks.AddRange(User.Loved);
            foreach (CLoveBan Love in Store.Loves)
            {
                if (Same(Love.sUser, sUser))
                {
                    CTrackRef Track = new CTrackRef();
                    Track.sArtist = Love.sArtist;
                    Track.sTrack = Love.sTrack;
                    Tracks.Add(Track);
                }
            }
            return Tracks;
        }

        public bool Banned(string sUser, string sArtist, string sTrack)
        {
            foreach (CLoveBan Ban in Store.Bans)
            {
                if (Same(Ban.sUser, sUser) && Same(Ban.sArtist, sArtist) && Same(Ban.sTrack, sTrack))
                    return true;
            }
            return false;
        }

        public CEvent FindEvent(int iId)
        {
            foreach (CEvent Event in Data.Events)
            {
                if (Event.iId == iId)
                    return Event;
            }
            return null;
        }

        /// <summary>
        /// A user's status for an event: the latest one received, else the data file's, else -1.
        /// </summary>
        public int EventStatus(CEvent Event, string sUser)
        {
            int iStatus = -1;
            foreach (CAttendee Attendee in Event.Attendees)
            {
                if (Same(Attendee.sUser, sUser))
                    iStatus = Attendee.iStatus;
            }
            foreach (CAttendance Attend in Store.Attendance)
            {
                if (Attend.iEvent == Event.iId && Same(Attend.sUser, sUser))
                    iStatus = Attend.iStatus;
            }
            return iStatus;
        }

        /// <summary>
        /// The number of users attending (0) or maybe attending (1).
        /// </summary>
        public int Attendance(CEvent Event)
        {
            List<string> Users = new List<string>();
            foreach (CAttendee Attendee in Event.Attendees)
                Users.Add(Attendee.sUser.ToLowerInvariant());
            foreach (CAttendance Attend in Store.Attendance)
            {
                if (Attend.iEvent == Event.iId)
                    Users.Add(Attend.sUser.ToLowerInvariant());
            }
            int iCount = 0;
            foreach (string sUser in new HashSet<string>(Users))
            {
                int iStatus = EventStatus(Event, sUser);
                if (iStatus == 0 || iStatus == 1)
                    iCount++;
            }
            return iCount;
        }

        public List<CShout> Shouts(string sUser)
        {
            List<CShout> Result = new List<CShout>();
            foreach (CShout Shout in Data.Shouts)
            {
                if (Same(Shout.sTo, sUser))
                    Result.Add(Shout);
            }
            foreach (CShout Shout in Store.Shouts)
            {
                if (Same(Shout.sTo, sUser))
                    Result.Add(Shout);
            }
            // newest first; a stable order for equal dates, later received first
            List<CShout> Ordered = new List<CShout>();
            for (int i = Result.Count - 1; i >= 0; i--)
                Ordered.Add(Result[i]);
            List<CShout> Sorted = new List<CShout>();
            foreach (CShout Shout in Ordered)
            {
                int iAt = 0;
                while (iAt < Sorted.Count && Sorted[iAt].Date >= Shout.Date)
                    iAt++;
                Sorted.Insert(iAt, Shout);
            }
            return Sorted;
        }

        public List<CUser> GroupMembers(string sGroup)
        {
            List<CUser> Members = new List<CUser>();
            foreach (CUser User in Data.Users)
            {
                foreach (string sOwn in User.Groups)
                {
                    if (Same(sOwn, sGroup))
                    {
                        Members.Add(User);
                        break;
                    }
                }
            }
            return Members;
        }

        /// <summary>
        /// Friends named by the user and users naming the user as a friend.
        /// </summary>
        public List<CUser> Friends(CUser User)
        {
            List<CUser> Result = new List<CUser>();
            foreach (CUser Other in Data.Users)
            {
                if (Other == User)
                    continue;
                bool bFriend = false;
                foreach (string sName in User.Friends)
                    bFriend = bFriend || Same(sName, Other.sName);
                foreach (string sName in Other.Friends)
                    bFriend = bFriend || Same(sName, User.sName);
                if (bFriend)
                    Result.Add(Other);
            }
            return Result;
        }

        public List<CPlaylist> Playlists(string sOwner)
        {
            List<CPlaylist> Result = new List<CPlaylist>();
            foreach (CPlaylist Playlist in Data.Playlists)
            {
                if (Same(Playlist.sOwner, sOwner))
                    Result.Add(Playlist);
            }
            return Result;
        }

        public CPlaylist FindPlaylist(long lId)
        {
            foreach (CPlaylist Playlist in Data.Playlists)
            {
                if (Playlist.lId == lId)
                    return Playlist;
            }
            return null;
        }

        /// <summary>
        /// How similar artist sB is to sA: 1 for the same, the data file's match (either way round)
        /// or 0.
        /// </summary>
        public double ArtistSimilarity(string sA, string sB)
        {
            // Similarity here comes only from the data file's similar-artist lists. Pairs it does
            // not list give 0, unlike last.fm, which derives similarity from listening data.
            if (Same(sA, sB))
                return 1;
            double dMatch = 0;
            CArtist A = FindArtist(sA);
            if (A != null)
            {
                foreach (CSimilar Similar in A.Similar)
                {
                    if (Same(Similar.sName, sB))
                        dMatch = Math.Max(dMatch, Similar.dMatch);
                }
            }
            CArtist B = FindArtist(sB);
            if (B != null)
            {
                foreach (CSimilar Similar in B.Similar)
                {
                    if (Same(Similar.sName, sA))
                        dMatch = Math.Max(dMatch, Similar.dMatch);
                }
            }
            return dMatch;
        }

        public void AddSession(CSession Session)
        {
            Store.Sessions.Add(Session);
            Store.Save();
        }

        public CSession FindSession(string sId)
        {
            foreach (CSession Session in Store.Sessions)
            {
                if (Session.sId == sId)
                    return Session;
            }
            return null;
        }
    }
}
