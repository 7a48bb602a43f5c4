using System;

namespace lastfmcore
{
    /// <summary>
    /// Defines a track that has data that can be sent to the Audioscrobbler 
    /// website at http://www.audioscrobbler.com/
    /// </summary>
    public interface IAudioscrobblerTrack
    {
        /// <summary>
        /// Fields sent with a scrobble; TrackPlayed records when playback occurred.
        /// </summary>
        string ArtistName { get; set; }
        string TrackName { get; set; }
        string AlbumName { get; set; }
        string MusicBrainzID { get; set; }
        /// <summary>
        /// Length unit is set by implementers and not fixed by this interface.
        /// </summary>
        int TrackLength { get; set; }
        DateTime TrackPlayed { get; set; }
    }
}
