// Stand-in for the remote last.fm web service, for running the client here.
// The data file (data.xml beside the program): users, artists, albums, tracks, events, playlists
// and shouts the service knows before it receives anything.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace LastfmService
{
    public class CTrackRef
    {
        public string sArtist = "";
        public string sTrack = "";
    }

    public class CPlays
    {
        public string sArtist = "";
        public string sTrack = "";
        public int iCount;
    }

    public class CNeighbour
    {
        public string sName = "";
        public double dMatch;
    }

    public class CTagCount
    {
        public string sName = "";
        public int iCount;
    }

    /// <summary>
    /// Tags one user gave an artist (sTrack empty) or a track. bReplace is the xmlrpc mode "set".
    /// </summary>
    public class CTagging
    {
        public string sUser = "";
        public string sArtist = "";
        public string sTrack = "";
        public List<string> Tags = new List<string>();
        public bool bReplace;
        public long lTime;
    }

    public class CUser
    {
        public string sName = "";
        public string sPasswordMd5 = "";
        public string sRealname = "";
        public int iAge;
        public string sGender = "";
        public string sCountry = "";
        public bool bSubscriber;
        public string sType = "user";
        public string sAvatar = "";
        public List<string> Friends = new List<string>();
        public List<CNeighbour> Neighbours = new List<CNeighbour>();
        public List<string> Groups = new List<string>();
        public List<CPlays> Plays = new List<CPlays>();
        public List<CTrackRef> Loved = new List<CTrackRef>();
        public List<CTagging> Tagged = new List<CTagging>();
    }

    public class CSimilar
    {
        public string sName = "";
        public double dMatch;
    }

    public class CArtist
    {
        public string sName = "";
        public string sImage = "";
        public string sSummary = "";
        public string sContent = "";
        public List<CSimilar> Similar = new List<CSimilar>();
        public List<CTagCount> Tags = new List<CTagCount>();
    }

    public class CAlbum
    {
        public string sArtist = "";
        public string sName = "";
        public string sImage = "";
        public DateTime Released = DateTime.MinValue;
    }

    public class CTrack
    {
        public string sArtist = "";
        public string sTitle = "";
        public string sAlbum = "";
        public int iDuration;
        public int iListeners;
        public List<string> Tags = new List<string>();
    }

    public class CAttendee
    {
        public string sUser = "";
        public int iStatus;
    }

    public class CEvent
    {
        public int iId;
        public string sTitle = "";
        public string sHeadliner = "";
        public List<string> Artists = new List<string>();
        public string sVenue = "";
        public string sCity = "";
        public string sCountry = "";
        public string sStreet = "";
        public string sPostalCode = "";
        public string sLat = "";
        public string sLong = "";
        public DateTime Start;
        public string sDescription = "";
        public string sImage = "";
        public List<CAttendee> Attendees = new List<CAttendee>();
    }

    public class CPlaylist
    {
        public long lId;
        public string sTitle = "";
        public string sDescription = "";
        public string sOwner = "";
        public DateTime Created = DateTime.MinValue;
        public List<CTrackRef> Tracks = new List<CTrackRef>();
    }

    public class CShout
    {
        public string sTo = "";
        public string sAuthor = "";
        public DateTime Date;
        public string sBody = "";
    }

    public class CData
    {
        public List<CUser> Users = new List<CUser>();
        public List<CArtist> Artists = new List<CArtist>();
        public List<CAlbum> Albums = new List<CAlbum>();
        public List<CTrack> Tracks = new List<CTrack>();
        public List<CEvent> Events = new List<CEvent>();
        public List<CPlaylist> Playlists = new List<CPlaylist>();
        public List<CShout> Shouts = new List<CShout>();

        public static CData Load(string sFilename)
        {
            XmlDocument Doc = new XmlDocument();
            Doc.Load(sFilename);
            CData Data = new CData();

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/users/user"))
            {
                CUser User = new CUser();
                User.sName = Attr(Node, "name");
                User.sPasswordMd5 = Attr(Node, "password").ToLowerInvariant();
                User.sRealname = Attr(Node, "realname");
                User.iAge = Int(Attr(Node, "age"));
                User.sGender = Attr(Node, "gender");
                User.sCountry = Attr(Node, "country");
                User.bSubscriber = Attr(Node, "subscriber") == "1";
                User.sType = Attr(Node, "type") == "" ? "user" : Attr(Node, "type");
                User.sAvatar = Attr(Node, "avatar");
                foreach (XmlElement Child in Node.SelectNodes("friend"))
                    User.Friends.Add(Child.InnerText.Trim());
                foreach (XmlElement Child in Node.SelectNodes("neighbour"))
                {
                    CNeighbour Neighbour = new CNeighbour();
                    Neighbour.sName = Child.InnerText.Trim();
                    Neighbour.dMatch = Dbl(Attr(Child, "match"));
                    User.Neighbours.Add(Neighbour);
                }
                foreach (XmlElement Child in Node.SelectNodes("group"))
                    User.Groups.Add(Child.InnerText.Trim());
                foreach (XmlElement Child in Node.SelectNodes("plays"))
                {
                    CPlays Plays = new CPlays();
                    Plays.sArtist = Attr(Child, "artist");
                    Plays.sTrack = Attr(Child, "track");
                    Plays.iCount = Int(Attr(Child, "count"));
                    User.Plays.Add(Plays);
                }
                foreach (XmlElement Child in Node.SelectNodes("loved"))
                {
                    CTrackRef Loved = new CTrackRef();
                    Loved.sArtist = Attr(Child, "artist");
                    Loved.sTrack = Attr(Child, "track");
                    User.Loved.Add(Loved);
                }
                foreach (XmlElement Child in Node.SelectNodes("tagged"))
                {
                    CTagging Tagging = new CTagging();
                    Tagging.sUser = User.sName;
                    Tagging.sArtist = Attr(Child, "artist");
                    Tagging.sTrack = Attr(Child, "track");
                    Tagging.Tags = List(Attr(Child, "tags"));
                    User.Tagged.Add(Tagging);
                }
                Data.Users.Add(User);
            }

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/artists/artist"))
            {
                CArtist Artist = new CArtist();
                Artist.sName = Attr(Node, "name");
                Artist.sImage = Attr(Node, "image");
                Artist.sSummary = Text(Node, "summary");
                Artist.sContent = Text(Node, "content");
                foreach (XmlElement Child in Node.SelectNodes("similar"))
                {
                    CSimilar Similar = new CSimilar();
                    Similar.sName = Child.InnerText.Trim();
                    Similar.dMatch = Dbl(Attr(Child, "match"));
                    Artist.Similar.Add(Similar);
                }
                foreach (XmlElement Child in Node.SelectNodes("tag"))
                {
                    CTagCount Tag = new CTagCount();
                    Tag.sName = Child.InnerText.Trim();
                    Tag.iCount = Int(Attr(Child, "count"));
                    Artist.Tags.Add(Tag);
                }
                Data.Artists.Add(Artist);
            }

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/albums/album"))
            {
                CAlbum Album = new CAlbum();
                Album.sArtist = Attr(Node, "artist");
                Album.sName = Attr(Node, "name");
                Album.sImage = Attr(Node, "image");
                Album.Released = Date(Attr(Node, "released"));
                Data.Albums.Add(Album);
            }

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/tracks/track"))
            {
                CTrack Track = new CTrack();
                Track.sArtist = Attr(Node, "artist");
                Track.sTitle = Attr(Node, "title");
                Track.sAlbum = Attr(Node, "album");
                Track.iDuration = Int(Attr(Node, "duration"));
                Track.iListeners = Int(Attr(Node, "listeners"));
                Track.Tags = List(Attr(Node, "tags"));
                Data.Tracks.Add(Track);
            }

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/events/event"))
            {
                CEvent Event = new CEvent();
                Event.iId = Int(Attr(Node, "id"));
                Event.sTitle = Attr(Node, "title");
                Event.sHeadliner = Attr(Node, "headliner");
                Event.Start = Date(Attr(Node, "start"));
                Event.sImage = Attr(Node, "image");
                foreach (XmlElement Child in Node.SelectNodes("artist"))
                    Event.Artists.Add(Child.InnerText.Trim());
                XmlElement Venue = (XmlElement)Node.SelectSingleNode("venue");
                if (Venue != null)
                {
                    Event.sVenue = Attr(Venue, "name");
                    Event.sCity = Attr(Venue, "city");
                    Event.sCountry = Attr(Venue, "country");
                    Event.sStreet = Attr(Venue, "street");
                    Event.sPostalCode = Attr(Venue, "postalcode");
                    Event.sLat = Attr(Venue, "lat");
                    Event.sLong = Attr(Venue, "long");
                }
                Event.sDescription = Text(Node, "description");
                foreach (XmlElement Child in Node.SelectNodes("attendee"))
                {
                    CAttendee Attendee = new CAttendee();
                    Attendee.sUser = Attr(Child, "user");
                    Attendee.iStatus = Int(Attr(Child, "status"));
                    Event.Attendees.Add(Attendee);
                }
                Data.Events.Add(Event);
            }

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/playlists/playlist"))
            {
                CPlaylist Playlist = new CPlaylist();
                Playlist.lId = long.Parse(Attr(Node, "id"), CultureInfo.InvariantCulture);
                Playlist.sTitle = Attr(Node, "title");
                Playlist.sOwner = Attr(Node, "owner");
                Playlist.sDescription = Attr(Node, "description");
                Playlist.Created = Date(Attr(Node, "created"));
                foreach (XmlElement Child in Node.SelectNodes("track"))
                {
                    CTrackRef Track = new CTrackRef();
                    Track.sArtist = Attr(Child, "artist");
                    Track.sTrack = Attr(Child, "title");
                    Playlist.Tracks.Add(Track);
                }
                Data.Playlists.Add(Playlist);
            }

            foreach (XmlElement Node in Doc.SelectNodes("/lastfm/shouts/shout"))
            {
                CShout Shout = new CShout();
                Shout.sTo = Attr(Node, "to");
                Shout.sAuthor = Attr(Node, "author");
                Shout.Date = Date(Attr(Node, "date"));
                Shout.sBody = Node.InnerText.Trim();
                Data.Shouts.Add(Shout);
            }
            return Data;
        }

        public static string Attr(XmlElement Node, string sName)
        {
            return Node.HasAttribute(sName) ? Node.GetAttribute(sName) : "";
        }

        private static string Text(XmlElement Node, string sChild)
        {
            XmlNode Child = Node.SelectSingleNode(sChild);
            return Child == null ? "" : Child.InnerText.Trim();
        }

        public static int Int(string sValue)
        {
            int iValue;
            int.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue);
            return iValue;
        }

        public static double Dbl(string sValue)
        {
            double dValue;
            double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);
            return dValue;
        }

        public static DateTime Date(string sValue)
        {
            DateTime Value;
            if (DateTime.TryParseExact(sValue, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out Value))
                return Value;
            return DateTime.MinValue;
        }

        private static List<string> List(string sValue)
        {
            List<string> Items = new List<string>();
            foreach (string sItem in sValue.Split(','))
            {
                if (sItem.Trim().Length > 0)
                    Items.Add(sItem.Trim());
            }
            return Items;
        }
    }
}
