// Stand-in for the device's media player: "plays" one track by writing the state values the
// plugins read and advancing the elapsed time once a second until the track's end.
//   MediaPlayer.exe play ARTIST TITLE ALBUM SECONDS          the media player's state values
//   MediaPlayer.exe play ARTIST TITLE ALBUM SECONDS --htc    the HTC Audio Manager's values
using System;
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
            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(@"System\State\MediaPlayer"))
            {
                Key.SetValue("Title", sTitle);
                Key.SetValue("WM/OriginalArtist", sArtist);
                Key.SetValue("WM/AlbumTitle", sAlbum);
                Key.SetValue("TotalDuration", iSeconds * 1000);
                Key.SetValue("Elapsed", iElapsed * 1000);
            }
        }

        // HKEY_LOCAL_MACHINE\Software\HTC\AudioManager\information, duration in seconds and
        // position in milliseconds
        private static void WriteAudioManager(string sArtist, string sTitle, string sAlbum, int iSeconds, int iElapsed)
        {
            using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(@"Software\HTC\AudioManager\information"))
            {
                Key.SetValue("title", sTitle);
                Key.SetValue("artist", sArtist);
                Key.SetValue("album", sAlbum);
                Key.SetValue("duration", iSeconds);
                Key.SetValue("position", iElapsed * 1000);
            }
        }
    }
}
