/*
 * Keeps tracks that are waiting for submission in a cache.xml file beside the assembly, guarded by
 * a CMutex named by CACHE_MUTEX_NAME. Every change reads the whole file into a list, edits that
 * list in memory and then rewrites the file from scratch through UpdateCache. AddToCache and both
 * DeleteTrackFromCache overloads hold the mutex from that read until the write, so no other change
 * can fall between them. HasTrackBeenCachedYet only reads. When the mutex cannot be obtained
 * within ten seconds, reads yield an empty list and changes are dropped without any error.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Globalization;

namespace lastfmcore {
    public class CCache {
        // constants - DO NOT CHANGE IN OLDER VERSIONS OR ANYTHING WILL CRASH!!
        private const string CACHE_MUTEX_NAME = "PocketScrobblerCache";
        /// <summary>
        /// UpdateCache writes TrackPlayed with this pattern and RetrieveCachedTracks parses it back
        /// through ParseExact: two-digit day, month and year, then 24-hour time with seconds. An
        /// entry written with any other pattern fails to parse and comes back holding
        /// DateTime.MinValue.
        /// </summary>
        public const string sDateTimeFormat = "dd.MM.yy HH:mm:ss"; // DO NOT CHANGE!

        private string sFilename = "";
        /// <summary>
        /// The path is the assembly directory followed by a backslash and the file name, so the
        /// cache always sits next to the program.
        /// </summary>
        public CCache() {
            sFilename = CTools.GetAssemblyDir();
            sFilename += @"\cache.xml";
        }

        /// <summary>
        /// Loads every TrackData element as a CTrackData. It returns an empty list when the file is
        /// missing, is not valid XML, or when the mutex is not free within 10 seconds.
        /// </summary>
        public IList<IAudioscrobblerTrack> RetrieveCachedTracks() {
            IList<IAudioscrobblerTrack> Retval = new List<IAudioscrobblerTrack>();
            // reading if data is cached                        
            if (File.Exists(sFilename)) {
                // lock on filesystem
                CMutex mutexCache = new CMutex(CACHE_MUTEX_NAME);
                if (mutexCache.TryLock(10000)) {
                    bool bLocked = true;
                    try {
                        XmlDocument docCache = new XmlDocument();
                        docCache.Load(sFilename);
                        // The lock covers only the file read, and parsing the loaded document
                        // happens after the release. bLocked stops the finally block from
                        // releasing the mutex a second time.
                        mutexCache.Unlock();
                        bLocked = false;
                        XmlNodeList Nodes = docCache.GetElementsByTagName("TrackData");
                        CTrackData Track = null;
                        foreach (XmlNode td in Nodes) {
                            Track = new CTrackData();
                            try {
                                Track.ArtistName = td["Artist"].InnerText;
                                Track.TrackName = td["Track"].InnerText;
                                Track.AlbumName = td["Album"].InnerText;
                                Track.TrackLength = Convert.ToInt32(td["Length"].InnerText);
                                // ParseExact uses en-US date info, so the device culture does not
                                // change how the fixed pattern is read.
                                Track.TrackPlayed =
                                    DateTime.ParseExact(td["DateTime"].InnerText, sDateTimeFormat,
                                                        CultureInfo.CreateSpecificCulture("EN-US").DateTimeFormat);
                            }
                            catch {
                            }
                            // A node with a missing element or an unparsable number or date is
                            // still added here. It keeps the fields set before the failure and the
                            // defaults for the fields after it.
                            Retval.Add(Track);
                        }
                        docCache = null;
                        Nodes = null;
                    }
                    catch {
                        // assume the cache file is corrupted, ignore its content
                    }
                    finally {
                        //make sure, the mutex is really freed, but only once: a caller may hold it too
                        if (bLocked) mutexCache.Unlock();
                    }
                }
            }
            return Retval;
        }

        /// <summary>
        /// Removes the first cached entry that matches Track on album, artist, track name and play
        /// time. Length is not compared, and a later duplicate stays in the cache. The file is
        /// rewritten even when nothing matched.
        /// </summary>
        public void DeleteTrackFromCache(IAudioscrobblerTrack Track) {
            CMutex mutexCache = new CMutex(CACHE_MUTEX_NAME);
            if (!mutexCache.TryLock(10000)) return;
            try {
                IList<IAudioscrobblerTrack> Cached = RetrieveCachedTracks();
                foreach (CTrackData TrackCached in Cached) {
                    if (TrackCached.AlbumName == Track.AlbumName &&
                        TrackCached.ArtistName == Track.ArtistName &&
                        TrackCached.TrackName == Track.TrackName &&
                        TrackCached.TrackPlayed == Track.TrackPlayed) {
                        // The break must follow Remove directly: taking another step of the
                        // foreach over a List that was just changed throws
                        // InvalidOperationException.
                        Cached.Remove(TrackCached);
                        break;
                    }
                }
                UpdateCache(Cached);
            }
            finally {
                mutexCache.Unlock();
            }
        }

        /// <summary>
        /// Overwrites the cache file with exactly the given list, so any track not in the list is
        /// lost. The foreach casts each entry to CTrackData, so any other IAudioscrobblerTrack
        /// implementation throws InvalidCastException. If the mutex is not free within 10 seconds,
        /// the file is left untouched.
        /// </summary>
        private void UpdateCache(IList<IAudioscrobblerTrack> Cached) {
            // lock on filesystem
            CMutex mutexCache = new CMutex(CACHE_MUTEX_NAME);
            if (mutexCache.TryLock(10000)) {
                // to speed up this method, better use an xmltextwriter
                XmlTextWriter cache = null;
                try {
                    cache = new XmlTextWriter(sFilename, null);
                    cache.Formatting = Formatting.Indented;
                    cache.WriteStartDocument(false);
                    cache.WriteStartElement("dataroot");
                    foreach (CTrackData td in Cached) {
                        cache.WriteStartElement("TrackData");
                        cache.WriteElementString("Artist", td.ArtistName);
                        cache.WriteElementString("Track", td.TrackName);
                        cache.WriteElementString("Album", td.AlbumName);
                        cache.WriteElementString("Length", td.TrackLength.ToString());
                        // Written with the same pattern and the same en-US info that
                        // RetrieveCachedTracks parses with.
                        cache.WriteElementString("DateTime", td.TrackPlayed.ToString(sDateTimeFormat,
                                                                                    CultureInfo.CreateSpecificCulture(
                                                                                        "EN-US").DateTimeFormat));
                        cache.WriteEndElement();
                    }
                    cache.WriteEndElement();
                    cache.Flush();
                }
                finally {
                    // The writer is closed in finally, so the file handle is released even when
                    // writing throws. Any such exception still reaches the caller, because there
                    // is no catch here.
                    if (cache != null) cache.Close();
                    mutexCache.Unlock();
                }
            }
        }

        /// <summary>
        /// Appends Track without checking for duplicates.
        /// </summary>
        public void AddToCache(CTrackData Track) {
            // The lock is held from the read to the write, so no other change falls between them.
            CMutex mutexCache = new CMutex(CACHE_MUTEX_NAME);
            if (!mutexCache.TryLock(10000)) return;
            try {
                IList<IAudioscrobblerTrack> Cached = RetrieveCachedTracks();
                Cached.Add(Track);
                UpdateCache(Cached);
            }
            finally {
                mutexCache.Unlock();
            }
        }

        /// <summary>
        /// Returns true when an entry with the same artist, track and album has a play time plus
        /// Track's length that is not yet in the past. Example: an entry played at 12:00:00 with a
        /// Track length of 200 gives true until 12:03:20 and false after that. The length comes
        /// from the argument, not from the cached entry.
        /// </summary>
        public bool HasTrackBeenCachedYet(CTrackData Track) {
            IList<IAudioscrobblerTrack> Cached = RetrieveCachedTracks();
            bool bCached = false;
            foreach (CTrackData TrackCached in Cached) {
                if (TrackCached.ArtistName == Track.ArtistName && TrackCached.TrackName == Track.TrackName &&
                    TrackCached.AlbumName == Track.AlbumName) {
                    if (DateTime.Compare(TrackCached.TrackPlayed.AddSeconds(Track.TrackLength), DateTime.Now) >= 0) {
                        bCached = true;
                        break;
                    }
                }
            }
            return bCached;
        }


        public void Clear() {
            // Writes an empty dataroot element under UpdateCache's own lock.
            UpdateCache(new List<IAudioscrobblerTrack>());
        }

        /// <summary>
        /// Uses the same matching as the single-track overload for each item in tracks, but with
        /// one read and one write for the whole batch. Each item removes at most one cached entry.
        /// </summary>
        public void DeleteTrackFromCache(IList<IAudioscrobblerTrack> tracks) {
            CMutex mutexCache = new CMutex(CACHE_MUTEX_NAME);
            if (!mutexCache.TryLock(10000)) return;
            try {
                IList<IAudioscrobblerTrack> Cached = RetrieveCachedTracks();
                foreach (CTrackData Track in tracks) {
                    foreach (CTrackData TrackCached in Cached) {
                        if (TrackCached.AlbumName == Track.AlbumName &&
                            TrackCached.ArtistName == Track.ArtistName &&
                            TrackCached.TrackName == Track.TrackName &&
                            TrackCached.TrackPlayed == Track.TrackPlayed) {
                            Cached.Remove(TrackCached);
                            break;
                        }
                    }
                }
                UpdateCache(Cached);
            }
            finally {
                mutexCache.Unlock();
            }
        }
    }
}
