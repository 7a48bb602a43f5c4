/*
 * Runs a Last.fm radio session: it tunes a station, fetches XSPF playlists and buffers one track
 * at a time into temporary files for playback. InitializeRadio stores the station and calls
 * NextTrack, which leads to GetTrack. GetTrack refills RadioTracks through RetrievePlaylist
 * (authenticate, tune, get playlist) whenever the index runs past the list, then hands the track
 * to a shared CRadioDownloadThread on a new background thread. That object reports back through
 * OnBuffering, OnFinish and OnFailure; the first two are forwarded to this class's events, and a
 * failure moves on to the next track while the radio runs, until three failures are counted.
 * StopRadio and Dispose cancel the download and delete the buffer files, and StopRadio also resets
 * the session state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using System.Reflection;




namespace lastfmcore
{
    public class CRadioServer : IDisposable
    {
        public event LogEvent OnProgress;
        public event BufferingRadioEvent OnBuffering;
        public event FinishDownloadEvent OnFinish;
        public event LogEvent OnFailure;

        /// <summary>
        /// Grows as ParseXSPF appends playlists; only StopRadio and Dispose empty it, so indexes
        /// stay stable during a session.
        /// </summary>
        public IList<CRadioTrackData> RadioTracks = new List<CRadioTrackData>();
        
        internal string sFriendlyName = "";
        public string sUsername = "";
        public string sPassword = "";

        private CRadioDownloadThread DownloadThread = new CRadioDownloadThread();

        private RadioTypes CurRadioType = RadioTypes.rtGroup;
        private string sRadioParam1 = "";
        private string sRadioParam2 = "";

        private const int iMaxFailures = 3;
        /// <summary>
        /// Index into RadioTracks of the track being buffered; -1 means none yet, so the first
        /// GetTrack moves it to 0. It can sit one past the end just before a playlist refill.
        /// </summary>
        private int iCurrentTrack = -1;

        /// <summary>
        /// Set while GetTrack works; a second call during that time throws instead of advancing the
        /// index twice.
        /// </summary>
        private bool bPreparingNextTrack;
        public bool bIsRunning;
        public bool bIsDownloading;
        
        /// <summary>
        /// Thread running DownloadThread.DownloadFile; each DownloadTrack replaces it after the
        /// previous one was aborted and joined.
        /// </summary>
        private Thread threadcontroller;
       

        /// <summary>
        /// Counts download failures from both GetTrack and DownloadThread_OnFailure; a finished
        /// download and StopRadio reset it to 0.
        /// </summary>
        private int iDownloadFailures;

        public CRadioServer()
        {
            // The handlers are attached once here for the life of the instance and removed in
            // Dispose.
            DownloadThread.OnBuffering += new BufferingRadioEvent(DownloadThread_OnBuffering);
            DownloadThread.OnFinish += new FinishDownloadEvent(DownloadThread_OnFinish);
            DownloadThread.OnFailure += new LogEvent(DownloadThread_OnFailure);
        }

        /// <summary>
        /// Calls an Tune operation to adjust the playlist to match the specified Radio Type/Radio 
        /// Parameter combination. Then fetches the initial XSPF playlist for the adjusted station.
        /// </summary>
        /// <param name="RadioType">Intended Radio Type for the station</param>
        /// <param name="RadioParam1">Radio Parameter for the station</param>
        /// <param name="RadioParam2">Optional second radio parameter</param>
        
        public void InitializeRadio(RadioTypes RadioType, string RadioParam1, string RadioParam2, string sUsr, string sPwd)
        {
            // Only the station settings are stored; RadioTracks and iCurrentTrack are left as they
            // are, and StopRadio is what resets them.
            this.CurRadioType = RadioType;
            this.sRadioParam1 = RadioParam1;
            this.sRadioParam2 = RadioParam2;
            this.sUsername = sUsr;
            this.sPassword = sPwd;

            
                NextTrack();
        }
        
        /// <summary>
        /// Cancels the current download and fetches the next track
        /// </summary>
        
        public void NextTrack()
        {
            // CheckDiskSpace deletes every .tmp file in the temp folder before measuring, so
            // buffers of earlier tracks are gone once it returns.
            if (CheckDiskSpace())
            {
                // Signals the running download to cancel; CancelDownload clears the flag again
                // after joining the old thread. Application.DoEvents then processes pending window
                // messages before the next track is requested.
                DownloadThread.bCancel = true;
                Application.DoEvents();
                GetTrack();
            }
            else
            {
                throw (new Exception("Not enough temporary disk space. At least 6 MByte required."));
            }
            
        }

        private bool CheckDiskSpace()
        {
            CleanUp(null);
            ulong ulFreeSpace = CTools.GetFreeSpace(GetTempPath());
            // The value from CTools.GetFreeSpace is compared with 6 as is; that method sets its
            // unit.
            if (ulFreeSpace < 6)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Checks if a valid XSPF Playlist already exists.
        /// If so: Directly download.
        /// If not: Fetch a new playlist and then download!
        /// </summary>
        private void GetTrack()
        {
            
            if (this.bPreparingNextTrack)
            {
                throw(new Exception("GetTrack() was called while another track was still being worked on. This indicates a race condition."));
            }

            bPreparingNextTrack = true;
            // Advanced before any fetch, so an empty or used-up list makes the index pass the end
            // and triggers a refill. Example: with 5 tracks at indexes 0 to 4, moving to 5 makes 5
            // > 4 true, and the new playlist is appended from index 5 on.
            iCurrentTrack++;
           
            try
            {
                if (this.iCurrentTrack > RadioTracks.Count - 1)
                {
                    String xspfplaylist = this.RetrievePlaylist(CurRadioType, sRadioParam1, sRadioParam2);
                    
                    ParseXSPF(xspfplaylist);

                }
            }
            catch (Exception ex)
            {
                // Any refill error ends the session through StopRadio, which clears the list and
                // sets the index back to -1. The error is then rethrown as a message for the user.
                StopRadio();
                bPreparingNextTrack = false;
                if (ex is WebException)
                {
                    WebException webex = (WebException)ex;
                    HttpWebResponse response = (HttpWebResponse)webex.Response;
                    if (response == null)
                    {
                        throw (new Exception("On retrieving new playlist: " + ex.Message));
                    }
                    // HTTP 403 from the service is reported as a missing subscription; a
                    // WebException without a response, such as a connection failure, keeps its own
                    // message.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw (new Exception("Sorry, but radio access requires a subscriber account."));
                    }
                    else
                    {
                        throw( new Exception( "On retrieving a new playlist, the server returned HTTP/" + response.StatusDescription  ));
                    }
                }
                else
                {
                    throw( new Exception("On retrieving new playlist: " + ex.Message));
                }

            }
            // If the refill added nothing, the index is still past the end and the station is
            // reported as empty.
            if (this.iCurrentTrack < this.RadioTracks.Count)
            {
                try
                {
                    DownloadTrack(this.RadioTracks[this.iCurrentTrack]);
                    // Reached right after the thread starts, so "Buffering" is logged before any
                    // data has arrived.
                    RaiseProgressEvent("Buffering track #" + this.iCurrentTrack, EEventType.Info);
                }
                catch (Exception ex)
                {
                    // Cleared before the recursive GetTrack below, whose guard would otherwise
                    // throw. With iMaxFailures at 3, the first two failing tracks each move on to
                    // the next track, and the third stops the radio.
                    bPreparingNextTrack = false;
                    RaiseProgressEvent("Buffering error: " + ex.Message, EEventType.Error);
                    RadioTracks[iCurrentTrack].bDownloadFailed = true;
                    iDownloadFailures++;
                    if (iDownloadFailures >= iMaxFailures)
                    {
                        RaiseProgressEvent("Too many connection errors, please restart radio.", EEventType.Error);
                        StopRadio();
                    }
                    else
                    {
                        if (bIsRunning)
                        {
                            this.GetTrack();
                        }
                    }
                }
            }
            else
            {
                bPreparingNextTrack = false;
                throw (new Exception("For this station there are no tracks available."));
            }
            // Also runs after a recursive call or StopRadio has already cleared it.
            bPreparingNextTrack = false;
        }

        private string GetTempPath()
        {
            // Buffers go into a "temp" subfolder of the install folder.
            string sDir = CTools.GetAssemblyDir();
            if (!Directory.Exists(sDir + "\\temp"))
            {
                Directory.CreateDirectory(sDir + "\\temp");
            }
            sDir = sDir + "\\temp";
           
            try
            {
                DirectoryInfo di = new DirectoryInfo(sDir);
                // Hiding the folder is best effort; a failure leaves it visible and is ignored.
                di.Attributes = FileAttributes.Hidden;
            }
            catch
            {
                // nothing we can do.
            }
            return sDir;
        }
         
        /// <summary>
        /// Sends an HTTP POST with an empty body to url and returns the whole response body as
        /// text; errors surface as the exceptions from GetRequestStream or GetResponse.
        /// </summary>
        private string Send(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            string result = "";
            
            request.Method = "POST";
            request.ContentLength = 0;

            // The request stream is opened and closed so the zero-length body is sent before the
            // response is read.
            Stream postStream = request.GetRequestStream();
            postStream.Close();

            
            using (WebResponse response = request.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            return result;
        }
        
        private void DownloadTrack(CRadioTrackData RadioTrack)
        {
            try
            {
                // Only one download runs at a time, since DownloadThread is one shared object
                // whose RadioTrack is overwritten here.
                this.CancelDownload();

                this.DownloadThread.RadioTrack = RadioTrack;
               
                ThreadStart threadstart = new ThreadStart(this.DownloadThread.DownloadFile);
                threadcontroller = new Thread(threadstart);
                threadcontroller.IsBackground = true;
                // IsBackground keeps the download thread from holding the process open once the
                // foreground threads end.
                threadcontroller.Start();
                this.bIsDownloading = true;
            }
            catch (Exception ex)
            {
                // The error is wrapped here, and GetTrack's catch counts it as a download failure.
                throw (new Exception("Error in data thread: " + ex.Message));
            }
        }

        private void CancelDownload() 
        {
            if (this.threadcontroller != null)
            {

                    try
                    {
                        // Abort errors are ignored; the Join below still waits for the thread.
                        this.threadcontroller.Abort();
                    }
                    catch
                    {
                    }
                // Waits for the old thread to end, so it cannot report on the track handed to the
                // next one. A download thread that fails and goes on to the next track ends by
                // itself.
                if (this.threadcontroller != Thread.CurrentThread)
                    this.threadcontroller.Join();

                // Cleared only after the old thread has ended, so the cancel flag set in NextTrack
                // is not seen by the thread started next.
                DownloadThread.bCancel = false;
                bIsDownloading = false;
            }

        }


        /// <summary>
        /// Gets fired when there was a download error. If the limit of errors ist still not exceeded, will try next file.
        /// If not, will raise OnFailure.
        /// </summary>
        /// 
        private void DownloadThread_OnFailure(object sender, LogEventArgs e)
        {
            RaiseProgressEvent("Failure: " + e.sMessage, EEventType.Error);
            
            try
            {
                // The index can be out of range here, for example -1 after StopRadio emptied the
                // list; the resulting exception is ignored.
                this.RadioTracks[iCurrentTrack].bDownloadFailed = true;
            }
            catch 
            { }

            iDownloadFailures++;
            bIsDownloading = false;
         
            // Unlike the same limit in GetTrack, reaching it here raises OnFailure and neither
            // calls StopRadio nor moves on.
            if (this.iDownloadFailures >= iMaxFailures)
            {
                RaiseProgressEvent("Too many connection errors, please restart radio.", EEventType.Error);
                
                if (OnFailure != null)
                {
                    OnFailure(sender, e);
                }
               
                
            }
            else
            {
                if (this.bIsRunning)
                {
                    // Cleared first so the guard in GetTrack does not throw if a GetTrack is still
                    // marked as running.
                    this.bPreparingNextTrack = false;
                    this.GetTrack();
                }
            }


        }

        private void DownloadThread_OnFinish(object sender, FinishEventArgs e)
        {
            // Marked before OnFinish runs, so its handlers already see the track as complete.
            e.TrackData.bDownloadCompleted = true;

            if (OnFinish != null)
            {
                OnFinish(sender, e);
            }

            CLogFile.Add(new CLogFileEntry("Track by " + e.TrackData.ArtistName + " buffered.", EEventType.Info, EVerbosity.Verbose));

           
               
                bIsDownloading = false;
                // If the radio stopped during the download, the finished buffer file is deleted,
                // because no playback follows.
                if ((!bIsRunning)
                && (File.Exists(e.TrackData.sLocalFilename)))
                {
                    File.Delete(e.TrackData.sLocalFilename);
                }

                // A successful download ends a run of failures: fail, fail, finish leaves the
                // counter at 0, so three more failures are needed before the limit is reached.
                this.iDownloadFailures = 0;
         
        }

        private void DownloadThread_OnBuffering(object sender, BufferingEventArgs e)
        {
            if (OnBuffering != null)
            {
                OnBuffering(sender, e);
            }
        }

        

        /// <summary>
        /// Parses the given xml document and adds the results to the RadioTracks-Collection
        /// </summary>
        /// <param name="sRadioData"></param>
        
        public void ParseXSPF(string sRadioData)
        {

            XmlDocument xmlTrackDoc = new XmlDocument();

            // LoadXml throws on malformed text; when called from GetTrack, that stops the radio.
            xmlTrackDoc.LoadXml(sRadioData);

            // Tracks are found by element name anywhere in the document, and each needs album,
            // creator, location, duration and title children. If one is missing, the indexer
            // returns null and InnerText throws.
            XmlNodeList xmlListTrack = xmlTrackDoc.GetElementsByTagName("track");

            CRadioTrackData data = null;

            foreach (XmlNode xmlNode in xmlListTrack)
            {
                data = new CRadioTrackData();
                data.AlbumName = xmlNode["album"].InnerText;
                data.ArtistName = xmlNode["creator"].InnerText;
                data.sURL = xmlNode["location"].InnerText;
                // Duration is given in milliseconds, and integer division drops the remainder:
                // 215999 becomes 215 seconds.
                data.TrackLength = Convert.ToInt32(xmlNode["duration"].InnerText) / 1000;
                data.TrackName = xmlNode["title"].InnerText;

                // Each track gets its own file name at parse time, before any download.
                data.sLocalFilename = this.GenerateUniqueFilename(data.sURL);

                RadioTracks.Add(data);
            }
            xmlTrackDoc = null;
        }
        
        private string GenerateUniqueFilename(string sURL)
        {
            // The name comes from a new Guid alone, so two tracks with the same URL still get
            // separate files.
            return GetTempPath() + "\\" + Guid.NewGuid().ToString() + ".tmp";
        }

        /// <summary>
        /// Logs in, adjusts station an retrieves the XSPF Playlist
        /// </summary>
        /// <param name="RadioType">Intended Radio Type for the station</param>
        /// <param name="sRadioParam1">Radio Parameter for the station</param>
        /// <param name="sRadioParam2">Optional second radio parameter</param>
        /// <returns>XSPF-Playlist as string</returns>

        public string RetrievePlaylist(RadioTypes RadioType, string sRadioParam1, string sRadioParam2)
        {
            string sError;
            bool success;
            string sResult;

           
            // 1. Login
                RaiseProgressEvent("Connecting to Last.fm...", EEventType.Info);
                // Every call authenticates and tunes again before the playlist is requested, and
                // GetTrack calls this for each refill, so each refill repeats the whole sequence.
                Handshake();
                RaiseProgressEvent("Authentication successful.", EEventType.Info);
           

            // 2. Tune station
                AdjustStation(RadioType, sRadioParam1, sRadioParam2);
                RaiseProgressEvent("Tuned station.", EEventType.Info);

          
            // 3. Get initial playlist
            sError = "";
            sResult = "";

            // sError receives the service's error text on failure; sResult holds the XSPF document
            // on success.
            success = CTools.LastfmAPI.RadioGetPlaylist(out sError, out sResult);
            
            
            if (!success)
            {
                throw (new Exception("Failed to retrieve new playlist: " + sError));
            }
            else
            {
                RaiseProgressEvent("Retrieved playlist.", EEventType.Info);
            }

            return sResult;
        }


        /// <summary>
        /// Prepares the Radio Station according to given Radio Type.
        /// </summary>
        /// <param name="RadioType">Intended Radio Type for the station</param>
        /// <param name="sRadioParam1">Radio Parameter for the station</param>
        /// <param name="sRadioParam2">Optional second radio parameter</param>

        private void AdjustStation(RadioTypes RadioType, string sRadioParam1, string sRadioParam2)
        {
            string sError;
            bool success;
            string sStationURI = "";


            switch (RadioType)
            {
                case RadioTypes.rtTag:
                    sStationURI = "lastfm://globaltags/$Param";
                    break;
                case RadioTypes.rtGroup:
                    sStationURI = "lastfm://group/$Param";
                    break;
                case RadioTypes.rtNeighbours:
                    sStationURI = "lastfm://user/$Param/neighbours";
                    break;
                case RadioTypes.rtRecommended:
                    sStationURI = "lastfm://user/$Param/recommended/100";
                    break;
                case RadioTypes.rtSimiliar:
                    sStationURI =  "lastfm://artist/$Param/similarartists";
                    break;
                case RadioTypes.rtUser:
                    sStationURI = "lastfm://user/$Param/personal";
                    break;
                case RadioTypes.rtLoved:
                    sStationURI = "lastfm://user/$Param/loved";
                    break;
                case RadioTypes.rtPlaylist:
                    sStationURI = "lastfm://playlist/$SecondParam";
                    break;
                case RadioTypes.rtUsertag:
                    sStationURI = "lastfm://usertags/$Param/$SecondParam";
                    break;
                
            }
            sStationURI = sStationURI.Replace("$Param", sRadioParam1);
            // Without a second parameter, $SecondParam stays in the URI text, as for rtPlaylist or
            // rtUsertag given null.
            if(sRadioParam2 != null && sRadioParam2 != "")
                sStationURI = sStationURI.Replace("$SecondParam", sRadioParam2);

            sError = "";
            sFriendlyName = "";

            // sFriendlyName receives the name the service returns for the tuned station; it is
            // cleared just before, and StopRadio clears it again.
            success = CTools.LastfmAPI.RadioTune(sStationURI, out sError, out this.sFriendlyName);
            

            if (!success)
            {
                throw (new Exception("Failed to tune radio: " + sError));
            }
            
        }

        private void AdjustStation(RadioTypes RadioType, string sRadioParam1)
        {
            // Passes null, so only $Param is filled.
            AdjustStation(RadioType, sRadioParam1, null);
        }

        /// <summary>
        /// Authenticates against the API. Throws if authentication fails.
        /// </summary>
        private void Handshake()
        {
           string sError = ""; 
           // On failure sError carries the message that is thrown.
           bool success = CTools.LastfmAPI.Authenticate(ref sError);

           if (!success)
           {
               throw (new Exception(sError));
           }
        }
            


        /// <summary>
        /// Stops the current playback.
        /// </summary>
        public void StopRadio()
        {
            // The stop message is logged only for a running session, but the reset below always
            // happens.
            if (bIsRunning)
            {
                RaiseProgressEvent("Radio stopped.", EEventType.Info);
            }
            bIsRunning = false;
            
            // Deletes every .tmp buffer in the temp folder, then cancels the download thread.
            this.CleanUp(null);
           
            this.CancelDownload();

            for (int i = 0; i < RadioTracks.Count - 1; i++)
            {
                RadioTracks[i] = null;
            }
            // After this, the next GetTrack starts at index 0 with a new playlist from the
            // service.
            RadioTracks.Clear();
            
            CurRadioType = RadioTypes.rtGroup;
            sRadioParam1 = "";
            sRadioParam2 = "";
            sFriendlyName = "";
            iCurrentTrack = -1;
            iDownloadFailures = 0;
        }

        /// <summary>
        /// Reads the value of a "key=value" line, after CRLF line ends are turned into LF. Example:
        /// for "a=1\nb=2\n" and key "a", the value starts after "=" at index 2 and runs 3 - 1 - 1 =
        /// 1 character, giving "1". If the loop ends without a match, the empty string is returned.
        /// </summary>
        private string GetValue(string sResult, string sKey)
        {
            sResult = sResult.Replace("\r\n", "\n");

            string sRowDelimiter = "\n";
            string sColumnDelimiter = "=";
            string sRow;
            string sRetVal = "";

            while (sResult.IndexOf(sRowDelimiter) > -1)
            {
                sRow = sResult.Substring(0, sResult.IndexOf(sColumnDelimiter));

                if (sRow == sKey)
                {
                    sRetVal = sResult.Substring(
                        sResult.IndexOf(sColumnDelimiter) + 1,
                        sResult.IndexOf(sRowDelimiter) - sResult.IndexOf(sColumnDelimiter) - 1);
                    break;
                }
                else
                {
                    // Drops the current row by cutting at its newline and trimming that newline
                    // off.
                    sResult = sResult.Substring(sResult.IndexOf(sRowDelimiter)).Trim();
                }

            }

            return sRetVal;
        }


        /// <summary>
        /// Given a track, walks RadioTracks from the start, marking each entry played and deleting
        /// its file, until the first entry with the same artist and title, or a null entry, ends
        /// the loop. Example: for tracks A, B, C with current B, only A's file is deleted and C is
        /// kept. Given null, it deletes every .tmp file in the temp folder.
        /// </summary>
        internal void CleanUp(CTrackData CurrentTrack)
        {
            if (CurrentTrack != null)
            {
                CRadioTrackData radiotrack = null;

                for (int i = 0; i < RadioTracks.Count; i++)
                {
                    radiotrack = RadioTracks[i];
                    if (radiotrack != null && (
                        (radiotrack.ArtistName != CurrentTrack.ArtistName)
                      || (radiotrack.TrackName != CurrentTrack.TrackName)
                        ))
                    {
                        RadioTracks[i].bPlayedCompletely = true;
                        if (File.Exists(radiotrack.sLocalFilename))
                        {
                            try
                            {
                                File.Delete(radiotrack.sLocalFilename);
                            }
                            catch
                            { }
                        }
                    }
                    else
                    {
                         
                        break;
                    }
                }
            }
            else
            {
                string sDir = GetTempPath();
                string[] filelist = Directory.GetFiles(sDir, "*.tmp");
                foreach (string sFile in filelist)
                {
                    if (File.Exists(sFile))
                    {
                        try
                        {
                            File.Delete(sFile);
                        }
                        catch
                        { }
                    }
                }
            }


        }

        /// <summary>
        /// Returns the track at iCurrentTrack, stepping back one when the index is past the end.
        /// Example: with 5 tracks, index 5 returns the track at 4; index -1 or an empty list
        /// returns null.
        /// </summary>
        internal CRadioTrackData GetCurrentTrack()
        {
            int iIndex = this.iCurrentTrack;

            if (iIndex > RadioTracks.Count - 1)
            {
                iIndex--;
            }

            CRadioTrackData returnValue = null;
            if (iIndex > -1 && RadioTracks.Count > iIndex)
            {
                returnValue = RadioTracks[iIndex];
            }
            return returnValue;

        }

        internal void CorrectTrackLength(int iDuration)
        {
            // There is no range check: an index of -1 or past the end makes the list indexer throw
            // ArgumentOutOfRangeException.
            RadioTracks[iCurrentTrack].TrackLength = iDuration;
        }

        public void Dispose()
        {
            // After Dispose, RadioTracks and DownloadThread are both null, so the instance cannot
            // be used again; errors in the cleanup steps are ignored.
            RadioTracks.Clear();
            RadioTracks = null;

            try
            {
                this.CancelDownload();
            }
            catch
            {
            }

            try
            {
                this.CleanUp(null);
            }
            catch
            {
            }


            DownloadThread.OnBuffering -= new BufferingRadioEvent(DownloadThread_OnBuffering);
            DownloadThread.OnFailure -= new LogEvent(DownloadThread_OnFailure);
            DownloadThread.OnFinish -= new FinishDownloadEvent(DownloadThread_OnFinish);
            DownloadThread = null;
        }

        internal void SetMaxSavedFileSize(int iFileSize)
        {
            // Forwards the value to the shared download object; nothing is stored here.
            DownloadThread.SetMaxSavedFileSize(iFileSize);
        }

        internal void ClearFile(int iLimit)
        {
            // Only forwards iLimit to DownloadThread.SetLowerFileBound.
            DownloadThread.SetLowerFileBound(iLimit);
            
            
        }
        private void RaiseProgressEvent(string sText, EEventType Type)
        {

            // Raised with this instance as sender; with no subscribers, nothing happens.
            if (OnProgress != null)
            {
                OnProgress(this, new LogEventArgs(sText, Type));
            }
        }


      
        

       

    }
}
