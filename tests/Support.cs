using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using lastfmcore;

namespace Tests
{
    /// <summary>
    /// Folders, processes and the message loop that the tests share.
    /// </summary>
    static class Support
    {
        /// <summary>
        /// The test assembly's folder, which in-process code also uses for its state files.
        /// </summary>
        public static string TestDir
        {
            get { return Path.GetDirectoryName(typeof(Support).Assembly.Location); }
        }

        /// <summary>
        /// Walks up from the test folder until a folder holds Scrobbler.slnx. If none does up to
        /// the root, GetDirectoryName yields null and the next Path.Combine throws.
        /// </summary>
        public static string RepoDir
        {
            get
            {
                string sDir = TestDir;
                while (!File.Exists(Path.Combine(sDir, "Scrobbler.slnx")))
                    sDir = Path.GetDirectoryName(sDir);
                return sDir;
            }
        }

        public static string InstallDir
        {
            get { return Path.Combine(RepoDir, "install"); }
        }

        /// <summary>
        /// Removes what earlier tests left in the test folder, which CSettings, CCache, the log and
        /// the histories use as their install folder.
        /// </summary>
        public static void ResetState()
        {
            // File.Delete does not fail on a missing file, so this also runs on an already clean
            // folder.
            foreach (string sName in new string[] { "settings.xml", "cache.xml", "tags.xml", "TagHistory.xml", "History.xml", "log.txt", "stacktrace.txt" })
                File.Delete(Path.Combine(TestDir, sName));
        }

        /// <summary>
        /// A copy of the install folder without any state, for programs the tests start.
        /// </summary>
        public static string CopyInstall()
        {
            // A GUID-named folder under the temp path, so runs do not share one.
            string sDir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            foreach (string sFile in Directory.GetFiles(InstallDir))
            {
                string sName = Path.GetFileName(sFile);
                // Skips every .xml and .txt file, so settings, caches, histories and logs stay
                // behind while the executables are copied. Subfolders are not copied at all.
                if (sName.EndsWith(".xml") || sName.EndsWith(".txt"))
                    continue;
                File.Copy(sFile, Path.Combine(sDir, sName));
            }
            return sDir;
        }

        /// <summary>
        /// Loads settings.xml or starts from an empty dataroot, and removes every Option whose Key
        /// matches without regard to case. It then appends the new option and saves. For example,
        /// setting requireWLAN twice leaves one entry holding the second value.
        /// </summary>
        public static void SetOption(string sDir, string sKey, string sValue)
        {
            string sFile = Path.Combine(sDir, "settings.xml");
            XmlDocument Doc = new XmlDocument();
            if (File.Exists(sFile))
                Doc.Load(sFile);
            else
                Doc.LoadXml("<dataroot/>");
            foreach (XmlNode Old in Doc.SelectNodes("//Option"))
            {
                if (Old["Key"].InnerText.ToLower() == sKey.ToLower())
                    Doc.DocumentElement.RemoveChild(Old);
            }
            XmlElement Option = Doc.CreateElement("Option");
            Option.AppendChild(Doc.CreateElement("Key")).InnerText = sKey;
            Option.AppendChild(Doc.CreateElement("Value")).InnerText = sValue;
            Doc.DocumentElement.AppendChild(Option);
            Doc.Save(sFile);
        }

        /// <summary>
        /// Starts a program of the install folder under mono with the environment the README's
        /// commands give it.
        /// </summary>
        public static Process StartProgram(string sDir, string sExe, string sArgs, string sPlatform)
        {
            // The executable path is quoted; the arguments are appended as given.
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(sDir, sExe) + "\" " + sArgs);
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Info.WorkingDirectory = sDir;
            Info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Info.EnvironmentVariables["COREDLL_PLATFORM"] = sPlatform;
            Info.EnvironmentVariables["http_proxy"] = CWebServiceStandIn.Instance.sProxy;
            return Process.Start(Info);
        }

