/*
 * Holds one track as played: artist, title, album, length in seconds, start time and seconds
 * elapsed. From these it derives whether the track may be scrobbled, how many seconds remain until
 * it may, and a pipe-separated form for passing the track around as text. The IAudioscrobblerTrack
 * members expose the fields that CCache stores.
 */
using System;

namespace lastfmcore {
    public class CTrackData : IAudioscrobblerTrack {
        private string sArtist = "";
        private string sTrack = "";
        private string sAlbum = "";
        private int iLength = 0;
        private DateTime Timestamp = DateTime.MinValue;
        /// <summary>
        /// Seconds played so far, set from outside or through sSerialized.
        /// </summary>
        public int iElapsed = 0;
        public bool bHasBeenScrobbled = false;

        public bool bScrobble {
            // Needs a valid track and either strictly more than 240 s played or strictly more than
            // half the length. A 300 s track qualifies at 151 s, and a 600 s track at 241 s.
            get { return ValidForScrobbling == TrackDataValidity.VALID && (iElapsed > 240 || iElapsed > (iLength / 2)); }
        }

        /// <summary>
        /// Joins artist, track, album, elapsed and length; TrackPlayed and bHasBeenScrobbled are
        /// not carried. A | inside any text field produces more than five parts, so the setter
        /// rejects it. If a number then fails to convert, the text fields have already been
        /// replaced when the exception is thrown.
        /// </summary>
        public string sSerialized {
            get {
                return sArtist + "|" + sTrack + "|" + sAlbum + "|" + iElapsed.ToString() + "|" + iLength.ToString();
            }
            set {
                string[] sParts = value.Split('|');
                if (sParts.Length != 5)
                    throw new Exception("Received invalid data");
                else {
                    try {
                        sArtist = sParts[0];
                        sTrack = sParts[1];
                        sAlbum = sParts[2];
                        iElapsed = Convert.ToInt32(sParts[3]);
                        iLength = Convert.ToInt32(sParts[4]);
                    }
                    catch {
                        throw new Exception("Received invalid data");
                    }
                }
            }
        }

        public int iCountdown {
            get {
                int iRetVal = -1;

                if (ValidForScrobbling == TrackDataValidity.VALID) {
                    // last.fm specs say scrobbling occurs after 240 seconds OR when half the track finished
                    iRetVal = iLength / 2;
                    if (iRetVal > 240)
                        iRetVal = 240;
                    iRetVal -= iElapsed;
                    if (iRetVal < 0)
                        iRetVal = -1;
                }
                return iRetVal;
            }
        }

        public TrackDataValidity ValidForScrobbling {
            get {
                TrackDataValidity rv = TrackDataValidity.VALID;
                // A null artist or track skips this test, so only empty strings give INVALID_TAG.
                // A tag failure is reported ahead of a length failure.
                if (sArtist != null && sTrack != null)
                    if (sArtist.Length == 0 || sTrack.Length == 0)
                        rv = TrackDataValidity.INVALID_TAG;
                // Tracks of 30 s or less count as INVALID_LENGTH.
                if (rv == TrackDataValidity.VALID && iLength <= 30)
                    rv = TrackDataValidity.INVALID_LENGTH;
                return rv;
            }
        }

        public override string ToString() {
            return sArtist + " - " + sTrack + " - " + sAlbum + " // " + iElapsed.ToString() + " - " + iLength.ToString() + " // Start: " + Timestamp.ToLongTimeString();
        }

        public bool IsEmpty {
            get {
                bool bRetVal = true;
                // Any null text field counts as empty. Otherwise all five fields must be empty or
                // zero; TrackPlayed is ignored.
                if (sArtist != null && sTrack != null && sAlbum != null)
                    bRetVal = (sArtist.Length == 0 && sTrack.Length == 0 && iLength == 0 && iElapsed == 0 && sAlbum.Length == 0);
                return bRetVal;
            }
        }

        #region IAudioscrobblerTrack Members

        public string ArtistName {
            get {
                return sArtist;
            }
            set {
                sArtist = value;
            }
        }

        public string TrackName {
            get {
                return sTrack;
            }
            set {
                sTrack = value;
            }
        }

        public string AlbumName {
            get {
                return sAlbum;
            }
            set {
                sAlbum = value;
            }
        }

        /// <summary>
        /// Always returns an empty string, and setting it throws.
        /// </summary>
        public string MusicBrainzID {
            get {
                return "";
            }
            set {
                throw new Exception("Unsupported.");
            }
        }

        public int TrackLength {
            get {
                return iLength;
            }
            set {
                iLength = value;
            }
        }

        public DateTime TrackPlayed {
            get {
                return Timestamp;
            }
            set {
                Timestamp = value;
            }
        }

        #endregion
    }
}
