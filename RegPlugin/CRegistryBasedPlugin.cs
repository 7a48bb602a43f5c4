/*
 * Polls the media player state that Windows Mobile keeps in the registry once a second and turns
 * it into track events for the plugin host. Initialize starts a Windows Forms timer. On each tick,
 * the handler reads a fresh CTrackData through GetCurrentTrack and compares it with the previous
 * tick's track. It raises OnNewTrack when a track starts or restarts, or OnPlaying while play time
 * advances. GetCurrentTrack also stores the player's elapsed seconds in iTotalElapsed, which the
 * tick handler reads right after the call, so an override must keep that field current.
 */
using System;
using lastfmcore;

namespace RegPlugin
{



    public class CRegistryBasedPlugin: IMediaPlayerPlugin, IDisposable
	{
		#region Implementation of IMediaPlayerPlugin

		private System.Windows.Forms.Timer TrackProgressTimer = new System.Windows.Forms.Timer();
		public IMediaPlayerPluginHost Host
		{
			get	{ return PluginHost; }
			set	{ PluginHost = value; }
		}

	    private IMediaPlayerPluginHost PluginHost;
		/// <summary>
		/// Set on each new track when the player's elapsed reading was within 5 s of the track
		/// length, meaning elapsed counts down; it switches which restart test the tick handler
		/// uses.
		/// </summary>
		private bool bWrongWmpTimeMode = false;
		private CTrackData CurTrack = new CTrackData();
		private CTrackData LastTrack;
		/// <summary>
		/// Player's elapsed time in whole seconds, written by GetCurrentTrack as a side effect.
		/// </summary>
		protected int iTotalElapsed = 0;
		/// <summary>
		/// Last iTotalElapsed value for which iElapsed was advanced; an unchanged reading means
		/// playback did not move, so no second is counted.
		/// </summary>
		private int iLastTotalElpased = 0;

		#region Properties
		public virtual bool bHidePlugin
		{
			get { return false; }
		}
		public virtual string sName
		{
			get	{ return "Compatibility interface"; }
		}
		public virtual string sDescription
		{
			get	{ return "An alternative to native SNAPI support for devices running Windows Mobile 2003 and earlier"; }
		}
		public virtual string sAuthor
		{
			get { return "Pocket Scrobbler contributors"; }
		}
		public virtual string sVersion
		{
			get { return "1.1" ; }
		}
		public virtual string sComaptibleWith
		{
			get	{ return "all media player using SNAPI on Windows Mobile 2003 or earlier"; }
		}
		public virtual bool bSupportsPersistentNotifications
		{
			get	{ return false; }
		}
		#endregion
		#region Events

		public event MediaPlayerNewTrack OnNewTrack;

		public event MediaPlayerProgress OnPlaying;
		#endregion

		#region Methods
		public virtual void Initialize()
		{
		    TrackProgressTimer.Interval = 1000;
	        TrackProgressTimer.Tick += new System.EventHandler(TrackProgressTimer_Tick);
			// Each call adds another Tick handler, so calling Initialize twice would process every
			// tick twice.
			TrackProgressTimer.Enabled = true;
		}

        private void TrackProgressTimer_Tick(object sender, EventArgs args)
        {
            LastTrack = CurTrack == null ? new CTrackData() : CurTrack;
            CurTrack = GetCurrentTrack();

            if (CurTrack != null)
            {
                // A new track is the title changing, or playback sitting at its start: elapsed of
                // 0 or 1 s normally, or at most 1 s left when the player reports time in reverse.
                // Because && binds tighter than ||, the iElapsed check applies only to the restart
                // tests, not to the title test. It reads the seconds counted so far, which the
                // previous tick holds: a restart is a track that had played going back to its start.
                if (LastTrack.TrackName != CurTrack.TrackName || ((!bWrongWmpTimeMode && CurTrack.TrackLength - iTotalElapsed >= (CurTrack.TrackLength - 1)) || (bWrongWmpTimeMode && CurTrack.TrackLength - iTotalElapsed <= 1)) && LastTrack.iElapsed > 0)
                {
                    CurTrack.iElapsed = 0;
                    // CurTrack.iElapsed was just set to 0, so the start time works out to the
                    // current time.
                    CurTrack.TrackPlayed = DateTime.Now.Subtract(new System.TimeSpan(0, 0, 0, CurrentTrack.iElapsed, 0));
                    CurTrack.bHasBeenScrobbled = false;
                    // Example: a length of 200 s and a reading of 198 s gives 203 > 200, so later
                    // ticks treat the reading as counting down; a reading of 0 gives 5 > 200,
                    // which is false.
                    bWrongWmpTimeMode = (iTotalElapsed + 5) > CurrentTrack.TrackLength;

                    if (OnNewTrack != null)
                        OnNewTrack(this, args);
                }
                else
                {
                    // GetCurrentTrack returns a new object each tick, so the scrobbled flag and
                    // counted seconds must be carried over from the previous one.
                    CurTrack.bHasBeenScrobbled = LastTrack.bHasBeenScrobbled;
                    CurTrack.iElapsed = LastTrack.iElapsed;

                    if (!CurTrack.bHasBeenScrobbled &&
                        CurTrack.ValidForScrobbling == TrackDataValidity.VALID && !CurTrack.IsEmpty &&
                        iTotalElapsed != iLastTotalElpased)
                    {
                        // Counts one second per tick in which the player's elapsed reading moved,
                        // so paused time is not counted.
                        CurTrack.iElapsed = LastTrack.iElapsed + 1;
                        iLastTotalElpased = iTotalElapsed;

                        if (OnPlaying != null)
                            OnPlaying(this, args);
                    }
                }
            }
        }

	    protected virtual CTrackData GetCurrentTrack()
	    {
            CTrackData track = new CTrackData();

            Microsoft.Win32.RegistryKey key = null;
            try
            {
                // If the key is absent, OpenSubKey returns null and the next line throws. The
                // empty catch then returns the track with only the fields filled so far, and
                // iTotalElapsed keeps its previous value.
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"System\State\MediaPlayer");
                track.TrackName = (string)key.GetValue(@"Title");
                track.ArtistName = (string)key.GetValue(@"WM/OriginalArtist");
                track.AlbumName = (string)key.GetValue(@"WM/AlbumTitle");
                // The registry values are in milliseconds; for example, 215000 becomes 215 s, with
                // fractions truncated.
                track.TrackLength = (int)key.GetValue(@"TotalDuration") / 1000;
                iTotalElapsed = (int)key.GetValue(@"Elapsed") / 1000;
                track.TrackPlayed = DateTime.Now.Subtract(new System.TimeSpan(0, 0, 0, iTotalElapsed, 0));
            }
            catch
            {
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            return track;
	    }
				
		public CTrackData CurrentTrack
		{
			get { return CurTrack; }			
		}

		public bool bRequiresWM5
		{
			get	{ return false; }
		}

		#endregion

	    #region Implementation of IDisposable

        void IDisposable.Dispose()
        {
            TrackProgressTimer.Tick -= new System.EventHandler(TrackProgressTimer_Tick);
            TrackProgressTimer.Dispose();
            // With the field null, Initialize cannot be used again after disposal.
            TrackProgressTimer = null;
        }

        #endregion
        #endregion
    }
}
