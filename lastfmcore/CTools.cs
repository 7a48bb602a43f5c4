using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Xsl;

namespace lastfmcore
{
	/// <summary>
	/// Helpers every part shares: the install folder, the device's platform, the proxy, hashes
	/// and the shared web service connection.
	/// </summary>
	public static class CTools
	{
		private const string sMainWindowTitle = "Pocket Scrobbler";

		/// <summary>
		/// One connection for every caller, so a session key is fetched only once.
		/// </summary>
		public static CLastfmAPI LastfmAPI = new CLastfmAPI();

		/// <summary>
		/// The folder of this assembly, which is the install folder, without a trailing separator.
		/// </summary>
		public static string GetAssemblyDir()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

		public static bool IsPocketPC()
		{
			StringBuilder sPlatform = new StringBuilder(64);
			CWin32.SystemParametersInfo(CWin32.SPI_GETPLATFORMTYPE, (uint)sPlatform.Capacity, sPlatform, 0);
			return sPlatform.ToString() == "PocketPC";
		}

		public static int GetOSVersion()
		{
			return Environment.OSVersion.Version.Major;
		}

		/// <summary>
		/// The user interface program built for this device's platform.
		/// </summary>
		public static string GetApplicationFilename()
		{
			return Path.Combine(GetAssemblyDir(), IsPocketPC() ? "fm_Mobile.exe" : "fm_Mobile__Smartphone_.exe");
		}

		public static string GetLauncherFilename()
		{
			return Path.Combine(GetAssemblyDir(), "LaunchApp.exe");
		}

		/// <summary>
		/// The system proxy for the web service's hosts; an empty WebProxy connects directly.
		/// </summary>
		public static WebProxy GetProxy()
		{
			Uri Target = new Uri("http://ws.audioscrobbler.com/");
			IWebProxy SystemProxy = WebRequest.DefaultWebProxy;
			if (SystemProxy == null || SystemProxy.IsBypassed(Target))
				return new WebProxy();
			return new WebProxy(SystemProxy.GetProxy(Target));
		}

		public static bool IsPocketScrobblerRunning()
		{
			return CWin32.FindWindow(0, sMainWindowTitle) != IntPtr.Zero;
		}

		public static void BringPSToFront()
		{
			IntPtr hWnd = CWin32.FindWindow(0, sMainWindowTitle);
			if (hWnd != IntPtr.Zero)
				CWin32.SetForegroundWindow(hWnd);
		}

		public static string Truncate(string s)
		{
			return Truncate(s, 28);
		}

		/// <summary>
		/// Keeps iLength characters and appends "..." to a longer text.
		/// </summary>
		public static string Truncate(string s, int iLength)
		{
			if (s == null)
				return "";
			if (s.Length > iLength)
				s = s.Substring(0, iLength) + "...";
			return s;
		}

		/// <summary>
		/// The MD5 of the UTF-8 text as lower-case hex.
		/// </summary>
		public static string CalculateMD5(string s)
		{
			MD5 Hasher = MD5.Create();
			byte[] Hash = Hasher.ComputeHash(Encoding.UTF8.GetBytes(s));
			StringBuilder sResult = new StringBuilder();
			foreach (byte b in Hash)
			{
				sResult.Append(b.ToString("x2"));
			}
			return sResult.ToString();
		}

		public static void ShowVersionDialog(string sGuiVersion)
		{
			MessageBox.Show("Pocket Scrobbler\r\n\r\nUser interface: " + sGuiVersion +
				"\r\nCore library: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
				"About", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Free space of the volume holding the path, in MB.
		/// </summary>
		public static ulong GetFreeSpace(string sPath)
		{
			ulong freeBytesAvailable = 0;
			ulong totalNumberOfBytes = 0;
			ulong totalNumberOfFreeBytes = 0;
			ulong freeMB = 0;
			if (CWin32.GetDiskFreeSpaceEx(sPath, ref freeBytesAvailable, ref totalNumberOfBytes, ref totalNumberOfFreeBytes) > 0)
			{
				freeMB = freeBytesAvailable / 1048576;
			}
			return freeMB;
		}

		public static string GetAPIKey()
		{
			return CAPIKeys.sPrivateKey;
		}

		public static string GetSharedSecret()
		{
			return CAPIKeys.sSecret;
		}

		public static long GetUnixTime()
		{
			return GetUnixTime(DateTime.Now);
		}

		public static long GetUnixTime(DateTime Time)
		{
			return (long)(Time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		/// <summary>
		/// VGA screens are at least 480 pixels wide.
		/// </summary>
		public static bool IsVGA()
		{
			return Screen.PrimaryScreen.Bounds.Width >= 480;
		}

		public static string StripHtml(string sHtml)
		{
			return Regex.Replace(sHtml, "<[^>]*>", "");
		}

		/// <summary>
		/// Transforms the XML file with the stylesheet and returns the resulting HTML.
		/// </summary>
		public static string TransformXML(string sXmlFile, string sXsltFile)
		{
			XslCompiledTransform Transform = new XslCompiledTransform();
			Transform.Load(sXsltFile);
			StringWriter Writer = new StringWriter();
			Transform.Transform(sXmlFile, null, Writer);
			return Writer.ToString();
		}
	}
}
