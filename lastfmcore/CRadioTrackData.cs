/*
 * Holds a radio track's URL, local file and download and playback state flags.
 */
namespace lastfmcore
{
    public class CRadioTrackData : CTrackData
    {
        public string sURL = "";
        public string sLocalFilename = "";
        public bool bDownloadCompleted = false;
        public bool bPlayedCompletely = false;
        public bool bDownloadFailed = false;
    }
}
