/*
 * Reads the currently playing track from values under a current-user registry key and returns it
 * as track data, or null when the data has expired or cannot be read.
 */
using System;
using Microsoft.Win32;

namespace RadioPlugin {
  public class CRadioPlugin : RegPlugin.CRegistryBasedPlugin {

    public override bool bHidePlugin {
      get { return true; }
    }

    public override string sName {
      get { return "Radio plugin"; }
    }

    public override string sDescription {
      get { return "Plugin for scrobbling tracks played in the radio."; }
    }

    protected override lastfmcore.CTrackData GetCurrentTrack() {
      lastfmcore.CTrackData oResult = new lastfmcore.CTrackData();
      RegistryKey oKey = null;
      try {
        // just open the appropriate registry keys, and fill in the appropriate values
        oKey = Registry.CurrentUser.OpenSubKey("Software\\PocketScrobbler");
        oResult.TrackName = (string)oKey.GetValue("Title");
        oResult.ArtistName = (string)oKey.GetValue("WM/OriginalArtist");
        oResult.AlbumName = (string)oKey.GetValue("WM/AlbumTitle");
        // Durations are stored in milliseconds, and integer division truncates, so 215999 becomes
        // 215 seconds.
        oResult.TrackLength = (int)oKey.GetValue("TotalDuration") / 1000;  // in seconds
        iTotalElapsed = (int)oKey.GetValue("Elapsed") / 1000;
        // Backdates the start time by the elapsed seconds, so 90 seconds elapsed at 12:01:30 gives
        // 12:00:00.
        oResult.TrackPlayed = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, iTotalElapsed, 0));
        // DataExpiresOn contains the time that the data should stop being scrobbled
        long lExpires = Convert.ToInt64(oKey.GetValue("DataExpiresOn"));
        if (DateTime.Now.Ticks > lExpires)
          oResult = null;
      }
      catch {
        // A missing key or a value of the wrong type lands here and yields null.
        oResult = null;
      }
      finally {
        if (oKey != null)
          oKey.Close();
      }
      return oResult;
    }
  }
}
