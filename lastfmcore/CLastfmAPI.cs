/*
 * Wraps the last.fm web-service calls used here: login, radio tuning and playlist, shouts, events
 * and user playlists. Each public method builds a sorted parameter list with
 * GenerateBaseParameters and adds its own values. It then passes the list to SendRequest, which
 * signs it through SignCall and hands the encoded string to Send for the HTTP exchange. A reply
 * counts as successful only when WasRequestSuccessful finds an ok status, after which the method
 * reads the XML; otherwise GetRequestError turns the error element into text. Methods that need a
 * session either call Authenticate first or require a key already stored in sSession, and Send
 * spaces the starts of successive calls at least one second apart.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml;
using System.Web;
using System.Globalization;
using System.Threading;

namespace lastfmcore {
    public class CLastfmAPI {
        /// <summary>
        /// Every call goes to this single endpoint; the method name travels as a parameter, not in
        /// the path.
        /// </summary>
        private const string audioscrobblerBaseUri = "https://ws.audioscrobbler.com/2.0/";
        /// <summary>
        /// Start time of the previous Send, used to space requests. MinValue lets the first request
        /// go out at once.
        /// </summary>
        private DateTime LastRequest = DateTime.MinValue;
        /// <summary>
        /// Session key taken from auth.getMobileSession. Null or empty means there is no session;
        /// only Authenticate stores a non-empty key.
        /// </summary>
        private string sSessionKey;
        public string sSession { get { return sSessionKey; } private set { sSessionKey = value; } }

        // sends a signed request to last.fm.
        private bool SendRequest(SortedList<string, string> Parameters, bool bSendAsPostRequest, out string sResponse) {
            // Returns true only when Send succeeded and the body is not empty. sResponse then
            // holds the body; otherwise it holds Send's error text.
            sResponse = "";
            bool bRetVal = false;
            // some parameters are required
            if (Parameters.ContainsKey("api_key") && Parameters.ContainsKey("method")) {
                // sign call before transmitting
                Parameters = SignCall(Parameters);
                // create parameter string
                string sParams = (bSendAsPostRequest) ? "" : "?";
                // Keys come out of the SortedList in sorted order, and each value is URL-encoded,
                // so a space becomes +. Example: after signing, api_key=K, api_sig=S and method=M
                // give ?api_key=K&api_sig=S&method=M for a URL, or the same string without ? as a
                // POST body.
                foreach (string sKey in Parameters.Keys) {
                    sParams += sKey + "=" + HttpUtility.UrlEncode(Parameters[sKey]) + "&";
                }
                // Drops the trailing &. At this point the list holds at least method, api_key and
                // api_sig, so the string is never just the prefix.
                sParams = sParams.Remove(sParams.Length - 1, 1);

                // send request and check for success
                bool bSentOk = false;
                // For URL-style calls the parameters are appended to the URL, and Send still
                // posts, with an empty body.
                if (bSendAsPostRequest)
                    bSentOk = Send(audioscrobblerBaseUri, sParams, out sResponse);
                else
                    bSentOk = Send(audioscrobblerBaseUri + sParams, "", out sResponse);
                if (bSentOk && sResponse.Length > 0) {
                    bRetVal = true;
                }
            }
            else {
                throw new Exception("Missing default parameters api_key and/or method");
            }
            return bRetVal;
        }

        // append md5 api sig of request directly into Parameters
        private SortedList<string, string> SignCall(SortedList<string, string> Parameters) {
            // The signature input is each key directly followed by its value, in the list's key
            // order, and then the shared secret. Example: {api_key: K, method: M} with secret X
            // gives api_keyKmethodMX.
            String sUnsignedString = "";
            // sort alphabetically...
            foreach (string sKey in Parameters.Keys) {
                sUnsignedString += sKey + Parameters[sKey];
            }
            // signed call: append shared secret, then hash everything
            sUnsignedString += CTools.GetSharedSecret();
            // append signature to the parameters
            Parameters.Add("api_sig", CTools.CalculateMD5(sUnsignedString));
            // api_sig is added only after the string is built, so it is never part of its own
            // input. The same list is changed and returned, and signing it twice would throw,
            // because SortedList.Add rejects a duplicate key.
            return Parameters;
        }

        /// <summary>
        /// Posts sData to sUrl through the proxy from CTools. It returns true only when the whole
        /// response body has been read into sServerResponse. A WebException returns false with a
        /// readable message instead; any other exception is not caught and reaches the caller.
        /// </summary>
        private bool Send(string sUrl, string sData, out string sServerResponse) {
            // ensure request speed isn't higher than 1 request per second
            if (LastRequest.AddSeconds(1) > DateTime.Now) {
                // Sleeps a full second rather than only the remainder. A call made 0.3 s after the
                // previous one waits 1 s, so the two starts end up 1.3 s apart.
                System.Threading.Thread.Sleep(1000);
            }
            // Taken after any sleep, so the next call measures its gap from this send's start, not
            // from its end.
            LastRequest = DateTime.Now;

            // send request
            bool bSuccess = false;
            System.Net.WebResponse response = null;
            System.IO.Stream streamRead = null;
            System.IO.StreamReader reader = null;
            sServerResponse = null;
            try {
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] bytes = encoding.GetBytes(sData);

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(sUrl);
                request.Proxy = CTools.GetProxy();

                // This is a process-wide ServicePointManager setting, so it affects every later
                // HttpWebRequest as well. With it off, the POST body is sent without first waiting
                // for an HTTP 100 Continue reply.
                System.Net.ServicePointManager.Expect100Continue = false;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength equals exactly the bytes written below, which also matches
                // SendChunked being off.
                request.ContentLength = bytes.Length;
                request.SendChunked = false;

                System.IO.Stream streamWrite = request.GetRequestStream();

                if (bytes.Length > 0) // fix stupid error in mono
                    streamWrite.Write(bytes, 0, bytes.Length);

                streamWrite.Close();
                // GetResponse throws WebException for HTTP error statuses, and the catch below
                // turns that into text.
                response = request.GetResponse();
                streamRead = response.GetResponseStream();
                reader = new System.IO.StreamReader(streamRead);
                sServerResponse = reader.ReadToEnd();
                
                bSuccess = true;
            }
            catch (System.Net.WebException exc) {
                // A response here means the server answered with an error status, and its
                // description becomes the message. Forbidden is tagged with (403) so that
                // RadioTune can find it by that text.
                if (exc.Response != null) {
                    System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)exc.Response;
                    sServerResponse = "The server returned " + webResponse.StatusDescription;                    
                    if (webResponse.StatusCode == HttpStatusCode.Forbidden) {
                        sServerResponse += " (403)";
                    }
                    webResponse.Close();
                }
                else {
                    // No response, for example on a failed connection or a timeout, so the
                    // exception message is the only detail.
                    sServerResponse = exc.Message;
                }
            }
            finally {
                // need close/flush/free
                if (reader != null) reader.Close();
                if (streamRead != null) streamRead.Close();
                if (response != null ) response.Close();
                response = null;
                reader = null;
                streamRead = null;
            }
            return bSuccess;
        }

        /// <summary>
        /// Logs in with auth.getMobileSession only when no session key is stored; with a key
        /// present it returns true and sends nothing. On failure sError gets the API error as code
        /// and text, or Send's network message. On success sError is left as it was passed in.
        /// </summary>
        public bool Authenticate(ref string sError) {
            bool bRetVal = false;
            // session needed?
            if (sSession == "" || sSession == null) {

                // The credentials are read from the CSettings options username and password.
                CSettings objSettings = new CSettings();
                string sUsername = objSettings.GetOption("username");
                string sPassword = objSettings.GetOption("password");

                // establish session or renew old one
                SortedList<string, string> Parameters = GenerateBaseParameters("auth.getMobileSession", false);
                Parameters.Add("username", sUsername);
                // The token is CTools.CalculateMD5 of the username directly followed by the
                // password.
                Parameters.Add("authToken", CTools.CalculateMD5(sUsername + sPassword));

                string sResponse = "";
                // Sent as a POST body and signed like every other call, but without sk, since no
                // session exists yet.
                bool bRequestOk = SendRequest(Parameters, true, out sResponse);
                if (bRequestOk) {
                    if (WasRequestSuccessful(sResponse)) {
                        XmlDocument oDoc = new XmlDocument();
                        oDoc.LoadXml(sResponse);
                        // If an ok reply lacks lfm/session/key, key is null and the next line
                        // throws NullReferenceException out of Authenticate.
                        XmlNode key = oDoc.SelectSingleNode("lfm/session/key");
                        sSession = key.InnerText;
                        bRetVal = true;
                    }
                    else {
                        sError = GetRequestError(sResponse);
                        bRetVal = false;
                    }
                }
                else {
                    bRetVal = false;
                    sError = sResponse;
                }
            }
            else
                bRetVal = true;

            return bRetVal;
        }

        /// <summary>
        /// Returns "No error." for an ok reply, and also for a failing reply that has no error
        /// element. Otherwise it returns the code attribute, a colon and the text: &lt;error
        /// code="6"&gt;Z&lt;/error&gt; gives "6: Z". LoadXml throws on a body that is not XML.
        /// </summary>
        private string GetRequestError(string sResponse) {
            string sRetVal = "No error.";
            if (!WasRequestSuccessful(sResponse)) {
                System.Xml.XmlDocument oDoc = new XmlDocument();
                oDoc.LoadXml(sResponse);
                System.Xml.XmlNodeList oNodeList = oDoc.GetElementsByTagName("error");
                if (oNodeList.Count > 0)
                    sRetVal = oNodeList[0].Attributes["code"].InnerText + ": " + oNodeList[0].InnerText;
            }
            return sRetVal;
        }

        private bool WasRequestSuccessful(string sResponse) {
            // A plain substring test on the exact opening tag, so only these two spellings count.
            // Extra attributes, a different attribute order or single quotes all read as failure.
            return (sResponse.IndexOf("<lfm status=\"ok\">") > -1 || sResponse.IndexOf("<lfm status=\"ok\" />") > -1);
        }

        /// <summary>
        /// Tunes the stored session to a station URL via radio.tune and returns the station's name.
        /// It needs a session from Authenticate beforehand; without one it fails with a message and
        /// sends nothing.
        /// </summary>
        public bool RadioTune(string sLastfmRadioUrl, out string sErrorMessage, out string sRadioFriendlyName) {
            bool bRetVal = false;
            sErrorMessage = "";
            sRadioFriendlyName = "";
            if (!string.IsNullOrEmpty(sSession)) {
                SortedList<string, string> Parameters = GenerateBaseParameters("radio.tune", true);
                Parameters.Add("station", sLastfmRadioUrl);
                string sResponse = "";
                bool bRequestOk = SendRequest(Parameters, false, out sResponse);
                if (bRequestOk) {
                    // success?
                    if (WasRequestSuccessful(sResponse)) {
                        System.Xml.XmlDocument oDoc = new XmlDocument();
                        oDoc.LoadXml(sResponse);
                        sRadioFriendlyName = oDoc.SelectSingleNode("lfm/station/name").InnerText;
                        bRetVal = true;
                    }
                    else {
                        sErrorMessage = GetRequestError(sResponse);
                    }
                }
                else {
                    // Only a failed Send reaches this branch. Because Send adds (403) to a
                    // Forbidden reply, any 403 in the text is read as a missing subscription.
                    if (sResponse.IndexOf("403") > -1)
                        sErrorMessage = "Sorry, but radio access requires a subscriber account.";
                    else
                        sErrorMessage = "Network error on tuning radio: " + sResponse;
                }
            }
            else {
                sErrorMessage = "Internal error: No session key. Authenticate first!";
            }
            return bRetVal;
        }

        /// <summary>
        /// Fetches the playlist for the station set by RadioTune. The body is handed back as it is,
        /// without checking its lfm status, so any non-empty reply, including an lfm error
        /// document, yields true.
        /// </summary>
        public bool RadioGetPlaylist(out string sErrorMessage, out string sXspfPlaylist) {
            bool bRetVal = false;
            sErrorMessage = "";
            sXspfPlaylist = "";
            if (!string.IsNullOrEmpty(sSession)) {
                SortedList<string, string> Parameters = GenerateBaseParameters("radio.getPlaylist", true);
                string sResponse = "";
                bool bRequestOk = SendRequest(Parameters, false, out sResponse);
                if (bRequestOk) {
                    sXspfPlaylist = sResponse;
                    bRetVal = true;
                }
                else {
                    sErrorMessage = "Network error on retrieving playlist.";
                }
            }
            else {
                sErrorMessage = "Internal error: No session key. Authenticate first!";
            }
            return bRetVal;
        }

        /// <summary>
        /// Starts each call's parameters with method and api_key, plus sk when
        /// bDoesRequireAuthentication is set. Asking for sk while no session is stored throws. The
        /// callers that pass true check sSession or call Authenticate beforehand.
        /// </summary>
        private SortedList<string, string> GenerateBaseParameters(string sMethodName, bool bDoesRequireAuthentication) {
            SortedList<string, string> Parameters = new SortedList<string, string>();
            Parameters.Add("method", sMethodName);
            Parameters.Add("api_key", CTools.GetAPIKey());
            if (bDoesRequireAuthentication) {
                // session key needed
                if (!string.IsNullOrEmpty(sSession))
                    Parameters.Add("sk", sSession);
                else
                    throw new Exception("Internal error: GenerateBaseParameters was called to create parameters " + 
                        "for a method requiring authentication, but not authentication has occured yet!");
            }
            return Parameters;
        }

        /// <summary>
        /// Reads up to iCount shouts for sUsername in document order, and needs no session. A zero
        /// or negative count gives an empty list and true. There is no catch around the parsing, so
        /// a shout missing author, body or date throws out of the method.
        /// </summary>
        public bool UserGetShouts(string sUsername, int iCount, out IList<WebServices_Shout> Shouts, out string sErrorMessage) {
            bool bRetVal = false;
            sErrorMessage = "";            
            Shouts = new List<WebServices_Shout>();
            SortedList<string, string> Parameters = GenerateBaseParameters("user.getShouts", false);
            Parameters.Add("user", sUsername);
            string sResponse = "";
            bool bRequestOk = SendRequest(Parameters, false, out sResponse);
            if (bRequestOk) {
                // success?
                if (WasRequestSuccessful(sResponse)) {
                    System.Xml.XmlDocument oDoc = new XmlDocument();
                    oDoc.LoadXml(sResponse);
                    int i = 0;
                    System.Xml.XmlNodeList oNodeList = oDoc.GetElementsByTagName("shout");
                    // Bounded by both iCount and the number of shout elements, so a count larger
                    // than the reply simply returns all the shouts.
                    while (i < iCount && i < oNodeList.Count) {
                        WebServices_Shout shout = new WebServices_Shout();
                        shout.Author = oNodeList[i]["author"].InnerText;
                        shout.Body = oNodeList[i]["body"].InnerText;
                        shout.Date = oNodeList[i]["date"].InnerText;
                        Shouts.Add(shout);
                        i++;
                    }
                    bRetVal = true;
                }
                else {
                    sErrorMessage = "Retrieving shouts failed: " + GetRequestError(sResponse);
                }
            }
            else {
                sErrorMessage = "Network error while retrieving the shouts for " + sUsername + " failed.";
            }
            return bRetVal;
        }


        /// <summary>
        /// Calls Authenticate first, which may itself make a request. It then sends user.shout for
        /// sUsername with sMessage and the session key, with the parameters in the URL.
        /// </summary>
        public bool UserShout(string sUsername, string sMessage, out string sErrorMessage) {
            bool bRetVal = false;
            sErrorMessage = "";
            bool bAuthSuccessful = Authenticate(ref sErrorMessage);
            if (bAuthSuccessful) {
                SortedList<string, string> Parameters = GenerateBaseParameters("user.shout", true);
                Parameters.Add("user", sUsername);
                Parameters.Add("message", sMessage);
                string sResponse = "";
                bool bRequestOk = SendRequest(Parameters, false, out sResponse);
                if (bRequestOk) {
                    // success?
                    if (WasRequestSuccessful(sResponse)) {
                        bRetVal = true;
                    }
                    else {
                        sErrorMessage = "Error on adding shout: " + GetRequestError(sResponse);
                    }
                }
                else {
                    sErrorMessage = "Network error on adding shout.";
                }
            }
            else {
                // sErrorMessage already holds Authenticate's text at this point, so that text
                // becomes the suffix.
                sErrorMessage = "Adding a shout failed due to an authentication error: " + sErrorMessage;
            }
            return bRetVal;
        }

        /// <summary>
        /// Set to empty rather than null. The session checks take both as no session, and
        /// Authenticate then logs in again.
        /// </summary>
        public void ResetSession() {
            sSession = "";
        }

        /// <summary>
        /// Lists the events for sUser, with each event element filled field by field inside one
        /// try. The first missing element or unparsable value stops filling that event, but the
        /// event is still added with the fields set so far. A failed API status leaves Events empty
        /// and sets the error text; a network failure returns Send's message.
        /// </summary>
        public bool UserGetEvents(string sUser, out IList<WebServices_Event> Events, out string sErrorMessage) {
            bool bRetVal = false;
            sErrorMessage = "";
            string sResponse = "";
            Events = new List<WebServices_Event>();
            SortedList<string, string> Parameters = GenerateBaseParameters("user.getEvents", false);
            Parameters.Add("user", sUser);
            bool bRequestOk = SendRequest(Parameters, false, out sResponse);
            if (bRequestOk) {
                if (WasRequestSuccessful(sResponse)) {
                    XmlDocument oDoc = new XmlDocument();
                    oDoc.LoadXml(sResponse);
                    foreach (XmlNode nodeEvent in oDoc.GetElementsByTagName("event")) {
                        WebServices_Event wsEvent = new WebServices_Event();
                        try {
                            // this will probably fail for every operation
                            foreach (XmlNode xmlArtist in nodeEvent["artists"].ChildNodes) {
                                wsEvent.Artists.Add(xmlArtist.InnerText);
                            }
                            wsEvent.iID = Int32.Parse(nodeEvent["id"].InnerText);
                            wsEvent.iAttendanceCount = Int32.Parse(nodeEvent["attendance"].InnerText);
                            // The attendance status comes from the status attribute of the event
                            // element itself, not from a child element.
                            wsEvent.iAttendanceStatus = Int32.Parse(nodeEvent.Attributes["status"].Value);
                            wsEvent.sDescription = nodeEvent["description"].InnerText;
                            // Takes the first image child whose size attribute is large. Without
                            // one, SelectSingleNode gives null and filling stops here.
                            wsEvent.sImageUrl = nodeEvent.SelectSingleNode("image[@size=\"large\"]").InnerText;
                            // Try to parse date: with time 'Sat, 29 Nov 2008 15:12:29', or without.
                            wsEvent.StartDate = DateTime.ParseExact(nodeEvent["startDate"].InnerText,
                                                                         new string[] { "ddd, dd MMM yyyy HH':'mm':'ss", "ddd, dd MMM yyyy" },
                                                                         new System.Globalization.CultureInfo(
                                                                             "EN-GB"), DateTimeStyles.None);
                            // Reached only when startDate matched one of the formats. Any other
                            // value stops parsing before this line here, whereas ArtistGetEvents
                            // falls back for it.
                            wsEvent.sTitle = nodeEvent["title"].InnerText;
                            wsEvent.sVenueCity = nodeEvent["venue"]["location"]["city"].InnerText;
                            // Stored as longitude, a comma, then latitude. The indexer matches the
                            // prefixed element names geo:point, geo:long and geo:lat as written.
                            wsEvent.sVenueCoordinates = nodeEvent["venue"]["location"]["geo:point"]["geo:long"].InnerText +
                                                        "," +
                                                        nodeEvent["venue"]["location"]["geo:point"]["geo:lat"].InnerText;
                            wsEvent.sVenueCountry = nodeEvent["venue"]["location"]["country"].InnerText;
                            wsEvent.sVenueName = nodeEvent["venue"]["name"].InnerText;
                            wsEvent.sVenueStreet = nodeEvent["venue"]["location"]["street"].InnerText;
                        }
                        catch {
                            // nvm, we later check for default values, this is just to
                            // make sure all of the values are there first. Anyway.
                        }

                        // Outside the try, so every event element yields one entry, however little
                        // of it was read.
                        Events.Add(wsEvent);
                    }
                    bRetVal = true;
                }
                else {
                    sErrorMessage = GetRequestError(sResponse);
                }
            }
            else {
                // network error?
                sErrorMessage = sResponse;
            }
            return bRetVal;
        }


        /// <summary>
        /// Fetches one event by id. Everything after the status check sits in one try, so a reply
        /// without lfm/event or lfm/event/artists still returns true, with Event left as
        /// constructed. Unlike UserGetEvents, this method reads no attendance status.
        /// </summary>
        public bool EventGetInfo(int iEventID, out WebServices_Event Event, out string sErrorMessage) {
            bool bRetVal = false;
            sErrorMessage = "";
            string sResponse = "";
            Event = new WebServices_Event();
            SortedList<string, string> Parameters = GenerateBaseParameters("event.getInfo", false);
            Parameters.Add("event", iEventID.ToString());
            bool bRequestOk = SendRequest(Parameters, false, out sResponse);
            if (bRequestOk) {
                if (WasRequestSuccessful(sResponse)) {
                    XmlDocument oDoc = new XmlDocument();
                    oDoc.LoadXml(sResponse);
                    XmlNode nodeEvent = oDoc.SelectSingleNode("lfm/event");
                    XmlNode nodeArtists = oDoc.SelectSingleNode("lfm/event/artists");
                    try {
                        // this will probably fail for every operation
                        foreach (XmlNode xmlArtist in nodeArtists.ChildNodes) {
                            Event.Artists.Add(xmlArtist.InnerText);
                        }
                        Event.iID = Int32.Parse(nodeEvent["id"].InnerText);
                        Event.iAttendanceCount = Int32.Parse(nodeEvent["attendance"].InnerText);
                        Event.sDescription = nodeEvent["description"].InnerText;
                        Event.sImageUrl = nodeEvent.SelectSingleNode("image[@size=\"large\"]").InnerText;
                        // Try to parse date: with time 'Sat, 29 Nov 2008 15:12:29', or without.
                        Event.StartDate = DateTime.ParseExact(nodeEvent["startDate"].InnerText,
                                                                     new string[] { "ddd, dd MMM yyyy HH':'mm':'ss", "ddd, dd MMM yyyy" },
                                                                     new System.Globalization.CultureInfo("EN-GB"), DateTimeStyles.None);
                        Event.sTitle = nodeEvent["title"].InnerText;
                        Event.sVenueCity = nodeEvent["venue"]["location"]["city"].InnerText;
                        Event.sVenueCoordinates = nodeEvent["venue"]["location"]["geo:point"]["geo:long"].InnerText +
                                                  "," +
                                                  nodeEvent["venue"]["location"]["geo:point"]["geo:lat"].InnerText;
                        Event.sVenueCountry = nodeEvent["venue"]["location"]["country"].InnerText;
                        Event.sVenueName = nodeEvent["venue"]["name"].InnerText;
                        Event.sVenueStreet = nodeEvent["venue"]["location"]["street"].InnerText;
                    }
                    catch {
                        // nvm, we later check for default values, this is just to
                        // make sure all of the values are there first. Anyway.
                    }
                    bRetVal = true;
                }
                else {
                    sErrorMessage = GetRequestError(sResponse);
                }
            }
            else {
                // network error?
                sErrorMessage = sResponse;
            }
            return bRetVal;
        }

        /// <summary>
        /// Authenticates, then sends event.attend with the event id and iNewStatus as decimal
        /// strings. iNewStatus is passed through without any range check.
        /// </summary>
        public bool EventAttend(int iEventId, int iNewStatus, out string sErrorMessage) {
            bool bRetVal = false;
            sErrorMessage = "";
            string sResponse = "";
            bool bAuthSuccessful = Authenticate(ref sErrorMessage);
            if (bAuthSuccessful) {
                SortedList<string, string> Parameters = GenerateBaseParameters("event.attend", true);
                Parameters.Add("event", iEventId.ToString());
                Parameters.Add("status", iNewStatus.ToString());
                bool bRequestOk = SendRequest(Parameters, false, out sResponse);
                if (bRequestOk) {
                    if (WasRequestSuccessful(sResponse)) {
                        bRetVal = true;
                    }
                    else {
                        sErrorMessage = GetRequestError(sResponse);
                    }
                }
                else {
                    // network error?
                    sErrorMessage = sResponse;
                }
            }
            else {
                sErrorMessage = "Adding the event failed due to an authentication error: " + sErrorMessage;
            }
            return bRetVal;
        }

        /// <summary>
        /// Maps each playlist title to its numeric id, ordered by title rather than by reply order.
        /// A repeated title, or a missing or non-numeric id, throws inside the try. The empty catch
        /// then stops reading but keeps the playlists added so far, and the method still returns
        /// true.
        /// </summary>
        public bool UserGetPlaylists(string sUser, out SortedList<string, long> Playlists, out string sErrorMessage) {
            bool bRetVal = false;
            Playlists = new SortedList<string, long>();
            sErrorMessage = "";
            SortedList<string, string> Parameters = GenerateBaseParameters("user.getPlaylists", false);
            string sResponse = "";
            Parameters.Add("user", sUser);
            bool bRequestOk = SendRequest(Parameters, false, out sResponse);
            if (bRequestOk) {
                if (WasRequestSuccessful(sResponse)) {
                    try {
                        XmlDocument oDoc = new XmlDocument();
                        oDoc.LoadXml(sResponse);
                        foreach (XmlNode playlistNode in oDoc.GetElementsByTagName("playlist")) {
                            Playlists.Add(playlistNode["title"].InnerText, Int64.Parse(playlistNode["id"].InnerText));
                        }
                    }
                    catch {
                    }
                    bRetVal = true;
                }
                else {
                    sErrorMessage = GetRequestError(sResponse);
                }
            }
            else {
                // network error?
                sErrorMessage = sResponse;
            }
            return bRetVal;
        }

        /// <summary>
        /// Works like UserGetEvents, except the attendance status is always -1 and a start date
        /// that cannot be read is still accepted.
        /// </summary>
        public bool ArtistGetEvents(string sArtist, out IList<WebServices_Event> Events, out string sErrorMessage) {
            bool bRetVal = false;
            sErrorMessage = "";
            Events = new List<WebServices_Event>();
            string sResponse = "";
            SortedList<string, string> Parameters = GenerateBaseParameters("artist.getEvents", false);
            Parameters.Add("artist", sArtist);
            bool bRequestOk = SendRequest(Parameters, false, out sResponse);
            if (bRequestOk) {
                if (WasRequestSuccessful(sResponse)) {
                    XmlDocument oDoc = new XmlDocument();
                    oDoc.LoadXml(sResponse);
                    foreach (XmlNode nodeEvent in oDoc.GetElementsByTagName("event")) {
                        WebServices_Event wsEvent = new WebServices_Event();
                        try {
                            // this will probably fail for every operation
                            foreach (XmlNode xmlArtist in nodeEvent["artists"].ChildNodes) {
                                wsEvent.Artists.Add(xmlArtist.InnerText);
                            }
                            wsEvent.iID = Int32.Parse(nodeEvent["id"].InnerText);
                            wsEvent.iAttendanceCount = Int32.Parse(nodeEvent["attendance"].InnerText);
                            // Set to -1 instead of being read from a status attribute.
                            wsEvent.iAttendanceStatus = -1;
                            wsEvent.sDescription = nodeEvent["description"].InnerText;
                            wsEvent.sImageUrl = nodeEvent.SelectSingleNode("image[@size=\"large\"]").InnerText;
                            // Try to parse date. First version: with time 'Sat, 29 Nov 2008 15:12:29'.
                            try {
                                wsEvent.StartDate = DateTime.ParseExact(nodeEvent["startDate"].InnerText,
                                                                        "ddd, dd MMM yyyy HH':'mm':'ss",
                                                                        new System.Globalization.CultureInfo(
                                                                            "EN-GB"));
                            }
                            catch {
                                // Second try: date without time 'Sat, 29 Nov 2008'.
                                try {
                                    wsEvent.StartDate = DateTime.ParseExact(nodeEvent["startDate"].InnerText,
                                                                            "ddd, dd MMM yyyy",
                                                                            new System.Globalization.CultureInfo(
                                                                                "EN-GB"));
                                }
                                catch {
                                    // Third try, date cannot be parsed, set to minimal date value. App needs to deal with this.
                                    wsEvent.StartDate = DateTime.MinValue;
                                }
                            }
                            // Every date failure is caught above, so filling goes on to title and
                            // venue even when the date cannot be read.
                            wsEvent.sTitle = nodeEvent["title"].InnerText;
                            wsEvent.sVenueCity = nodeEvent["venue"]["location"]["city"].InnerText;
                            wsEvent.sVenueCoordinates = nodeEvent["venue"]["location"]["geo:point"]["geo:long"].InnerText +
                                                        "," +
                                                        nodeEvent["venue"]["location"]["geo:point"]["geo:lat"].InnerText;
                            wsEvent.sVenueCountry = nodeEvent["venue"]["location"]["country"].InnerText;
                            wsEvent.sVenueName = nodeEvent["venue"]["name"].InnerText;
                            wsEvent.sVenueStreet = nodeEvent["venue"]["location"]["street"].InnerText;
                        }
                        catch {
                            // nvm, we later check for default values, this is just to
                            // make sure all of the values are there first. Anyway.
                        }

                        // Added whether or not all fields were read, with StartDate at MinValue
                        // when no format matched.
                        Events.Add(wsEvent);
                    }
                    bRetVal = true;
                }
                else {
                    sErrorMessage = GetRequestError(sResponse);
                }
            }
            else {
                // network error?
                sErrorMessage = sResponse;
            }
            return bRetVal;
        }
    }

}
