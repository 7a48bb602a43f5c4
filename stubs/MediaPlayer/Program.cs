// Stand-in for the device's media player: "plays" one track by writing the state values the
// plugins read and advancing the elapsed time once a second until the track's end.
//   MediaPlayer.exe play ARTIST TITLE ALBUM SECONDS          the media player's state values
//   MediaPlayer.exe play ARTIST TITLE ALBUM SECONDS --htc    the HTC Audio Manager's values
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace MediaPlayer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5 || args[0] != "play")
            {
                Console.Error.WriteLine("usage: MediaPlayer.exe play ARTIST TITLE ALBUM SECONDS [--htc]");
                return 1;
            }
            string sArtist = args[1];
            string sTitle = args[2];
            string sAlbum = args[3];
            int iSeconds = Convert.ToInt32(args[4]);
            bool bHtc = args.Length > 5 && args[5] == "--htc";

            for (int iElapsed = 0; iElapsed <= iSeconds; iElapsed++)
            {
                if (iElapsed > 0)
                    Thread.Sleep(1000);
                if (bHtc)
                    WriteAudioManager(sArtist, sTitle, sAlbum, iSeconds, iElapsed);
                else
                    WriteMediaPlayer(sArtist, sTitle, sAlbum, iSeconds, iElapsed);
                Console.WriteLine(sArtist + " - " + sTitle + ": " + iElapsed + " of " + iSeconds + " s");
            }
            return 0;
        }

        // HKEY_CURRENT_USER\System\State\MediaPlayer, times in milliseconds
        private static void WriteMediaPlayer(string sArtist, string sTitle, string sAlbum, int iSeconds, int iElapsed)
        {
            Publish(Registry.CurrentUser, @"System\State\MediaPlayer", "Title", sTitle, "WM/OriginalArtist", sArtist,
                "WM/AlbumTitle", sAlbum, "TotalDuration", iSeconds * 1000, "Elapsed", iElapsed * 1000);
        }

        // HKEY_LOCAL_MACHINE\Software\HTC\AudioManager\information, duration in seconds and
        // position in milliseconds
        private static void WriteAudioManager(string sArtist, string sTitle, string sAlbum, int iSeconds, int iElapsed)
        {
            Publish(Registry.LocalMachine, @"Software\HTC\AudioManager\information", "title", sTitle, "artist", sArtist,
                "album", sAlbum, "duration", iSeconds, "position", iElapsed * 1000);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int rename(string sOldPath, string sNewPath);

        // Mono's registry rewrites a key's values file in place, so that a reader in another
        // process can find the key empty in between. The new values file, in the registry's
        // format, is written beside the old one and renamed over it; a new key is made under
        // another name and renamed, so that it appears with its values.
        private static void Publish(RegistryKey Hive, string sKey, params object[] NamesAndValues)
        {
            SecurityElement Values = new SecurityElement("values");
            for (int i = 0; i < NamesAndValues.Length; i += 2)
            {
                SecurityElement Value = new SecurityElement("value", SecurityElement.Escape(NamesAndValues[i + 1].ToString()));
                Value.AddAttribute("name", SecurityElement.Escape((string)NamesAndValues[i]));
                Value.AddAttribute("type", NamesAndValues[i + 1] is int ? "int" : "string");
                Values.AddChild(Value);
            }
            bool bNewKey;
            using (RegistryKey Key = Hive.OpenSubKey(sKey))
                bNewKey = Key == null;
            string sFile;
            using (RegistryKey Key = Hive.CreateSubKey(bNewKey ? sKey + ".new" : sKey))
            {
                object Handler = typeof(RegistryKey).GetProperty("InternalHandle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Key, null);
                sFile = (string)Handler.GetType().GetField("file", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Handler);
            }
            File.WriteAllText(sFile + ".new", Values.ToString());
            Rename(sFile + ".new", sFile);
            if (bNewKey)
            {
                string sDir = Path.GetDirectoryName(sFile);
                Rename(sDir, sDir.Substring(0, sDir.Length - ".new".Length));
            }
        }

        private static void Rename(string sOldPath, string sNewPath)
        {
            if (rename(sOldPath, sNewPath) != 0)
                throw new IOException("Cannot rename " + sOldPath + " to " + sNewPath + ": error " + Marshal.GetLastWin32Error());
        }
    }
}
