using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Web;

namespace lastfmcore
{
	/// <summary>
	/// Interface to the Last.Fm Audioscrobbler protocol version 1.2.
	/// Implements scrobbling submitted in batches.
	/// </summary>
	public class CAudioscrobblerRequest
	{
		/// <summary>
		/// the proxy settings to be used in all web requests of this instance.
		/// </summary>
		public System.Net.WebProxy Proxy = new System.Net.WebProxy();

		/// <summary>
		/// Session data is filled only by a successful handshake; Handshake first resets all three
		/// to null, so after a failed handshake they stay null.
		/// </summary>
		private string sSessionId = "";
		private string sNowPlayingUrl = "";
		private string sSubmissionUrl = "";
		/// <summary>
		/// Set once a handshake succeeds and cleared by a BADSESSION reply, so the next request
		/// handshakes again.
		/// </summary>
		private bool bHandshakeSuccessful;

		#region Events

		/// <summary>
		/// Triggered by the application to notify the user of the progress.
		/// </summary>
		public event LogEvent OnProgress;

		/// <summary>
		/// Raise an event to send a user information to the app to then display in a user interface
		/// </summary>
		/// <param name="sText">the text information</param>
		private void RaiseEvent(string sText, EVerbosity Verbosity, EEventType EventType)
		{
			// With no subscriber attached, progress and error messages are silently dropped.
			if (OnProgress != null)
				OnProgress(this, new LogEventArgs(sText, Verbosity, EventType));
		}

		#endregion Events

		#region Communication

		/// <summary>
		/// sends a request to a given URL and tries to get a response.
		/// </summary>
		/// <param name="sUrl">the URL to send the request to.</param>
		/// <param name="sData">the data to post to the server.</param>
		/// <param name="sServerResponse">the response by the server if the request was successful.</param>
		/// <returns>true on success, false on failure</returns>
		private bool Send(string sUrl, string sData, out string sServerResponse)
		{
			bool r = false;
			WebResponse WebResp = null;
			Stream ResponseStream = null;
			StreamReader Reader = null;
			sServerResponse = null;

			try
			{
				UTF8Encoding encoding = new UTF8Encoding();
				byte[] body = encoding.GetBytes(sData);

				HttpWebRequest WebReq = (HttpWebRequest)HttpWebRequest.Create(sUrl);
				WebReq.Proxy = Proxy;
				// Process-wide setting: turning off "Expect: 100-continue" affects every request
				// in the application, not just this one.
				ServicePointManager.Expect100Continue = false;

				WebReq.Method = "POST";
				WebReq.ContentType = "application/x-www-form-urlencoded";
				WebReq.ContentLength = body.Length;
				WebReq.SendChunked = false;

				using (Stream stream = WebReq.GetRequestStream())
				{
					// NowPlaying and handshake send an empty body with their parameters in the
					// URL, so nothing is written for them.
					if (body.Length > 0)
					{
						stream.Write(body, 0, body.Length);
					}
					stream.Close();
				}

				WebResp = WebReq.GetResponse();

				ResponseStream = WebResp.GetResponseStream();
				Reader = new StreamReader(ResponseStream);
				sServerResponse = Reader.ReadToEnd();

				r = true;
			}
			catch (Exception e)
			{
				RaiseEvent("Network error on connecting. Please check your internet connection.",
					EVerbosity.Default, EEventType.Error);
				RaiseEvent("Network error in Lastfm.AudioscrobblerRequest.Send(): " + e.Message,
					EVerbosity.Verbose, EEventType.Error);
			}
			finally
			{
				// Closed in reverse order of opening; each may be null if an exception came before
				// it was created.
				if (Reader != null)
					Reader.Close();
				if (ResponseStream != null)
					ResponseStream.Close();
				if (WebResp != null)
					WebResp.Close();
				WebResp = null;
				Reader = null;
				ResponseStream = null;
			}

			return r;
		}

		#endregion Communication

		#region Music Information Exchange

