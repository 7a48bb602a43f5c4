/*
 * Tracks the Windows Mobile media player through SNAPI state notifications and keeps one
 * CTrackData record of the current track up to date for the host. A title change resets the record
 * and raises OnNewTrack. An elapsed-time change refreshes the metadata, re-arms a one-second timer
 * and can detect a track starting over. The timer counts listened seconds only while position
 * changes keep arriving, and raises OnPlaying on each tick. Initialize hooks the notifications and
 * the timer, and Dispose unhooks and releases them.
 */
using System;
using lastfmcore;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Status;
using Microsoft.Win32;


namespace SNAPIPlugin
{
    public class CSnapiPlugin : IMediaPlayerPlugin
    {
        /// <summary>
        /// Same ID is used to register and to remove the launcher, so both calls refer to one
        /// entry.
        /// </summary>
        const string sApplicationLaunchID = "PocketScrobbler.MediaPlayerTrackTitle";

        #region ICPlugin member
        IMediaPlayerPluginHost PluginHost;

        public IMediaPlayerPluginHost Host
        {
            get { return PluginHost; }
            set { PluginHost = value; }
        }
        #endregion

        #region IPlugin members 
        public bool bHidePlugin
        {
            get { return false; }
        }

        public string sName
        {
            get { return "Default media player interface"; }
        }

        public string sDescription
        {
            get { return "The interface Pocket Scrobbler uses by default"; }
        }
        public string sAuthor
        {
            get { return "Pocket Scrobbler contributors"; }
        }

        public string sVersion
        {
            get { return "1.1"; }
        }

        public string sComaptibleWith
        {
            get
            {
                return "all media player using SNAPI on Windows Mobile 5 or later";
            }
        }
        #endregion

        #region IMediaPlayerPlugin members
        SystemState CurrentTitle = new SystemState(SystemProperty.MediaPlayerTrackTitle, true);
        SystemState CurrentTrackPosition = new SystemState(SystemProperty.MediaPlayerTrackTimeElapsed, true);

        public event lastfmcore.MediaPlayerNewTrack OnNewTrack;
        public event lastfmcore.MediaPlayerProgress OnPlaying;

        Timer TrackProgressTimer = new Timer();

        /// <summary>
        /// Set by every position or title change and cleared on every tick; the tick uses it to
        /// decide whether to keep counting.
        /// </summary>
        bool bTrackPositionChanged = false;

        /// <summary>
        /// True when, at a title change, the player's elapsed value is already within 2 seconds of
        /// the track length; it switches the restart test in CurrentTrackPosition_Changed to
        /// compare against the end of the range instead of the start.
        /// </summary>
        bool bWrongWmpTimeMode = false;
        /// <summary>
        /// Last elapsed value seen, in the player's milliseconds, so a notification with an
        /// unchanged position does not re-arm the timer.
        /// </summary>
        private int iLastPosition;

        public void Initialize()
        {
            RegisterNotification();
            RegisterPersistentNotification();

            TrackProgressTimer.Interval = 1000;
            TrackProgressTimer.Tick += new EventHandler(TrackProgressTimer_Tick);
        }

        private void RegisterPersistentNotification()
        {
            CSettings oSettings = new CSettings();
            // Defaults to "True", and only that exact string enables the launcher; any other
            // stored value removes it if present.
            string sOptions = oSettings.GetOption("UsePersistentNotifications", "True");

            if (sOptions == "True")
            {
                // SNAPI starts the launcher file with the "autorun" argument when the title
                // changes, even while the program is not running.
                CurrentTitle.EnableApplicationLauncher(sApplicationLaunchID, CTools.GetLauncherFilename(), "autorun");
            }
            else if (SystemState.IsApplicationLauncherEnabled(sApplicationLaunchID))
            {
                SystemState.DisableApplicationLauncher(sApplicationLaunchID);
            }
        }
        public void RegisterNotification()
        {
            // Reads the player state once before subscribing, so a track already playing is picked
            // up and OnNewTrack fires with null args.
            CurrentTitle_Changed(this, null);

            CurrentTitle.Changed += new ChangeEventHandler(CurrentTitle_Changed);
            CurrentTrackPosition.Changed += new ChangeEventHandler(CurrentTrackPosition_Changed);
        }

        private void TrackProgressTimer_Tick(object sender, EventArgs args)
        {
            if (!CurTrack.bHasBeenScrobbled &&
                CurTrack.ValidForScrobbling == TrackDataValidity.VALID &&
                !CurTrack.IsEmpty)
            {
                // With the 1000 ms interval this adds one second per tick.
                CurTrack.iElapsed += TrackProgressTimer.Interval / 1000;

                // Counting continues only if a position change arrived since the last tick,
                // otherwise the timer stops until CurrentTrackPosition_Changed re-enables it. For
                // a track that is not counted, the timer keeps running.
                TrackProgressTimer.Enabled = bTrackPositionChanged;
            }

            bTrackPositionChanged = false;

            // Raised on every tick, whether or not a second was counted.
            if (OnPlaying != null)
                OnPlaying(this, args);
        }

        private void CurrentTrackPosition_Changed(object sender, ChangeEventArgs args)
        {

            sLastTrack = CurTrack.TrackName;

            CurTrack.TrackName = SystemState.MediaPlayerTrackTitle;
            CurTrack.ArtistName = SystemState.MediaPlayerTrackArtist;
            CurTrack.AlbumName = SystemState.MediaPlayerAlbumTitle;
            // Now minus the counted seconds, e.g. 30 seconds counted at 12:00:30 gives 12:00:00.
            CurTrack.TrackPlayed = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, CurrentTrack.iElapsed, 0));
            CurTrack.TrackLength = GetTrackLength();

