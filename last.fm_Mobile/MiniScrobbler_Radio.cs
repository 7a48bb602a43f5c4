/*
 * Wraps a radio server object so callers can start a station, follow its download progress and
 * control playback of its tracks. The constructor subscribes to the server's buffering, finish,
 * progress and failure events. Progress, finish and failure notices are raised again to this
 * class's own subscribers, and a failure first stops the radio. Buffering notices for the current
 * track are passed on and also measured against a scaled threshold, which raises a separate event
 * carrying a running hit count. That count is reset whenever the radio is closed or moves to the
 * next track.
 */
using Audioscrobbler;
using System.Security.Cryptography;
using WMPLib;
using last.fm_Mobile;
namespace last.fm_Mobile
{
    // event handler for Remote request
    public delegate void AudioscrobbleRequestEvent(object sender, AudioScrobblerEventArgs e);

    // event handler for Buffering/AudioscrobbleRadioRequestEvent
    public delegate void BufferingRadioEvent(object sender,BufferingEventArgs e);
	
	// event handler for finishing remote requests
	public delegate void FinishDownloadEvent(object sender,FinishEventArgs e);

    // event handler for buffer threshold
    public delegate void ThresholdReachedEvent(object sender, ThresholdEventArgs e);

    public class CRadio
    {
        event AudiscrobbleRequestEvent AudioscrobbleProgress;
        event BufferingRadioEvent BufferingProgress;
        event ThresholdReachedEvent ThresholdReached;
        event FinishDownloadEvent FinishRemoteDownload;
        event AudioscrobbleRequestEvent AudioscrobbleError;

        /// <summary>
        /// Size of one buffering step, used until GenerateRadio replaces it with 1.5 times the
        /// caller's value.
        /// </summary>
        int iBufferingThreshold = 650;
        /// <summary>
        /// Number of threshold steps passed for the current track; the next step fires once the
        /// file size goes past (count + 1) times the step size.
        /// </summary>
        int iThresholdHitCounter;

        CRadioServer RadioServer = new CRadioServer();

        #region Access to CRadioServer
        public bool bIsRunning
        {
            set
            {
                RadioServer.bIsRunning = value;
            }
            get
            {
                return RadioServer.bIsRunning;
            }
        }

        public string sStationName
        {
            get
            {
                return RadioServer.sFriendlyName;
            }
        }

        public CRadioTrackData CurrentTrack
        {
            get
            {
                return RadioServer.GetCurrentTrack();
            }
        }
        #endregion
        
        #region Event accesors
        public event AudiscrobbleRequestEvent OnProgress
        {
            add
            {
                AudioscrobbleProgress += value;
            }
            remove
            {
                AudioscrobbleProgress -= value;
            }
        }

        public event BufferingRadioEvent OnBuffering 
        {
            add
            {
                BufferingProgress += value;
            }
            remove
            {
                BufferingProgress -= value;
            }

        }

        public event ThresholdReachedEvent OnThresholdHit
        {
            add
            {
                ThresholdReached += value;
            }
            remove
            {
                ThresholdReached -= value;
            }
        }

        public event FinishDownloadEvent OnFinish
        {
            add
            {
                FinishRemoteDownload += value;
            }
            remove
            {
                FinishRemoteDownload -= value;
            }
        }

        public event AudioscrobbleRequestEvent OnFailure
        {
            add
            {
                AudioscrobbleError += value;
            }
            remove
            {
                AudioscrobbleError -= value;
            }
        }
        #endregion

        public CRadio()
        {
            RadioServer.OnBuffering += new BufferingRadioEvent(RadioServer_OnBuffering);
            RadioServer.OnFinish += new FinishDownloadEvent(RadioServer_OnFinish);
            RadioServer.OnProgress += new AudiscrobbleRequestEvent(RadioServer_OnProgress);
            RadioServer.OnFailure += new AudiscrobbleRequestEvent(RadioServer_OnFailure);
        }

        void RadioServer_OnFailure(object sender, AudioScrobblerEventArgs e)
        {
            // The radio is stopped and the counter reset before subscribers hear of the failure,
            // so their handlers run against a stopped server.
            Close();

            if (AudioscrobbleError != null)
                AudioscrobbleError(sender, e);
        }

