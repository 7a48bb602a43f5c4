using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace lastfmcore
{
	public class CLogFileEntry
	{
		public string sMessage = "";
		public EEventType Type = EEventType.Info;
		public EVerbosity Verbosity = EVerbosity.Default;
		public Exception Exception = null;
		public DateTime Time = DateTime.Now;

		public CLogFileEntry(string sMessage)
		{
			this.sMessage = sMessage;
		}

		public CLogFileEntry(string sMessage, EEventType Type)
			: this(sMessage)
		{
			this.Type = Type;
		}

		public CLogFileEntry(string sMessage, EEventType Type, EVerbosity Verbosity)
			: this(sMessage, Type)
		{
			this.Verbosity = Verbosity;
		}

		public CLogFileEntry(string sMessage, EEventType Type, Exception Exception)
			: this(sMessage, Type)
		{
			this.Exception = Exception;
		}

		public CLogFileEntry(string sMessage, EEventType Type, EVerbosity Verbosity, Exception Exception)
			: this(sMessage, Type, Verbosity)
		{
			this.Exception = Exception;
		}
	}

	/// <summary>
	/// The log that the service and the user interface share, one line an entry in log.txt beside
	/// the assembly: "[time] [INFO] text" or "[time] [ERROR] text", with "[VERBOSE]" or "[DEBUG]"
	/// before the text of entries more detailed than the VerboseOutput setting shows.
	/// </summary>
	public class CLogFile
	{
		private const string LOG_MUTEX_NAME = "PocketScrobblerLog";

		private static string GetFilename()
		{
			return CTools.GetAssemblyDir() + @"\log.txt";
		}

		public static void Add(CLogFileEntry Entry)
		{
			CSettings Settings = new CSettings();
			EVerbosity Shown = (Settings.GetOption("VerboseOutput", "False") == "True") ? EVerbosity.Verbose : EVerbosity.Default;

			string sLine = "[" + Entry.Time.ToString("dd.MM.yy HH:mm:ss", CultureInfo.InvariantCulture) + "] ";
			sLine += (Entry.Type == EEventType.Error) ? "[ERROR] " : "[INFO] ";
			if (Entry.Verbosity > Shown)
				sLine += (Entry.Verbosity == EVerbosity.Debugging) ? "[DEBUG] " : "[VERBOSE] ";
			sLine += Entry.sMessage;
			if (Entry.Exception != null)
				sLine += " (" + Entry.Exception.Message + ")";
			sLine = sLine.Replace("\r", " ").Replace("\n", " ");

			CMutex mutexLog = new CMutex(LOG_MUTEX_NAME);
			if (mutexLog.TryLock(10000))
			{
				try
				{
					File.AppendAllText(GetFilename(), sLine + Environment.NewLine);
				}
				finally
				{
					mutexLog.Unlock();
				}
			}
		}

		/// <summary>
		/// Returns the last iCount lines (-1: all); with bAfterLine only those after the last line
		/// equal to sLine, or all when it is not found.
		/// </summary>
		public static IList<string> Get(int iCount, bool bAfterLine, string sLine)
		{
			List<string> Lines = new List<string>();
			CMutex mutexLog = new CMutex(LOG_MUTEX_NAME);
			if (File.Exists(GetFilename()) && mutexLog.TryLock(10000))
			{
				try
				{
					Lines.AddRange(File.ReadAllLines(GetFilename()));
				}
				finally
				{
					mutexLog.Unlock();
				}
			}

			if (bAfterLine)
			{
				int iIndex = Lines.LastIndexOf(sLine);
				if (iIndex > -1)
					Lines.RemoveRange(0, iIndex + 1);
			}
			if (iCount > -1 && Lines.Count > iCount)
				Lines.RemoveRange(0, Lines.Count - iCount);
			return Lines;
		}
	}
}