        public static Process Play(string sArtist, string sTitle, string sAlbum, int iSeconds, bool bHtc)
        {
            // Runs MediaPlayer.exe from the install folder itself, not a copy, for a track of
            // iSeconds seconds; bHtc adds --htc. Values are quoted but not escaped, so they must
            // hold no double quotes.
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(InstallDir, "MediaPlayer.exe") + "\" play \"" +
                sArtist + "\" \"" + sTitle + "\" \"" + sAlbum + "\" " + iSeconds + (bHtc ? " --htc" : ""));
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            return Process.Start(Info);
        }

        /// <summary>
        /// Kills the process only while it still runs, then waits up to 5 s for it to end. Any
        /// exception, such as from a process already gone, is swallowed, so this never throws from
        /// finally blocks or Dispose.
        /// </summary>
        public static void Kill(Process Program)
        {
            try
            {
                if (!Program.HasExited)
                    Program.Kill();
                Program.WaitForExit(5000);
            }
            catch { }
        }

        /// <summary>
        /// Ids of the running processes whose command line holds every one of the parts.
        /// </summary>
        public static List<int> Running(params string[] Parts)
        {
            List<int> Ids = new List<int>();
            foreach (string sDir in Directory.GetDirectories("/proc"))
            {
                int iId;
                if (!int.TryParse(Path.GetFileName(sDir), out iId))
                    continue;
                try
                {
                    string sCommand = File.ReadAllText(Path.Combine(sDir, "cmdline")).Replace('\0', ' ');
                    if (Parts.All(sPart => sCommand.Contains(sPart)) && !File.ReadAllText(Path.Combine(sDir, "stat")).Contains(") Z "))
                        Ids.Add(iId);
                }
                catch (IOException) { }
            }
            return Ids;
        }

        /// <summary>
        /// Checks the condition first, so a condition that already holds returns at once; after
        /// that it checks every 200 ms. It returns false only after a failed check past the
        /// deadline. A condition that never holds turns this into a sleep of about iMilliseconds.
        /// </summary>
        public static bool WaitFor(Func<bool> Condition, int iMilliseconds)
        {
            DateTime End = DateTime.Now.AddMilliseconds(iMilliseconds);
            while (!Condition())
            {
                if (DateTime.Now > End)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Runs the service's message loop on this thread until the condition holds or the time
        /// is up; the coredll stand-in pumps WinForms meanwhile.
        /// </summary>
        public static bool Pump(Func<bool> Condition, int iMilliseconds)
        {
            // A thread-pool timer checks the condition every 100 ms. When the condition holds or
            // the time is up, the timer stops itself and posts WM_QUIT to this thread, which ends
            // the GetMessage loop below.
            int iThread = Thread.CurrentThread.ManagedThreadId;
            bool bMet = false;
            DateTime End = DateTime.Now.AddMilliseconds(iMilliseconds);
            // Declared before the callback so that the callback can refer to it to stop itself.
            Timer Watcher = null;
            Watcher = new Timer(delegate (object o)
            {
                bMet = Condition();
                if (bMet || DateTime.Now > End)
                {
                    Watcher.Change(Timeout.Infinite, Timeout.Infinite);
                    CWin32.PostThreadMessage(iThread, CWin32.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
                }
            }, null, 100, 100);
            CWin32.MSG Message;
            // GetMessage returns 0 on WM_QUIT and -1 on error, so the loop ends in both cases.
            while (CWin32.GetMessage(out Message, IntPtr.Zero, 0, 0) > 0)
            {
            }
            Watcher.Dispose();
            return bMet;
        }

        /// <summary>
        /// Runs the body while a timer on this thread closes every message box it shows, and
        /// returns their texts.
        /// </summary>
        public static List<string> CloseMessageBoxes(Action Body)
        {
            // The Windows Forms timer ticks only while this thread pumps messages, which a shown
            // message box does.
            List<string> Texts = new List<string>();
            System.Windows.Forms.Timer Closer = new System.Windows.Forms.Timer();
            Closer.Interval = 200;
            Closer.Tick += delegate
            {
                // OpenForms is copied into a list first, because closing a form changes the
                // collection. Only forms with a private msgbox_text field count as message boxes;
                // others stay open.
                foreach (System.Windows.Forms.Form Box in new List<System.Windows.Forms.Form>(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()))
                {
                    FieldInfo Text = Box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (Text != null)
                    {
                        Texts.Add((string)Text.GetValue(Box));
                        Box.Close();
                    }
                }
            };
            Closer.Start();
            try
            {
                Body();
            }
            finally
            {
                // The timer is disposed even when Body throws, and the collected texts are then
                // lost with the exception.
                Closer.Dispose();
            }
            return Texts;
        }

        public static int FreePort()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int iPort = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return iPort;
        }
    }

    /// <summary>
    /// The web service stand-in, started once for the whole run; this process reaches it as its
    /// default proxy, the programs it starts through http_proxy.
    /// </summary>
    class CWebServiceStandIn
    {
        /// <summary>
        /// The account whose password hash LogIn stores; a different password gives a hash the
        /// login refuses.
        /// </summary>
        public const string sUser = "alice";
        public const string sPassword = "secret";

        private static CWebServiceStandIn m_Instance;
        public static CWebServiceStandIn Instance
        {
            get
            {
                lock (typeof(CWebServiceStandIn))
                {
                    if (m_Instance == null)
                        m_Instance = new CWebServiceStandIn();
                    return m_Instance;
                }
            }
        }

        public readonly string sProxy;
        public readonly string sStoreFile;
        private readonly Process Server;

        private CWebServiceStandIn()
        {
            int iPort = Support.FreePort();
            sStoreFile = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N") + ".xml");
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(Support.InstallDir, "LastfmService.exe") + "\" " + iPort + " \"" + sStoreFile + "\"");
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Server = Process.Start(Info);
            string sLine = Server.StandardOutput.ReadLine();
            if (sLine == null || sLine.IndexOf("listening") == -1)
                throw new Exception("The web service stand-in did not start: " + sLine);
            sProxy = "http://127.0.0.1:" + iPort;
            WebRequest.DefaultWebProxy = new WebProxy(sProxy);
            AppDomain.CurrentDomain.ProcessExit += delegate { Support.Kill(Server); };
        }

        /// <summary>
        /// Username and password's MD5 as the account data view saves them.
        /// </summary>
        public void LogIn(string sDir, string sPasswordToStore)
        {
            // Writes into the settings.xml of the given folder, which need not be the test folder.
            Support.SetOption(sDir, "username", sUser);
            Support.SetOption(sDir, "password", CTools.CalculateMD5(sPasswordToStore));
        }

        public XmlDocument ReadStore()
        {
            // the stand-in replaces the file after every change, and writes none before the first
            XmlDocument Doc = new XmlDocument();
            // A missing or half-replaced file raises IOException; after 10 tries 100 ms apart,
            // about one second, an empty store makes every count zero.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    Doc.Load(sStoreFile);
                    return Doc;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
            }
            Doc.LoadXml("<store/>");
            return Doc;
        }
    }

    static class Program
    {
        /// <summary>
        /// "hold NAME MILLISECONDS": owns the named mutex for that long, from another process.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "hold")
            {
                // The mutex is created already owned, and held is printed once ownership is in
                // place, so the starting process can read it before testing the name. ReleaseMutex
                // runs after the given milliseconds; any other arguments do nothing and return 0.
                IntPtr hMutex = CWin32.CreateMutex(IntPtr.Zero, true, args[1]);
                Console.WriteLine("held");
                Thread.Sleep(Convert.ToInt32(args[2]));
                CWin32.ReleaseMutex(hMutex);
            }
            return 0;
        }
    }
}
