namespace lastfmcore
{
	/// <summary>
	/// Logging levels ordered from least to most detailed output.
	/// </summary>
	public enum EVerbosity
	{
		Default=1,
		Verbose=2,
		Debugging=3
	}
}