        public int iThresholdCounter
        {
            get { return iThresholdHitCounter; }
        }

        public void GenerateRadio(CRadioServer.RadioTypes RadioType, string sRadioParam1, string sRadioParam2, int iBufThreshold, string sUsername, string sPassword)
        {
            // The caller's threshold is scaled by 1.5 and truncated toward zero: 433 gives 649.5,
            // which is stored as 649.
            iBufferingThreshold = (int)(iBufThreshold * 1.5);

            bIsRunning = true;
            RadioServer.InitializeRadio(RadioType, sRadioParam1, sRadioParam2, sUsername, sPassword);
        }
        public void GenerateRadio(CRadioServer.RadioTypes RadioType, string sRadioParam1, int iBufThreshold, string sUsername, string sPassword)
        {
            // Same as the full form, with null passed as the second station parameter.
            GenerateRadio(RadioType, sRadioParam1, null, iBufThreshold, sUsername, sPassword);
        }

        void RadioServer_OnProgress(object sender, AudioScrobblerEventArgs e)
        {
            if (AudioscrobbleProgress != null)
                AudioscrobbleProgress(sender, e);
        }

        void RadioServer_OnFinish(object sender, FinishEventArgs e)
        {
            if (FinishRemoteDownload != null)
                FinishRemoteDownload(sender, e);
        }

        private void RadioServer_OnBuffering(object sender, BufferingEventArgs e)
        {
            // Only notices for the track now playing are passed on: both the artist and the title
            // must match.
            if (e.DownloadTrack.ArtistName == CurrentTrack.ArtistName &&
                e.DownloadTrack.TrackName == CurrentTrack.TrackName)
            {
                if (BufferingProgress != null)
                        BufferingProgress(sender, e);

                // With a step of 600 and the counter at 0, a notice reporting 700 fires and the
                // counter becomes 1, and the next fire needs more than 1200. The counter rises by
                // only one per notice, so a jump from 500 to 1900 fires once, and the following
                // notice above 1200 fires again. Every notice at 100 percent fires, whatever its
                // size.
                if (e.iFileSize > (iThresholdHitCounter + 1) * iBufferingThreshold || e.iPercent == 100)
                {
                    iThresholdHitCounter++;

                    if (ThresholdReached != null)
                    {
                        ThresholdReached(sender, new ThresholdEventArgs(e.iPercent,e.iFileSize,e.iSpeed,e.DownloadTrack, iThresholdHitCounter));
                    }
                }
            }
        }

        /// <summary>
        /// Resets the counter before stopping the server; it is also used on failure.
        /// </summary>
        internal void Close()
        {
            iThresholdHitCounter = 0;

            RadioServer.StopRadio();
        }

        internal void Continue()
        {
            // The counter is zeroed both before and after the track change, so the next track
            // counts its steps from the start.
            iThresholdHitCounter = 0;

            // The track now playing is cleaned up while CurrentTrack still returns it, before
            // NextTrack moves the server on.
            RadioServer.CleanUp(CurrentTrack);
            RadioServer.NextTrack();

            iThresholdHitCounter = 0;
        }

        internal void CorrectTrackLength(int iDuration)
        {
            RadioServer.CorrectTrackLength(iDuration);
        }

        /// <summary>
        /// Unlike Continue, passes null instead of the current track to the server's cleanup and
        /// leaves the counter and running flag untouched.
        /// </summary>
        internal void CleanUp()
        {
            RadioServer.CleanUp(null);
        }
    }

    /// <summary>
    /// Buffering notice that also carries the hit count reached when the threshold fired, which is
    /// 1 for the first step of a track.
    /// </summary>
    public class ThresholdEventArgs : BufferingEventArgs
    {
        private int iCounter;

        public ThresholdEventArgs(int iPercent, int iFileSize, int iSpeed, CRadioTrackData Track, int iThresholdHitCounter)
            : base(iPercent, iFileSize, iSpeed, Track)
        {
            iCounter = iThresholdHitCounter;
        }

        public int iThresholdHitCounter
        {
            get
            {
                return iCounter;
            }
        }
    }

}
