/*
 * Builds a local music database in two stages: it gathers .mp3/.wma files under the given folders,
 * reads artist and title through a Windows Media Player COM object (or reloads them from
 * boffin.xml), then queues one thread-pool work item per distinct artist to fetch tags from the
 * web service. CreateDatabase returns once all items are queued; the work items share ArtistTags
 * and the counters under two locks. Whichever item finishes last writes boffintags.xml through
 * FinishDatabase. GenerateCloudData later reads both files and merges tag counts. Progress and
 * errors reach callers only through OnProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;
using WMPLib;
using System.Windows.Forms;

namespace lastfmcore
{
    public class CBoffin
    {

        /// <summary>
        /// Raised from the caller's thread during scanning but from pool threads during tag
        /// download and when the database is finished.
        /// </summary>
        public event LogEvent OnProgress;

        public void CreateDatabase(IList<string> Directories, bool bParseMetaData)
        {
            Log("Searching folders...");
            IList<string> lstFiles = new List<string>();
            foreach (string sDir in Directories)
            {
                IList<string> lstSubFiles = this.GatherFiles(sDir);
                foreach (string sFile in lstSubFiles)
                    lstFiles.Add(sFile);
            }

            IList<CRadioTrackData> Tracks = new List<CRadioTrackData>();

            // The slow metadata scan runs when asked for or when no cached boffin.xml exists;
            // otherwise the cached artist, title and file entries are reloaded.
            if (bParseMetaData || !File.Exists(CTools.GetAssemblyDir() + @"\boffin.xml"))
            {
                Log("Retrieving meta information. This might take a while.");
                WindowsMediaPlayerClass oWMP = null;
                try
                {
                    oWMP = new WindowsMediaPlayerClass();
                    oWMP.autoStart = false;

                    // A file whose metadata read throws is skipped by the empty catch and never
                    // reaches Tracks.
                    for (int i = 0; i < lstFiles.Count; i++)
                    {
                        try
                        {
                            string sFile = lstFiles[i];
                            CRadioTrackData MetaData = new CRadioTrackData();
                            oWMP.URL = sFile;

                            MetaData.ArtistName = oWMP.controls.currentItem.getItemInfo("Artist");
                            MetaData.TrackName = oWMP.controls.currentItem.getItemInfo("Title");
                            MetaData.sLocalFilename = sFile;

                            Tracks.Add(MetaData);

                            // Progress is logged only when there are more than 10 files, every
                            // tenth file after the first; with 25 files it logs at i = 10 and 20.
                            if (lstFiles.Count > 10 && (i % 10) == 0 && i > 0)
                                Log("Processed " + i.ToString() + " files out of " + lstFiles.Count.ToString());
                        }
                        catch { }
                    }
                }
                finally
                {
                    // Runs even if the loop throws, so the COM player is released in every case.
                    if (oWMP != null) { Marshal.FinalReleaseComObject(oWMP); oWMP = null; }
                }

                Log("Read meta data of " + lstFiles.Count.ToString() + " file(s)");

                // store it in an XML file
                XmlTextWriter xw = new XmlTextWriter(CTools.GetAssemblyDir() + @"\boffin.xml", null);
                xw.WriteStartDocument(true);
                xw.WriteStartElement("Tracks");

                foreach (CRadioTrackData Track in Tracks)
                {
                    xw.WriteStartElement("Track");

                    xw.WriteElementString("Artist", Track.ArtistName);
                    xw.WriteElementString("Title", Track.TrackName);
                    xw.WriteStartElement("File");
                    xw.WriteCData(Track.sLocalFilename);
                    xw.WriteEndElement();

                    xw.WriteEndElement();
                }
                
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();
            }
            else
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(CTools.GetAssemblyDir() + @"\boffin.xml");
                foreach (XmlNode nTrack in xDoc.GetElementsByTagName("Track"))
                {
                    CRadioTrackData Track = new CRadioTrackData();
                    Track.ArtistName = nTrack["Artist"].InnerText;
                    Track.TrackName = nTrack["Title"].InnerText;
                    Track.sLocalFilename = nTrack["File"].InnerText;
                    Tracks.Add(Track);
                }
            }

            // Tag download works per artist, not per track, so each artist is queried once.
            Log("Retrieving tags...");
            IList<string> lstArtists = new List<string>();
            iErrorCount = 0;
            foreach (CRadioTrackData Track in Tracks)
            {
                // Keeps distinct, non-blank names; the match is case-sensitive, so "abba" and
                // "ABBA" are queried separately.
                if (lstArtists.IndexOf(Track.ArtistName) == -1 && Track.ArtistName.Trim().Length > 0)
                    lstArtists.Add(Track.ArtistName);
            }
            // Integer division: 30 artists give 150 / 100 = 1 allowed error, and fewer than 20
            // artists give 0, so the first failure already passes the limit.
            iMaxErrors = lstArtists.Count * 5 / 100; // 5% error boundary

            ArtistTags.Clear();
            // Set before any item is queued, so no worker can count down from zero. With no
            // artists nothing is queued and FinishDatabase is not reached.
            iRunningThreads = this.iTotalThreads = lstArtists.Count;
            foreach (string sArtist in lstArtists)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(DownloadTags), sArtist);
                Thread.Sleep(1000); // delay a bit to avoid hammering the webservice
            }
        }

        /// <summary>
        /// Runs on a pool thread for a single artist name passed as state.
        /// </summary>
        private void DownloadTags(object state)
        {
            try
            {
                string sCurrentArtist = (string)state;

                CWebServices wsLastfm = new CWebServices();
                IList<CTag> lstTags = wsLastfm.GetArtistTags(sCurrentArtist);
                // Each artist is queued once, so Add never meets a duplicate key.
                lock (oTagsLock)
                    ArtistTags.Add(sCurrentArtist, lstTags);
            }
            catch (Exception E)
            {
                lock (oErrorCountLock)
                {
                    iErrorCount++;
                    // Every failure after the count passes iMaxErrors logs again, not just the
                    // first.
                    if (iErrorCount > iMaxErrors)
                    {
                        Log("Too many errors during downloading the tags. Check your network connection.", EEventType.Error);
                        CLogFile.Add(new CLogFileEntry("CBoffin.DownloadTags() failed: " + E.Message, EEventType.Error, EVerbosity.Verbose, E));
                    }
                }
            }
            finally
            {
                // this finally block must not throw exceptions!
                lock (oTagsLock)
                {
                    // The finally runs on success and failure alike, so the counter reaches zero
                    // exactly once, and that last item calls FinishDatabase while still holding
                    // oTagsLock. With 35 artists progress logs at 30, 20 and 10 remaining, as 5,
                    // 15 and 25 processed.
                    iRunningThreads--;
                    if (iRunningThreads < 1)
                        FinishDatabase();
                    else
                        if (iTotalThreads > 10 && (iRunningThreads % 10) == 0)
                        Log("Processed " + (iTotalThreads - iRunningThreads).ToString() + " artists out of " + iTotalThreads.ToString());
                }
            }
        }

        private void FinishDatabase()
        {
            // The write depends on a fixed limit of fewer than 5 errors, not on iMaxErrors.
            if (iErrorCount < 5)
            {
                // store it as an XML file
                XmlTextWriter xw = new XmlTextWriter(CTools.GetAssemblyDir() + @"\boffintags.xml", null);
                xw.WriteStartDocument(true);
                xw.WriteStartElement("ArtistTags");

                foreach (string sArtist in ArtistTags.Keys)
                {
                    xw.WriteStartElement("Artist");
                    xw.WriteAttributeString("name", sArtist);

                    // At most the first 10 tags of each artist are stored, in the order the web
                    // service returned them.
                    for (int i = 0; i < 10 && i < ArtistTags[sArtist].Count; i++)
                    {
                        CTag Tag = ArtistTags[sArtist][i];
                        xw.WriteStartElement("Tag");

                        xw.WriteElementString("Name", Tag.sName);
                        xw.WriteElementString("Count", Tag.iCount.ToString());

                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                }

                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();

                Log("Finished creating new database.");
            }
            else
                Log("Creating new database canceled.", EEventType.Error);
        }

        /// <summary>
        /// Written by worker threads under oTagsLock and read by FinishDatabase from the last
        /// worker.
        /// </summary>
        private IDictionary<string, IList<CTag>> ArtistTags = new Dictionary<string, IList<CTag>>();

        /// <summary>
        /// Guards iErrorCount only.
        /// </summary>
        private object oErrorCountLock = new object();
        /// <summary>
        /// Guards ArtistTags and iRunningThreads.
        /// </summary>
        private object oTagsLock = new object();

        private int iRunningThreads = 0;
        private int iTotalThreads = 0;
        private int iMaxErrors = 0;
        private int iErrorCount = 0;

        /// <summary>
        /// Recursive depth-first walk; an exception from Directory.GetFiles or GetDirectories, such
        /// as denied access, is not caught here and ends CreateDatabase.
        /// </summary>
        private IList<string> GatherFiles(string sDir)
        {
            IList<string> lstFiles = new List<string>();

            // Add "our" files, filtered by file extension
            string[] f = Directory.GetFiles(sDir, "*.*");
            foreach (string sFile in f)
            {
                // This is a substring match anywhere in the path, in any case, so ".MP3" is
                // found and "a.mp3.txt" is included.
                if ((sFile.ToLower().IndexOf(".mp3") > -1) || (sFile.ToLower().IndexOf(".wma") > -1))
                    lstFiles.Add(sFile);
            }


            // recurse into subdirs, and add their files too
            string[] d = Directory.GetDirectories(sDir);
            foreach (string dir in d)
            {
                IList<string> lstSubFiles = this.GatherFiles(dir);
                foreach (string sFile in lstSubFiles)
                    lstFiles.Add(sFile);
            }

            return lstFiles;
        }

        private void GenerateCloudData()
        {
            // Both files must exist, so CreateDatabase must have written them first.
            if (!File.Exists(CTools.GetAssemblyDir() + @"\boffin.xml") ||
                !File.Exists(CTools.GetAssemblyDir() + @"\boffintags.xml"))
                throw new Exception("Database not generated yet.");

            IList<CBoffinTagCloudEntry> lstEntries = new List<CBoffinTagCloudEntry>();

            // load tags data
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.Load(CTools.GetAssemblyDir() +@"\boffintags.xml");
            XmlNodeList TagNodeList = xd.GetElementsByTagName("Tag");
            foreach (XmlNode nTag in TagNodeList)
            {
                string sTagName = nTag["Name"].InnerText;
                // Convert.ToInt32 throws on a non-numeric Count.
                int iCount = Convert.ToInt32(nTag["Count"].InnerText);

                // do not insert yet if exists -> add count
                bool bFound = false;
                // Names are compared trimmed and lower-cased, and the first spelling seen is kept.
                // With 4 Tag nodes, "rock" 100 and "Rock " 60 become one entry of 25 + 15 = 40.
                for (int i = 0; i < lstEntries.Count; i++)
                {
                    if (lstEntries[i].sTagName.ToLower().Trim() == sTagName.ToLower().Trim())
                    {
                        // Every count is divided by the total number of Tag nodes in the file, so
                        // the entries' values together add up to the raw counts' total divided by
                        // that number.
                        lstEntries[i].dCount += (double)iCount / TagNodeList.Count;
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    CBoffinTagCloudEntry Entry = new CBoffinTagCloudEntry();
                    Entry.sTagName = sTagName;
                    Entry.dCount = (double)iCount / TagNodeList.Count;
                    lstEntries.Add(Entry);
                }
            }
        }

        #region logging helper methods

        private void Log(string s)
        {
            Log(s, EEventType.Info);
        }

        private void Log(string s, EEventType Type)
        {
            // With no subscriber, messages are dropped.
            if (OnProgress != null)
                OnProgress(this, new LogEventArgs(s, Type));
        }

        #endregion
    }

    /// <summary>
    /// One merged tag with its weighted count, built by GenerateCloudData.
    /// </summary>
    public class CBoffinTagCloudEntry
    {
        public string sTagName = "";
        public double dCount = 0;
    }
}
