/*
 * Reads user profiles, artist and track details, album covers and charts from the audioscrobbler
 * 2.0 REST service and copies them into the plain ESCore classes. Most readers make one or more
 * Request calls. Each is a GET carrying the API key and name/value pairs, sent through the system
 * proxy, and gives the lfm element of an ok reply or throws with the service's error. Text and
 * Number then pull fields by XPath, falling back to "" and 0. Playlists, shouts and events go
 * through CTools.LastfmAPI instead, whose false result becomes an exception, and no state survives
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;
using ESCore;

namespace lastfmcore
{
    /// <summary>
    /// Holds only the extralarge cover URL that GetAlbumInfo reads, or "" when the reply has none.
    /// </summary>
    public class CAlbum
    {
        public string sImgBig = "";
    }

    /// <summary>
    /// Reads profiles, artists, tracks and charts from the 2.0 web service's XML replies. Shouts,
    /// events and playlists go through the shared CLastfmAPI.
    /// </summary>
    public class CWebServices : IDisposable
    {
        private const string sBaseUri = "http://ws.audioscrobbler.com/2.0/";
        /// <summary>
        /// How many shouts GetShouts asks CTools.LastfmAPI for.
        /// </summary>
        private const int iShoutCount = 25;

        // sends an unsigned read request and returns the lfm element of an ok reply
        private XmlNode Request(string sMethod, params string[] sParameters)
        {
            // Only the key is encoded here; sMethod goes into the URL as given.
            string sUrl = sBaseUri + "?method=" + sMethod + "&api_key=" + HttpUtility.UrlEncode(CTools.GetAPIKey());
            // sParameters alternate name and value, and only the values are URL-encoded; the i + 1
            // bound drops a trailing name that has no value. For example Request("user.getInfo",
            // "user", "a b") appends "&user=a+b".
            for (int i = 0; i + 1 < sParameters.Length; i += 2)
            {
                sUrl += "&" + sParameters[i] + "=" + HttpUtility.UrlEncode(sParameters[i + 1]);
            }

            string sResponse = "";
            try
            {
                sResponse = System.Text.Encoding.UTF8.GetString(Download(sUrl));
            }
            catch (WebException ex)
            {
                // a failed status comes with an error code
                if (ex.Response == null)
                    throw;
                // An HTTP error status still carries an lfm body, so it is read and judged below
                // like any reply; a failure with no reply at all, such as a lost connection, is
                // rethrown as the WebException.
                using (StreamReader Reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    sResponse = Reader.ReadToEnd();
                }
            }

            XmlDocument oDoc = new XmlDocument();
            // A body that is not XML makes LoadXml throw an XmlException, which reaches the
            // caller.
            oDoc.LoadXml(sResponse);
            XmlNode Lfm = oDoc.SelectSingleNode("lfm");
            // Any status but "ok" counts as failure, and so does a missing lfm element or status
            // attribute.
            if (Lfm == null || Lfm.Attributes["status"] == null || Lfm.Attributes["status"].Value != "ok")
            {
                // An error element with code 6 and text "Invalid" yields "artist.getInfo failed:
                // 6: Invalid"; without one the message is just "artist.getInfo failed.".
                XmlNode Error = oDoc.SelectSingleNode("lfm/error");
                if (Error != null)
                    throw new Exception(sMethod + " failed: " + Error.Attributes["code"].Value + ": " + Error.InnerText);
                throw new Exception(sMethod + " failed.");
            }
            // Callers' XPaths such as "artist/name" are relative to this lfm element.
            return Lfm;
        }

        private byte[] Download(string sUrl)
        {
            // Each download gets a new client, so nothing is shared between calls, and the proxy
            // is fetched from CTools.GetProxy every time.
            WebClient Client = new WebClient();
            Client.Proxy = CTools.GetProxy();
            return Client.DownloadData(sUrl);
        }

        private static string Text(XmlNode Node, string sXPath)
        {
            // A missing node gives "" rather than null, so callers never check.
            XmlNode Child = Node.SelectSingleNode(sXPath);
            return Child == null ? "" : Child.InnerText;
        }

        /// <summary>
        /// Parses with the invariant culture and truncates: "12.7" gives 12, and a missing or
        /// non-numeric value gives 0 because a failed TryParse leaves dValue at 0.
        /// </summary>
        private static int Number(XmlNode Node, string sXPath)
        {
            double dValue = 0;
            Double.TryParse(Text(Node, sXPath), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);
            return (int)dValue;
        }

        /// <summary>
        /// Reads only the name, real name and medium avatar; GetUserData fills in the rest of the
        /// profile.
        /// </summary>
        private static CLastfmUser ReadUser(XmlNode Node)
        {
            CLastfmUser User = new CLastfmUser();
            User.sAccountName = Text(Node, "name");
            User.sRealname = Text(Node, "realname");
            User.sAvatar = Text(Node, "image[@size='medium']");
            return User;
        }

        private static IList<CLastfmUser> ReadUsers(XmlNode Lfm, string sXPath)
        {
            IList<CLastfmUser> Users = new List<CLastfmUser>();
            // sXPath is relative to Lfm, for example "friends/user"; when nothing matches the list
            // is empty.
            foreach (XmlNode Node in Lfm.SelectNodes(sXPath))
            {
                Users.Add(ReadUser(Node));
            }
            return Users;
        }

        private static IList<CTag> ReadTags(XmlNode Lfm)
        {
            IList<CTag> Tags = new List<CTag>();
            // The toptags/tag shape is shared by the user, artist and track top-tag replies, so
            // this one reader serves all three.
            foreach (XmlNode Node in Lfm.SelectNodes("toptags/tag"))
            {
                CTag Tag = new CTag();
                Tag.sName = Text(Node, "name");
                Tag.iCount = Number(Node, "count");
                Tags.Add(Tag);
            }
            return Tags;
        }

        public IList<string> GetUserTags(string sUser)
        {
            IList<string> Tags = new List<string>();
            // Counts are dropped, and the names keep the order of the reply.
            foreach (CTag Tag in ReadTags(Request("user.getTopTags", "user", sUser)))
            {
                Tags.Add(Tag.sName);
            }
            return Tags;
        }

        public CAlbum GetAlbumInfo(string sArtist, string sAlbum)
        {
            XmlNode Lfm = Request("album.getInfo", "artist", sArtist, "album", sAlbum);
            CAlbum Album = new CAlbum();
            Album.sImgBig = Text(Lfm, "album/image[@size='extralarge']");
            return Album;
        }

        public Image GetImage(string sUrl)
        {
            return new Bitmap(new MemoryStream(Download(sUrl)));
        }

        public void GetImage(string sUrl, string sPath)
        {
            File.WriteAllBytes(sPath, Download(sUrl));
        }

        /// <summary>
        /// The URL of the large image, or "" when there is none.
        /// </summary>
        public string GetArtistPicture(string sArtist)
        {
            return Text(Request("artist.getInfo", "artist", sArtist), "artist/image[@size='large']");
        }

        /// <summary>
        /// Makes four requests in a row: info, top fans, top tracks and top tags. If any of them
        /// throws, the partly filled artist is lost. The name is taken from the reply, but the
        /// later requests and each top track's sArtist use the argument as given.
        /// </summary>
        public CArtist GetArtist(string sName)
        {
            XmlNode Info = Request("artist.getInfo", "artist", sName);
            CArtist Artist = new CArtist();
            Artist.sName = Text(Info, "artist/name");
            Artist.sBio = Text(Info, "artist/bio/content");
            Artist.sSmallImage = Text(Info, "artist/image[@size='small']");
            foreach (XmlNode Node in Info.SelectNodes("artist/similar/artist"))
            {
                CArtist Similiar = new CArtist();
                Similiar.sName = Text(Node, "name");
                Similiar.sSmallImage = Text(Node, "image[@size='small']");
                Artist.Similiar.Add(Similiar);
            }

            Artist.TopFans = ReadUsers(Request("artist.getTopFans", "artist", sName), "topfans/user");

            foreach (XmlNode Node in Request("artist.getTopTracks", "artist", sName).SelectNodes("toptracks/track"))
            {
                CTrack Track = new CTrack();
                Track.sName = Text(Node, "name");
                Track.sArtist = sName;
                // Here iReach holds the listener count; GetTrack uses the same field for a match
                // percentage.
                Track.iReach = Number(Node, "listeners");
                Artist.TopTracks.Add(Track);
            }

            Artist.Tags = ReadTags(Request("artist.getTopTags", "artist", sName));
            return Artist;
        }

        public IList<CChartsEntry> GetCharts(string sUser, string sPeriod, bool bArtists)
        {
            // An empty sPeriod leaves the period parameter out, so the service applies its default
            // period.
            XmlNode Lfm = (sPeriod == "")
                ? Request(bArtists ? "user.getTopArtists" : "user.getTopTracks", "user", sUser)
                : Request(bArtists ? "user.getTopArtists" : "user.getTopTracks", "user", sUser, "period", sPeriod);

            IList<CChartsEntry> Charts = new List<CChartsEntry>();
            foreach (XmlNode Node in Lfm.SelectNodes(bArtists ? "topartists/artist" : "toptracks/track"))
            {
                CChartsEntry Entry = new CChartsEntry();
                // The rank is an attribute of the entry, not a child element, so Number cannot
                // read it.
                Entry.iRank = Convert.ToInt32(Node.Attributes["rank"].Value);
                Entry.iPlayCount = Number(Node, "playcount");
                // Artist entries keep sTrack as ""; track entries take the artist from the nested
                // artist element.
                if (bArtists)
                {
                    Entry.sArtist = Text(Node, "name");
                }
                else
                {
                    Entry.sArtist = Text(Node, "artist/name");
                    Entry.sTrack = Text(Node, "name");
                }
                Charts.Add(Entry);
            }
            return Charts;
        }

        public IList<CLastfmUser> GetFriends(string sUser)
        {
            return ReadUsers(Request("user.getFriends", "user", sUser), "friends/user");
        }

        public IList<CLastfmUser> GetNeighbours(string sUser)
        {
            return ReadUsers(Request("user.getNeighbours", "user", sUser), "neighbours/user");
        }

        /// <summary>
        /// These service calls report failure through a false result and sError, which is turned
        /// here into an exception carrying that text.
        /// </summary>
        public SortedList<string, long> GetUserPlaylists(string sUser)
        {
            SortedList<string, long> Playlists;
            string sError;
            if (!CTools.LastfmAPI.UserGetPlaylists(sUser, out Playlists, out sError))
                throw new Exception(sError);
            return Playlists;
        }

        /// <summary>
        /// The name and artist are the arguments, not values from the reply. Three requests follow,
        /// and a failure in any of them throws.
        /// </summary>
        public CTrack GetTrack(string sArtist, string sTitle)
        {
            CTrack Track = new CTrack();
            Track.sName = sTitle;
            Track.sArtist = sArtist;
            foreach (XmlNode Node in Request("track.getSimilar", "artist", sArtist, "track", sTitle).SelectNodes("similartracks/track"))
            {
                CTrack Similiar = new CTrack();
                Similiar.sName = Text(Node, "name");
                Similiar.sArtist = Text(Node, "artist/name");
                // A match of "0.874" gives iReach 87, truncated rather than rounded; an unreadable
                // match gives 0.
                double dMatch = 0;
                Double.TryParse(Text(Node, "match"), NumberStyles.Float, CultureInfo.InvariantCulture, out dMatch);
                // the match is a fraction, shown as a percentage
                Similiar.iReach = (int)(dMatch * 100);
                Track.Similiar.Add(Similiar);
            }
            Track.TopFans = ReadUsers(Request("track.getTopFans", "artist", sArtist, "track", sTitle), "topfans/user");
            Track.Tags = ReadTags(Request("track.getTopTags", "artist", sArtist, "track", sTitle));
            return Track;
        }

        public CLastfmUser GetUserData(string sUser, string sCurrentUser)
        {
            // ReadUser and the Text calls below read children of this user element.
            XmlNode Node = Request("user.getInfo", "user", sUser).SelectSingleNode("user");
            CLastfmUser User = ReadUser(Node);
            User.sCountry = Text(Node, "country");
            User.iAge = Number(Node, "age");
            User.sGender = Text(Node, "gender");
            // Subscriber is true only for the text "1", and staff only for a type of "staff".
            User.bSubscriber = Text(Node, "subscriber") == "1";
            User.bStaff = Text(Node, "type") == "staff";
            User.iPlayCount = Number(Node, "playcount");

            // the tasteometer compares another profile with the current user's
            if (sCurrentUser != "" && sCurrentUser.ToLower() != sUser.ToLower())
            {
                // Compatibility stays 0 when sCurrentUser is empty or names the same account,
                // compared without case; otherwise a score of 0.5 gives 50.
                XmlNode Comparison = Request("tasteometer.compare", "type1", "user", "type2", "user", "value1", sCurrentUser, "value2", sUser);
                double dScore = 0;
                Double.TryParse(Text(Comparison, "comparison/result/score"), NumberStyles.Float, CultureInfo.InvariantCulture, out dScore);
                User.iCompatibility = (int)(dScore * 100);
            }
            return User;
        }

        public IList<WebServices_Shout> GetShouts(string sUser)
        {
            IList<WebServices_Shout> Shouts;
            string sError;
            if (!CTools.LastfmAPI.UserGetShouts(sUser, iShoutCount, out Shouts, out sError))
                throw new Exception(sError);
            return Shouts;
        }

        public IList<WebServices_Event> GetEventList(string sUser)
        {
            IList<WebServices_Event> Events;
            string sError;
            if (!CTools.LastfmAPI.UserGetEvents(sUser, out Events, out sError))
                throw new Exception(sError);
            return Events;
        }

        public WebServices_Event GetEvent(string sId)
        {
            WebServices_Event Event;
            string sError;
            // A non-numeric sId makes Convert.ToInt32 throw a FormatException before any request
            // is made.
            if (!CTools.LastfmAPI.EventGetInfo(Convert.ToInt32(sId), out Event, out sError))
                throw new Exception(sError);
            return Event;
        }

        public IList<WebServices_Event> GetArtistEventList(string sArtist)
        {
            IList<WebServices_Event> Events;
            string sError;
            if (!CTools.LastfmAPI.ArtistGetEvents(sArtist, out Events, out sError))
                throw new Exception(sError);
            return Events;
        }

        /// <summary>
        /// There is nothing to release, since every WebClient is local to Download.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace ESCore
{
    /// <summary>
    /// A tag name with its count, taken from a toptags reply.
    /// </summary>
    public class CTag
    {
        public string sName = "";
        public int iCount;
    }

    /// <summary>
    /// Filled piecewise: users in lists carry only name, real name and avatar, and only GetUserData
    /// sets the other fields.
    /// </summary>
    public class CLastfmUser
    {
        public string sAccountName = "";
        public string sRealname = "";
        public string sAvatar = "";
        public string sCountry = "";
        public string sGender = "";
        public int iAge;
        public int iPlayCount;
        public int iCompatibility;
        public bool bSubscriber;
        public bool bStaff;
    }

    /// <summary>
    /// iReach means listeners for an artist's top tracks and a match percentage for similar tracks;
    /// the lists stay empty unless GetTrack fills them.
    /// </summary>
    public class CTrack
    {
        public string sName = "";
        public string sArtist = "";
        public int iReach;
        public IList<CTrack> Similiar = new List<CTrack>();
        public IList<CLastfmUser> TopFans = new List<CLastfmUser>();
        public IList<CTag> Tags = new List<CTag>();
    }

    /// <summary>
    /// Similar artists carry only a name and a small image.
    /// </summary>
    public class CArtist
    {
        public string sName = "";
        public string sBio = "";
        public string sSmallImage = "";
        public IList<CArtist> Similiar = new List<CArtist>();
        public IList<CLastfmUser> TopFans = new List<CLastfmUser>();
        public IList<CTrack> TopTracks = new List<CTrack>();
        public IList<CTag> Tags = new List<CTag>();
    }

    /// <summary>
    /// sTrack stays "" in artist charts.
    /// </summary>
    public class CChartsEntry
    {
        public string sArtist = "";
        public string sTrack = "";
        public int iPlayCount;
        public int iRank;
    }
}
