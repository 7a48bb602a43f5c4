/*
 * Streams a radio station by letting a download server write each track to a local file while a
 * player plays that file as it grows. GenerateRadio starts the server, whose buffering events
 * start or resume playback once enough data is on disk. A one-second timer then counts elapsed
 * seconds, raises progress, mirrors track data into the registry and moves the server's file-size
 * limits forward. When playback ends, the code either waits out a buffer underrun or asks the
 * server for the next track. Close and Skip stop the timer and player and reset the counters that
 * these steps share.
 */
#region Using Directives
using System;
using System.Net;
using System.Threading;
#endregion

namespace lastfmcore
{
    /*
     * A radio object allows sequential downloading of tracks, which are then piped to a music player
     * while they are still downloading.
     * 
     * This class uses other objects, mainly CRadioServer, CMadPlay and CRadioTrackData, to implement
     * this download + continuous playback feature. The object provides important events for tracking
     * the progress of the download / playback.
     */
    public class CRadio : IRadio, IDisposable
    {
        // Variables
        private CMadPlay Player = new CMadPlay();
        /// <summary>
        /// Source of track data and buffering events; bIsRunning and sStationName read straight
        /// from it.
        /// </summary>
        private CRadioServer RadioServer = new CRadioServer();
        private System.Net.WebProxy m_Proxy;
        /// <summary>
        /// File size in kilobytes (length divided by 1024) recorded at the last underrun, and zero
        /// otherwise. It is added to the threshold, so with a threshold of 100 an underrun at 800
        /// resumes playback only once the reported size reaches 900.
        /// </summary>
        private int iLastBufferSize = 0;
        private int m_iElapsedTime = 0;     // Amount of time song has been playing for
        /// <summary>
        /// Set when a new track starts playing and stamped onto every CurrentTrack read as
        /// TrackPlayed.
        /// </summary>
        private DateTime m_StartTime = DateTime.MinValue;
        private System.Threading.Timer RadioTimer;
        private object oTimerLock = new object();
        /// <summary>
        /// Read and written only under oTimerLock, so a tick can tell whether the timer was
        /// switched off while it waited.
        /// </summary>
        private bool bTimerEnabled = false;
        /// <summary>
        /// Replaced by the value passed to GenerateRadio.
        /// </summary>
        private int iBufferingThreshold = 100;      // How much we should buffer track before starting playback

        // Events
        public event LogEvent OnProgress;
        public event EventHandler OnContinuing;
        public event FinishDownloadEvent OnFinish;
        public event EventHandler OnClosing;
        public event LogEvent OnFailure;
        public event MediaPlayerNewTrack OnNewRadioTrack;
        public event MediaPlayerProgress OnRadioProgress;

        // Properties
        public System.Net.WebProxy Proxy { get { return m_Proxy; } set { m_Proxy = value; } }

        public bool bIsRunning
		{
			get { return RadioServer.bIsRunning; }
			set { RadioServer.bIsRunning = value; }
		}

        public string sStationName { get { return RadioServer.sFriendlyName; } }

        /// <summary>
        /// Asks the server afresh on each read and writes the current elapsed seconds and start
        /// time onto the object it returns. It returns null when the server has no track or the
        /// call throws, which is logged.
        /// </summary>
        public CRadioTrackData CurrentTrack
        {
            get
            {
                CRadioTrackData CurrentTrack = null;
                
                try
                {
                    CurrentTrack = RadioServer.GetCurrentTrack();

                    if (CurrentTrack != null)
                    {
                        CurrentTrack.iElapsed = m_iElapsedTime;

                        CurrentTrack.TrackPlayed = m_StartTime;
                    }
                }
                catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Cannot retrieve track data.", EEventType.Error, EVerbosity.Default, ex)); }

                return CurrentTrack;
            }
        }

