/*
 * Tells whether code runs as the user interface or the background process, numbered from 1.
 */
namespace lastfmcore
{
	public enum EAppRole
	{
		arUserInterface=1,
		arBackgroundProcess=2,
		arUndefined=3
	}
}
