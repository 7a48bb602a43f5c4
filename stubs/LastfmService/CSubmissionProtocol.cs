// Stand-in for the remote last.fm web service, for running the client here.
// The submission protocol 1.2 (post.audioscrobbler.com): handshake, now playing, submission.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LastfmService
{
    public class CSubmissionProtocol
    {
        public const string sNowPlayingUrl = "http://post.audioscrobbler.com/np_1.2";
        public const string sSubmissionUrl = "http://post2.audioscrobbler.com/protocol_1.2";
        private const int iMaxTracks = 50;
        private CLibrary Library;

        public CSubmissionProtocol(CLibrary SharedLibrary)
        {
            Library = SharedLibrary;
        }

        private static string Get(Dictionary<string, string> Parameters, string sKey)
        {
            string sValue;
            return Parameters.TryGetValue(sKey, out sValue) ? sValue : null;
        }

        /// <summary>
        /// hs=true&p=1.2.1&c=..&v=..&u=USER&t=UNIXTIME&a=md5(passwordMd5 + t)
        /// </summary>
        public CHttpResponse Handshake(Dictionary<string, string> Parameters)
        {
            // The time t only goes into the token and is not compared with the clock, so a
            // handshake with any timestamp is accepted here, while the real service answers
            // BADTIME when t is far from the current time.
            if (Get(Parameters, "hs") != "true")
                return CHttpResponse.Plain("FAILED Not a handshake: hs=true is missing\n");
            string sProtocol = Get(Parameters, "p") ?? "";
            if (!sProtocol.StartsWith("1.2"))
                return CHttpResponse.Plain("FAILED Unsupported protocol version '" + sProtocol + "'\n");
            string sUser = Get(Parameters, "u");
            string sTime = Get(Parameters, "t");
            string sToken = Get(Parameters, "a");
            if (string.IsNullOrEmpty(Get(Parameters, "c")) || string.IsNullOrEmpty(sUser) || string.IsNullOrEmpty(sTime) || string.IsNullOrEmpty(sToken))
                return CHttpResponse.Plain("FAILED Not all handshake variables are set\n");

            lock (Library.Lock)
            {
                CUser User = Library.FindUser(sUser);
                if (User == null || CLibrary.Md5(User.sPasswordMd5 + sTime) != sToken.ToLowerInvariant())
                    return CHttpResponse.Plain("BADAUTH\n");

                // a new handshake ends the user's earlier sessions
                Library.Store.Sessions.RemoveAll(Old => Old.sUser == User.sName);
                CSession Session = new CSession();
                Session.sId = CLibrary.Md5(Guid.NewGuid().ToString());
                Session.sUser = User.sName;
                Session.lTime = CStore.Now();
                Library.AddSession(Session);
                return CHttpResponse.Plain("OK\n" + Session.sId + "\n" + sNowPlayingUrl + "\n" + sSubmissionUrl + "\n");
            }
        }

        /// <summary>
        /// s, a, t, b, l, n, m (query string or body).
        /// </summary>
        public CHttpResponse NowPlaying(Dictionary<string, string> Parameters)
        {
            lock (Library.Lock)
            {
                CSession Session = Library.FindSession(Get(Parameters, "s") ?? "");
                if (Session == null)
                    return CHttpResponse.Plain("BADSESSION\n");
                string sArtist = Get(Parameters, "a");
                string sTrack = Get(Parameters, "t");
                if (string.IsNullOrEmpty(sArtist) || string.IsNullOrEmpty(sTrack))
                    return CHttpResponse.Plain("FAILED Not all request variables are set\n");

                CScrobble Entry = new CScrobble();
                Entry.sUser = Session.sUser;
                Entry.sArtist = sArtist;
                Entry.sTrack = sTrack;
                Entry.sAlbum = Get(Parameters, "b") ?? "";
                Entry.iLength = CData.Int(Get(Parameters, "l") ?? "");
                Entry.sMbid = Get(Parameters, "m") ?? "";
                Entry.lTime = CStore.Now();
                Library.Store.NowPlaying.Add(Entry);
                Library.Store.Save();
                return CHttpResponse.Plain("OK\n");
            }
        }

        /// <summary>
        /// s=SESSION&a[0]=..&t[0]=..&b[0]=..&m[0]=..&l[0]=..&i[0]=UNIXTIME&o[0]=P&r[0]=&n[0]= ...
        /// </summary>
        public CHttpResponse Submission(Dictionary<string, string> Parameters)
        {
            const string sIncomplete = "FAILED Plugin bug: Not all request variables are set\n";
            lock (Library.Lock)
            {
                CSession Session = Library.FindSession(Get(Parameters, "s") ?? "");
                if (Session == null)
                    return CHttpResponse.Plain("BADSESSION\n");

                Regex Indexed = new Regex(@"^[a-z]\[(\d+)\]$");
                SortedSet<int> Indices = new SortedSet<int>();
                foreach (string sKey in Parameters.Keys)
                {
                    Match Found = Indexed.Match(sKey);
                    if (Found.Success)
                    {
                        int iIndex;
                        if (!int.TryParse(Found.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out iIndex))
                            return CHttpResponse.Plain(sIncomplete);
                        Indices.Add(iIndex);
                    }
                }
                if (Indices.Count == 0)
                    return CHttpResponse.Plain(sIncomplete);
                if (Indices.Count > iMaxTracks)
                    return CHttpResponse.Plain("FAILED Too many tracks in one submission (at most " + iMaxTracks + ")\n");
                if (Indices.Min != 0 || Indices.Max != Indices.Count - 1)
                    return CHttpResponse.Plain(sIncomplete);

                List<CScrobble> Received = new List<CScrobble>();
                foreach (int i in Indices)
                {
                    string sArtist = Get(Parameters, "a[" + i + "]");
                    string sTrack = Get(Parameters, "t[" + i + "]");
                    string sTime = Get(Parameters, "i[" + i + "]");
                    long lTime;
                    if (string.IsNullOrEmpty(sArtist) || string.IsNullOrEmpty(sTrack) || string.IsNullOrEmpty(sTime)
                        || !long.TryParse(sTime, NumberStyles.None, CultureInfo.InvariantCulture, out lTime))
                        return CHttpResponse.Plain(sIncomplete);
                    string sLength = Get(Parameters, "l[" + i + "]") ?? "";
                    int iLength = 0;
                    if (sLength.Length > 0 && !int.TryParse(sLength, NumberStyles.None, CultureInfo.InvariantCulture, out iLength))
                        return CHttpResponse.Plain(sIncomplete);

                    // Only a, t, i, b, l, o and m are read. The rating r[n] and the track number
                    // n[n] are dropped, so a love or ban sent as rating L or B is not recorded. A
                    // track from source P with no length is accepted too. The real service acts on
                    // the rating and requires the length for source P.
                    CScrobble Scrobble = new CScrobble();
                    Scrobble.sUser = Session.sUser;
                    Scrobble.sArtist = sArtist;
                    Scrobble.sTrack = sTrack;
                    Scrobble.sAlbum = Get(Parameters, "b[" + i + "]") ?? "";
                    Scrobble.iLength = iLength;
                    Scrobble.lTime = lTime;
                    Scrobble.sSource = Get(Parameters, "o[" + i + "]") ?? "";
                    Scrobble.sMbid = Get(Parameters, "m[" + i + "]") ?? "";
                    Received.Add(Scrobble);
                }
                Library.Store.Scrobbles.AddRange(Received);
                Library.Store.Save();
                return CHttpResponse.Plain("OK\n");
            }
        }
    }
}