        // Constructor
        public CRadio()
        {
            try
            {
                RadioServer.OnBuffering += new BufferingRadioEvent(RadioServer_OnBuffering);
                RadioServer.OnFinish += new FinishDownloadEvent(RadioServer_OnFinish);
                RadioServer.OnProgress += new LogEvent(RadioServer_OnProgress);
                RadioServer.OnFailure += new LogEvent(RadioServer_OnFailure);

                Player.OnPlaybackEnded += new EventHandler(Player_OnPlaybackEnded);

                // Created stopped (infinite due time and period); only EnableTimer starts it.
                RadioTimer = new System.Threading.Timer(new TimerCallback(RadioTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Error assigning events and creating thread timer.", EEventType.Error, EVerbosity.Default, ex)); }
        }

        private void DisableTimer()
        {
            // The flag is cleared before the timer is stopped, so a tick already queued sees it
            // and skips the counting.
            lock (oTimerLock) bTimerEnabled = false;
            try
            {
                RadioTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                CLogFile.Add(new CLogFileEntry("Cannot disable timer.", EEventType.Error, EVerbosity.Default, ex));
            }
        }

        private void EnableTimer()
        {
            lock (oTimerLock) bTimerEnabled = true;
            try
            {
                // Due time 0 fires the first tick at once, then one every 1000 ms.
                RadioTimer.Change(0, 1000);
            }
            catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Cannot start timer.", EEventType.Error, EVerbosity.Default, ex)); }
        }

        // Radio player methods
        private void Player_OnPlaybackEnded(object sender, EventArgs e)
        {
            // The timer is stopped whenever playback ends, whichever branch follows.
            DisableTimer();

            // The player stopped before the end of the file while the download is still
            // incomplete, so this is an underrun rather than the end of a track. Without a current
            // track the next one is requested.
            if (!Player.bEndOfFileReached && CurrentTrack != null && !CurrentTrack.bDownloadCompleted)
            {
                // This indicates that the download server is way slower than the playback and our buffer has underrun
                // Tell user and just continue buffering till we're ready to play again
                try
                {
                    if (OnProgress != null) OnProgress(this, new LogEventArgs("Buffering...", EEventType.Info));

                    // The current download size becomes the base for resuming, e.g. a 819200-byte
                    // file gives 800.
                    iLastBufferSize = (int)(new System.IO.FileInfo(CurrentTrack.sLocalFilename).Length / 1024);
                    // Lets the saved file grow to 500 above the size just recorded while playback
                    // waits.
                    RadioServer.SetMaxSavedFileSize(iLastBufferSize + 500);
                }
                catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Problem on preparing for continuing track.", EEventType.Error, EVerbosity.Default, ex)); }
            }
            else
            {
                // This is the expected scenario, the player has finished playing all the buffers, and is
                // still connected to a server that is now sending us the next track in the queue
                try 
                {
                    // If the next track cannot be requested, the failure is logged and reported,
                    // and the radio closes.
                    RadioServer.NextTrack();
                }
                catch (Exception ex) 
                {
                    CLogFile.Add(new CLogFileEntry("Failed to get next track.", EEventType.Error, EVerbosity.Default, ex));
                    
                    if (OnFailure != null) OnFailure(this, new LogEventArgs(ex.Message, EEventType.Error));

                    Close(); 
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Progress and the registry update happen before the enabled
        /// check, so they also run on a tick that arrives just after the timer was disabled.
        /// </summary>
        private void RadioTimer_Tick(object state)
        {
            try
            {
                UpdateDataForTrackProgress();

                // A tick still running when the timer is stopped finishes before the counter is
                // reset, and one that starts after that leaves the counter alone.
                lock (oTimerLock)
                {
                    if (!bTimerEnabled) return;

                    m_iElapsedTime++;

                    // The limit rises by 12 for each elapsed second, starting 20 seconds ahead
                    // with 250 extra. After 10 seconds it is 250 + 30 × 12 = 610.
                    RadioServer.SetMaxSavedFileSize(250 + ((m_iElapsedTime + 20) * 12));

                    // Every fifth second the server clears data up to (elapsed − 5) × 12288 bytes,
                    // which is 12 × 1024 per second, the same step as the limit. At 5 s this is 0,
                    // and at 10 s it is 61440.
                    if (m_iElapsedTime % 5 == 0) RadioServer.ClearFile((m_iElapsedTime - 5) * 12288);
                }
            }
            catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Failed to notify UI of progress.", EEventType.Error, EVerbosity.Default, ex)); }
        }

        // Radio Server methods
        private void RadioServer_OnFailure(object sender, LogEventArgs e)
        {
            try
            {
                // The radio is closed before the failure is passed on, so handlers of OnFailure
                // see it already stopped.
                Close();

                if (OnFailure != null) OnFailure(sender, e);
            }
            catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Failed to handle hard failure.", EEventType.Error, EVerbosity.Default, ex)); }
        }

        /// <summary>
        /// Marks the radio running before the server is initialised. Errors are reported through
        /// OnFailure and not thrown to the caller.
        /// </summary>
        public void GenerateRadio(RadioTypes RadioType, string sRadioParam1, string sRadioParam2, int iBufThreshold, string sUsername, string sPassword)
        {
            try
            {
                bIsRunning = true;
                iBufferingThreshold = iBufThreshold;

                RadioServer.InitializeRadio(RadioType, sRadioParam1, sRadioParam2, sUsername, sPassword);
            }
            catch (Exception ex)
            {
                if (OnFailure != null) OnFailure(this, new LogEventArgs("Starting failed: " + ex.Message, EEventType.Error));
            }
        }

        public void GenerateRadio(RadioTypes RadioType, string sRadioParam1, int iBufThreshold, string sUsername, string sPassword)
        {
            // Overload for stations that take one parameter; the second is passed as null.
            GenerateRadio(RadioType, sRadioParam1, null, iBufThreshold, sUsername, sPassword);
        }

        /// <summary>
        /// Takes an object so it can serve as a thread or timer callback. The state must be a
        /// CRadioInfo, or the cast throws.
        /// </summary>
        public void StartRadio(object state)
        {
            CRadioInfo Radio = (CRadioInfo)state;
            GenerateRadio(Radio.RadioType, Radio.sRadioParam1, Radio.sRadioParam2, Radio.iBufThreshold, Radio.sUsername, Radio.sPassword);
        }

        private void RadioServer_OnProgress(object sender, LogEventArgs e)
        {
            if (OnProgress != null) OnProgress(sender, e);
        }

        private void RadioServer_OnFinish(object sender, FinishEventArgs e)
        {
            if (OnFinish != null) OnFinish(sender, e);
        }

        private void RadioServer_OnBuffering(object sender, BufferingEventArgs e)
        {
            // Only bother with events of the track that is currently playing
            // We don't care if the track it tells us about is earlier or later in the progression
            // of tracks for sanity's sake
            CRadioTrackData Current = CurrentTrack;
            // Events for any other track, matched by artist and track name, are ignored, and so
            // are all events while there is no current track.
            if (Current == null || !(e.DownloadTrack.ArtistName == Current.ArtistName && e.DownloadTrack.TrackName == Current.TrackName)) return;
           
            // Start playback when buffered down enough
            if (e.iFileSize >= iLastBufferSize + (iBufferingThreshold) && !Player.bIsPlaying)
            {
                // Just starting
                if (Player.sFilename != e.DownloadTrack.sLocalFilename)
                {
                    // The timer is stopped before the counter is reset, so a stray tick cannot
                    // count toward the new track.
                    DisableTimer();

                    Player.sFilename = e.DownloadTrack.sLocalFilename;
                    // A new file name means a new track; the same name means resuming after an
                    // underrun (the else branch).
                    Player.Start(e.DownloadTrack.TrackLength);

                    CLogFile.Add(new CLogFileEntry("Starting playback of " + e.DownloadTrack.TrackName));

                    m_iElapsedTime = 0;

                    m_StartTime = DateTime.Now;

                    // Runs after the counters are reset, so listeners and the registry see zero
                    // elapsed time for the new track.
                    UpdateDataForNewRadioTrack();

                    EnableTimer();
                }
                else
                {
                    try
                    {
                        Player.Continue();
                                               
                        CLogFile.Add(new CLogFileEntry("Continuing playback of " + e.DownloadTrack.TrackName));

                        EnableTimer();

                        // Raised only after a resume, with null event arguments.
                        if (OnContinuing != null) OnContinuing(this, null);
                    }
                    catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Failed to continue playback.", EEventType.Error, EVerbosity.Default, ex)); }
                }
            }
        }

        private void UpdateDataForNewRadioTrack()
        {
            if (OnNewRadioTrack != null) OnNewRadioTrack(this, null);

            WriteTrackDataToRegistry(CurrentTrack, false);
        }

        /// <summary>
        /// Opens or creates the current user's key and writes durations in milliseconds.
        /// DataExpiresOn is set 5 seconds ahead in ticks and is refreshed each second while the
        /// timer runs. Any exception is swallowed, including the one from a null track, and the key
        /// is closed in the finally block.
        /// </summary>
        private void WriteTrackDataToRegistry(CRadioTrackData CurrentTrack, bool bUpdateElapsedOnly)
        {
            Microsoft.Win32.RegistryKey rkPocketScrobbler = null;

            try
            {
                rkPocketScrobbler = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\PocketScrobbler");

                if (! bUpdateElapsedOnly)
                {
                    rkPocketScrobbler.SetValue("Title", CurrentTrack.TrackName);
                    rkPocketScrobbler.SetValue("WM/OriginalArtist", CurrentTrack.ArtistName);
                    rkPocketScrobbler.SetValue("WM/AlbumTitle", CurrentTrack.AlbumName);
                    rkPocketScrobbler.SetValue("TotalDuration", CurrentTrack.TrackLength * 1000);
                }
				
                rkPocketScrobbler.SetValue("Elapsed", CurrentTrack.iElapsed * 1000);
                rkPocketScrobbler.SetValue("DataExpiresOn", DateTime.Now.AddSeconds(5).Ticks);
			}
			catch { }
            finally { if (rkPocketScrobbler != null) rkPocketScrobbler.Close(); }
        }

        private void UpdateDataForTrackProgress()
        {
            // The progress event is raised only while the server reports running, but the registry
            // is updated on every tick.
            if (OnRadioProgress != null && bIsRunning) OnRadioProgress(this, null);
            
            WriteTrackDataToRegistry(CurrentTrack, true);
        }

        // Public methods
        public void Close()
        {
            try
            {
                // Stops in order: timer, then player, then server. Only then are the buffer base
                // and elapsed count reset and OnClosing raised.
                DisableTimer();

                Player.Stop();
                RadioServer.StopRadio();

                iLastBufferSize = 0;

                m_iElapsedTime = 0;
                
                if (OnClosing != null) OnClosing(this, null);
            }
            catch (Exception ex) { CLogFile.Add(new CLogFileEntry("Failed to close radio.", EEventType.Error, EVerbosity.Default, ex)); }
        }

        /// <summary>
        /// Resets the counters and stops the player before the server removes the current track's
        /// data and moves on. A failure is reported and closes the radio.
        /// </summary>
        public void Skip()
        {
            DisableTimer();

            m_iElapsedTime = 0;
            iLastBufferSize = 0;

            Player.Stop();

            try
            {
                RadioServer.CleanUp(CurrentTrack);
                RadioServer.NextTrack();
            }
            catch (Exception ex) 
            {
                if (OnFailure != null) OnFailure(this, new LogEventArgs(ex.Message, EEventType.Error));

                Close(); 
            }
        }

        public void CleanUp()
        {
            // Passing null leaves the choice of what to remove to the server.
            RadioServer.CleanUp(null);
        }

        public void TurnUp()
        {
            System.Windows.Forms.MessageBox.Show("The method or operation is not implemented.");
        }

        public void TurnDown()
        {
            System.Windows.Forms.MessageBox.Show("The method or operation is not implemented.");
        }
			
        public void Dispose()
        {
            // The timer is disposed first so no tick runs during teardown. The player handler is
            // detached before Stop, so anything Stop raises no longer reaches
            // Player_OnPlaybackEnded.
            RadioTimer.Dispose();
            Player.OnPlaybackEnded -= Player_OnPlaybackEnded;
            Player.Stop();
            RadioServer.OnBuffering -= RadioServer_OnBuffering;
            RadioServer.OnFailure -= RadioServer_OnFailure;
            RadioServer.OnFinish -= RadioServer_OnFinish;
            RadioServer.OnProgress -= RadioServer_OnProgress;
            RadioServer.Dispose();

            RadioServer = null;
		}
    }
}
