using System;
using System.Xml;
using System.Net;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Audioscrobbler;

namespace last.fm_Mobile
{
	/// <summary>
	/// A playlist entry extended with its stream URL, local file path and the flags set by the
	/// download worker and by CleanUp.
	/// </summary>
	public class CRadioTrackData : lastfmcore.CTrackData
	{
		public string sURL = "";
		public bool bDownloadCompleted;
		/// <summary>
		/// Chosen by GenerateUniqueFilename under the temp folder; DownloadFile writes here and
		/// CleanUp deletes it.
		/// </summary>
		public string sLocalFilename = "";
		/// <summary>
		/// Set by CleanUp for every entry ahead of the track currently playing.
		/// </summary>
		public bool bPlayedCompletely;
		public bool bDownloadFailed;
	}


	/// <summary>
	/// Holds playback position state; Reset clears the threshold, position, track and
	/// last-threshold flag but leaves the other three flags as they are.
	/// </summary>
	internal class CRadioStatus
	{
		public int iLastThresholdNumber;
		public double iLastPosition = (double)0;
		public CRadioTrackData RadioTrack=null;
		public bool bCurrentlyReAdjustingRadio;
		public bool bUpdatingBackupPlayer=false;
		public bool bReachedLastThreshold=false;
		public bool bSafeMode;

		internal void Reset()
		{
			this.iLastThresholdNumber = 0;
			this.iLastPosition = (double)0;
			this.RadioTrack=null;
			this.bReachedLastThreshold = false;
		}

	}

	/// <summary>
	/// Progress report: percent done, KB read so far, average KB/s since the start, and the track
	/// being fetched.
	/// </summary>
	public class BufferingEventArgs : EventArgs
	{
		int iPercentage;
		int iKBSize;
		int iBandwidth;
		CRadioTrackData RTrack=null;

		public BufferingEventArgs(int iPercent, int iKB, int iSpeed, CRadioTrackData Track)
		{
			iPercentage = iPercent;
			iKBSize = iKB;
			iBandwidth=iSpeed;
			RTrack=Track;
		}

		public int iPercent
		{
			get
			{
				return iPercentage;
			}
		}

		public int iFileSize
		{
			get
			{
				return iKBSize;
			}
		}

		public int iSpeed
		{
			get
			{
				return iBandwidth;
			}
		}

		public CRadioTrackData DownloadTrack
		{
			get
			{
				return RTrack;
			}
		}
	}

	/// <summary>
	/// Wraps the track whose download has just completed.
	/// </summary>
	public class FinishEventArgs : EventArgs
	{
		CRadioTrackData Track;

		public FinishEventArgs(CRadioTrackData TrackData)
		{
			Track=TrackData;
		}

		public CRadioTrackData TrackData
		{
			get
			{
				return Track;
			}
		}
	}

	/// <summary>
	/// Pairs a WebRequest with the track it fetches.
	/// </summary>
	public class RequestState 
	{
		public RequestState(WebRequest Req, CRadioTrackData RadioTrack) 
		{
			request = Req;
			Track=RadioTrack;
		}
		
		public WebRequest request;
		public CRadioTrackData Track=null;
	}
	
	/// <summary>
	/// One instance is reused for every download: RadioTrack is set first, then DownloadFile runs
	/// on a new Thread. bCancel is set from outside to end the read loop.
	/// </summary>
	internal class CRadioDownloadThread
	{
		public CRadioTrackData RadioTrack;
		public bool bCancel;
		public event BufferingRadioEvent OnBuffering;
		public event FinishDownloadEvent OnFinish;
		public event AudioscrobbleRequestEvent OnFailure;

