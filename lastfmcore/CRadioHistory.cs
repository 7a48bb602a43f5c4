/*
 * Keeps a short list of previously tuned radio stations in History.xml next to the assembly.
 * CRadioHistoryEntry describes a station as a type plus up to two text values and turns it into a
 * label. CRadioHistory reads the file back into entries. Add appends a new entry, skips
 * case-insensitive duplicates, drops the oldest entries beyond 25 and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Web;

namespace lastfmcore {
    public class CRadioHistoryEntry {
        /// <summary>
        /// Appears in every label; sParam2 is used only by rtUsertag.
        /// </summary>
        public string sParam1 = "";
        public string sParam2 = "";
        public RadioTypes RadioType = RadioTypes.rtGroup;

        /// <summary>
        /// Example: rtUsertag with sParam1 X and sParam2 Y gives "Tagged Y by X". A type without a
        /// case returns sParam1 alone.
        /// </summary>
        public override string ToString() {
            string sRetval = sParam1;
            switch (RadioType) {
                case RadioTypes.rtTag:
                    sRetval = "Tagged as " + sRetval;
                    break;
                case RadioTypes.rtGroup:
                    sRetval = "Group radio of " + sRetval;
                    break;
                case RadioTypes.rtNeighbours:
                    sRetval = "Neighbours of " + sRetval;
                    break;
                case RadioTypes.rtRecommended:
                    sRetval = "Recommended to " + sRetval;
                    break;
                case RadioTypes.rtSimiliar:
                    sRetval = "Similiar to " + sRetval;
                    break;
                case RadioTypes.rtUser:
                    sRetval = "Library of " + sRetval;
                    break;
                case RadioTypes.rtLoved:
                    sRetval = "Loved by " + sRetval;
                    break;
                case RadioTypes.rtPlaylist:
                    sRetval = "Playlist by " + sRetval;
                    break;
                case RadioTypes.rtUsertag:
                    sRetval = "Tagged " + sParam2 + " by " + sRetval;
                    break;
            }
            return sRetval;
        }
    }

    public class CRadioHistory {
        /// <summary>
        /// Cap on stored entries. Add trims from the front of the list, where the oldest entries
        /// sit.
        /// </summary>
        private const int iMaxEntries = 25;
        private string sFilename = "";

        public CRadioHistory() {
            sFilename = CTools.GetAssemblyDir();
            sFilename += @"\History.xml";
        }

        /// <summary>
        /// Returns the entries in file order, oldest first. An entry missing p1, p2 or RadioType is
        /// skipped, while a file that is not well-formed XML makes Load throw out of the method.
        /// </summary>
        public IList<CRadioHistoryEntry> GetHistory() {
            IList<CRadioHistoryEntry> retval = new List<CRadioHistoryEntry>();
            if (File.Exists(sFilename)) {
                XmlDocument oDoc = new XmlDocument();
                oDoc.Load(sFilename);
                XmlNodeList oNodeList = oDoc.GetElementsByTagName("Entry");
                CRadioHistoryEntry rhe = null;
                foreach (XmlNode node in oNodeList) {
                    try {
                        rhe = new CRadioHistoryEntry();
                        // Stored as the enum's integer. The cast accepts any number, even one with
                        // no named RadioTypes member.
                        rhe.RadioType = (RadioTypes) Convert.ToInt32(node["RadioType"].InnerText);
                        rhe.sParam1 = node["p1"].InnerText;
                        rhe.sParam2 = node["p2"].InnerText;
                        retval.Add(rhe);
                    }
                    catch {
                    }
                }
                oDoc = null;
            }
            return retval;
        }

        public void Add(CRadioHistoryEntry NewEntry) {
            IList<CRadioHistoryEntry> History = GetHistory();
            bool bContains = false;
            foreach (CRadioHistoryEntry Entry in History) {
                // The match ignores case on both values and also requires the same type. A
                // duplicate leaves the file untouched and does not move the existing entry to the
                // end.
                if (Entry.sParam1.ToLower() == NewEntry.sParam1.ToLower()
                    && Entry.sParam2.ToLower() == NewEntry.sParam2.ToLower()
                    && Entry.RadioType == NewEntry.RadioType) {
                    bContains = true;
                    break;
                }
            }
            if (!bContains) {
                History.Add(NewEntry);
                // Example: with 25 entries stored, a new entry makes 26, and one removal at index
                // 0 drops the oldest.
                while (History.Count > iMaxEntries) {
                    History.RemoveAt(0);
                }
                // Rewrites the file from scratch with the full, trimmed list.
                XmlTextWriter oWriter = new XmlTextWriter(sFilename, null);
                oWriter.Formatting = Formatting.Indented;
                oWriter.WriteStartDocument(false);
                oWriter.WriteStartElement("History");
                foreach (CRadioHistoryEntry Entry in History) {
                    oWriter.WriteStartElement("Entry");
                    oWriter.WriteElementString("p1", Entry.sParam1);
                    oWriter.WriteElementString("p2", Entry.sParam2);
                    oWriter.WriteElementString("RadioType",
                                                 Convert.ToInt32(Entry.RadioType).ToString());
                    oWriter.WriteEndElement();
                }
                oWriter.WriteEndElement();
                oWriter.Flush();
                oWriter.Close();
            }
        }
    }
}
