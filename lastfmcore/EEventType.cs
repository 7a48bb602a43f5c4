/*
 * Classifies logged events as informational, error or unknown, numbered from 1.
 */
namespace lastfmcore
{
	public enum EEventType
	{
		Info=1,
		Error=2,
		Unknown=3
	}
}