		/// <summary>
		/// informs Last.Fm that the given track is playing now.
		/// </summary>
		/// <param name="track">the track that is playing now.</param>
		public void SendNowPlaying(IAudioscrobblerTrack track)
		{
			try
			{
				if (!bHandshakeSuccessful)
				{
					bHandshakeSuccessful = Handshake(GetUser(), GetPassword());
				}

				if (bHandshakeSuccessful)
				{
					// The parameters go into the query string of the NowPlaying URL while the POST
					// body stays empty.
					string sPOSTcommand = "?s=" + HttpUtility.UrlEncode(sSessionId);
					sPOSTcommand += "&a=" + HttpUtility.UrlEncode(track.ArtistName);
					sPOSTcommand += "&t=" + HttpUtility.UrlEncode(track.TrackName);
					sPOSTcommand += "&b=" + HttpUtility.UrlEncode(track.AlbumName);
					sPOSTcommand += "&l=" + HttpUtility.UrlEncode(track.TrackLength.ToString());
					// Track number and MusicBrainz id are sent as empty values.
					sPOSTcommand += "&n=";
					sPOSTcommand += "&m=";

					string sServerResponse = "";
					bool r = Send(sNowPlayingUrl + sPOSTcommand, "", out sServerResponse);

					if (r)
					{
						// Newlines become separators so the first token is the status line; "OK\n"
						// splits into "OK" and "".
						sServerResponse = sServerResponse.Replace("\n", ";");
						string[] returnstring = sServerResponse.Split(';');
						// Only failures are reported; a successful NowPlaying raises no event.
						if (returnstring.Length > 0 && returnstring[0] != "OK")
						{
							string sResponse = TranslateServerResponse(returnstring[0]);
							if (returnstring[0].Trim() == "BADSESSION")
								bHandshakeSuccessful = false;
							RaiseEvent("Server error on NowPlaying. " + sResponse,
								EVerbosity.Verbose, EEventType.Error);
						}
					}
				}
			}
			catch (Exception e)
			{
				RaiseEvent("Network error on sending NowPlaying.",
					EVerbosity.Verbose, EEventType.Error);
				RaiseEvent("Network error in Lastfm.AudioscrobblerRequest.Handshake(): " + e.Message,
					EVerbosity.Verbose, EEventType.Error);
			}
		}

		/// <summary>
		/// Gets the password for scrobbling.
		/// </summary>
		/// <returns>password</returns>
		private string GetPassword()
		{
			CSettings settings = new CSettings();
			return settings.GetOption("password");
		}

		/// <summary>
		/// Gets the username for scrobbling.
		/// </summary>
		/// <returns>username</returns>
		private string GetUser()
		{
			CSettings settings = new CSettings();
			return settings.GetOption("username");
		}

		/// <summary>
		/// makes the standard handshake with Last.Fm.
		/// </summary>
		/// <param name="sUser">username</param>
		/// <param name="sPassword">password</param>
		/// <returns>true on success, false on failure</returns>
		private bool Handshake(string sUser, string sPassword)
		{
			// Clearing first means a failed handshake leaves no session from an earlier one.
			sSubmissionUrl = sNowPlayingUrl = sSessionId = null;
			bool request, handshakeok;
			request = handshakeok = false;

			// Throws if the stored option is null, since Trim is called on it.
			if (sUser.Trim().Length == 0 || sPassword.Trim().Length == 0)
			{
				RaiseEvent("Scrobbling requires that you enter your account data first. Tap 'Menu > Enter account data' and try again.", EVerbosity.Default, EEventType.Error);
			}
			else
			{
				try
				{
					string sUrl = "http://post.audioscrobbler.com/";

					long lTime = CTools.GetUnixTime();

					// Username is appended without URL encoding, unlike the fields in later
					// requests.
					string sGetCommand = "?hs=true&p=1.2.1";
					sGetCommand += "&c=lmm&v=0.1";
					sGetCommand += "&u=" + sUser;
					sGetCommand += "&t=" + lTime;
					// Token is the MD5 of password plus timestamp, e.g. password "x" at time
					// 1200000000 hashes "x1200000000".
					sGetCommand += "&a=" + CTools.CalculateMD5(sPassword + lTime);

					string sServerResponse = "";
					request = Send(sUrl + sGetCommand, "", out sServerResponse);

					if (request)
					{
						sServerResponse = sServerResponse.Replace("\n", ";");
						string[] returnstring = sServerResponse.Split(';');
						if (returnstring.Length > 0)
						{
							// A successful reply needs four lines: status, session id, NowPlaying
							// URL and submission URL.
							if (returnstring[0] == "OK" && returnstring.Length >= 4)
							{
								sSessionId = returnstring[1];
								sNowPlayingUrl = returnstring[2];
								sSubmissionUrl = returnstring[3];

								handshakeok = true;
								RaiseEvent("Handshake successful.",
									EVerbosity.Default, EEventType.Info);
							}
							else
							{
								string sResponse = TranslateServerResponse(returnstring[0]);
								RaiseEvent("Server error on handshake. " + sResponse,
									EVerbosity.Default, EEventType.Error);
								handshakeok = false;
							}
						}
						else
						{
							// Not reached in practice: Split always returns at least one element,
							// so Length is never 0.
							RaiseEvent("Unknown server error on handshake. ",
									EVerbosity.Default, EEventType.Error);
							handshakeok = false;
						}
					}
				}
				catch (Exception e)
				{
					RaiseEvent("Network error on handshake.", 
						EVerbosity.Default, EEventType.Error);
					RaiseEvent("Network error in Lastfm.AudioscrobblerRequest.Handshake(): " + e.Message,
						EVerbosity.Verbose, EEventType.Error);
				}
			}

			return handshakeok;
		}

