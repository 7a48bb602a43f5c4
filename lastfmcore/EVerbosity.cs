/*
 * Logging levels numbered 0 to 3, from Important through Debugging.
 */
namespace lastfmcore
{
	public enum EVerbosity
	{
		Important=0,
		Default=1,
		Verbose=2,
		Debugging=3
	}
}
