// Stand-in for the remote last.fm web service, for running the client here.
// What the service has received (scrobbles, now playing, shouts, attendance, tags, loves, bans
// and the submission sessions it handed out), written to the store file after every change so a
// person can read it, and read back at start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace LastfmService
{
    public class CScrobble
    {
        public string sUser = "";
        public string sArtist = "";
        public string sTrack = "";
        public string sAlbum = "";
        public int iLength;
        public long lTime;
        public string sSource = "";
        public string sMbid = "";
    }

    public class CAttendance
    {
        public string sUser = "";
        public int iEvent;
        public int iStatus;
        public long lTime;
    }

    public class CLoveBan
    {
        public string sUser = "";
        public string sArtist = "";
        public string sTrack = "";
        public long lTime;
    }

    public class CSession
    {
        public string sId = "";
        public string sUser = "";
        public long lTime;
    }

    public class CStore
    {
        private string sFilename;
        public List<CSession> Sessions = new List<CSession>();
        public List<CScrobble> Scrobbles = new List<CScrobble>();
        public List<CScrobble> NowPlaying = new List<CScrobble>();
        public List<CShout> Shouts = new List<CShout>();
        public List<CAttendance> Attendance = new List<CAttendance>();
        public List<CTagging> Taggings = new List<CTagging>();
        public List<CLoveBan> Loves = new List<CLoveBan>();
        public List<CLoveBan> Bans = new List<CLoveBan>();

        public CStore(string sFile)
        {
            sFilename = sFile;
        }

        public static long Now()
        {
            return ToUnix(DateTime.Now);
        }

        public static long ToUnix(DateTime Time)
        {
            return (long)(Time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static DateTime FromUnix(long lTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(lTime).ToLocalTime();
        }

        private static string Readable(long lTime)
        {
            return FromUnix(lTime).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        public void Load()
        {
            if (!File.Exists(sFilename))
                return;
            XmlDocument Doc = new XmlDocument();
            Doc.Load(sFilename);
            foreach (XmlElement Node in Doc.SelectNodes("/store/sessions/session"))
            {
                CSession Session = new CSession();
                Session.sId = CData.Attr(Node, "id");
                Session.sUser = CData.Attr(Node, "user");
                Session.lTime = Long(CData.Attr(Node, "time"));
                Sessions.Add(Session);
            }
            foreach (XmlElement Node in Doc.SelectNodes("/store/scrobbles/scrobble"))
                Scrobbles.Add(ReadScrobble(Node));
            foreach (XmlElement Node in Doc.SelectNodes("/store/nowplaying/entry"))
                NowPlaying.Add(ReadScrobble(Node));
            foreach (XmlElement Node in Doc.SelectNodes("/store/shouts/shout"))
            {
                CShout Shout = new CShout();
                Shout.sTo = CData.Attr(Node, "to");
                Shout.sAuthor = CData.Attr(Node, "author");
                Shout.Date = CData.Date(CData.Attr(Node, "date"));
                Shout.sBody = Node.InnerText;
                Shouts.Add(Shout);
            }
            foreach (XmlElement Node in Doc.SelectNodes("/store/attendance/attend"))
            {
                CAttendance Attend = new CAttendance();
                Attend.sUser = CData.Attr(Node, "user");
                Attend.iEvent = CData.Int(CData.Attr(Node, "event"));
                Attend.iStatus = CData.Int(CData.Attr(Node, "status"));
                Attend.lTime = Long(CData.Attr(Node, "time"));
                Attendance.Add(Attend);
            }
            foreach (XmlElement Node in Doc.SelectNodes("/store/tags/tagging"))
            {
                CTagging Tagging = new CTagging();
                Tagging.sUser = CData.Attr(Node, "user");
                Tagging.sArtist = CData.Attr(Node, "artist");
                Tagging.sTrack = CData.Attr(Node, "track");
                Tagging.bReplace = CData.Attr(Node, "mode") == "set";
                Tagging.lTime = Long(CData.Attr(Node, "time"));
                foreach (XmlElement Tag in Node.SelectNodes("tag"))
                    Tagging.Tags.Add(Tag.InnerText);
                Taggings.Add(Tagging);
            }
            foreach (XmlElement Node in Doc.SelectNodes("/store/loves/love"))
                Loves.Add(ReadLoveBan(Node));
            foreach (XmlElement Node in Doc.SelectNodes("/store/bans/ban"))
                Bans.Add(ReadLoveBan(Node));
        }

        private static long Long(string sValue)
        {
            long lValue;
            long.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue);
            return lValue;
        }

        private static CScrobble ReadScrobble(XmlElement Node)
        {
            CScrobble Scrobble = new CScrobble();
            Scrobble.sUser = CData.Attr(Node, "user");
            Scrobble.sArtist = CData.Attr(Node, "artist");
            Scrobble.sTrack = CData.Attr(Node, "track");
            Scrobble.sAlbum = CData.Attr(Node, "album");
            Scrobble.iLength = CData.Int(CData.Attr(Node, "length"));
            Scrobble.lTime = Long(CData.Attr(Node, "time"));
            Scrobble.sSource = CData.Attr(Node, "source");
            Scrobble.sMbid = CData.Attr(Node, "mbid");
            return Scrobble;
        }

        private static CLoveBan ReadLoveBan(XmlElement Node)
        {
            CLoveBan Entry = new CLoveBan();
            Entry.sUser = CData.Attr(Node, "user");
            Entry.sArtist = CData.Attr(Node, "artist");
            Entry.sTrack = CData.Attr(Node, "track");
            Entry.lTime = Long(CData.Attr(Node, "time"));
            return Entry;
        }

        /// <summary>
        /// Writes the whole store to a temporary file and moves it over the store file.
        /// </summary>
        public void Save()
        {
            string sTemp = sFilename + ".tmp";
            XmlWriterSettings Settings = new XmlWriterSettings();
            Settings.Indent = true;
            Settings.Encoding = new UTF8Encoding(false);
            using (XmlWriter Writer = XmlWriter.Create(sTemp, Settings))
            {
                Writer.WriteStartDocument();
                Writer.WriteComment(" Stand-in for the last.fm web service: what it received. Times are unix seconds; date is the same local time. ");
                Writer.WriteStartElement("store");

                Writer.WriteStartElement("sessions");
                foreach (CSession Session in Sessions)
                {
                    Writer.WriteStartElement("session");
                    Writer.WriteAttributeString("id", Session.sId);
                    Writer.WriteAttributeString("user", Session.sUser);
                    WriteTime(Writer, Session.lTime);
                    Writer.WriteEndElement();
                }
                Writer.WriteEndElement();

                Writer.WriteStartElement("scrobbles");
                foreach (CScrobble Scrobble in Scrobbles)
                    WriteScrobble(Writer, "scrobble", Scrobble);
                Writer.WriteEndElement();

                Writer.WriteStartElement("nowplaying");
                foreach (CScrobble Entry in NowPlaying)
                    WriteScrobble(Writer, "entry", Entry);
                Writer.WriteEndElement();

                Writer.WriteStartElement("shouts");
                foreach (CShout Shout in Shouts)
                {
                    Writer.WriteStartElement("shout");
                    Writer.WriteAttributeString("to", Shout.sTo);
                    Writer.WriteAttributeString("author", Shout.sAuthor);
                    Writer.WriteAttributeString("date", Shout.Date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    Writer.WriteString(Shout.sBody);
                    Writer.WriteEndElement();
                }
                Writer.WriteEndElement();

                Writer.WriteStartElement("attendance");
                foreach (CAttendance Attend in Attendance)
                {
                    Writer.WriteStartElement("attend");
                    Writer.WriteAttributeString("user", Attend.sUser);
                    Writer.WriteAttributeString("event", Attend.iEvent.ToString(CultureInfo.InvariantCulture));
                    Writer.WriteAttributeString("status", Attend.iStatus.ToString(CultureInfo.InvariantCulture));
                    WriteTime(Writer, Attend.lTime);
                    Writer.WriteEndElement();
                }
                Writer.WriteEndElement();

                Writer.WriteStartElement("tags");
                foreach (CTagging Tagging in Taggings)
                {
                    Writer.WriteStartElement("tagging");
                    Writer.WriteAttributeString("user", Tagging.sUser);
                    Writer.WriteAttributeString("artist", Tagging.sArtist);
                    Writer.WriteAttributeString("track", Tagging.sTrack);
                    Writer.WriteAttributeString("mode", Tagging.bReplace ? "set" : "append");
                    WriteTime(Writer, Tagging.lTime);
                    foreach (string sTag in Tagging.Tags)
                        Writer.WriteElementString("tag", sTag);
                    Writer.WriteEndElement();
                }
                Writer.WriteEndElement();

                WriteLoveBans(Writer, "loves", "love", Loves);
                WriteLoveBans(Writer, "bans", "ban", Bans);

                Writer.WriteEndElement();
                Writer.WriteEndDocument();
            }
            if (File.Exists(sFilename))
                File.Delete(sFilename);
            File.Move(sTemp, sFilename);
        }

        private static void WriteTime(XmlWriter Writer, long lTime)
        {
            Writer.WriteAttributeString("time", lTime.ToString(CultureInfo.InvariantCulture));
            Writer.WriteAttributeString("date", Readable(lTime));
        }

        private static void WriteScrobble(XmlWriter Writer, string sElement, CScrobble Scrobble)
        {
            Writer.WriteStartElement(sElement);
            Writer.WriteAttributeString("user", Scrobble.sUser);
            Writer.WriteAttributeString("artist", Scrobble.sArtist);
            Writer.WriteAttributeString("track", Scrobble.sTrack);
            Writer.WriteAttributeString("album", Scrobble.sAlbum);
            Writer.WriteAttributeString("length", Scrobble.iLength.ToString(CultureInfo.InvariantCulture));
            WriteTime(Writer, Scrobble.lTime);
            if (Scrobble.sSource.Length > 0)
                Writer.WriteAttributeString("source", Scrobble.sSource);
            if (Scrobble.sMbid.Length > 0)
                Writer.WriteAttributeString("mbid", Scrobble.sMbid);
            Writer.WriteEndElement();
        }

        private static void WriteLoveBans(XmlWriter Writer, string sList, string sElement, List<CLoveBan> Entries)
        {
            Writer.WriteStartElement(sList);
            foreach (CLoveBan Entry in Entries)
            {
                Writer.WriteStartElement(sElement);
                Writer.WriteAttributeString("user", Entry.sUser);
                Writer.WriteAttributeString("artist", Entry.sArtist);
                Writer.WriteAttributeString("track", Entry.sTrack);
                WriteTime(Writer, Entry.lTime);
                Writer.WriteEndElement();
            }
            Writer.WriteEndElement();
        }
    }
}
