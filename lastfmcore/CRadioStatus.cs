/*
 * Holds mutable state for one radio session. Reset clears position, threshold and track but leaves
 * the readjusting, backup-player and safe-mode flags untouched.
 */
namespace lastfmcore
{
	public class CRadioStatus
	{
		public int iLastThresholdNumber;
		public double iLastPosition;
		public CRadioTrackData RadioTrack;
		public bool bCurrentlyReAdjustingRadio;
		public bool bUpdatingBackupPlayer;
		public bool bReachedLastThreshold;
		public bool bSafeMode;
		public void Reset()
		{
			iLastThresholdNumber = 0;
			iLastPosition = 0;
			RadioTrack = null;
			bReachedLastThreshold = false;
		}
	}
}