		internal void DownloadFile()
		{
			// A cancel requested before this point is discarded, so each run starts uncancelled.
			this.bCancel=false;
			WebResponse Response=null;
			FileStream oWrite=null;

			try 
			{
				if (RadioTrack != null) 
				{
					WebRequest req = WebRequest.Create(RadioTrack.sURL);
					Response = req.GetResponse();

					// A response with unknown or zero length (-1 or 0) writes nothing and raises
					// neither OnFinish nor OnFailure.
					if (Response.ContentLength > 0) 
					{
						byte[] data = new byte[32768];
						Stream s = Response.GetResponseStream();

						// Delete if exists; necessary for retry
						if (File.Exists(RadioTrack.sLocalFilename)) File.Delete(RadioTrack.sLocalFilename);
						oWrite=new FileStream(RadioTrack.sLocalFilename,FileMode.CreateNew);

						int iRead = s.Read(data, 0, data.Length);
						int iTotalRead=0;
						int iPercent=0;
						int iLastPercent=0;
						int iKBPerSecond=0;
						DateTime dStart=DateTime.Now	;
						TimeSpan tsDif=TimeSpan.Zero;
						while (iRead > 0 && !this.bCancel) 
						{
							oWrite.Write(data, 0, iRead);
							iTotalRead+=iRead;

							// Integer percent of bytes received, e.g. 1,638,400 of 4,096,000 bytes
							// gives 40.
							iPercent=(iTotalRead*100) / (int)Response.ContentLength;

							if (this.OnBuffering != null) 
							{
								tsDif=DateTime.Now.Subtract(dStart);
								// Average rate over the whole download so far, e.g. 1,048,576
								// bytes after 8 s gives 128 KB/s.
								if (tsDif.TotalSeconds > 0) iKBPerSecond=(int) (iTotalRead/tsDif.TotalSeconds / (double)1024) ;
								if (!this.bCancel) this.OnBuffering(this, new BufferingEventArgs(iPercent, iTotalRead / 1024, iKBPerSecond, this.RadioTrack) );
								iLastPercent=iPercent;
							}

							System.Threading.Thread.Sleep(20);
							iRead = s.Read(data, 0, data.Length);
						}
						oWrite.Flush();

						// Sends a closing 100 percent report unless the loop already reported 100.
						if ( (this.OnBuffering != null) && (iLastPercent < 100) && !this.bCancel) 
						{
							this.OnBuffering(this, new BufferingEventArgs(100, iTotalRead / 1024, iKBPerSecond, this.RadioTrack) );
						}

						// A cancelled download raises no finish event; the partly written file is
						// left in place.
						if ( (this.OnFinish != null) && !this.bCancel)
						{
							this.OnFinish(this, new FinishEventArgs(this.RadioTrack));
						}
						this.bCancel=false;
					}
				}
			} 
			catch (Exception e) 
			{
				// Abort from CancelDownload surfaces as ThreadAbortException and is not reported;
				// any other exception, such as a failed GetResponse, goes to OnFailure as a
				// network error.
				if ( !(e is System.Threading.ThreadAbortException) && this.OnFailure != null) 
				{
					this.OnFailure(this, new Audioscrobbler.AudioScrobblerEventArgs(e.Message, EventTypes.NetworkError));
				}
			}
			finally
			{
				if (Response != null) Response.Close();
				if (oWrite != null) oWrite.Close();
			}
		}
	}

	/// <summary>
	/// Drives one radio session. InitializeRadio sets the station and credentials and starts the
	/// first track, and NextTrack advances afterwards.
	/// </summary>
	public class CRadioServer
	{
		/// <summary>
		/// Entries from every playlist fetched in this session, indexed by iCurrentTrack; StopRadio
		/// empties it.
		/// </summary>
		public ArrayList RadioTracks = new ArrayList();
		/// <summary>
		/// -1 before the first track; GetTrack increments it before use.
		/// </summary>
		private int iCurrentTrack=-1;
		private string sSession="";
		private string sBaseURL="";
		private string sBasePath="";
		internal string sFriendlyName="";
		public string sUsername="";
		public string sPassword="";
		/// <summary>
		/// The single download worker; its events are wired in the constructor.
		/// </summary>
		private CRadioDownloadThread DownloadThread = new CRadioDownloadThread();
		/// <summary>
		/// Set while GetTrack runs, so a reentrant call throws instead of skipping a track.
		/// </summary>
		private bool bPreparingNextTrack=false;
		public bool bIsRunning = false;
		public bool bIsDownloading=false;

		private Thread threadcontroller;
		/// <summary>
		/// Consecutive failures; the fifth ends the retries and a completed download resets it to
		/// zero.
		/// </summary>
		private int iDownloadFailures;

		private CRadioServer.RadioTypes CurRadioType=CRadioServer.RadioTypes.Artist;
		private string sRadioParam1="";
		private string sRadioParam2="";

