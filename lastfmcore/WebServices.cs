/*
 * Plain data holders for web service results. A shout carries body, author and date as text; an
 * event carries its lineup, start time, attendance and venue details.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Security.Cryptography;

namespace lastfmcore
{
	public class WebServices_Shout
	{
		public string Body = "";
		public string Author = "";
		public string Date = "";
	}

	public class WebServices_Event
	{
		public int iID;
		public int iAttendanceCount;
        /// <summary>
        /// Defaults to 2 rather than 0.
        /// </summary>
        public int iAttendanceStatus = 2;
		public string sTitle = "";
		public IList<string> Artists = new List<string>();
		public string sHeadliner = "";
		/// <summary>
		/// Stays DateTime.MinValue until a start date is assigned.
		/// </summary>
		public DateTime StartDate = DateTime.MinValue;
		public string sDescription = "";
		public string sImageUrl = "";

		public string sVenueName = "";
		public string sVenueCity = "";
		public string sVenueCountry = "";
		public string sVenueStreet = "";
		public string sVenueCoordinates = "";
	}
}
