/*
 * Turns cached XML pages about users, artists, tracks, charts, radios, shouts and events into HTML
 * files for display, and keeps a back-navigation history. NavigateToPage parses the page type and
 * names from a cache file path. It then uses the online flag and the file's presence, size and
 * root timestamp to decide whether to show the file as is or rebuild it first through
 * GenerateXmlFile, which draws on the web-service client. PrepareXmlForDisplay applies the XSLT
 * named in the file's stylesheet instruction and writes the result to a temporary .htm file whose
 * path is returned. Settings such as the cache folder, low-bandwidth mode and cache age are read
 * afresh on each helper call, so a change applies from the next call on. Synchronize refreshes a
 * saved list of profiles by navigating to each of their pages, and Dispose deletes the temporary
 * HTML files.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Xml;
using ESCore;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace lastfmcore
{
    /// <summary>
    /// Holds the state that NavigateToPage, PrepareXmlForDisplay and the history methods share: the
    /// online flag, the history list and the last rendered page. An instance must not be used after
    /// Dispose, which sets the history list and the web-service client to null.
    /// </summary>
    public class CMetaBrowser : IDisposable
    {
        /// <summary>
        /// Chooses NavigateToPage's branch: when false, only non-empty cached files are shown and a
        /// missing one yields the static online page; when true, stale or missing files are
        /// generated again. It also decides whether ApplyLinkStyle marks links and which mode icon
        /// the header shows. Synchronize sets it to true for its run and restores it afterwards.
        /// </summary>
        public bool bIsOnline;
        /// <summary>
        /// Set by every NavigateToPage call: true for every page type except track and artist,
        /// which includes an unrecognized type.
        /// </summary>
        public bool bLastPageWasProfile;
        /// <summary>
        /// Raised, when a handler is attached, for unrecognized page types, unreadable timestamps,
        /// failed page generation and per-profile synchronization failures; the error is reported
        /// and not rethrown.
        /// </summary>
        public event LogEvent OnError;
        /// <summary>
        /// Raised only by Synchronize: once at the start, once per profile and once at the end.
        /// </summary>
        public event LogEvent OnProgress;

        /// <summary>
        /// Visited XML paths, oldest first. AddToHistory seeds it with the homepage and never
        /// appends the same path twice in a row; GetPreviousPage pops from its end.
        /// </summary>
        private IList<string> m_BrowseHistory = new List<string>();
        /// <summary>
        /// Holds the sanitized path of the last request that could not be served offline because no
        /// usable cached file existed.
        /// </summary>
        public string sFormerRequest = "";
        /// <summary>
        /// Copy of the HTML most recently produced by PrepareXmlForDisplay, after all placeholder
        /// replacements and the header injection.
        /// </summary>
        public string sLastHTML = "";


        /// <summary>
        /// Source of all remote data and image downloads for GenerateXmlFile; disposed and set to
        /// null by Dispose.
        /// </summary>
        private CWebServices WebServices = new CWebServices();
        /// <summary>
        /// The first name parsed from the last navigated path when that page was a profile page,
        /// otherwise empty.
        /// </summary>
        public string sLastProfilePage = "";

        ~CMetaBrowser()
        {
        }

        /// <summary>
        /// Steps back by removing the current entry and returning the one before it, which stays in
        /// the list; displaying it again adds nothing because it is already last. Example: history
        /// [home, A, B] returns A and leaves [home, A]. With one entry or none, the history is
        /// untouched and the homepage is returned.
        /// </summary>
        public string GetPreviousPage()
        {
            string sPage = null;
            if (m_BrowseHistory.Count > 1)
            {
                sPage = m_BrowseHistory[m_BrowseHistory.Count - 2];
                m_BrowseHistory.RemoveAt(m_BrowseHistory.Count - 1);
            }
            else
            {
                sPage = GetHomepage();
            }
            return sPage;
        }

        /// <summary>
        /// Returns the last history entry, or null when nothing has been displayed yet.
        /// </summary>
        public string GetCurrentPage()
        {
            string sPage = null;
            if (m_BrowseHistory.Count > 0)
            {
                sPage = m_BrowseHistory[m_BrowseHistory.Count - 1];

            }
            return sPage;
        }

        /// <summary>
        /// Refreshes every saved profile at most once per 24 hours unless forced, by navigating to
        /// its user, charts, friends, neighbours, radio and shouts pages. The online flag is forced
        /// on, so each page younger than the CacheRecentPageValue setting is kept and older or
        /// missing ones are generated again. bForceUpdate only bypasses the 24-hour gate; the
        /// navigation calls do not force regeneration.
        /// </summary>
        public void Synchronize(bool bForceUpdate)
        {
            CSettings csSettings = new CSettings();
            String sLastSync = csSettings.GetOption("LastSynchronization");
            csSettings = null;
            // Without a stored time, this default lies 25 hours back, which already exceeds the
            // 24-hour window, so the first call always synchronizes.
            DateTime dtLastSync = DateTime.Now.Subtract(new TimeSpan(25,0,0));
            if (sLastSync != "")
            {
                // The setting holds DateTime ticks as written at the end of this method; a
                // non-numeric value makes Convert throw out of this method.
                dtLastSync = new DateTime(Convert.ToInt64(sLastSync));
            }

            // one day elapsed?
            if (dtLastSync.AddHours(24).CompareTo(DateTime.Now) < 0 || bForceUpdate)
            {
                IList<string> lProfiles = GetSynchProfiles();

                // Saved so the caller's mode is restored after the forced online run.
                bool bCurrentMode = bIsOnline;

                // Offline, NavigateToPage would return the static online page for every missing
                // file instead of fetching it.
                bIsOnline = true;
                if (OnProgress != null)
                {
                    OnProgress(this, new LogEventArgs("Starting profile synchronization", EEventType.Info));
                }

                foreach (string s in lProfiles)
                {
                    if (OnProgress != null)
                    {
                        OnProgress(this, new LogEventArgs("Profile of " + s, EEventType.Info));
                    }

                    // Lets the message loop handle pending window messages between profiles, since
                    // the whole run happens on the caller's thread.
                    Application.DoEvents();
                    
                    string sXmlFile = "";
                    try
                    {
                        // pre-synch
                        sXmlFile = GetCacheLocation() + @"\user\" + s + ".xml";
                        // Each call also passes through PrepareXmlForDisplay, so every
                        // synchronized page is added to the browse history and written as a
                        // temporary HTML file. The folder names match those ParsePageType
                        // recognizes, and an exception on any page skips the rest of this
                        // profile's pages.
                        this.NavigateToPage(sXmlFile);

                        sXmlFile = GetCacheLocation() + @"\charts\" + s + ".xml";
                        this.NavigateToPage(sXmlFile);

                        sXmlFile = GetCacheLocation() + @"\friends\" + s + ".xml";
                        this.NavigateToPage(sXmlFile);

                        sXmlFile = GetCacheLocation() + @"\neighbours\" + s + ".xml";
                        this.NavigateToPage(sXmlFile);

                        sXmlFile = GetCacheLocation() + @"\radio\" + s + ".xml";
                        this.NavigateToPage(sXmlFile);

                        sXmlFile = GetCacheLocation() + @"\shouts\" + s + ".xml";
                        this.NavigateToPage(sXmlFile);

                    }
                    catch (Exception e1)
                    {
                        // Failures are reported per profile and swallowed, so one bad profile
                        // stops neither the loop nor the timestamp update below.
                        if (OnError != null)
                        {
                            OnError(this, new LogEventArgs("Error on synchronization of " + s + ": " + e1.Message, EEventType.Error));
                        }
                    }
                   
                }

                if (OnProgress != null)
                {
                    OnProgress(this, new LogEventArgs("Finished profile synchronization", EEventType.Info));
                }

                // Restores the caller's online or offline mode.
                bIsOnline = bCurrentMode;

                csSettings = new CSettings();
                // Written even when some profiles failed, so the next automatic run waits another
                // 24 hours.
                csSettings.SetOption("LastSynchronization", DateTime.Now.Ticks.ToString());
                csSettings = null;
            }

        }

        /// <summary>
        /// Splits the SynchroProfiles setting on semicolons and drops empty pieces, so the trailing
        /// separator written by the add and remove methods yields no entry. Example: "x;y;" gives
        /// [x, y]. Order is kept, and duplicates are not removed here.
        /// </summary>
        public IList<string> GetSynchProfiles()
        {
            IList<string> lResults = new List<string>();

            CSettings csSettings = new CSettings();
            String sProfiles = csSettings.GetOption("SynchroProfiles");
            csSettings = null;

            string[] sProfileList = sProfiles.Split(';');
            foreach (string s in sProfileList)
            {
                if (s != "")
                {
                    lResults.Add(s);
                }
            }

            return lResults;
        }

        /// <summary>
        /// Adds a non-empty name only if it is not already listed (exact, case-sensitive match),
        /// then rewrites the whole setting with a semicolon after each name. An empty name leaves
        /// the setting untouched.
        /// </summary>
        public void AddToSynchProfiles(string sUsername)
        {
            if (sUsername != "")
            {
                IList<string> lCurSynch = this.GetSynchProfiles();
                if (lCurSynch.IndexOf(sUsername) == -1)
                {
                    lCurSynch.Add(sUsername);
                }
                string sFinalString = "";
                foreach (string s in lCurSynch)
                {
                    sFinalString += s + ";";
                }
                CSettings csSettings = new CSettings();
                csSettings.SetOption("SynchroProfiles", sFinalString);
                csSettings = null;
            }
        }

        /// <summary>
        /// Removes the first exact match, if any, and rewrites the setting in the same
        /// semicolon-terminated form; the setting is rewritten even when the name was absent.
        /// </summary>
        public void RemoveFromSynchProfiles(string sUsername)
        {
            IList<string> lCurSynch = this.GetSynchProfiles();
            if (lCurSynch.IndexOf(sUsername) != -1)
            {
                lCurSynch.Remove(sUsername);
            }
            string sFinalString = "";
            foreach (string s in lCurSynch)
            {
                sFinalString += s + ";";
            }
            CSettings csSettings = new CSettings();
            csSettings.SetOption("SynchroProfiles", sFinalString);
            csSettings = null;
        }

        /// <summary>
        /// Exact, case-sensitive membership test against the current setting.
        /// </summary>
        public bool IsSynchProfile(string sUsername)
        {
            IList<string> lCurSynch = this.GetSynchProfiles();
            return lCurSynch.IndexOf(sUsername) > -1;
        }

        /// <summary>
        /// Fetches data for one page type and writes it as an XML file at sXmlFile, replacing any
        /// file already there. Every branch writes an XML declaration, then an xml-stylesheet
        /// instruction naming the XSLT that PrepareXmlForDisplay applies, then a root element whose
        /// timestamp attribute (current ticks) NavigateToPage reads to judge freshness. That order
        /// matters because the timestamp is read from the third child node. sParam2 is used only by
        /// the track page, and an unhandled type throws after the folders have been created.
        /// </summary>
        public void GenerateXmlFile(string sXmlFile, EPageType PageType, string sParam1, string sParam2)
        {
            // Creates the target file's own folder, such as the page-type folder under the cache,
            // before a writer opens the file.
            string sDir = Path.GetDirectoryName(sXmlFile);
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
            }

            // check if avatar and artist dir are present, otherwise create it; also: generic file
            if (!Directory.Exists(GetCacheLocation() + @"\avatars"))
            {
                // The avatars and artist folders receive downloaded images from several branches,
                // so they are created whatever the page type.
                Directory.CreateDirectory(GetCacheLocation() + @"\avatars");
            }
            if (!Directory.Exists(GetCacheLocation() + @"\artist"))
            {
                Directory.CreateDirectory(GetCacheLocation() + @"\artist");
            }
            // generic.png is the image named in the XML when no image is downloaded; it is copied
            // into both image folders once, and only if the bundled icon exists.
            if (File.Exists(CTools.GetAssemblyDir() + @"\web\icons\generic.png"))
            {
                if (!File.Exists(GetCacheLocation() + @"\avatars\generic.png"))
                {
                    System.IO.File.Copy(CTools.GetAssemblyDir() + @"\web\icons\generic.png", GetCacheLocation() + @"\avatars\generic.png");
                }
                if (!File.Exists(GetCacheLocation() + @"\artist\generic.png"))
                {
                    System.IO.File.Copy(CTools.GetAssemblyDir() + @"\web\icons\generic.png", GetCacheLocation() + @"\artist\generic.png");
                }
            }

            switch (PageType)
            {
                #region Artist
                case EPageType.ptArtist:
                    {
                        ESCore.CArtist csArtist;
                        // Retrieved before the file is opened, so a failing request throws before
                        // any writer touches the target file.
                        csArtist = WebServices.GetArtist(sParam1);

                        // create base
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        // PrepareXmlForDisplay extracts the value between the quotes after href in
                        // this instruction, so the text must keep the href="..." form with double
                        // quotes.
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"artist.xslt\"");
                        xwWriter.WriteStartElement("artist");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("name", sParam1);

                        // bio
                        String sBio = csArtist.sBio;
                        // Markup is removed from the biography before it is stored as CDATA.
                        sBio = CTools.StripHtml(sBio);
                        xwWriter.WriteStartElement("bio");
                        xwWriter.WriteCData(sBio);
                        xwWriter.WriteEndElement();

                        // picture 
                        if (csArtist.sSmallImage.Length == 0) 
                        {
                            // An empty image address is replaced by a fixed placeholder, so the
                            // download step below always receives an address and takes its file
                            // extension from it.
                            csArtist.sSmallImage = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                        }

                        // In low-bandwidth mode the bundled generic image is named. Otherwise the
                        // image is saved under a new GUID name with the remote extension, so each
                        // regeneration adds a new file instead of replacing one.
                        string sImgPath = GetCacheLocation() + @"\artist\generic.png";
                        if (!IsLowBandwidth())
                        {
                            String sExt = Path.GetExtension(csArtist.sSmallImage);
                            sImgPath = GetCacheLocation() + @"\artist\" + Guid.NewGuid().ToString() + sExt;
                            WebServices.GetImage(csArtist.sSmallImage, sImgPath);
                        }

                        // Only the file name is written, not the full cache path.
                        xwWriter.WriteElementString("pic", Path.GetFileName(sImgPath));
                        xwWriter.WriteElementString("eventlist", Path.GetFileName(sXmlFile));

                        // simil. artists
                        xwWriter.WriteStartElement("similiarartists");
                        // At most the first six similar artists are written; the Count check
                        // handles shorter lists, including empty ones.
                        for (int i = 0; i < 6; i++)
                        {
                            if (csArtist.Similiar.Count > i)
                            {
                                ESCore.CArtist csSimilArtist = csArtist.Similiar[i];

                                if (csSimilArtist.sSmallImage.Length == 0)
                                {
                                    csSimilArtist.sSmallImage = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                                }

                                sImgPath = GetCacheLocation() + @"\artist\generic.png";

                                if (!IsLowBandwidth())
                                {
                                    String sExt = Path.GetExtension(csSimilArtist.sSmallImage);
                                    sImgPath = GetCacheLocation() + @"\artist\" + Guid.NewGuid().ToString() + sExt;
                                    WebServices.GetImage(csSimilArtist.sSmallImage, sImgPath);
                                }

                                xwWriter.WriteStartElement("similiarartist");
                                xwWriter.WriteElementString("name", csSimilArtist.sName);
                                xwWriter.WriteElementString("pic", Path.GetFileName(sImgPath));
                                xwWriter.WriteEndElement();
                            }

                        }
                        xwWriter.WriteEndElement();

                        // top fans
                        xwWriter.WriteStartElement("topfans");
                        // Up to six fans. Fan avatars go through GetAvatarPath, so a fan's image
                        // file is named after the account and is overwritten on the next download
                        // rather than multiplied.
                        for (int i = 0; i < 6; i++)
                        {                            
                            if (csArtist.TopFans.Count > i)
                            {
                                ESCore.CLastfmUser csTopFan = csArtist.TopFans[i];

                                if (csTopFan.sAvatar.Length == 0)
                                {
                                    csTopFan.sAvatar = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                                }

                                sImgPath = GetCacheLocation() + @"\avatars\generic.png";

                                if (!IsLowBandwidth())
                                {
                                    String sExt = Path.GetExtension(csTopFan.sAvatar);
                                    sImgPath = GetAvatarPath(csTopFan.sAccountName, sExt);
                                    WebServices.GetImage(csTopFan.sAvatar, sImgPath);
                                }

                                xwWriter.WriteStartElement("fan");
                                xwWriter.WriteElementString("name", csTopFan.sAccountName);
                                xwWriter.WriteElementString("pic", Path.GetFileName(sImgPath));
                                xwWriter.WriteEndElement();
                            }
                        }
                        xwWriter.WriteEndElement();

                        // top tracks
                        xwWriter.WriteStartElement("toptracks");
                        // Up to five top tracks. Rank is the 1-based list position, so index 0
                        // becomes rank 1; it does not come from the service.
                        for (int i = 0; i < 5; i++)
                        {
                            if (csArtist.TopTracks.Count > i)
                            {
                                ESCore.CTrack csTopTrack = csArtist.TopTracks[i];

                                xwWriter.WriteStartElement("track");
                                xwWriter.WriteElementString("name", csTopTrack.sName);
                                xwWriter.WriteElementString("reach", csTopTrack.iReach.ToString());
                                xwWriter.WriteElementString("rank", Convert.ToString(i + 1));

                                xwWriter.WriteEndElement();
                            }
                        }
                        xwWriter.WriteEndElement();

                        // tags
                        xwWriter.WriteStartElement("tags");
                        // Up to ten tags, each with its count.
                        for (int i = 0; i < 10; i++)
                        {
                            if (csArtist.Tags.Count > i)
                            {
                                ESCore.CTag csTag = csArtist.Tags[i];

                                xwWriter.WriteStartElement("tag");
                                xwWriter.WriteElementString("name", csTag.sName);
                                xwWriter.WriteElementString("count", csTag.iCount.ToString());
                                xwWriter.WriteEndElement();
                            }
                        }
                        xwWriter.WriteEndElement();


                        // Closes the artist root element opened at the start of this branch.
                        xwWriter.WriteEndElement();

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();
                        break;
                    }
#endregion

                case EPageType.ptCharts:
                    {
                        // The last argument selects artists (true) or tracks (false); both lists
                        // are written in full, without a limit.
                        IList<ESCore.CChartsEntry> lTopArtists = WebServices.GetCharts(sParam1, "", true);
                        IList<ESCore.CChartsEntry> lTopTracks = WebServices.GetCharts(sParam1, "", false);

                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"charts.xslt\"");
                        xwWriter.WriteStartElement("charts");
                        xwWriter.WriteAttributeString("of", sParam1);
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());

                        // top
                        xwWriter.WriteStartElement("Overall");

                        // artists
                        xwWriter.WriteStartElement("Artists");
                        foreach (ESCore.CChartsEntry csEntry in lTopArtists)
                        {
                            xwWriter.WriteStartElement("artist");
                            xwWriter.WriteElementString("name", csEntry.sArtist);
                            xwWriter.WriteElementString("playcount", csEntry.iPlayCount.ToString());
                            xwWriter.WriteElementString("rank", csEntry.iRank.ToString());
                            xwWriter.WriteEndElement();
                        }
                        xwWriter.WriteEndElement();

                        // tracks
                        xwWriter.WriteStartElement("Tracks");
                        foreach (ESCore.CChartsEntry csEntry in lTopTracks)
                        {
                            xwWriter.WriteStartElement("track");
                            xwWriter.WriteElementString("artist", csEntry.sArtist);
                            xwWriter.WriteElementString("title", csEntry.sTrack);
                            xwWriter.WriteElementString("playcount", csEntry.iPlayCount.ToString());
                            xwWriter.WriteElementString("rank", csEntry.iRank.ToString());
                            xwWriter.WriteEndElement();
                        }
                        xwWriter.WriteEndElement();
                        
                        xwWriter.WriteEndElement();

                        // weekly
                        xwWriter.WriteStartElement("Weekly");

                        xwWriter.WriteEndElement();

                        

                        xwWriter.WriteEndElement();

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();

                        break;
                    }
                case EPageType.ptFriends:
                    {
                        // Each friend's avatar is downloaded unless low-bandwidth mode is on; the
                        // avatar element then holds either generic.png or the account-named file
                        // from GetAvatarPath.
                        IList<ESCore.CLastfmUser> lFriends = WebServices.GetFriends(sParam1);
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"friends.xslt\"");
                        xwWriter.WriteStartElement("friends");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("friends-of", sParam1);

                        foreach (ESCore.CLastfmUser lf in lFriends)
                        {
                            if (lf.sAvatar.Length == 0)
                            {
                                lf.sAvatar = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                            }

                            // Unlike the artist branch, this default is a bare file name, which
                            // the avatar element stores as is.
                            string sPath = "generic.png";
                            if (!IsLowBandwidth())
                            {
                                string sExt = Path.GetExtension(lf.sAvatar);
                                sPath = GetAvatarPath(lf.sAccountName, sExt);
                                WebServices.GetImage(lf.sAvatar, sPath);
                            }

                            xwWriter.WriteStartElement("friend");
                            xwWriter.WriteElementString("name", lf.sAccountName);
                            xwWriter.WriteElementString("avatar", Path.GetFileName(sPath));
                            xwWriter.WriteEndElement();
                        }

                        xwWriter.WriteEndElement();

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();

                        break;
                    }
                case EPageType.ptNeighbours:
                    {
                        // Same layout as the friends page, with neighbour elements and a
                        // neighbours-of attribute.
                        IList<ESCore.CLastfmUser> lNeighbours = WebServices.GetNeighbours(sParam1);
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"neighbours.xslt\"");
                        xwWriter.WriteStartElement("neighbours");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("neighbours-of", sParam1);

                        foreach (ESCore.CLastfmUser lf in lNeighbours)
                        {
                            if (lf.sAvatar.Length == 0)
                            {
                                lf.sAvatar = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                            }

                            string sPath = "generic.png";
                            if (!IsLowBandwidth())
                            {
                                string sExt = Path.GetExtension(lf.sAvatar);
                                sPath = GetAvatarPath(lf.sAccountName, sExt);
                                WebServices.GetImage(lf.sAvatar, sPath);
                            }

                            xwWriter.WriteStartElement("neighbour");
                            xwWriter.WriteElementString("name", lf.sAccountName);
                            xwWriter.WriteElementString("avatar", Path.GetFileName(sPath));
                            xwWriter.WriteEndElement();
                        }

                        xwWriter.WriteEndElement();

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();

                        break;
                    }
                case EPageType.ptRadio:
                    {
                        // Tags become radio entries of type tag. Playlists follow as type playlist
                        // with their numeric id, enumerated in the sorted list's key order.
                        IList<String> Tags = WebServices.GetUserTags(sParam1);
                        SortedList<string, long> Playlists = WebServices.GetUserPlaylists(sParam1);

                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"radios.xslt\"");
                        xwWriter.WriteStartElement("radios");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("of", sParam1);

                        // write tags
                        foreach (string sTag in Tags)
                        {
                            xwWriter.WriteStartElement("radio");
                            xwWriter.WriteElementString("type", "tag");
                            xwWriter.WriteElementString("value", sTag);
                            xwWriter.WriteEndElement();
                        }

                        foreach (string sPlaylist in Playlists.Keys)
                        {
                            xwWriter.WriteStartElement("radio");
                            xwWriter.WriteElementString("type", "playlist");
                            xwWriter.WriteElementString("value", sPlaylist);
                            xwWriter.WriteElementString("playlistid", Playlists[sPlaylist].ToString());
                            xwWriter.WriteEndElement();
                        }

                        xwWriter.WriteEndElement();

                        

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();

                        break;
                    }
                case EPageType.ptTrack:
                    {
                        // Both artist and title are needed here; NavigateToPage takes them from
                        // the file name on either side of the -a_ps_t- separator.
                        ESCore.CTrack csTrack = WebServices.GetTrack(sParam1, sParam2);
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"track.xslt\"");
                        xwWriter.WriteStartElement("track");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("artist", sParam1);
                        xwWriter.WriteAttributeString("title", sParam2);

                        // simil. tracks
                        xwWriter.WriteStartElement("similiartracks");
                        // Up to six similar tracks; the match element is filled from each similar
                        // track's iReach field.
                        for (int i = 0; i < 6; i++)
                        {
                            if (csTrack.Similiar.Count > i)
                            {
                                ESCore.CTrack csSimilTrack = csTrack.Similiar[i];

                                xwWriter.WriteStartElement("similiartrack");
                                xwWriter.WriteElementString("name", csSimilTrack.sName);
                                xwWriter.WriteElementString("artist", csSimilTrack.sArtist);
                                xwWriter.WriteElementString("match", csSimilTrack.iReach.ToString());

                                xwWriter.WriteEndElement();
                            }

                        }
                        xwWriter.WriteEndElement();

                        //  top fans
                        xwWriter.WriteStartElement("topfans");
                        for (int i = 0; i < 6; i++)
                        {
                            if (csTrack.TopFans.Count > i)
                            {
                                ESCore.CLastfmUser csTopFan = csTrack.TopFans[i];

                                if (csTopFan.sAvatar.Length == 0)
                                {
                                    csTopFan.sAvatar = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                                }

                                string sPath = "generic.png";
                                if (!IsLowBandwidth())
                                {
                                    String sExt = Path.GetExtension(csTopFan.sAvatar);
                                    sPath = GetAvatarPath(csTopFan.sAccountName, sExt);
                                    WebServices.GetImage(csTopFan.sAvatar, sPath);
                                }

                                xwWriter.WriteStartElement("fan");
                                xwWriter.WriteElementString("name", csTopFan.sAccountName);
                                // Unlike the other branches, pic receives sPath itself:
                                // generic.png in low-bandwidth mode, otherwise the full cache path
                                // from GetAvatarPath.
                                xwWriter.WriteElementString("pic", sPath);
                                xwWriter.WriteEndElement();
                            }

                        }
                        xwWriter.WriteEndElement();

                        // tags
                        xwWriter.WriteStartElement("tags");
                        for (int i = 0; i < 10; i++)
                        {
                            if (csTrack.Tags.Count > i)
                            {
                                ESCore.CTag csTag = csTrack.Tags[i];

                                xwWriter.WriteStartElement("tag");
                                xwWriter.WriteElementString("name", csTag.sName);
                                xwWriter.WriteElementString("count", csTag.iCount.ToString());
                                xwWriter.WriteEndElement();
                            }
                        }
                        xwWriter.WriteEndElement();

                        xwWriter.WriteEndElement();

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();

                        break;
                    }
                case EPageType.ptUser:
                    {
                        // The user data is fetched before the file is opened. The avatar is saved
                        // under the account name returned by the service, not under sParam1.
                        ESCore.CLastfmUser csUser = WebServices.GetUserData(sParam1, GetCurrentUser());
                        if (csUser.sAvatar.Length == 0)
                        {
                            csUser.sAvatar = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                        }

                        string sPath = "generic.png";
                        if (!IsLowBandwidth())
                        {
                            string sExt = Path.GetExtension(csUser.sAvatar);
                            sPath = GetAvatarPath(csUser.sAccountName, sExt);
                            WebServices.GetImage(csUser.sAvatar, sPath);
                        }

                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"user.xslt\"");
                        xwWriter.WriteStartElement("user");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());

                        xwWriter.WriteElementString("name", csUser.sAccountName);
                        xwWriter.WriteElementString("avatar", Path.GetFileName(sPath));
                        xwWriter.WriteElementString("subscriber", csUser.bSubscriber.ToString());
                        xwWriter.WriteElementString("age", csUser.iAge.ToString());
                        xwWriter.WriteElementString("gender", csUser.sGender);
                        xwWriter.WriteElementString("realname", csUser.sRealname);
                        xwWriter.WriteElementString("staff", csUser.bStaff.ToString());
                        xwWriter.WriteElementString("country", csUser.sCountry);
                        xwWriter.WriteElementString("playcount", csUser.iPlayCount.ToString());
                        // Holds the local generation time as short date and time strings, separate
                        // from the ticks timestamp used for freshness.
                        xwWriter.WriteElementString("updated", DateTime.Now.ToShortDateString() + ", " + DateTime.Now.ToShortTimeString());
                        xwWriter.WriteElementString("tasteometer", csUser.iCompatibility.ToString());

                        xwWriter.WriteEndElement();

                        // close the file
                        xwWriter.Flush();
                        xwWriter.Close();

                        break;
                    }
                case EPageType.ptShoutbox:
                    {
                        // For each shout, unless low-bandwidth mode is on, the author's profile is
                        // fetched to learn the avatar address. A page with n shouts therefore
                        // makes n extra profile requests plus n image downloads.
                        IList<WebServices_Shout> lShouts = WebServices.GetShouts(sParam1);
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"shoutbox.xslt\"");
                        xwWriter.WriteStartElement("shouts");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("shoutbox-of", sParam1);

                        foreach (WebServices_Shout shout in lShouts)
                        {
                            string sPath = "generic.png";

                            if (!IsLowBandwidth())
                            {
                                ESCore.CLastfmUser csShoutAuthor = WebServices.GetUserData(shout.Author, shout.Author);

                                string sExt = Path.GetExtension(csShoutAuthor.sAvatar);
                                sPath = GetAvatarPath(shout.Author, sExt);
                                WebServices.GetImage(csShoutAuthor.sAvatar, sPath);
                            }

                            xwWriter.WriteStartElement("shout");
                            // Holds sPath itself: the full cache path when downloaded, otherwise
                            // generic.png.
                            xwWriter.WriteElementString("avatar", sPath);
                            xwWriter.WriteStartElement("author");
                            xwWriter.WriteCData(shout.Author);
                            xwWriter.WriteEndElement();
                            xwWriter.WriteStartElement("body");
                            xwWriter.WriteCData(shout.Body);
                            xwWriter.WriteEndElement();
                            xwWriter.WriteElementString("date", shout.Date);
                            xwWriter.WriteEndElement();
                        }
                        xwWriter.WriteEndElement();
                        xwWriter.Flush();
                        xwWriter.Close();
                        break;
                    }
                case EPageType.ptEventListUser:
                    {
                        IList<WebServices_Event> lEvents = WebServices.GetEventList(sParam1);
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"eventlist.xslt\"");
                        xwWriter.WriteStartElement("events");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("events-of", sParam1);
                        // "0" marks the logged-in user's own list, compared exactly with the
                        // username setting; any other name gives "1".
                        xwWriter.WriteAttributeString("otheruser", GetCurrentUser() == sParam1 ? "0" : "1");

                        foreach (WebServices_Event we in lEvents)
                        {
                            xwWriter.WriteStartElement("event");

                            xwWriter.WriteAttributeString("id", we.iID.ToString());
                            // The month is stored as a three-letter abbreviation from GetMonthName
                            // and the day as a number, both taken from StartDate.
                            xwWriter.WriteElementString("month", GetMonthName(we.StartDate.Month));
                            xwWriter.WriteElementString("day", we.StartDate.Day.ToString());
                            xwWriter.WriteElementString("title", we.sTitle);
                            xwWriter.WriteStartElement("venue");
                            xwWriter.WriteElementString("name", we.sVenueName);
                            xwWriter.WriteElementString("city", we.sVenueCity);
                            xwWriter.WriteElementString("country", we.sVenueCountry);
                            xwWriter.WriteElementString("street", we.sVenueStreet);
                            xwWriter.WriteElementString("coordinate", we.sVenueCoordinates);
                            xwWriter.WriteEndElement();
                            xwWriter.WriteElementString("attendance", we.iAttendanceCount.ToString());
                            xwWriter.WriteElementString("status", we.iAttendanceStatus.ToString());

                            xwWriter.WriteEndElement();
                        }


                        xwWriter.Flush();
                        xwWriter.Close();
                        break;
                    }

                case EPageType.ptEvent:
                    {
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"event.xslt\"");
                        // sParam1 is the event id parsed from the file name.
                        WebServices_Event we = WebServices.GetEvent(sParam1);
                        xwWriter.WriteStartElement("event");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("id", we.iID.ToString());

                        if (we.sImageUrl.Length == 0)
                        {
                            we.sImageUrl = "http://cdn.last.fm/flatness/catalogue/noimage/2/default_user_large.png";
                        }

                        string sPath = GetCacheLocation() + @"\artist\generic.png";

                        if (!IsLowBandwidth())
                        {
                            String sExt = Path.GetExtension(we.sImageUrl);
                            sPath = GetCacheLocation() + @"\artist\" + Guid.NewGuid().ToString() + sExt;
                            WebServices.GetImage(we.sImageUrl, sPath);
                        }

                        // Receives the full cache path of the image, or the generic image path in
                        // low-bandwidth mode.
                        xwWriter.WriteElementString("artistavatar", sPath);
                        xwWriter.WriteElementString("month", GetMonthName(we.StartDate.Month));
                        xwWriter.WriteElementString("day", we.StartDate.Day.ToString());
                        xwWriter.WriteElementString("title", we.sTitle);
                        xwWriter.WriteStartElement("venue");
                        xwWriter.WriteElementString("name", we.sVenueName);
                        xwWriter.WriteElementString("city", we.sVenueCity);
                        xwWriter.WriteElementString("country", we.sVenueCountry);
                        xwWriter.WriteElementString("street", we.sVenueStreet);
                        xwWriter.WriteElementString("coordinate", we.sVenueCoordinates);
                        xwWriter.WriteEndElement();
                        xwWriter.WriteElementString("attendance", we.iAttendanceCount.ToString());
                        xwWriter.WriteElementString("status", we.iAttendanceStatus.ToString());

                        xwWriter.WriteEndElement();
                        xwWriter.Flush();
                        xwWriter.Close();
                        break;
                    }
                case EPageType.ptEventListArtist:
                    {
                        IList<WebServices_Event> lEvents = WebServices.GetArtistEventList(sParam1);
                        XmlTextWriter xwWriter;
                        xwWriter = new XmlTextWriter(sXmlFile, null);
                        xwWriter.Formatting = Formatting.Indented;
                        xwWriter.WriteStartDocument(false);
                        xwWriter.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"eventlist.xslt\"");
                        xwWriter.WriteStartElement("events");
                        xwWriter.WriteAttributeString("timestamp", DateTime.Now.Ticks.ToString());
                        xwWriter.WriteAttributeString("events-of", sParam1);
                        // Artist event lists always count as another user's list.
                        xwWriter.WriteAttributeString("otheruser", "1");

                        foreach (WebServices_Event we in lEvents)
                        {
                            xwWriter.WriteStartElement("event");

                            xwWriter.WriteAttributeString("id", we.iID.ToString());
                            xwWriter.WriteElementString("month", GetMonthName(we.StartDate.Month));
                            xwWriter.WriteElementString("day", we.StartDate.Day.ToString());
                            xwWriter.WriteElementString("title", we.sTitle);
                            xwWriter.WriteStartElement("venue");
                            xwWriter.WriteElementString("name", we.sVenueName);
                            xwWriter.WriteElementString("city", we.sVenueCity);
                            xwWriter.WriteElementString("country", we.sVenueCountry);
                            xwWriter.WriteElementString("street", we.sVenueStreet);
                            xwWriter.WriteElementString("coordinate", we.sVenueCoordinates);
                            xwWriter.WriteEndElement();
                            xwWriter.WriteElementString("attendance", we.iAttendanceCount.ToString());
                            xwWriter.WriteElementString("status", we.iAttendanceStatus.ToString());

                            xwWriter.WriteEndElement();
                        }


                        xwWriter.Flush();
                        xwWriter.Close();
                        break;
                    }
                default:
                    // Reached for ptUnknown, which ParsePageType returns for paths it does not
                    // recognize.
                    throw new Exception("Parsing of xml filename did not work");
            }

        }

        /// <summary>
        /// Maps 1 to 12 to English three-letter month abbreviations; any other number returns null.
        /// </summary>
        private string GetMonthName(int iMonth)
        {
            switch (iMonth)
            {
                case 1: return "Jan";
                case 2: return "Feb";
                case 3: return "Mar";
                case 4: return "Apr";
                case 5: return "May";
                case 6: return "Jun";
                case 7: return "Jul";
                case 8: return "Aug";
                case 9: return "Sep";
                case 10: return "Oct";
                case 11: return "Nov";
                case 12: return "Dec";
            }
            return null;
        }

        /// <summary>
        /// Reads the LowBandwidth setting on every call; only the exact text True enables it, and
        /// the default is False. The loops above call it once per image, so a change can take
        /// effect in the middle of a page.
        /// </summary>
        private bool IsLowBandwidth()
        {
            CSettings csSettings = new CSettings();
            bool bResult = csSettings.GetOption("LowBandwidth", "False") == "True";
            csSettings = null;
            return bResult;
        }

        /// <summary>
        /// Returns the username setting, which is used as the viewer in user data requests and for
        /// the own-list check on event lists.
        /// </summary>
        private string GetCurrentUser()
        {
            CSettings csSettings = new CSettings();
            string sLogin = csSettings.GetOption("username");
            csSettings = null;
            return sLogin;
        }

        /// <summary>
        /// Builds an avatar file path in the cache from the account name plus extension. A name
        /// that holds a path separator, or is empty after trimming dots, is replaced by a GUID.
        /// Example: account a/b with .png makes GetFileName return b.png, which differs, so a GUID
        /// name is used; account x with .jpg gives avatars\x.jpg.
        /// </summary>
        private string GetAvatarPath(string sAccountName, string sExt)
        {
            string sFileName = sAccountName + sExt;
            if (Path.GetFileName(sFileName) != sFileName || sFileName.Trim('.').Length == 0)
            {
                sFileName = Guid.NewGuid().ToString() + sExt;
            }
            return GetCacheLocation() + @"\avatars\" + sFileName;
        }

        /// <summary>
        /// Turns a cached XML page into a temporary HTML file and returns its path. The path is
        /// added to the history first, so it stays there even if loading or transforming throws
        /// later.
        /// </summary>
        private string PrepareXmlForDisplay(string sXmlFile)
        {
            this.AddToHistory(sXmlFile);

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sXmlFile);

            
            string sXSLT = "";
            // The XML declaration is not a processing-instruction node in the DOM, so the first
            // match is the xml-stylesheet instruction; a file without one throws here.
            sXSLT = xDoc.SelectSingleNode("//processing-instruction()").Value;
            // Example: the value type="text/xsl" href="artist.xslt" is cut to start at
            // href="artist.xslt", trimmed after its last quote, and the text between the first and
            // last quote then gives artist.xslt.
            sXSLT = sXSLT.Substring(sXSLT.IndexOf("href"));
            sXSLT = sXSLT.Substring(0, sXSLT.LastIndexOf("\"") + 1);
            sXSLT = sXSLT.Substring(sXSLT.IndexOf("\"") + 1, sXSLT.LastIndexOf("\"") - sXSLT.IndexOf("\"") - 1);

            // Style sheets are looked up only in the web\xsl folder beside the assembly.
            sXSLT = CTools.GetAssemblyDir() + @"\web\xsl\" + sXSLT;
            
            
            string sHTML = CTools.TransformXML(sXmlFile,sXSLT);

            // $webdir and $cache are placeholders in the transformed output. $webdir is joined
            // with a forward slash before web, while the cache path keeps its backslashes.
            sHTML = sHTML.Replace("$webdir", CTools.GetAssemblyDir() + "/web");
            sHTML = sHTML.Replace("$cache", GetCacheLocation());

            // Links are marked only offline, where a link's target may not exist on disk.
            if (!bIsOnline)
            {
                sHTML = ApplyLinkStyle(sHTML);
            }

            // convert wrong unicode chars to right one
            sHTML = sHTML.Replace("&#160;", "&nbsp;");

            // include html header with link to back page
            string sHeader = GetHeader(m_BrowseHistory.Count > 1, sXmlFile != GetHomepage(), !bIsOnline);
            // Every literal <body> tag is replaced; a body tag with attributes is left alone and
            // gets no header. Back shows when the history has an earlier entry, Home when this
            // file is not the homepage, and the offline icon when offline.
            sHTML = sHTML.Replace("<body>",sHeader);

            sLastHTML = sHTML;

            // save full html file to the temp dir
            string sDir = GenerateDirectories();
            // A new GUID name on each call means every display adds one file to the temp folder;
            // RemoveTempFiles clears the folder at Dispose.
            string sHTMLFileName = sDir + @"\" + Guid.NewGuid().ToString() + ".htm";
            StreamWriter sw = File.CreateText(sHTMLFileName);
            sw.Write(sHTML);
            sw.Close();

            xDoc = null;

            return sHTMLFileName;
        }

        /// <summary>
        /// Deletes the files in the temp folder. Any exception ends the loop and is ignored, so the
        /// files after one that cannot be deleted are kept.
        /// </summary>
        private void RemoveTempFiles()
        {
            string sDir = GenerateDirectories();
            try
            {
                foreach (string s in Directory.GetFiles(sDir))
                {
                    File.Delete(s);
                }
            } 
            catch {}
        }

        /// <summary>
        /// Appends a class to each href target to mark whether it exists offline. The regex
        /// captures a quoted value or, without quotes, the text up to the next whitespace.
        /// Style-sheet links are skipped, as are targets whose text after the first character
        /// begins with *, such as the header's #*Back, #*Home and #*SwitchMode.
        /// </summary>
        private string ApplyLinkStyle(string sHTML)
        {
            string sResult = sHTML;
            Regex r = new Regex(
   "href\\s*=\\s*(?:\"(?<1>[^\"]*)\"|(?<1>\\S+))",
   RegexOptions.Compiled |
   RegexOptions.IgnoreCase);

            Match m;
            // Each target is marked once, as the replace below marks all its occurrences.
            IList<string> lMarked = new List<string>();
            for (m = r.Match(sHTML); m.Success; m = m.NextMatch())
            {
                if (lMarked.Contains(m.Groups[1].ToString())) continue;
                lMarked.Add(m.Groups[1].ToString());
                // Slashes become backslashes. The first character is then dropped and a backslash
                // put before the rest for File.Exists, which in effect swaps the first character
                // for a backslash. A # after the first character counts as available without any
                // file check.
                string sPath = m.Groups[1].ToString().Replace("/", @"\");
                if (sPath.IndexOf(".css") == -1)
                {
                    sPath = sPath.Substring(1);
                    if (sPath.Length > 0)
                    {
                        if (sPath.Trim()[0] != '*')
                        {
                            if (sPath.IndexOf("#") > -1 || File.Exists(@"\" + sPath))
                            {
                                // Putting a quote and the class after the value ends the href
                                // early and reuses the original closing quote: href="x" becomes
                                // href="x" class="LinkFileAvailableOffline".
                                sResult = sResult.Replace(m.Groups[1].ToString(), m.Groups[1].ToString() + @""" class=""LinkFileAvailableOffline");
                            }
                            else
                            {
                                sResult = sResult.Replace(m.Groups[1].ToString(), m.Groups[1].ToString() + @""" class=""LinkFileNotAvailableOffline");
                            }
                        }
                    }
                }
            }
            r = null;
            return sResult;
        }

        /// <summary>
        /// Makes sure web\temp beside the assembly exists and returns it; both writing and deleting
        /// temporary HTML use this folder.
        /// </summary>
        private string GenerateDirectories()
        {
            string sTempDir = CTools.GetAssemblyDir() + @"\web\temp";

            if (!Directory.Exists(sTempDir))
            {
                Directory.CreateDirectory(sTempDir);
            }

            return sTempDir;
        }

        /// <summary>
        /// Navigates without forcing regeneration.
        /// </summary>
        public string NavigateToPage(string sXMLFile)
        {
            return this.NavigateToPage(sXMLFile, false);
        }

        /// <summary>
        /// Decides whether to show a cached XML page or build it first, and returns the path of the
        /// file to display. That is a temporary HTML file, or a static page when offline without a
        /// cache file or when generation failed. Type and names are parsed from the path before any
        /// characters are replaced, so parsing sees the requested names.
        /// </summary>
        public string NavigateToPage(string sXMLFile, bool bForceUpdate)
        {
            string sResult = "";

            EPageType PageType = ParsePageType(sXMLFile);
            string sParam1 = ParseParam1(sXMLFile);
            string sParam2 = "";
            if (PageType == EPageType.ptTrack)
            {
                sParam2 = ParseParam2(sXMLFile);
            }

            // Both profile fields are set before any file work, so they describe the request even
            // if it later fails.
            bLastPageWasProfile = (PageType != EPageType.ptTrack) &&
                (PageType != EPageType.ptArtist);

            if (bLastPageWasProfile)
            {
                sLastProfilePage = sParam1;
            }
            else
            {
                sLastProfilePage = "";
            }


            // Only the names in the file name are made safe; the folder may hold a colon.
            if (sParam1 != "")
                sXMLFile = sXMLFile.Replace(sParam1, sParam1.Replace("?", "_").Replace(":", "_"));
            if (sParam2 != "")
                sXMLFile = sXMLFile.Replace(sParam2, sParam2.Replace("?", "_").Replace(":", "_"));
            // Example: an artist path ending in artist\AC/DC.xml parses to AC/DC, and the file
            // name becomes AC_DC.xml. String.Replace changes every occurrence of the name anywhere
            // in the path.
            if (sParam1.IndexOf("/") > -1)
            {
                sXMLFile = sXMLFile.Replace(sParam1, sParam1.Replace("/", "_"));
            }
            if (sParam2.IndexOf("/") > -1)
            {
                sXMLFile = sXMLFile.Replace(sParam2, sParam2.Replace("/", "_"));
            }
            
            // already available?
            bool bIsAvailable = System.IO.File.Exists(sXMLFile.Replace("file://",""));
            if (bIsAvailable)
            {
                if (bForceUpdate)
                {
                    bIsAvailable = false;
                }
            }

            // A zero-length file is treated as missing.
            if (bIsAvailable)
            {
                bIsAvailable = bIsAvailable && (new FileInfo(sXMLFile.Replace("file://", ""))).Length > 0;
            }

            // Offline with a usable file, it is shown without any freshness check. Offline without
            // one, the request falls through to the last branch, which returns the static online
            // page.
            if (bIsAvailable && !bIsOnline)
            {
                // then navigate
                sResult = PrepareXmlForDisplay(sXMLFile);
            }
            else if (bIsOnline)
            {
                // if so, check date
                if (bIsAvailable)
                {
                    try
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.Load(sXMLFile.Replace("file://", ""));
                        // ChildNodes[2] is the root element because GenerateXmlFile writes the
                        // declaration and the stylesheet instruction before it.
                        long lTimestamp = Convert.ToInt64(xDoc.ChildNodes[2].Attributes["timestamp"].InnerText);
                        DateTime tsDate = new DateTime(lTimestamp);
                        xDoc = null;

                        int iElapsedHours = GetHoursToElapse();

                        // Example: with CacheRecentPageValue 24 and a file stamped 30 hours ago,
                        // the stamp plus 24 hours lies in the past, so the page is generated
                        // again. A file stamped 10 hours ago is displayed.
                        if (DateTime.Compare(tsDate.AddHours(iElapsedHours), DateTime.Now) < 0)
                        {
                            bIsAvailable = false;
                        }
                        else
                        {
                            // A display failure here is caught by the handler below as well, which
                            // reports it as a timestamp error and leads to regeneration.
                            sResult = PrepareXmlForDisplay(sXMLFile);
                        }
                    } 
                    catch (Exception e1)
                    {
                        // an unreadable cached page is generated again
                        bIsAvailable = false;
                        if (OnError != null)
                        {
                            OnError(this, new LogEventArgs("Browsing: Could not determine timestamp of " + sXMLFile + "; " + e1.Message, EEventType.Error));
                        }
                    }
                }

                if (!bIsAvailable)
                {
                    // if not => download
                    try
                    {
                        // GenerateXmlFile replaces the file. If it or the display throws, the
                        // static connection page is returned and the error is reported with its
                        // stack trace.
                        this.GenerateXmlFile(sXMLFile, PageType, sParam1, sParam2);

                        //then navigate
                        sResult = PrepareXmlForDisplay(sXMLFile);
                    }
                    catch (Exception e1)
                    {
                        sResult = CTools.GetAssemblyDir() + @"\web\static\connection.htm";
                        if (OnError != null)
                        {
                            OnError(this, new LogEventArgs("Browsing: " + e1.Message + " / " + e1.StackTrace, EEventType.Error));
                        }
                    }
                }
            }
            else
            {
                sResult = CTools.GetAssemblyDir() + @"\web\static\online.htm";
                // The sanitized path is stored, not the one the caller passed in.
                this.sFormerRequest = sXMLFile;
            }

            return sResult;
        }

        /// <summary>
        /// Reads CacheRecentPageValue, default 24, as a 16-bit number. Text that is not a number or
        /// exceeds 32767 throws, and NavigateToPage's timestamp check catches that and generates
        /// the page again.
        /// </summary>
        private int GetHoursToElapse()
        {
            CSettings csSettings = new CSettings();
            Int16 iHours = Convert.ToInt16(csSettings.GetOption("CacheRecentPageValue", "24"));
            csSettings = null;

            return iHours;
        }

        /// <summary>
        /// Returns the text after the last -a_ps_t- separator, with .xml removed and spaces
        /// trimmed, or an empty string when there is no separator. Example:
        /// ...\cache\track\Artist-a_ps_t-Title.xml gives Title.
        /// </summary>
        private string ParseParam2(string sXMLFile)
        {
            sXMLFile = sXMLFile.Replace("file://", "");
            sXMLFile = sXMLFile.Replace(CTools.GetAssemblyDir(), "");
            sXMLFile = sXMLFile.Replace(@"\", "/");
            string sResult = "";

            if (sXMLFile.IndexOf("-a_ps_t-") > -1)
            {
                sResult = sXMLFile.Substring(sXMLFile.LastIndexOf("-a_ps_t-") + "-a_ps_t-".Length).Replace(".xml", "");
            }
            
            return sResult.Trim();
        }

        /// <summary>
        /// Returns the name between the page-type folder and .xml, cut before the first -a_ps_t- if
        /// one is present. Example: ...\cache\track\Artist-a_ps_t-Title.xml becomes
        /// track/Artist-a_ps_t-Title.xml after the /cache/ step, then Artist-a_ps_t-Title, then
        /// Artist. It relies on a /cache/ segment in the path and treats only the first folder
        /// after it as the type.
        /// </summary>
        private string ParseParam1(string sXMLFile)
        {
            sXMLFile = sXMLFile.Replace("file://", "");
            sXMLFile = sXMLFile.Replace(CTools.GetAssemblyDir(), "");
            sXMLFile = sXMLFile.Replace(@"\", "/");

            sXMLFile = sXMLFile.Substring(sXMLFile.IndexOf("/cache/") + "/cache/".Length);
            sXMLFile = sXMLFile.Substring(sXMLFile.IndexOf("/") + 1);
            string sResult = sXMLFile.Replace(".xml", "");

            if (sXMLFile.IndexOf("-a_ps_t-") > -1)
            {
                sResult = sResult.Substring(0, sResult.IndexOf("-a_ps_t-"));
            }


            return sResult.Trim();
        }

        /// <summary>
        /// Maps the folder named in the path to a page type. The checks run in sequence and the
        /// last match wins. The cache location is removed first, with the case it has in
        /// GetCacheLocation, and only the rest is lower-cased.
        /// </summary>
        private EPageType ParsePageType(string sXMLFile)
        {
            sXMLFile = sXMLFile.Replace("file://","");
            sXMLFile = sXMLFile.Replace(GetCacheLocation(), "");
            sXMLFile = sXMLFile.Replace(@"\", "/");
            sXMLFile = sXMLFile.ToLower();

            EPageType PageType = EPageType.ptUnknown;

            if (sXMLFile.IndexOf("artist/") > -1)
            {
                PageType = EPageType.ptArtist;
            }

            if (sXMLFile.IndexOf("user/") > -1)
            {
                PageType = EPageType.ptUser;
            }

            if (sXMLFile.IndexOf("track/") > -1)
            {
                PageType = EPageType.ptTrack;
            }

            if (sXMLFile.IndexOf("radio/") > -1)
            {
                PageType = EPageType.ptRadio;
            }

            if (sXMLFile.IndexOf("neighbours/") > -1)
            {
                PageType = EPageType.ptNeighbours;
            }

            if (sXMLFile.IndexOf("friends/") > -1)
            {
                PageType = EPageType.ptFriends;
            }

            if (sXMLFile.IndexOf("charts/") > -1)
            {
                PageType = EPageType.ptCharts;
            }

            if (sXMLFile.IndexOf("shouts/") > -1)
            {
                PageType = EPageType.ptShoutbox;
            }

            if (sXMLFile.IndexOf("eventlists/") > -1)
            {
                PageType = EPageType.ptEventListUser;
            }

            if (sXMLFile.IndexOf("artistevents/") > -1)
            {
                PageType = EPageType.ptEventListArtist;
            }

            // events/ is also contained in artistevents/, so an artist event list passes this
            // check and is set to ptEvent here.
            if (sXMLFile.IndexOf("events/") > -1)
            {
                PageType = EPageType.ptEvent;
            }

            // Repeating this check after the events/ test restores ptEventListArtist for
            // artistevents/ paths.
            if (sXMLFile.IndexOf("artistevents/") > -1)
            {
                PageType = EPageType.ptEventListArtist;
            }

            
            // Unrecognized paths are only reported here; GenerateXmlFile throws for them later if
            // the file has to be built.
            if (PageType == EPageType.ptUnknown)
            {
                if (OnError != null)
                {
                    OnError(this, new LogEventArgs("Browsing: Navigation to an undefined filetype - " + sXMLFile, EEventType.Error));
                }
            }

            return PageType;
        }

        /// <summary>
        /// Seeds an empty history with the homepage so Back can return there, and skips a path
        /// equal to the current last entry. Example: from an empty history, displaying A gives
        /// [home, A]; displaying A again leaves it unchanged.
        /// </summary>
        private void AddToHistory(string sXmlFile)
        {
            if (m_BrowseHistory.Count == 0)
            {
                m_BrowseHistory.Add(GetHomepage());
            }
            if (m_BrowseHistory[m_BrowseHistory.Count - 1] != sXmlFile)
            {
                m_BrowseHistory.Add(sXmlFile);
            }
        }

        /// <summary>
        /// Builds the replacement for &lt;body&gt;: a body tag with zero margins, then a table with
        /// Back, Home and mode-switch links. Hidden icons stay in place with visibility:hidden, so
        /// the cells keep their size. The link targets begin with #*, so ApplyLinkStyle leaves them
        /// unmarked.
        /// </summary>
        private string GetHeader(bool bDisplayBack, bool bDisplayHome,bool bOffline)
        {
            string sHTML = "<body marginwidth=\"0\" marginheight=\"0\" leftmargin=\"0\" topmargin=\"0\">";
            sHTML += "<div style=\"border-bottom: lightgrey thin dotted;border-top-width: thin; border-left-width: thin; border-right-width: thin;\">";
            
            sHTML += "<table cellspacing=0 cellpadding=0 width=\"100%\" border=\"0\">";
            
            sHTML += "<tr>";

            if (bDisplayBack)
            {
                sHTML += @"<td align=left><a href=""#*Back""><img border=0 width=32 height=32 src=""" + CTools.GetAssemblyDir() + @"\web\icons\back.jpg"" /></a></td>";
            }
            else
            {
                sHTML += @"<td align=left><a href=""#*Back""><img style=""visibility:hidden"" border=0 width=32 height=32 src=""" + CTools.GetAssemblyDir() + @"\web\icons\back.jpg"" /></a></td>";
            }

            if (bDisplayHome)
            {
                sHTML += @"<td align=center><a href=""#*Home""><img border=0 width=32 height=32 src=""" + CTools.GetAssemblyDir() + @"\web\icons\home.png"" /></a></td>";
            }
            else
            {
                sHTML += @"<td align=center><a href=""#*Home""><img border=0 style=""visibility:hidden"" width=32 height=32 src=""" + CTools.GetAssemblyDir() + @"\web\icons\home.png"" /></a></td>";
            }

            if (bOffline)
            {
                sHTML += @"<td align=right><a href=""#*SwitchMode""><img width=32 height=32 src=""" + CTools.GetAssemblyDir() + @"\web\icons\offline.png"" /></a></td></tr></table>";
            }
            else
            {
                sHTML += @"<td align=right><a href=""#*SwitchMode""><img width=32 height=32 src=""" + CTools.GetAssemblyDir() + @"\web\icons\online.png"" /></a></td></tr></table>";
            }

            sHTML += "</div><br/>";

            return sHTML;
        }

        /// <summary>
        /// Returns the logged-in user's cached profile XML, or the static no-user page when the
        /// username setting is empty; PrepareXmlForDisplay compares paths against this to decide
        /// whether Home is shown.
        /// </summary>
        public string GetHomepage()
        {
            CSettings csSettings = new CSettings();
            String sLogin = csSettings.GetOption("username", "");
            string sHomeUrl = "";
            if (sLogin != "")
            {
                sHomeUrl = GetCacheLocation() + @"\user\" + sLogin + ".xml";
            }
            else
            {
                sHomeUrl = CTools.GetAssemblyDir() + @"\web\static\nouser.htm";
            }
            return sHomeUrl;
        }

        /// <summary>
        /// Returns the BrowsingCache setting, which defaults to the web folder beside the assembly,
        /// with \cache appended; the setting is read on every call.
        /// </summary>
        public string GetCacheLocation()
        {
            CSettings csSettings = new CSettings();
            string sCache = csSettings.GetOption("BrowsingCache", CTools.GetAssemblyDir() + "\\web");
            sCache += @"\cache";

            return sCache;
        }

        /// <summary>
        /// Deletes the temporary HTML files, drops the history and disposes the web-service client;
        /// any method that uses either one afterwards would hit null. It also suppresses the empty
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            RemoveTempFiles();
            m_BrowseHistory.Clear();
            m_BrowseHistory = null;
            WebServices.Dispose();
            WebServices = null;
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Posts a shout through the shared API object and shows the service's error text in a
        /// message box on failure; nothing is returned or raised.
        /// </summary>
        public void SubmitShout(String sUsername, String sShout)
        {
            string sError = "";
            bool bSuccess = CTools.LastfmAPI.UserShout(sUsername, sShout, out sError);

            if (!bSuccess)
            {
                MessageBox.Show("Submitting the shout failed: " + sError, "Error");
            }
        }

        private String GetPassword()
        {
            CSettings csSettings = new CSettings();
            string sPass = csSettings.GetOption("password");
            csSettings = null;
            return sPass;
        }

        /// <summary>
        /// Maps the command text to the attendance code sent to the service: 0 for attending, 1 for
        /// maybe and 2 for not attending, with 2 also used for any other text. sID must parse as an
        /// integer, or Int32.Parse throws.
        /// </summary>
        public void ChangeEventAttandance(string sID, string sCmd)
        {
            int iAttendance = 2;
            switch (sCmd)
            {
                case "I will attend": iAttendance = 0; break;
                case "I won't attend": iAttendance = 2; break;
                case "Maybe I will attend": iAttendance = 1; break;
            }

            string sError = "";
            bool bSuccess = CTools.LastfmAPI.EventAttend(Int32.Parse(sID), iAttendance, out sError);

            if (bSuccess)
            {
                // On success, the current user's cached event list is deleted, so the next
                // navigation to it finds no file and generates it again with the new status.
                string sFileName = GetCacheLocation() + @"\eventlists\" + GetCurrentUser() + ".xml";
                if (File.Exists(sFileName))
                {
                    File.Delete(sFileName);
                }
            }
            else
            {
                // On failure, the error is written to the log file and the user is pointed there
                // by a message box.
                CLogFile.Add(new CLogFileEntry("Error during setting attendance", EEventType.Info, EVerbosity.Default));
                MessageBox.Show("Setting the attendance failed. For more information, see the logfile.");
            }
        }
    }
}
