namespace lastfmcore
{
	/// <summary>
	/// Defines possible track validities.
	/// </summary>
	public enum TrackDataValidity
	{
		/// <summary>
		/// The track is valid
		/// </summary>
		VALID,
		/// <summary>
		/// The track tag is invalid for reasons
		/// </summary>
		INVALID_TAG,
		/// <summary>
		/// The track is too short or not considered a valid track.
		/// </summary>
		INVALID_LENGTH
	}
}
