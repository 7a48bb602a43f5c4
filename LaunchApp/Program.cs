/*
 * Starts the application named by CTools.GetApplicationFilename with this launcher's arguments,
 * unless a window titled "Pocket Scrobbler" exists, then registers persistent notifications. Both
 * steps run only when the reported OS version exceeds 4.
 */
using System;
using System.Diagnostics;

namespace LaunchApp
{
	class Program
	{
		static void Main(string[] args)
		{
			const int MINIMUM_OS = 4;
			// Strictly greater, so version 4 itself does nothing.
			if (lastfmcore.CTools.GetOSVersion() > MINIMUM_OS)
			{
				if (!IsPocketScrobblerRunning())
				{
					LaunchPocketScrobbler(args);
				}

				// Runs whether or not a launch happened.
				RegisterNotifications();
			}
		}

		private static void RegisterNotifications()
		{
			lastfmcore.CConnectionTrigger connectionTrigger = new lastfmcore.CConnectionTrigger();
			connectionTrigger.RegisterPersistentNotifications();
			connectionTrigger = null;
		}

		private static bool IsPocketScrobblerRunning()
		{
			IntPtr windowHandle = lastfmcore.CWin32.FindWindow(0, "Pocket Scrobbler");
			return (windowHandle != IntPtr.Zero);
		}

		private static void LaunchPocketScrobbler(string[] args)
		{ 
			string cmdLineArgs = "";
			foreach (string str in args)
			{
				cmdLineArgs += str + " ";
			}
			// For args "a","b" the loop yields "a b ", and Trim drops the trailing space.
			cmdLineArgs = cmdLineArgs.Trim();

			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = lastfmcore.CTools.GetApplicationFilename();
			info.Arguments = cmdLineArgs;
			Process.Start(info);
		}

	}
}
