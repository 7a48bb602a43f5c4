	using System;

	namespace lastfmcore
	{
		/// <summary>
		/// A media player plugin is given a host for logging and reports track changes and progress
		/// through its events.
		/// </summary>
		public interface IMediaPlayerPlugin : IDisposable
		{
			IMediaPlayerPluginHost Host
			{
				get; set;
			}

			bool bHidePlugin
			{
				get;
			}
			//the following are used to the plugin manager
			string sName {
				get;
			}
			string sDescription
			{
				get;
			}
			string sAuthor
			{
				get;
			}
			string sVersion
			{
				get;
			}
			bool bRequiresWM5
			{
				get;
			}
			string sComaptibleWith
			{
				get;
			}
			//this is used to determine if the player supports persistent
			//notifications
			bool bSupportsPersistentNotifications
			{
				get;
			}
			CTrackData CurrentTrack
			{
				get;
			}
			event MediaPlayerNewTrack OnNewTrack;
			event MediaPlayerProgress OnPlaying;
			void Initialize();



		}
	}
