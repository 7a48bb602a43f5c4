// Stand-in for the remote last.fm web service, for running the client here.
// Radio stations: the lastfm:// URLs radio.tune accepts, their names, and the tracks each one
// plays, chosen from the data file and the store.
using System;
using System.Collections.Generic;
using System.Web;

namespace LastfmService
{
    public class CStation
    {
        public string sUrl = "";
        public string sType = "";
        public string sName = "";
        public string sParam1 = "";
        public string sParam2 = "";
    }

    /// <summary>
    /// The station a session tuned and how far its playlists have come.
    /// </summary>
    public class CTuning
    {
        public CStation Station;
        public int iOffset;
    }

    public class CRadioStations
    {
        private CLibrary Library;

        public CRadioStations(CLibrary SharedLibrary)
        {
            Library = SharedLibrary;
        }

        private static CApiError Unknown(string sText)
        {
            return new CApiError(6, sText);
        }

        /// <summary>
        /// Parses a station URL and checks that what it names exists. Throws CApiError.
        /// </summary>
        public CStation Parse(string sUrl)
        {
            const string sScheme = "lastfm://";
            if (sUrl == null || !sUrl.StartsWith(sScheme, StringComparison.OrdinalIgnoreCase))
                throw Unknown("Invalid station - '" + sUrl + "' is not a lastfm:// station URL");
            string[] sParts = sUrl.Substring(sScheme.Length).TrimEnd('/').Split('/');
            for (int i = 0; i < sParts.Length; i++)
                sParts[i] = HttpUtility.UrlDecode(sParts[i]);

            CStation Station = new CStation();
            Station.sUrl = sUrl;
            string sKind = sParts[0].ToLowerInvariant();
            if ((sKind == "globaltags" || sKind == "tag") && sParts.Length == 2 && sParts[1].Length > 0)
            {
                Station.sType = "tag";
                Station.sParam1 = sParts[1];
                Station.sName = sParts[1] + " Tag Radio";
            }
            else if (sKind == "group" && sParts.Length == 2)
            {
                if (Library.GroupMembers(sParts[1]).Count == 0)
                    throw Unknown("Group not found - there is no group '" + sParts[1] + "'");
                Station.sType = "group";
                Station.sParam1 = sParts[1];
                Station.sName = sParts[1] + " Group Radio";
            }
            else if (sKind == "user" && sParts.Length >= 3)
            {
                CUser User = Library.FindUser(sParts[1]);
                if (User == null)
                    throw Unknown("User not found - there is no user '" + sParts[1] + "'");
                Station.sParam1 = User.sName;
                string sWhat = sParts[2].ToLowerInvariant();
                if (sWhat == "neighbours" && sParts.Length == 3)
                {
                    Station.sType = "neighbours";
                    Station.sName = User.sName + "'s Neighbourhood";
                }
                else if (sWhat == "recommended" && sParts.Length <= 4)
                {
                    Station.sType = "recommended";
                    Station.sName = User.sName + "'s Recommendations";
                }
                else if ((sWhat == "personal" || sWhat == "library") && sParts.Length == 3)
                {
                    Station.sType = "library";
                    Station.sName = User.sName + "'s Library";
                }
                else if (sWhat == "loved" && sParts.Length == 3)
                {
                    Station.sType = "loved";
                    Station.sName = User.sName + "'s Loved Tracks";
                }
                else
                {
                    throw Unknown("Invalid station - unknown user station '" + sUrl + "'");
                }
            }
            else if (sKind == "artist" && (sParts.Length == 2 || (sParts.Length == 3 && sParts[2].ToLowerInvariant() == "similarartists")))
            {
                string sArtist = Library.ArtistName(sParts[1]);
                if (sArtist == null)
                    throw Unknown("Artist not found - there is no artist '" + sParts[1] + "'");
                Station.sType = "artist";
                Station.sParam1 = sArtist;
                Station.sName = sParts.Length == 3 ? "Similar Artists to " + sArtist : sArtist + " Radio";
            }
            else if (sKind == "playlist" && sParts.Length == 2)
            {
                long lId;
                CPlaylist Playlist = long.TryParse(sParts[1], out lId) ? Library.FindPlaylist(lId) : null;
                if (Playlist == null)
                    throw Unknown("Playlist not found - there is no playlist '" + sParts[1] + "'");
                Station.sType = "playlist";
                Station.sParam1 = Playlist.lId.ToString();
                Station.sName = Playlist.sTitle;
            }
            else if (sKind == "usertags" && sParts.Length == 3 && sParts[2].Length > 0)
            {
                CUser User = Library.FindUser(sParts[1]);
                if (User == null)
                    throw Unknown("User not found - there is no user '" + sParts[1] + "'");
                Station.sType = "usertag";
                Station.sParam1 = User.sName;
                Station.sParam2 = sParts[2];
                Station.sName = User.sName + "'s " + sParts[2] + " Radio";
            }
            else
            {
                throw Unknown("Invalid station - '" + sUrl + "' is not a station URL this service knows");
            }
            return Station;
        }

