using System;

namespace lastfmcore
{
	/// <summary>
	/// A progress or error message; messages given no verbosity are of the default verbosity.
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		public string sMessage;
		public EEventType Type;
		public EVerbosity Verbosity = EVerbosity.Default;

		public LogEventArgs(string sMessage, EEventType Type)
		{
			this.sMessage = sMessage;
			this.Type = Type;
		}

		public LogEventArgs(string sMessage, EVerbosity Verbosity, EEventType Type)
			: this(sMessage, Type)
		{
			this.Verbosity = Verbosity;
		}
	}
}
