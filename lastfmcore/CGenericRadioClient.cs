/*
 * Defines the kinds of radio station and the contract a radio client implements. GenerateRadio
 * configures a station and StartRadio begins it; its object parameter matches a thread-pool
 * callback signature. Events then report progress, failures, new tracks, continuing and closing.
 */
using System;
using System.Net;

namespace lastfmcore
{
	public enum RadioTypes
	{
		rtTag,
		rtGroup,
		rtNeighbours,
		rtRecommended,
		rtSimiliar,
		rtUser,
		rtLoved,
		rtPlaylist,
		rtUsertag
	}


	public interface IRadio : IDisposable
	{
		CRadioTrackData CurrentTrack { get; }
		void GenerateRadio(RadioTypes RadioType, string sRadioParam1, int iBufThreshold, string sUsername, string sPassword);
		void StartRadio(object state);
		/// <summary>
		/// This overload takes a second station parameter for radio types that need two values.
		/// </summary>
		void GenerateRadio(RadioTypes RadioType, string sRadioParam1, string sRadioParam2, int iBufThreshold, string sUsername, string sPassword);
		WebProxy Proxy { get; set;}
		bool bIsRunning { get;}
		string sStationName { get; }
		event EventHandler OnContinuing;
		event LogEvent OnFailure;
		event LogEvent OnProgress;
		event MediaPlayerNewTrack OnNewRadioTrack;
		event MediaPlayerProgress OnRadioProgress;
		event EventHandler OnClosing;
		void Close();
		void Skip();

		void TurnUp();
		void TurnDown();
	}
}
