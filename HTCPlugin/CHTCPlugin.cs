using System;
using Microsoft.WindowsMobile.Status;
using Microsoft.Win32;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

using lastfmcore;

namespace HTCPlugin
{
    public class CHTCPlugin : IMediaPlayerPlugin, System.IDisposable
    {
        #region Pocket Scrobbler Plugin requirements

        #region Event handlers

        public event MediaPlayerNewTrack OnNewTrack;
        public event MediaPlayerProgress OnPlaying;

        #endregion

        #region Plugin meta properties

        public bool bHidePlugin // bool to hide plugins that use another plugin for base functionality
        {
            get
            {
                return false;
            }
        }

        public string sName // name of plugin
        {
            get
            {
                return "HTC Audio Manager interface";
            }
        }

        public string sDescription // a description of the plugin
        {
            get
            {
                return "Allows scrobbling of tracks played in the HTC Audio Manager";
            }
        }

        public string sAuthor // Name(s) of plugin author(s), separated with commas if multiple
        {
            get
            {
                return "Pocket Scrobbler contributors";
            }
        }

        public string sVersion // version (free text, e.g. "v1.2 alpha 12-Nov-2006" or "1.3")
        {
            get
            {
                return "1.2";
            }
        }

        public string sComaptibleWith // Versions/platforms plugin was tested with - free text.
        {
            get
            {
                return "Audio Manager 1.02, 1.2 and TouchFlo 3D";
            }
        }

        // See whether the plugin supports "App launcher" - if true, PocketScrobbler will allow
        // user to toggle this plugin to enable app launching. If false, Plugin_RegisterPersistent
        // will never be called, and user will be told in GUI that app launching is not supported.
        public bool bSupportsPersistentNotifications
        {
            get
            {
                return true;
            }
        }

        public bool bRequiresWM5
        {
            get
            {
                return true;
            }
        }

        #endregion

        // Register this plugin with player, or show error message explaining that it can't.
        public void Initialize()
        {
            // If the key is missing, both registrations are skipped, and the timer handler is
            // still attached below.
            RegisterNotification();

            // Note that if RegisterPersistent is successful, iLaunching.CTools must not restart PS  
            // from here - otherwise you get into an infinite restart loop.
            // See Plugin_RegisterPersistent for details on CTools' behaviour.
            RegisterPersistentNotification();
            
            TrackProgressTimer.Interval = 1000;
            TrackProgressTimer.Tick += new EventHandler(TrackProgressTimer_Tick);
        }

        #region Private variables

        private Timer TrackProgressTimer = new Timer();

        private string sLastTrack = "";
        private CTrackData CurTrack = new CTrackData();

        private RegistryState CurrentTitle;
        private RegistryState CurrentTrackPosition;

        private bool bTrackPositionChanged = false;
        private bool bWrongWmpTimeMode = false;
        private int iLastPosition = 0;

        #endregion

        #region Persistent registrations

        private const string sApplicationLaunchID = "PocketScrobbler.HTCMediaPlayerTrackTitle";

        /// <summary>
        /// This does nothing when the Audio Manager key is absent, so an earlier launcher
        /// registration survives in that case.
        /// </summary>
        private void RegisterPersistentNotification()
        {
            CSettings oSettings = new CSettings();
            // Note that plugin_registerpersistent won't be called unless this has been 
            // enabled, on first run or after PS restarted so CTools can enable the handler.
            string sUsePersistentNotifications = oSettings.GetOption("UsePersistentNotifications", "True");

            string sKey = GetAudioManagerKey();
            if (sKey != "")
            {
                RegistryState CurTitle = new RegistryState(sKey, "title");
                if (sUsePersistentNotifications == "True")
                {
                    // The launcher starts the application whenever the "title" value changes. The
                    // third argument is passed as the command line.
                    CurTitle.EnableApplicationLauncher(sApplicationLaunchID, CTools.GetLauncherFilename(), "autorun");
                }
                else
                {
                    // Disables the launcher only if one was previously registered under this ID.
                    if (RegistryState.IsApplicationLauncherEnabled(sApplicationLaunchID))
                    {
                        RegistryState.DisableApplicationLauncher(sApplicationLaunchID);
                    }
                }
            }
        }

        #endregion
        #region Notification registration