        /// <summary>
        /// Every track the station plays for the listener, in order, without the listener's bans.
        /// Only tracks with a known length can be played.
        /// </summary>
        public List<CTrack> Tracks(CStation Station, string sListener)
        {
            // The real radio draws on last.fm's whole catalogue. Here tracks come only from the
            // data file and the store, so the same station and listener always give the same list.
            List<CTrack> Catalogue = Library.Catalogue();
            List<CTrack> Chosen = new List<CTrack>();
            switch (Station.sType)
            {
                case "tag":
                    foreach (CTrack Track in Catalogue)
                    {
                        if (Library.TrackHasTag(Track, Station.sParam1))
                            Chosen.Add(Track);
                    }
                    break;
                case "group":
                    foreach (CUser Member in Library.GroupMembers(Station.sParam1))
                        Chosen.AddRange(UserTracks(Member.sName, Catalogue));
                    break;
                case "neighbours":
                    {
                        List<CNeighbour> Neighbours = new List<CNeighbour>(Library.FindUser(Station.sParam1).Neighbours);
                        Neighbours.Sort(delegate (CNeighbour A, CNeighbour B) { return B.dMatch.CompareTo(A.dMatch); });
                        foreach (CNeighbour Neighbour in Neighbours)
                            Chosen.AddRange(UserTracks(Neighbour.sName, Catalogue));
                        break;
                    }
                case "recommended":
                    Chosen.AddRange(Recommended(Station.sParam1, Catalogue));
                    break;
                case "library":
                    Chosen.AddRange(UserTracks(Station.sParam1, Catalogue));
                    break;
                case "loved":
                    Chosen.AddRange(Resolve(Library.Loved(Station.sParam1), Catalogue));
                    break;
                case "artist":
                    Chosen.AddRange(SimilarArtistTracks(Station.sParam1, Catalogue));
                    break;
                case "playlist":
                    Chosen.AddRange(Resolve(Library.FindPlaylist(long.Parse(Station.sParam1)).Tracks, Catalogue));
                    break;
                case "usertag":
                    foreach (CTagging Tagging in Library.Taggings())
                    {
                        if (!CLibrary.Same(Tagging.sUser, Station.sParam1))
                            continue;
                        bool bTagged = false;
                        foreach (string sTag in Tagging.Tags)
                            bTagged = bTagged || CLibrary.Same(sTag, Station.sParam2);
                        if (!bTagged)
                            continue;
                        foreach (CTrack Track in Catalogue)
                        {
                            if (CLibrary.Same(Track.sArtist, Tagging.sArtist) && (Tagging.sTrack.Length == 0 || CLibrary.Same(Track.sTitle, Tagging.sTrack)))
                                Chosen.Add(Track);
                        }
                    }
                    break;
            }

            List<CTrack> Playable = new List<CTrack>();
            HashSet<string> Seen = new HashSet<string>();
            foreach (CTrack Track in Chosen)
            {
                if (Track.iDuration <= 0 || Library.Banned(sListener, Track.sArtist, Track.sTitle))
                    continue;
                if (Seen.Add(CLibrary.Key(Track.sArtist, Track.sTitle)))
                    Playable.Add(Track);
            }
            return Playable;
        }