            if (!CurTrack.bHasBeenScrobbled
                && SystemState.MediaPlayerTrackTimeElapsed != iLastPosition)
            {
                iLastPosition = SystemState.MediaPlayerTrackTimeElapsed;

                bTrackPositionChanged = true;

                if (!TrackProgressTimer.Enabled)
                {
                    TrackProgressTimer.Enabled = true;
                }
            }

            int iTimeElapsed = SystemState.MediaPlayerTrackTimeElapsed;

            // A new title, or a position at the start of the track after some counting, counts as
            // a new track. Normal mode, length 200 s: elapsed 1500 ms gives 200-1=199 >= 199,
            // true; 2000 ms gives 198, false. In the other mode, it is true only once elapsed
            // reaches (length-1)*1000.
            if (sLastTrack != CurTrack.TrackName
                  ||
                 (((!bWrongWmpTimeMode && CurTrack.TrackLength - (iTimeElapsed / 1000) >= (CurTrack.TrackLength - 1)) ||
                      (bWrongWmpTimeMode && CurTrack.TrackLength - (iTimeElapsed / 1000) <= (1)))
                  && CurTrack.iElapsed > 0))
            {
                // Resets counting and raises OnNewTrack again, even when the title is the same.
                CurrentTitle_Changed(this, null);
                sLastTrack = CurTrack.TrackName;
            }
        }

        private void CurrentTitle_Changed(object sender, ChangeEventArgs args)
        {
            sLastTrack = CurTrack.TrackName;

            CurTrack.TrackName = SystemState.MediaPlayerTrackTitle;
            CurTrack.ArtistName = SystemState.MediaPlayerTrackArtist;
            CurTrack.AlbumName = SystemState.MediaPlayerAlbumTitle;
            CurTrack.iElapsed = 0;
            iLastPosition = SystemState.MediaPlayerTrackTimeElapsed;

            CurTrack.TrackLength = GetTrackLength();
            // iElapsed was just reset to 0, so this is the current time.
            CurTrack.TrackPlayed = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, CurrentTrack.iElapsed, 0));

            CurTrack.bHasBeenScrobbled = false;

            if (CurrentTrack.ValidForScrobbling == TrackDataValidity.VALID)
            {
                TrackProgressTimer.Enabled = true;
            }
            else
            {
                TrackProgressTimer.Enabled = false;
            }

            bTrackPositionChanged = true;

            // Length 240 s, elapsed 239500 ms: 241500 > 240000 is true. Elapsed 0 gives 2000 >
            // 240000, false.
            bWrongWmpTimeMode = SystemState.MediaPlayerTrackTimeElapsed + 2000 > CurrentTrack.TrackLength * 1000;

            if (OnNewTrack != null)
                OnNewTrack(this, args);
        }

        /// <summary>
        /// Reads TotalDuration in milliseconds and returns whole seconds, truncated (215999 gives
        /// 215). A missing value converts to 0, and any exception, such as a missing key, leaves
        /// -1.
        /// </summary>
        private int GetTrackLength()
        {
            RegistryKey rkTemp = null;
            int iTotalSeconds = -1;
            try
            {
                rkTemp = Registry.CurrentUser.OpenSubKey(@"System\State\MediaPlayer");

                iTotalSeconds = Convert.ToInt32(rkTemp.GetValue("TotalDuration")) / 1000;
            }
            catch (Exception)
            {
                CurTrack.TrackLength = 0;
            }
            finally
            {
                if (rkTemp != null)
                    rkTemp.Close();
            }

            return iTotalSeconds;
        }

        /// <summary>
        /// Returns the same instance the handlers keep changing, not a snapshot.
        /// </summary>
        public CTrackData CurrentTrack
        {
            get { return CurTrack; }
        }

        CTrackData CurTrack = new CTrackData();
        #endregion

        public bool bRequiresWM5
        {
            get { return true; }
        }

        /// <summary>
        /// A new delegate instance removes the handler because delegates compare by target and
        /// method. Nulling each member makes a second Dispose skip it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (CurrentTitle != null)
                {
                    CurrentTitle.Changed -= new ChangeEventHandler(CurrentTitle_Changed);
                    CurrentTitle.Dispose();
                    CurrentTitle = null;
                }

                if (CurrentTrackPosition != null)
                {
                    CurrentTrackPosition.Changed -= new ChangeEventHandler(CurrentTrackPosition_Changed);
                    CurrentTrackPosition.Dispose();
                    CurrentTrackPosition = null;
                }

                if (TrackProgressTimer != null)
                {
                    TrackProgressTimer.Tick -= new EventHandler(TrackProgressTimer_Tick);
                    TrackProgressTimer.Dispose();
                    TrackProgressTimer = null;
                }
            }
            catch (Exception)
            {   // we do not need error logging here as the program is already closing.
                // There is nothing we can do at that stage, so let the garbage
                // collector do its job when the app is closed
            }
        }
        string sLastTrack = "";

        #region IMediaPlayerPlugin Members


        public bool bSupportsPersistentNotifications
        {
            get { return true; }
        }

        #endregion
    }
}