		/// <summary>
		/// Translates the server response to a human readable format.
		/// </summary>
		/// <param name="sServerResponse"></param>
		/// <returns></returns>
		private string TranslateServerResponse(string sServerResponse)
		{
			string sReturn = "";
			string sResponse = sServerResponse.Trim();

			//problem: if sResponse is in the form of "FAILED 2nd-submission", which it is if the
			//track has already been scrobbled. thus the following lines.
			if (sResponse.IndexOf("FAILED") > -1)
				sResponse = "FAILED";

			switch (sResponse)
			{
				case "BANNED":
					sReturn = "This version of Pocket Scrobbler is no longer allowed to access the servers. Please upgrade the application.";
					break;
				case "BADAUTH":
					sReturn = "The server did not accept your username and/or password.";
					break;
				case "BADTIME":
					sReturn = "According to the server, the time set on your device is not close enough to the current time. Please check date, time and timezone in the settings of your device.";
					break;
				case "FAILED":
					sReturn = "The request failed and the server returned '" + sServerResponse + "'.";
					break;
				case "BADSESSION":
					sReturn = "The Session ID sent was somehow invalid, possibly because another client has performed a handshake for this user. Please try again.";
					break;
				default:
					sReturn = "An unknown problem occured. The server returned: " + sServerResponse;
					break;
			}

			return sReturn;
		}

		/// <summary>
		/// submits a batch of tracks to Last.Fm.
		/// </summary>
		/// <param name="tracks">a set of tracks.</param>
		/// <returns>
		/// true, if the submission was successful,
		/// false, if the submission was not successful.
		/// </returns>
		public bool SubmitTrack(IList<IAudioscrobblerTrack> tracks)
		{
			bool r = false;

			// Accepts 1 to 49 tracks; an empty batch or one of 50 or more is rejected without a
			// network call.
			if (tracks.Count < 50 && tracks.Count > 0)
			{
				if (!bHandshakeSuccessful)
				{
					bHandshakeSuccessful = Handshake(GetUser(), GetPassword());
				}

				if (bHandshakeSuccessful)
				{
					string sData = "";

					int i = 0;
					for (i = 0; i < tracks.Count; i++)
					{
						// Each track gets its zero-based index, giving fields like a[0], t[0],
						// a[1] in the body.
						sData += ProcessTrack(tracks[i], i);
					}

					// The session id goes first, so the body reads "s=...&a[0]=...".
					sData = "s=" + sSessionId + sData;

					string sServerResponse = "";
					bool bRequest = Send(sSubmissionUrl, sData, out sServerResponse);

					if (bRequest)
					{
						sServerResponse = sServerResponse.Replace("\n", ";");
						string[] returnstring = sServerResponse.Split(';');

						// Always true, since Split returns at least one element; the else branch
						// is not reached.
						if (returnstring.Length > 0)
						{
							// The Length check is always true once Length > 0 holds above.
							if (returnstring[0] == "OK" && returnstring.Length >= 1)
							{
								r = true;
							}
							else
							{
								r = false;
								string sResponse = TranslateServerResponse(returnstring[0]);
								if (returnstring[0].Trim() == "BADSESSION")
									bHandshakeSuccessful = false;

								RaiseEvent("Server error on submission. " + sResponse,
									EVerbosity.Default, EEventType.Error);
								// The session id is masked before the body is put into the debug
								// log.
								RaiseEvent("Server error on submission. sUrl = " + sSubmissionUrl + "; sData = " + sData.Replace("s=" + sSessionId, "s=***"),
									EVerbosity.Debugging, EEventType.Error);
							}
						}
						else
						{
							RaiseEvent("Submission appears to be successful, but there's been no response by the server.",
								EVerbosity.Default, EEventType.Error);
							r = false;
						}
					}
				}
			}
			else
			{
				RaiseEvent("Submission was started but an invalid number of tracks was provided. tracks.Count: " + tracks.Count.ToString(),
					EVerbosity.Default, EEventType.Error);
				r = false;
			}

			return r;
		}

		#endregion Music Information Exchange


		/// <summary>
		/// Processes a track to submit it.
		/// </summary>
		/// <param name="track">the track to submit</param>
		/// <param name="i">the number of the track. used to build the POST command</param>
		/// <returns>the track appended for the next POST command</returns>
		private string ProcessTrack(IAudioscrobblerTrack track, int i)
		{
			// Fixed fields: o=P marks the source, r and n are left empty. The length is inserted
			// unencoded because it is numeric.
			string req = "&a[{0}]={1}&t[{0}]={2}&b[{0}]={3}&m[{0}]={4}&l[{0}]={5}&i[{0}]={6}&o[{0}]=P&r[{0}]=&n[{0}]=";
			return String.Format(req, i
				, HttpUtility.UrlEncode(track.ArtistName)
				, HttpUtility.UrlEncode(track.TrackName)
				, HttpUtility.UrlEncode(track.AlbumName)
				, HttpUtility.UrlEncode(track.MusicBrainzID)
				, track.TrackLength
				, HttpUtility.UrlEncode(CTools.GetUnixTime(track.TrackPlayed).ToString())
			);
		}
	}
}