		/// <summary>
		/// Windows CE native call, used for the free space on the temp folder's volume.
		/// </summary>
		[DllImport("coredll.dll")] 
		static extern int GetDiskFreeSpaceEx(string drive, 
			ref ulong FreeBytesAvailableToCaller, 
			ref ulong TotalNumberOfBytes, 
			ref ulong TotalNumberOfFreeBytes); 

		/// Events
		public event AudiscrobbleRequestEvent OnProgress;

		private void RaiseProgressEvent(string sText, EventTypes Type)
		{
			if (this.OnProgress != null)
			{
				this.OnProgress(this, new AudioScrobblerEventArgs(sText, Type));
			}
		}

		public event BufferingRadioEvent OnBuffering;
		public event FinishDownloadEvent OnFinish;
		public event AudiscrobbleRequestEvent OnFailure;
		/// Events


		public CRadioServer()
		{
			DownloadThread.OnBuffering +=new BufferingRadioEvent(DownloadThread_OnBuffering);
			DownloadThread.OnFinish +=new FinishDownloadEvent(DownloadThread_OnFinish);
			DownloadThread.OnFailure +=new AudioscrobbleRequestEvent(DownloadThread_OnFailure);
		}

		public enum RadioTypes
		{
			User=0,
			Artist=1,
			Similarartists=2,
			Globaltag=3,
			Group=4 , 
			Neighbours=5,
			Recommended=6,
			Playlist=7,
			Loved=8,
			Usertag=9
		}
		
		/// <summary>
		/// Exceptions from playlist retrieval or an empty station propagate to the caller.
		/// </summary>
		public void InitializeRadio(CRadioServer.RadioTypes RadioType, string RadioParam1, string RadioParam2, string sUsr, string sPwd)
		{
			this.CurRadioType=RadioType;
			this.sRadioParam1 = RadioParam1;
			this.sRadioParam2 = RadioParam2;

			this.sUsername=sUsr;
			this.sPassword=sPwd;
			
			NextTrack();
		}


		/// <summary>
		/// Throws when free space is short; otherwise flags the running download to stop and moves
		/// to the next entry.
		/// </summary>
		public void NextTrack()
		{
			if (CheckDiskSpace()) 
			{
				// Stop any old downloads
				DownloadThread.bCancel=true;
				// Give the thread some time to realize the cancellation
				Application.DoEvents();

				GetTrack();
			}
			else 
			{
				throw new Exception("Not enough temporary disk space. At least 10 MByte required.");
			}
		}

		/// <summary>
		/// CleanUp(null) first deletes all leftover mp3 files so their space counts as free; then
		/// at least 11 whole megabytes are required.
		/// </summary>
		private bool CheckDiskSpace()
		{
			CleanUp(null);

			ulong iAvailableSpace;
			iAvailableSpace = GetFreeSpace(GetTempPath());
			
			// Need at least ~10 MB free for temporary files
			if (iAvailableSpace < 11) return false;
			return true;
		}

		/// <summary>
		/// Whole megabytes available to the caller, e.g. 15,728,640 bytes gives 15; if the native
		/// call fails the result is 0, which CheckDiskSpace treats as too little.
		/// </summary>
		public  ulong GetFreeSpace(string path)
		{
			ulong freeBytesAvailable = 0; 
			ulong totalNumberOfBytes = 0; 
			ulong totalNumberOfFreeBytes = 0; 
			ulong freeMB = 0; 
			// Returns disk space info in the global variables
			if (GetDiskFreeSpaceEx(path, ref freeBytesAvailable, ref totalNumberOfBytes, ref totalNumberOfFreeBytes) > 0 )
			{
				freeMB=freeBytesAvailable/1048576 ;
			}     
			return freeMB;
		}

