/*
 * Holds the last.fm API key and shared secret as compile-time string constants.
 */
namespace lastfmcore {
    public class CAPIKeys {
        public const string sPrivateKey = "YOUR_LASTFM_API_KEY";
        public const string sSecret = "YOUR_LASTFM_SHARED_SECRET";
    }
}
