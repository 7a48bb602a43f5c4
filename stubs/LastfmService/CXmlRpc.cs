// Stand-in for the remote last.fm web service, for running the client here.
// The 1.0 rw xmlrpc endpoint (ws.audioscrobbler.com/1.0/rw/xmlrpc.php): tagArtist, tagTrack,
// loveTrack and banTrack, each authenticated by user, unix time and md5(password md5 + time).
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace LastfmService
{
    /// <summary>
    /// Answers XML-RPC method calls. Handle parses the methodCall and accepts only tagArtist,
    /// tagTrack, loveTrack and banTrack, each with the right count and shape of parameters. It then
    /// checks the user and hash against the shared CLibrary and records a tagging, love or ban in
    /// its store, all while holding Library.Lock. Parse, method and parameter errors become XML-RPC
    /// faults with codes 1 to 3, while authentication and content errors are ordinary string
    /// answers. Answers and faults alike go back with HTTP status 200.
    /// </summary>
    public class CXmlRpc
    {
        private CLibrary Library;

        public CXmlRpc(CLibrary SharedLibrary)
        {
            Library = SharedLibrary;
        }

        private static CHttpResponse Answer(string sText)
        {
            XElement Response = new XElement("methodResponse",
                new XElement("params", new XElement("param", new XElement("value", new XElement("string", sText)))));
            return CHttpResponse.Xml(200, "<?xml version=\"1.0\"?>\n" + Response.ToString(SaveOptions.DisableFormatting) + "\n");
        }

        private static CHttpResponse Fault(int iCode, string sText)
        {
            XElement Response = new XElement("methodResponse",
                new XElement("fault", new XElement("value", new XElement("struct",
                    new XElement("member", new XElement("name", "faultCode"), new XElement("value", new XElement("int", iCode))),
                    new XElement("member", new XElement("name", "faultString"), new XElement("value", new XElement("string", sText)))))));
            return CHttpResponse.Xml(200, "<?xml version=\"1.0\"?>\n" + Response.ToString(SaveOptions.DisableFormatting) + "\n");
        }

        /// <summary>
        /// A parameter's value: a string, or a list of strings for an array.
        /// </summary>
        private static object ReadValue(XmlElement Value)
        {
            XmlElement Array = Value["array"];
            if (Array != null)
            {
                List<string> Items = new List<string>();
                XmlElement Data = Array["data"];
                if (Data != null)
                {
                    foreach (XmlNode Item in Data.ChildNodes)
                    {
                        if (Item is XmlElement && Item.Name == "value")
                            Items.Add(ReadScalar((XmlElement)Item));
                    }
                }
                return Items;
            }
            return ReadScalar(Value);
        }

        private static string ReadScalar(XmlElement Value)
        {
            foreach (XmlNode Child in Value.ChildNodes)
            {
                if (Child is XmlElement)
                    return Child.InnerText;
            }
            return Value.InnerText;
        }

        public CHttpResponse Handle(string sBody)
        {
            string sMethod;
            List<object> Params = new List<object>();
            try
            {
                XmlDocument Doc = new XmlDocument();
                Doc.LoadXml(sBody);
                XmlNode Name = Doc.SelectSingleNode("/methodCall/methodName");
                if (Name == null)
                    return Fault(1, "Malformed request: no methodName");
                sMethod = Name.InnerText.Trim();
                foreach (XmlElement Value in Doc.SelectNodes("/methodCall/params/param/value"))
                    Params.Add(ReadValue(Value));
            }
            catch (XmlException ex)
            {
                return Fault(1, "Malformed request: " + ex.Message);
            }

            bool bTag = sMethod == "tagArtist" || sMethod == "tagTrack";
            bool bLoveBan = sMethod == "loveTrack" || sMethod == "banTrack";
            if (!bTag && !bLoveBan)
                return Fault(2, "Unknown method '" + sMethod + "'");

            // user, time, hash, artist, [track], [tags, mode]
            int iExpected = sMethod == "tagArtist" ? 6 : sMethod == "tagTrack" ? 7 : 5;
            if (Params.Count < iExpected - (bTag ? 1 : 0) || Params.Count > iExpected)
                return Fault(3, "Wrong number of parameters for " + sMethod + ": " + Params.Count);
            for (int i = 0; i < Params.Count; i++)
            {
                bool bArray = Params[i] is List<string>;
                bool bTagsAt = bTag && i == (sMethod == "tagArtist" ? 4 : 5);
                if (bArray != bTagsAt)
                    return Fault(3, "Parameter " + (i + 1) + " of " + sMethod + " has the wrong type");
            }

            string sUser = (string)Params[0];
            string sTime = (string)Params[1];
            string sHash = (string)Params[2];
            string sArtist = (string)Params[3];
            string sTrack = sMethod == "tagArtist" ? "" : (string)Params[4];

            lock (Library.Lock)
            {
                CUser User = Library.FindUser(sUser);
                long lTime;
                if (User == null || !long.TryParse(sTime, out lTime) || CLibrary.Md5(User.sPasswordMd5 + sTime) != sHash.ToLowerInvariant())
                    return Answer("BADAUTH");
                if (sArtist.Trim().Length == 0 || (sMethod != "tagArtist" && sTrack.Trim().Length == 0))
                    return Answer("FAILED artist or track missing");

                if (bTag)
                {
                    int iTags = sMethod == "tagArtist" ? 4 : 5;
                    string sMode = Params.Count > iTags + 1 ? (string)Params[iTags + 1] : "append";
                    if (sMode != "append" && sMode != "set")
                        return Answer("FAILED unknown mode '" + sMode + "'");
                    CTagging Tagging = new CTagging();
                    Tagging.sUser = User.sName;
                    Tagging.sArtist = sArtist;
                    Tagging.sTrack = sTrack;
                    Tagging.bReplace = sMode == "set";
                    Tagging.lTime = CStore.Now();
                    foreach (string sTag in (List<string>)Params[iTags])
                    {
                        if (sTag.Trim().Length > 0)
                            Tagging.Tags.Add(sTag.Trim());
                    }
                    Library.Store.Taggings.Add(Tagging);
                }
                else
                {
                    CLoveBan Entry = new CLoveBan();
                    Entry.sUser = User.sName;
                    Entry.sArtist = sArtist;
                    Entry.sTrack = sTrack;
                    Entry.lTime = CStore.Now();
                    if (sMethod == "loveTrack")
                        Library.Store.Loves.Add(Entry);
                    else
                        Library.Store.Bans.Add(Entry);
                }
                Library.Store.Save();
                return Answer("OK");
            }
        }
    }
}