		private void GetTrack()
		{
			if (bPreparingNextTrack) throw new Exception("GetTrack() was called while another track was still being worked on. This indicates a race condition.");
			
			bPreparingNextTrack=true;
			// Next track
			iCurrentTrack++;

			try
			{
				// On last available radio track, get new play list
				if (iCurrentTrack > (RadioTracks.Count - 1) ) 
				{
					// A new playlist is appended rather than replacing the list, so earlier
					// indexes stay valid, e.g. with 5 entries moving to index 5 fetches more and
					// the first new entry becomes index 5.
					string sRadioData=RetrievePlaylist(this.CurRadioType, this.sRadioParam1, this.sRadioParam2);
					ParseXSPF(sRadioData);
				}
			}
			catch (Exception e)
			{
				// The whole session is reset before the error is rethrown to the caller.
				this.StopRadio();
				bPreparingNextTrack=false;
				throw new Exception("Error while retrieving new playlist. Please restart radio: " + e.Message);
			}

			// Still past the end after a fetch means the station returned no tracks.
			if (iCurrentTrack < RadioTracks.Count)
			{
				try
				{
					// DownloadTrack only starts the thread, so this catch sees start-up errors;
					// network errors arrive later through DownloadThread_OnFailure.
					DownloadTrack((CRadioTrackData)RadioTracks[iCurrentTrack]);
					this.RaiseProgressEvent("Buffering track #" + iCurrentTrack , EventTypes.Info);
				}
				catch (Exception e) 
				{
					bPreparingNextTrack=false;
					this.RaiseProgressEvent("Buffering error: " + e.Message , EventTypes.NetworkError);
					((CRadioTrackData)RadioTracks[iCurrentTrack]).bDownloadFailed=true;

					iDownloadFailures++;
					
					// Below five failures the next entry is tried recursively, but only while the
					// radio is running.
					if (iDownloadFailures < 5)
					{
						// retry with next track if still running
						if (bIsRunning) GetTrack();
					} 
					else 
					{
						this.RaiseProgressEvent("Too many connection errors, please restart radio." , EventTypes.NetworkError);
						this.StopRadio();
					}
				}
			}
			else 	
			{
				bPreparingNextTrack=false;
				throw new Exception("For this station, there are no tracks available.");
			}
			bPreparingNextTrack=false;
		}