        private static List<CTrack> Resolve(IEnumerable<CTrackRef> Refs, List<CTrack> Catalogue)
        {
            List<CTrack> Result = new List<CTrack>();
            foreach (CTrackRef Ref in Refs)
            {
                foreach (CTrack Track in Catalogue)
                {
                    if (CLibrary.Same(Track.sArtist, Ref.sArtist) && CLibrary.Same(Track.sTitle, Ref.sTrack))
                    {
                        Result.Add(Track);
                        break;
                    }
                }
            }
            return Result;
        }

        /// <summary>
        /// A user's most played tracks, then the loved ones.
        /// </summary>
        private List<CTrack> UserTracks(string sUser, List<CTrack> Catalogue)
        {
            List<CTrackRef> Refs = new List<CTrackRef>();
            foreach (CCount Count in Library.UserCharts(sUser, 0, true))
            {
                CTrackRef Ref = new CTrackRef();
                Ref.sArtist = Count.sArtist;
                Ref.sTrack = Count.sName;
                Refs.Add(Ref);
            }
            Refs.AddRange(Library.Loved(sUser));
            return Resolve(Refs, Catalogue);
        }

        /// <summary>
        /// The artist's tracks, then those of its similar artists by falling match.
        /// </summary>
        private List<CTrack> SimilarArtistTracks(string sArtist, List<CTrack> Catalogue)
        {
            List<CSimilar> Artists = new List<CSimilar>();
            CSimilar Self = new CSimilar();
            Self.sName = sArtist;
            Self.dMatch = 1;
            Artists.Add(Self);
            CArtist Known = Library.FindArtist(sArtist);
            if (Known != null)
            {
                List<CSimilar> Similar = new List<CSimilar>(Known.Similar);
                Similar.Sort(delegate (CSimilar A, CSimilar B) { return B.dMatch.CompareTo(A.dMatch); });
                Artists.AddRange(Similar);
            }
            List<CTrack> Result = new List<CTrack>();
            foreach (CSimilar Artist in Artists)
            {
                foreach (CTrack Track in Catalogue)
                {
                    if (CLibrary.Same(Track.sArtist, Artist.sName))
                        Result.Add(Track);
                }
            }
            return Result;
        }

        /// <summary>
        /// Tracks by artists similar to those the user plays, which the user has not played yet,
        /// best scored first (score: the user's plays of an artist times its match).
        /// </summary>
        private List<CTrack> Recommended(string sUser, List<CTrack> Catalogue)
        {
            List<CCount> Played = Library.UserCharts(sUser, 0, false);
            Dictionary<string, double> Scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (CArtist Candidate in Library.Data.Artists)
            {
                bool bPlayed = false;
                double dScore = 0;
                foreach (CCount Count in Played)
                {
                    if (CLibrary.Same(Count.sName, Candidate.sName))
                        bPlayed = true;
                    dScore += Count.iCount * Library.ArtistSimilarity(Count.sName, Candidate.sName);
                }
                if (!bPlayed && dScore > 0)
                    Scores[Candidate.sName] = dScore;
            }
            List<string> Artists = new List<string>(Scores.Keys);
            Artists.Sort(delegate (string A, string B) { return Scores[B].CompareTo(Scores[A]); });
            List<CTrack> Result = new List<CTrack>();
            foreach (string sArtist in Artists)
            {
                foreach (CTrack Track in Catalogue)
                {
                    if (CLibrary.Same(Track.sArtist, sArtist))
                        Result.Add(Track);
                }
            }
            return Result;
        }
    }
}
