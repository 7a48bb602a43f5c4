/*
 * Delegate for events that carry one string of data along with their sender.
 */
namespace lastfmcore
{
	public delegate void IPCEvent(object sender, string sData);
}