        public void RegisterNotification()
        {
            string sKey = GetAudioManagerKey();
            if ( sKey != "" ) 
            {
                // The third argument is true for these watchers but is not passed to the launcher
                // registration, which needs only a title watcher.
                CurrentTitle = new RegistryState(sKey, "title", true);
                CurrentTrackPosition = new RegistryState(sKey, "position", true);

                // Reads the track that is already playing before the handlers are attached, so a
                // track started before the plugin loaded still raises OnNewTrack.
                CurrentTitle_Changed(this, null);

                CurrentTitle.Changed += new ChangeEventHandler(CurrentTitle_Changed);
                CurrentTrackPosition.Changed += new ChangeEventHandler(CurrentTrackPosition_Changed);
            }
            else
            {
                Host.Log("The Audiomanager key could not be found. You are either using a version of Audiomanager not supported by this plugin, or you haven't started Audiomanager once. Restart Pocket Scrobbler to try again.", this);
            }
        }

        /// <summary>
        /// Returns the full path of the information key under the first "audiomanager" or
        /// "audiomanager_eng" subkey of HTC, ignoring case. It returns "" when neither subkey
        /// exists or the registry cannot be read. Callers treat "" as "not installed".
        /// </summary>
        private string GetAudioManagerKey()
        {
            // get registry key string for audio manager

            string sKey = "";
            RegistryKey r = null;
            try
            {
                r = Registry.LocalMachine.OpenSubKey(@"Software\HTC");
                foreach (string s in r.GetSubKeyNames())
                {
                    if (s.ToLower() == "audiomanager")
                    {
                        sKey = "AudioManager" + @"\"+"information";
                        break;
                    }
                    else if (s.ToLower() == "audiomanager_eng")
                    {
                        sKey = "AudioManager_Eng" + @"\" + "information";
                        break;
                    }
                }
                if (sKey != "")
                {
                    sKey = @"HKEY_LOCAL_MACHINE" + @"\Software\HTC\" + sKey;
                }
            }
            catch 
            {
                sKey = "";
            }
            finally
            {
                if (r != null) r.Close();
            }
            return sKey; 
        }

        private void TrackProgressTimer_Tick(object sender, EventArgs args)
        {
            // if track has not been scrobbled yet, and the current track is valid for scrobbling
            // and the track is not empty (i.e. if audiomanager is currently stopped)
            if ((!CurTrack.bHasBeenScrobbled) && (CurTrack.ValidForScrobbling == TrackDataValidity.VALID) && (!CurTrack.IsEmpty))
            {
                // then increment the elapsed time by a second
                CurTrack.iElapsed += TrackProgressTimer.Interval / 1000;
                // The timer stays enabled only if a position change was seen since the last tick.
                // If position reports stop (for example, when paused), the next tick turns the
                // timer off, so iElapsed stops growing until CurrentTrackPosition_Changed enables
                // it again.
                TrackProgressTimer.Enabled = bTrackPositionChanged;
            }
            bTrackPositionChanged = false;
            if (OnPlaying != null) OnPlaying(this, args);
        }

        #endregion

        #region Event handlers

        private void CurrentTrackPosition_Changed(object sender, ChangeEventArgs args)
        {
            CTrackData NewTrack = GetCurrentTrack();

            // A title change can reach this handler before the title notification does. The
            // new-track handling runs first, so the fields below then match a freshly reset track.
            if (CurTrack.TrackName != NewTrack.TrackName)
            {
                // track has changed, handle this later
                CurrentTitle_Changed(sender, null);
            }

            CurTrack.TrackName = NewTrack.TrackName;
            CurTrack.ArtistName = NewTrack.ArtistName;
            CurTrack.AlbumName = NewTrack.AlbumName;
            CurTrack.TrackLength = NewTrack.TrackLength;
            // The start time is recomputed on every position report by subtracting the
            // timer-counted seconds from now. It uses CurTrack.iElapsed, not the registry
            // position.
            CurTrack.TrackPlayed = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, CurTrack.iElapsed, 0));

            if (!CurTrack.bHasBeenScrobbled)
            {
                if (NewTrack.iElapsed != iLastPosition)
                {
                    iLastPosition = NewTrack.iElapsed;

                    // the track has NOT changed, enable progress timer
                    bTrackPositionChanged = true;
                    if (!TrackProgressTimer.Enabled) TrackProgressTimer.Enabled = true;
                }
            }

