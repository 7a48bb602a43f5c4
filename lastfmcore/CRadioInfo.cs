namespace lastfmcore
{
	/// <summary>
	/// The station to start, handed to IRadio.StartRadio as its thread-pool state.
	/// </summary>
	public class CRadioInfo
	{
		public RadioTypes RadioType = RadioTypes.rtTag;
		public string sRadioParam1 = "";
		public string sRadioParam2 = "";
		public int iBufThreshold = 100;
		public string sUsername = "";
		public string sPassword = "";
	}
}
