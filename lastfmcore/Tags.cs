/*
 * Keeps two XML files beside the assembly: a case-insensitive, de-duplicated list of tag names,
 * and a queue of love, ban, artist-tag and track-tag actions that Submit later sends as XML-RPC
 * calls over HTTP POST. Each change to either file reads the whole file into a list, edits the
 * list and rewrites the file from scratch, so the file is the only state shared between calls and
 * instances. Submit reads the queue and stores the credentials in fields. For each entry it then
 * builds a request body, posts it through Send and stops at the first reply that is not "OK",
 * reporting progress through OnProgress.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Net;
using System.Reflection;


namespace lastfmcore
{
    /// <summary>
    /// Holds no list in memory; every call goes through TagHistory.xml, whose History root holds
    /// one Entry element per tag.
    /// </summary>
    public class CTagHistory
    {
        private string sFilename = "";

        /// <summary>
        /// The path is the assembly directory joined with a backslash and the file name; nothing is
        /// read until GetHistory or Add.
        /// </summary>
        public CTagHistory()
        {
            sFilename = CTools.GetAssemblyDir();
            sFilename += "\\TagHistory.xml";
        }

        /// <summary>
        /// Fetches the user's tags through CWebServices for the stored username and passes each one
        /// to Add, so tags already in the history in any letter case are skipped. Each Add reloads
        /// the file and may rewrite it, so n tags cost n reads and up to n writes.
        /// </summary>
        public void UpdateFromServer()
        {
            lastfmcore.CSettings Settings = new CSettings();
            CWebServices Connection = new CWebServices();

            string sUsername = Settings.GetOption("username");
            IList<string> Tags = Connection.GetUserTags(sUsername);
            foreach (string Tag in Tags)
            {
                Add(Tag);
            }
        }

        /// <summary>
        /// Returns an empty list when the file does not exist; otherwise one string per Entry
        /// element in document order, wherever the element sits in the tree.
        /// </summary>
        public IList<string> GetHistory()
        {
            IList<string> TagHistory = new List<string>();

            if (File.Exists(sFilename))
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(sFilename);

                XmlNodeList xNodes = xml.GetElementsByTagName("Entry");
                foreach (XmlNode xItem in xNodes)
                {
                    try
                    {
                        TagHistory.Add(xItem.InnerText);
                    }
                    catch { }
                }

                xml = null;
            }

            return TagHistory;
        }

        /// <summary>
        /// The duplicate check lowercases both sides, so with "Rock" stored, adding "rock" changes
        /// nothing. Adding "Jazz" appends it, and the whole file is written again with the new
        /// entry last.
        /// </summary>
        public void Add(string NewEntry)
        {
            IList<string> TagHistory = GetHistory();
            bool bExists = false;
            foreach (string Entry in TagHistory)
            {
                if (Entry.ToLower() == NewEntry.ToLower())
                {
                    bExists = true;
                    break;
                }
            }

            if (bExists == false)
            {
                TagHistory.Add(NewEntry);

                // Passing null as the encoding makes XmlTextWriter write UTF-8. Creating it
                // truncates any existing file, which is why the full list, old entries included,
                // is written back.
                XmlTextWriter xWrite = new XmlTextWriter(sFilename, null);
                xWrite.Formatting = System.Xml.Formatting.Indented;
                xWrite.WriteStartDocument(false);
                xWrite.WriteStartElement("History");

                foreach (string Entry in TagHistory)
                {
                    xWrite.WriteElementString("Entry", Entry);
                }

                xWrite.WriteEndElement();
                xWrite.Flush();
                xWrite.Close();
            }
        }
    }

    /// <summary>
    /// One queued action. sTrack is sent only for love, ban and track tags, and Tags only for
    /// artist and track tags.
    /// </summary>
    public class CTagEntry
    {
        public string sArtist = "";
        public string sTrack = "";
        /// <summary>
        /// These numbers are what UpdateCache writes into TagStyle and what RetrieveCachedTags
        /// casts back, so changing them would misread entries already on disk.
        /// </summary>
        public enum ETagStyle
        {
            tsArtistTag = 0,
            tsTrackTag = 1,
            tsLove = 2,
            tsBan = 3,
            tsUndefined = -1
        }

        public ETagStyle TagStyle = ETagStyle.tsUndefined;
        public IList<string> Tags = new List<string>();

        public CTagEntry()
        {

        }
    }

    /// <summary>
    /// Queue of actions stored in tags.xml as a dataroot element of TagData records. The credential
    /// fields hold values only after Submit sets them, and the request builders read them from
    /// there.
    /// </summary>
    public class CTagCache
    {
        public event LogEvent OnProgress;
        private string sFilename = "";

        private string sUsername = "";
        private string sPassword = "";

        public CTagCache()
        {
            sFilename = CTools.GetAssemblyDir();
            sFilename += "\\tags.xml";
        }

        /// <summary>
        /// An entry matches when artist, track and style are equal (case-sensitive) and the tag
        /// lists match in order. Only the first match is removed; the loop must break because
        /// removing from the list while enumerating it would throw on the next step. The file is
        /// rewritten even when nothing matched.
        /// </summary>
        public void DeleteTagFromCache(CTagEntry TagEntry)
        {
            IList<CTagEntry> Cached = RetrieveCachedTags();
            foreach (CTagEntry Entry in Cached)
            {
                if (
                    (TagEntry.sArtist == Entry.sArtist) &&
                    (TagEntry.sTrack == Entry.sTrack) &&
                    (TagEntry.TagStyle == Entry.TagStyle) &&
                    (CompareTags(TagEntry.Tags, Entry.Tags)))
                {
                    Cached.Remove(Entry);
                    break;
                }
            }

            UpdateCache(Cached);
        }

        /// <summary>
        /// Equal only when both lists have the same count and equal strings at each index, so
        /// ["a","b"] and ["b","a"] differ, while two empty lists are equal.
        /// </summary>
        private bool CompareTags(IList<string> Tags, IList<string> OtherTags)
        {
            bool bResult = true;

            if (Tags.Count == OtherTags.Count)
            {
                for (int Index = 0; Index < Tags.Count; Index++)
                {
                    if (Tags[Index] != OtherTags[Index])
                    {
                        bResult = false;
                        break;
                    }    
                }
            }
            else
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// A TagData record with a missing child element, or a TagStyle that is not a number,
        /// throws inside the try. The exception is swallowed and the entry is still added with the
        /// fields read so far: a record without Track keeps its artist, an empty track and
        /// tsUndefined.
        /// </summary>
        public IList<CTagEntry> RetrieveCachedTags()
        {
            IList<CTagEntry> TagCache = new List<CTagEntry>();

            if (File.Exists(sFilename))
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(sFilename);

                XmlNodeList xNodes = xml.GetElementsByTagName("TagData");
                CTagEntry Tag = null; 
                foreach (XmlNode xItem in xNodes)
                {
                    Tag = new CTagEntry();

                    try
                    {
                        Tag.sArtist = xItem["Artist"].InnerText;
                        Tag.sTrack = xItem["Track"].InnerText;
                        // Convert.ToInt16 followed by a cast, so a number outside the enum, such
                        // as 7, becomes an unnamed ETagStyle value that Submit's switch has no
                        // case for.
                        Tag.TagStyle = (CTagEntry.ETagStyle)Convert.ToInt16(xItem["TagStyle"].InnerText);
                        XmlNode TagsNode = xItem["Tags"];
                        foreach (XmlNode TagName in TagsNode.ChildNodes)
                        {
                            Tag.Tags.Add(TagName.InnerText);
                        }
                    }
                    catch{}

                    TagCache.Add(Tag);
                }

                xml = null;
            }

            return TagCache;
        }

        /// <summary>
        /// Rewrites tags.xml from the given list alone. Each entry becomes a TagData element
        /// holding Artist, Track, the style as integer text, and a Tags element with one
        /// AssignedTag per name, which is the shape RetrieveCachedTags reads back.
        /// </summary>
        private void UpdateCache(IList<CTagEntry> Cached)
        {
            XmlTextWriter xWrite = new XmlTextWriter(sFilename, null);
            xWrite.Formatting = System.Xml.Formatting.Indented;
            xWrite.WriteStartDocument(false);
            xWrite.WriteStartElement("dataroot");

            foreach (CTagEntry Tag in Cached)
            {
                xWrite.WriteStartElement("TagData");
                xWrite.WriteElementString("Artist", Tag.sArtist);
                xWrite.WriteElementString("Track", Tag.sTrack);
                xWrite.WriteElementString("TagStyle", ((int)Tag.TagStyle).ToString());
                xWrite.WriteStartElement("Tags");
                foreach (string TagName in Tag.Tags)
                {
                    xWrite.WriteElementString("AssignedTag", TagName);
                }
                xWrite.WriteEndElement();
                xWrite.WriteEndElement();
            }

            xWrite.WriteEndElement();
            xWrite.Flush();
            xWrite.Close();
        }

        /// <summary>
        /// Appends without a duplicate check, so queuing the same entry twice sends it twice.
        /// </summary>
        public void AddToCache(CTagEntry Tag)
        {
            IList<CTagEntry> Cached = RetrieveCachedTags();
            Cached.Add(Tag);
            UpdateCache(Cached);
        }

        /// <summary>
        /// Returns true only when the cache is non-empty and the last reply seen is "OK"; an empty
        /// cache returns false without logging. The cache file is only read here, so sent entries
        /// stay in it.
        /// </summary>
        public bool Submit(string sUsr, string sPwd)
        {
            IList<CTagEntry> Cached = RetrieveCachedTags();

            sUsername = sUsr;
            sPassword = sPwd;

            bool bResult = false;
            

            if (Cached.Count > 0)
            {
                Log("Submitting tags...", EEventType.Info);
                // Lets the form process pending messages so the Info log can be shown before the
                // blocking web requests start.
                Application.DoEvents();

                string sResult = "";
                foreach (CTagEntry Tag in Cached)
                {
                    try
                    {
                        // A style with no case leaves sResult at its previous value. As the first
                        // entry it stays "" and stops the loop; after an accepted entry it keeps
                        // "OK" and passes.
                        switch (Tag.TagStyle)
                        {
                            case CTagEntry.ETagStyle.tsLove:
                                sResult = SubmitLoveTag(Tag);
                                break;
                            case CTagEntry.ETagStyle.tsBan:
                                sResult = SubmitBanTag(Tag);
                                break;
                            case CTagEntry.ETagStyle.tsArtistTag:
                                sResult = SubmitArtistTag(Tag);
                                break;
                            case CTagEntry.ETagStyle.tsTrackTag:
                                sResult = SubmitTrackTag(Tag);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Network and XML parsing failures become the error text, so they stop the
                        // loop like a rejected reply instead of escaping Submit.
                        sResult = ex.Message;
                    }

                    if (sResult != "OK")
                    {
                        Log("An error occured while submitting tags: " + sResult, EEventType.Error);
                        break;
                    }
                }

                if (sResult == "OK")
                {
                    // The count is the whole cache, which equals the number sent because any
                    // failure breaks out of the loop before this point.
                    Log("Successfully submitted " + Cached.Count.ToString() + " tag(s).", EEventType.Info);
                    bResult = true;
                }
            }

            return bResult;
        }

        private string SubmitTrackTag(CTagEntry TagEntry)
        {
            string sPostData = GenerateTagMethod("tagTrack", TagEntry);

            return Send(sPostData);
        }

        private string SubmitArtistTag(CTagEntry TagEntry)
        {
            string sPostData = GenerateTagMethod("tagArtist", TagEntry);

            return Send(sPostData);
        }

        private string SubmitBanTag(CTagEntry TagEntry)
        {
            string sPostData = GenerateLoveBanMethod("banTrack", TagEntry);

            return Send(sPostData);
        }

        private string SubmitLoveTag(CTagEntry TagEntry)
        {
            string sPostData = GenerateLoveBanMethod("loveTrack", TagEntry);

            return Send(sPostData);
        }

        /// <summary>
        /// Messages are dropped when no handler is attached.
        /// </summary>
        private void Log(string sMessage, EEventType Type)
        {
            if (OnProgress != null)
            {
                OnProgress(this, new LogEventArgs(sMessage, Type));
            }
        }

        /// <summary>
        /// Posts the body and returns the first string value in the XML-RPC reply, which Submit
        /// compares with "OK". If the reply lacks that node, the raw response text is returned, and
        /// Submit treats it as an error. A reply that is not XML makes LoadXml throw.
        /// </summary>
        private string Send(string sXml)
        {
            string URL = "http://ws.audioscrobbler.com/1.0/rw/xmlrpc.php"; 
            HttpWebRequest HTTPRequest = (HttpWebRequest)WebRequest.Create(URL);
            HTTPRequest.ContentType = "text/html";
            HTTPRequest.Method = "POST";
            // The length is the UTF-8 byte count, matching the bytes written below rather than the
            // character count; the two differ for non-ASCII artist or track names.
            HTTPRequest.ContentLength = Encoding.UTF8.GetByteCount(sXml);

            UTF8Encoding Encoder = new UTF8Encoding();
            Byte[] bXML = Encoder.GetBytes(sXml);

            Stream RequestStream = HTTPRequest.GetRequestStream();
            try
            {
                RequestStream.Write(bXML, 0, bXML.Length);
            }
            finally
            {
                RequestStream.Close();
            }
            
            WebResponse Response = HTTPRequest.GetResponse();
            Stream ResponseStream = Response.GetResponseStream();
            StreamReader ResponseReader = new StreamReader(ResponseStream);
            string sResult;
            try
            {
                sResult = ResponseReader.ReadToEnd();
            }
            finally
            {
                ResponseReader.Close();
                ResponseStream.Close();
                Response.Close();
            }

            ResponseReader = null;
            ResponseStream = null; 
            Response = null;	//release network resources
         
                        
            XmlDocument xResult = new XmlDocument();
            xResult.LoadXml(sResult);

            XmlNode xNode = xResult.SelectSingleNode("methodResponse/params/param/value/string");                                           
            if (xNode != null)
            {
                sResult = xNode.InnerText;
            }


            return sResult;
        }

        private static string EscapeXml(string sValue)
        {
            if (sValue == null)
            {
                return "";
            }

            // The ampersand must be replaced first; replacing it after "<" would turn "&lt;" into
            // "&amp;lt;". Quotes are left as they are because values sit only in element text.
            return sValue.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// XML-RPC parameters are positional, so the order username, Unix time, hash, artist, track
        /// has to stay as it is.
        /// </summary>
        private string GenerateLoveBanMethod(string sMethod, CTagEntry TagEntry)
        {
            string sPostData = "";

            IList<string> Parameters = new List<string>();

            Parameters.Add(sUsername);
            Parameters.Add(CTools.GetUnixTime().ToString());
            // The hash is the MD5 of the password followed by the same Unix-time text sent as the
            // second parameter, e.g. password "x" at time 1200000000 hashes "x1200000000".
            Parameters.Add(CTools.CalculateMD5(sPassword + Parameters[1]));
            Parameters.Add(TagEntry.sArtist);
            Parameters.Add(TagEntry.sTrack);

            sPostData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><methodCall><methodName>" + sMethod + "</methodName><params>";
            foreach (string Parameter in Parameters)
            {   
                sPostData += "<param><value><string>" + EscapeXml(Parameter) + "</string></value></param>";
            }
            sPostData += "</params>";

            sPostData += "</methodCall>";

            return sPostData;
        }

        private string GenerateTagMethod(string sMethod, CTagEntry TagEntry)
        {
            string sPostData = "";

            IList<string> Parameters = new List<string>();

            Parameters.Add(sUsername);
            Parameters.Add(CTools.GetUnixTime().ToString());
            Parameters.Add(CTools.CalculateMD5(sPassword + Parameters[1]));
            Parameters.Add(TagEntry.sArtist);
            // Track is added only for tsTrackTag, so an artist-tag call carries four plain strings
            // before the tag array and a track-tag call carries five.
            if (TagEntry.TagStyle == CTagEntry.ETagStyle.tsTrackTag)
            {
                Parameters.Add(TagEntry.sTrack);
            }

            sPostData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><methodCall><methodName>" + sMethod + "</methodName><params>";
            foreach (string Parameter in Parameters)
            {
                sPostData += "<param><value><string>" + EscapeXml(Parameter) + "</string></value></param>";
            }
            // Tag-List
            sPostData += "<param><value><array><data>";
            foreach (string Tag in TagEntry.Tags)
            {                
                sPostData += "<value><string>" + EscapeXml(Tag) + "</string></value>";
            }
            sPostData += "</data></array></value></param>";
            // 'Mode'
            sPostData += "<param><value><string>append</string></value></param>";
            sPostData += "</params>";

            sPostData += "</methodCall>";

            return sPostData;
        }

        /// <summary>
        /// Writes an empty dataroot, leaving a file that RetrieveCachedTags reads as an empty list.
        /// </summary>
        public void Clear()
        {
            IList<CTagEntry> Cached = new List<CTagEntry>();
            UpdateCache(Cached);
        }
    }
}