            // see if track has changed or finished playing
            // first get new position, timer might have increased it
            int iNewPosition = NewTrack.iElapsed;
            // Fires a new-track notice when the title differs from sLastTrack, or, once iElapsed
            // is above zero, when the position is judged to be at the start of the track. In the
            // normal mode that means TrackLength minus the position is at least TrackLength - 1,
            // i.e. the position is at most 1. In bWrongWmpTimeMode it means the position is within
            // 1 of TrackLength. Both tests use the registry position as read, not the
            // timer-advanced iElapsed.
            if ((sLastTrack != CurTrack.TrackName) | ((!bWrongWmpTimeMode && (CurTrack.TrackLength - iNewPosition) >= CurTrack.TrackLength - 1) | (bWrongWmpTimeMode && (CurTrack.TrackLength - iNewPosition) <= 1)) & (CurTrack.iElapsed > 0))
            {
                // last track, be sure to send this because of timing issues
                CurrentTitle_Changed(this, null);
                sLastTrack = CurTrack.TrackName;
            }
            // else continue to let timer handle increasing position
        }

        private void CurrentTitle_Changed(object sender, ChangeEventArgs args)
        {
            // track has changed, save track and start time, and emit signal to tell pocket scrobbler about it
            CTrackData NewTrack = GetCurrentTrack();

            if (CurTrack.TrackName != NewTrack.TrackName)
            {
                CurTrack.TrackName = NewTrack.TrackName;
                CurTrack.ArtistName = NewTrack.ArtistName;
                CurTrack.AlbumName = NewTrack.AlbumName;
                CurTrack.TrackLength = NewTrack.TrackLength;
                // The elapsed count restarts at zero only here, so time counted for the previous
                // title never carries into the new one, nor into its start time.
                CurTrack.iElapsed = 0;
                CurTrack.TrackPlayed = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, CurTrack.iElapsed, 0));
                CurTrack.bHasBeenScrobbled = false;
                sLastTrack = CurTrack.TrackName;

                iLastPosition = NewTrack.iElapsed;

                // The timer is enabled only for a track that is fully valid for scrobbling, and it
                // is re-evaluated on each title change.
                TrackProgressTimer.Enabled = (CurrentTrack.ValidForScrobbling == TrackDataValidity.VALID);
                bTrackPositionChanged = true;
                // The position and the duration are read from the same registry key. The mode flag
                // is set when the position plus 2000 exceeds the duration times 1000. Example:
                // with a duration of 240, the flag is set for a position above 238000. The flag is
                // fixed for the rest of the track.
                bWrongWmpTimeMode = (NewTrack.iElapsed + 2000> CurTrack.TrackLength * 1000);
                if (this.OnNewTrack != null) OnNewTrack(this, args);
            }
        }

        #endregion

        #region Get track info

        protected CTrackData GetCurrentTrack()
        {
            // get track info from registry
            CTrackData ThisTrack = new CTrackData();
            RegistryKey r = null;
            int iElapsed = 0;
            try
            {
                string sKey = GetAudioManagerKey();
                if (sKey != "")
                {
                    // The full key from GetAudioManagerKey starts with the hive name, and
                    // OpenSubKey on LocalMachine needs a path relative to that hive.
                    r = Registry.LocalMachine.OpenSubKey(sKey.Replace(@"HKEY_LOCAL_MACHINE\", ""));
                    if (r != null)
                    {
                        ThisTrack.TrackName = (string)r.GetValue("title");
                        ThisTrack.ArtistName = (string)r.GetValue("artist");
                        ThisTrack.AlbumName = (string)r.GetValue("album");
                        ThisTrack.TrackLength = (int)r.GetValue("duration");
                        ThisTrack.iElapsed = (int)r.GetValue("position");
                        // The local iElapsed is never set from the registry, so this time is
                        // always the current time.
                        ThisTrack.TrackPlayed = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, iElapsed, 0));

                    }
                }
            }
            catch 
            {
                ThisTrack.AlbumName = ThisTrack.ArtistName = ThisTrack.TrackName = "";
                ThisTrack.TrackLength = iElapsed = -1;
                ThisTrack.TrackPlayed = DateTime.MinValue;
            }
            finally
            {
                if (r != null) r.Close();
            }
            return ThisTrack;
        }

       public CTrackData CurrentTrack 
        {
            get 
            {
                return CurTrack;
            }
        }

        #endregion

        public IMediaPlayerPluginHost Host
        {
            get
            {
                return m_Host;
            }
            set
            {
                m_Host = value;
            }
        }

        private IMediaPlayerPluginHost m_Host;

        #region IDisposable Members

        /// <summary>
        /// Every step is wrapped in try/catch because the watchers are null when Initialize found
        /// no key. The first failure skips the remaining cleanup, including the timer.
        /// </summary>
        void IDisposable.Dispose()
        {
            try
            {
                CurrentTitle.Changed -= new ChangeEventHandler(CurrentTitle_Changed);
                CurrentTitle.Dispose();
                CurrentTitle = null;
                CurrentTrackPosition.Changed -= new ChangeEventHandler(CurrentTrackPosition_Changed);
                CurrentTrackPosition.Dispose();
                CurrentTrackPosition = null;
                TrackProgressTimer.Tick -= new EventHandler(TrackProgressTimer_Tick);
                TrackProgressTimer.Dispose();
                TrackProgressTimer = null;
            }
            catch {}
        }

        #endregion

        #endregion
    }
}