		/// <summary>
		/// Takes the folder of the executing assembly's CodeBase, cut at the last backslash, and
		/// creates a "temp" subfolder there; called for every generated filename and every cleanup.
		/// </summary>
		private string GetTempPath()
		{
			// TEMP directory doesn't exist on CE, create user temp folder here
			string sPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
			sPath=sPath.Substring(0, sPath.LastIndexOf(@"\"));
			
			if (!Directory.Exists(sPath + @"\temp")) 
				Directory.CreateDirectory(sPath + @"\temp");

			sPath+= @"\temp";

			DirectoryInfo di = new DirectoryInfo(sPath);
			// Assigning Attributes replaces them all with Hidden alone.
			di.Attributes = FileAttributes.Hidden;
			return sPath;
		}

		/// <summary>
		/// Sends a POST with an empty body and returns the whole response text; errors from the
		/// request propagate to the caller.
		/// </summary>
		private string Send(string url)
		{
			HttpWebRequest request =(HttpWebRequest)WebRequest.Create(url);
			string strResult="";
			request.Method = "POST";
			request.ContentLength = 0;
			Stream stream=request.GetRequestStream();
			stream.Close();
			using(WebResponse response=request.GetResponse())
			{
				using(Stream sm=response.GetResponseStream())
				{
					using(StreamReader reader=new StreamReader(sm))
					{
						strResult=reader.ReadToEnd();
					}
				}
			}
			return strResult;
		}

		private void DownloadTrack(CRadioTrackData RadioTrack)
		{	
			try 
			{
				// The previous thread is aborted and joined before the shared worker's RadioTrack
				// is replaced.
				CancelDownload();
				this.DownloadThread.RadioTrack=RadioTrack;
				ThreadStart starter=new ThreadStart(this.DownloadThread.DownloadFile);
				threadcontroller=new Thread(starter);
				threadcontroller.Start();
				this.bIsDownloading=true;
			}
			catch (Exception e)
			{
				throw new Exception("Error in data thread: " + e.Message);
			}
		}

		/// <summary>
		/// Does nothing when no download thread was ever started.
		/// </summary>
		private void CancelDownload()
		{
			if (this.threadcontroller != null) 
			{
				try 
				{this.threadcontroller.Abort();}
				catch{};
				// the old thread ends before the download object is handed to the next one;
				// a download thread that fails and goes on to the next track ends by itself
				if (this.threadcontroller != Thread.CurrentThread) this.threadcontroller.Join();
				this.DownloadThread.bCancel=false;
				this.bIsDownloading=false;
			}
		}

		/// <summary>
		/// Runs on the download thread. bPreparingNextTrack is cleared so the reentry check in
		/// GetTrack lets the retry through.
		/// </summary>
		private void DownloadThread_OnFailure(object sender, AudioScrobblerEventArgs e)
		{
			this.RaiseProgressEvent("Error in buffering: " + e.sMessage , EventTypes.NetworkError);
			// Guards against iCurrentTrack being out of range, such as -1 after StopRadio.
			try 
			{
				((CRadioTrackData)RadioTracks[iCurrentTrack]).bDownloadFailed=true;
			}
			catch {;}

			iDownloadFailures++;
			bIsDownloading=false;
			
			if (iDownloadFailures < 5)
			{
				if (bIsRunning) 
				{
					bPreparingNextTrack=false;
					GetTrack();
				}
			} 
			else 
			{
				this.RaiseProgressEvent("Too many connection errors, please restart radio." , EventTypes.NetworkError);
				// At the fifth failure subscribers are told, but the radio is not stopped here.
				if (this.OnFailure != null) this.OnFailure(sender, e);
			}
		}

		/// <summary>
		/// Runs on the download thread once a download completes without cancellation.
		/// </summary>
		private void DownloadThread_OnFinish(object sender, FinishEventArgs e)
		{
			e.TrackData.bDownloadCompleted=true;
			if (this.OnFinish != null) this.OnFinish(sender, e);
			this.RaiseProgressEvent("Track by " + e.TrackData.ArtistName + " buffered."  , EventTypes.Info);
			bIsDownloading=false;
			
			// If main controller is not running anymore, just delete the downloaded file
			if (!bIsRunning && File.Exists(e.TrackData.sLocalFilename)) File.Delete(e.TrackData.sLocalFilename);
			
			iDownloadFailures=0;
		}

		private void DownloadThread_OnBuffering(object sender, BufferingEventArgs e)
		{
			if (this.OnBuffering != null) this.OnBuffering(sender, e);
		}

		/// <summary>
		/// Reads every track element in the document and appends it to RadioTracks; duration is in
		/// milliseconds and becomes whole seconds, e.g. 215000 gives 215. A track missing any of
		/// the five child elements throws, which GetTrack reports as a playlist error.
		/// </summary>
		public void ParseXSPF(string sRadioData)
		{
			
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sRadioData);
			XmlNodeList tracklist = doc.GetElementsByTagName("track");
			CRadioTrackData radiotrack=null;

			foreach(XmlNode track in tracklist)
			{
				radiotrack = new CRadioTrackData();
				radiotrack.AlbumName = track["album"].InnerText;
				radiotrack.ArtistName = track["creator"].InnerText;
				radiotrack.sURL = track["location"].InnerText;
				radiotrack.TrackLength = Convert.ToInt32(track["duration"].InnerText)/1000;
				radiotrack.TrackName = track["title"].InnerText;
				radiotrack.sLocalFilename=this.GenerateUniqueFilename(radiotrack.sURL);

				RadioTracks.Add(radiotrack);
			}
			doc = null;
		}
		
		/// <summary>
		/// Uses the URL's last segment after '/' or '\' as the name inside the temp folder; while
		/// that exists, an x is inserted before ".mp3", e.g. a.mp3, then ax.mp3, then axx.mp3.
		/// </summary>
		private string GenerateUniqueFilename(string sURL) 
		{
			// Generate unique, temporary local filename.
			string sFilename=sURL.Substring( sURL.LastIndexOfAny(new char[] {'/', '\\'}) + 1);
			sFilename=GetTempPath() + @"\" + sFilename;

			while (File.Exists(sFilename)) 
			{
				sFilename=sFilename.Replace(".mp3", "x.mp3");
			}
			return sFilename;
		}

		/// <summary>
		/// The order is required: Handshake sets sSession, sBaseURL and sBasePath, which
		/// AdjustStation and the playlist URL both use.
		/// </summary>
		public string RetrievePlaylist(RadioTypes RadioType, string sRadioParam1, string sRadioParam2)
		{
			this.RaiseProgressEvent("Connecting to audioscrobbler.com/radio" , EventTypes.Info);

			Handshake();
			this.RaiseProgressEvent("Handshake successful." , EventTypes.Info);
			AdjustStation(RadioType, sRadioParam1, sRadioParam2);
			this.RaiseProgressEvent("Adjusted station." , EventTypes.Info);
			string sResponse="";

			try
			{
				string sRequest;
				sRequest="http://" + sBaseURL + sBasePath;
				sRequest += "/xspf.php?sk="+ sSession +"&discovery=0&desktop=1.3.1.1";
				sResponse = Send(sRequest);
			}
			catch(Exception e)
			{
				throw new Exception("Playlist error: " + e.Message);
			}

			this.RaiseProgressEvent("Retrieved playlist." , EventTypes.Info);
			return sResponse;
		}

		private void AdjustStation(RadioTypes RadioType, string sRadioParam1, string sRadioParam2)
		{
			/*
			lastfm://artist/$artist
			lastfm://globaltags/$tag
			lastfm://group/$group
			lastfm://user/$user/neighbours
			lastfm://user/$user/recommended/<X Value> 
			lastfm://user/$user/personal
			lastfm://user/$user/loved
			lastfm://user/$user/playlist
			lastfm://usertags/$username/$tagname
			*/
			string sURI="";

			switch (RadioType) 
			{
				case RadioTypes.Artist:
					sURI="lastfm://artist/$Param";
					break;
				case RadioTypes.Globaltag:
					sURI="lastfm://globaltags/$Param";
					break;
				case RadioTypes.Group:
					sURI="lastfm://group/$Param";
					break;
				case RadioTypes.Neighbours:
					sURI="lastfm://user/$Param/neighbours";
					break;
				case RadioTypes.Recommended:
					sURI="lastfm://user/$Param/recommended/100";
					break;
				case RadioTypes.Similarartists:
					sURI="lastfm://artist/$Param/similarartists";
					break;
				case RadioTypes.User:
					sURI="lastfm://user/$Param/personal";
					break;
				case RadioTypes.Loved:
					sURI="lastfm://user/$Param/loved";
					break;
				case RadioTypes.Playlist:
					sURI="lastfm://user/$Param/playlist";
					break;
				case RadioTypes.Usertag:
					sURI="lastfm://usertags/$Param/$SecondParam";
					break;
			}

			sURI=sURI.Replace("$Param", sRadioParam1);
			if (sRadioParam2 != null && sRadioParam2 != "") 
			{
				sURI=sURI.Replace("$SecondParam", sRadioParam2);
			}

			try 
			{
				string sRequest;
				sRequest="http://" + sBaseURL + sBasePath;
				// The station URI is URL-encoded because it travels as a query value.
				sRequest+="/adjust.php?session="+ sSession +"&url=" + System.Web.HttpUtility.UrlEncode(sURI) + "&lang=en";
				string sResponse = Send(sRequest);
				ParseAdjustResponse(sResponse);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to adjust - did you select a station only available to subscribers? " + e.Message);
			}
		}

		private void AdjustStation(RadioTypes RadioType, string sRadioParam1)
		{
			AdjustStation(RadioType, sRadioParam1, null);
		}
		
		/// <summary>
		/// Any response value other than OK throws; AdjustStation wraps that error in its own
		/// message.
		/// </summary>
		private void ParseAdjustResponse(string sResponse)
		{
			this.sFriendlyName=GetValue(sResponse, "stationname");
			string sRes=GetValue(sResponse, "response");
			if (sRes != "OK") throw new Exception("Server error, " + sRes);
		}

		/// <summary>
		/// Username and sPassword are placed in the query string as given, the latter as the
		/// passwordmd5 value.
		/// </summary>
		private void Handshake()
		{
			try
			{
				string sRequest;
				sRequest="http://ws.audioscrobbler.com/radio/handshake.php?version=1.3.1.1&platform=win32&username=" +
					this.sUsername + "&passwordmd5=" + this.sPassword + "&language=en&player=winamp";
				string sResult = Send(sRequest);
				ParseHandshake(sResult);
			}
			catch (Exception e)
			{
				throw new Exception("Handshake failed: " + e.Message);
			}
		}

		/// <summary>
		/// The "stopped" message is raised only if the radio was running, but the reset always
		/// happens. All temp mp3 files are deleted before the running download is cancelled.
		/// </summary>
		public void StopRadio()
		{
			if (bIsRunning) 
				this.RaiseProgressEvent("Radio stopped." , EventTypes.Info);

			bIsRunning=false;

			CleanUp(null);
			CancelDownload();

			for (int i=0; i < RadioTracks.Count-1; i++) 
			{
				RadioTracks[i]=null;
			}
			RadioTracks.Clear();

			CurRadioType=CRadioServer.RadioTypes.Artist;
			this.sRadioParam1="";
			this.sRadioParam2="";

			// Reset session
			this.sSession="";
			this.sBaseURL="";
			this.sBasePath="";
			this.sFriendlyName="";

			iCurrentTrack=-1;
			iDownloadFailures=0;
		}

		/// <summary>
		/// A session value of FAILED throws with the server's msg value appended.
		/// </summary>
		private void ParseHandshake(string sResult)
		{
			sSession=GetValue(sResult, "session");
			sBaseURL=GetValue(sResult, "base_url");
			sBasePath=GetValue(sResult, "base_path");

			if (sSession=="FAILED") 
			{
				throw new Exception("Either the server is not available, or username/password have not been specified: " + GetValue(sResult, "msg"));
			}
		}

		/// <summary>
		/// Reads key=value lines and returns the value of the first matching key, or an empty
		/// string. E.g. for "session=abc\nbase_url=h\nbase_path=/p\n" and key base_url, the first
		/// pass skips session and the second returns "h".
		/// </summary>
		private string GetValue(string sResult, string sKey)
		{
			sResult=sResult.Replace("\r\n", "\n");
			string sKeyRead="";
			string sRetVal="";

			while (sResult.IndexOf("\n") > -1)
			{
				sKeyRead=sResult.Substring(0, sResult.IndexOf("="));
				if(sKeyRead == sKey)
				{
					sRetVal=sResult.Substring(sResult.IndexOf("=")+1, sResult.IndexOf("\n") -  sResult.IndexOf("=") -1);
					break;
				}
				sResult =sResult.Substring(sResult.IndexOf("\n")).Trim();
			}
			return sRetVal;
		}

		/// <summary>
		/// With a track, walks the playlist from the start and marks and deletes every entry before
		/// the first one matching both artist and title. With null, deletes every mp3 in the temp
		/// folder. Delete errors such as a file in use are ignored.
		/// </summary>
		internal void CleanUp(lastfmcore.CTrackData CurrentTrack)
		{
			if (CurrentTrack != null) 
				// Normal operation; clean up temp files during radio operation
			{
				CRadioTrackData Rtrack=null;
				for (int i=0; i < this.RadioTracks.Count; i++) 
				{
					// stop at the current track
					Rtrack=(CRadioTrackData)RadioTracks[i];
					if (Rtrack.ArtistName == CurrentTrack.ArtistName && Rtrack.TrackName == CurrentTrack.TrackName) 
					{
						// currently played and upcoming tracks are kept
						break;
					}
					((CRadioTrackData)RadioTracks[i]).bPlayedCompletely=true;
					
					if (File.Exists(Rtrack.sLocalFilename)) 
					{
						try 
						{File.Delete(Rtrack.sLocalFilename);}
						catch {}
					}
				}
			} 
			else 
				// Remove all leftover temporary track files
			{ 
				string[] sFiles=Directory.GetFiles(this.GetTempPath(), "*.mp3");
				foreach (string sFilename in sFiles) 
				{
					if (File.Exists(sFilename))
					{
						try 
						{
							File.Delete(sFilename);
						}
						catch {}
					}
				}
			}
		}

		/// <summary>
		/// Steps back one when the index runs past the end, e.g. iCurrentTrack 5 with 5 entries
		/// gives entry 4; returns null while the index is -1 or the list is empty.
		/// </summary>
		internal CRadioTrackData GetCurrentTrack()
		{
			int ipos;
			ipos=this.iCurrentTrack;

			// prevent out of bounds errors
			if (ipos > RadioTracks.Count - 1) ipos--;

			CRadioTrackData rdata=null;

			if (ipos > -1)  rdata= (CRadioTrackData)this.RadioTracks[ipos];

			return rdata;
		}

		/// <summary>
		/// Overwrites the current entry's TrackLength with the value given; iCurrentTrack must be a
		/// valid index.
		/// </summary>
		internal void CorrectTrackLength(int iDuration)
		{
			((CRadioTrackData)RadioTracks[iCurrentTrack]).TrackLength=iDuration;
		}

		
	}
}
