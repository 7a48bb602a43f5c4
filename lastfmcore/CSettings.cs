/*
 * Stores string options as Key/Value pairs in an XML file beside the assembly. GetOption scans the
 * file for the first Option whose Key matches case-insensitively. SetOption reads every Option
 * into a collection, replaces or appends the one key, and rewrites the whole file. Both create a
 * CMutex under one shared name before touching the file.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Specialized;

namespace lastfmcore
{
    public class CSettings
    {
		private string sFilename = "";
		private const string SETTINGS_MUTEX_NAME = "PocketScrobblerSettings";

        /// <summary>
        /// The file sits beside the executing assembly, in the install folder.
        /// </summary>
        public CSettings()
        {
			this.sFilename = CTools.GetAssemblyDir();
			this.sFilename += @"\settings.xml";
        }

        /// <summary>
        /// Returns "" when the file is absent or no key matches. Option nodes that lack a Key or
        /// Value child throw inside the try and are skipped.
        /// </summary>
        public string GetOption(string sKey)
        {
			CMutex m = new CMutex(SETTINGS_MUTEX_NAME);
			string sValue = "";
			if (File.Exists(this.sFilename))
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(this.sFilename);

				XmlNodeList l = doc.GetElementsByTagName("Option");

				foreach (XmlNode n in l)
				{
					try
					{
						if (n["Key"].InnerText.ToLower() == sKey.ToLower())
						{
							sValue = n["Value"].InnerText;
							break;
						}
					}
					catch {}
				}
				l = null;
				doc = null;
			}
			return sValue;
        }

		public void SetOption(string sKey, string sValue)
		{
			CMutex m = new CMutex(SETTINGS_MUTEX_NAME);
			bool bFound = false;
			NameValueCollection dict = new NameValueCollection();
			
			if (File.Exists(this.sFilename))
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(this.sFilename);

				XmlNodeList l = doc.GetElementsByTagName("Option");

				// Malformed Option nodes are skipped here, so they are left out of the rewritten
				// file.
				foreach (XmlNode n in l)
				{
					try
					{
						if (n["Key"].InnerText.ToLower() == sKey.ToLower())
						{
							// A matched key keeps the spelling already in the file; only its value
							// changes.
							dict.Add(n["Key"].InnerText, sValue);
							bFound = true;
						}
						else
						{
							dict.Add(n["Key"].InnerText, n["Value"].InnerText);
						}
					}
					catch {}
				}
				l = null;
				doc = null;
			}
			if (!bFound)
			{
				dict.Add(sKey, sValue);
			}
			// now save the options
			XmlTextWriter xwriter;
			// Overwrites the file from scratch. With a null encoding the writer emits UTF-8 under
			// a dataroot root element, one Option per collection entry in the order read.
			xwriter = new XmlTextWriter(this.sFilename, null);
			xwriter.Formatting = Formatting.Indented;
			xwriter.WriteStartDocument(false);
			xwriter.WriteStartElement("dataroot");
			for (int iCounter = 0; iCounter < dict.Count; iCounter ++)
			{
				xwriter.WriteStartElement("Option");
				xwriter.WriteElementString("Key", dict.Keys[iCounter]);
				xwriter.WriteElementString("Value", dict.Get(iCounter));
				xwriter.WriteEndElement();
			}
			xwriter.WriteEndElement();
			xwriter.Flush();
			xwriter.Close();
		}
        
		/// <summary>
		/// An option stored as "" counts as missing, so GetOption("Port", "80") returns "80" in
		/// both cases.
		/// </summary>
		public string GetOption(string sKey, string sDefaultValue)
		{
			string sRetVal = this.GetOption(sKey);
			if (sRetVal == "")
			{
				sRetVal = sDefaultValue;
			}
			return sRetVal;
		}


    }
}
