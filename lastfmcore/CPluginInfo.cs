namespace lastfmcore
{
    public class CPluginInfo
    {
        /// <summary>
        /// Setting this to true keeps the plugin out of lists, since ToString returns only sName
        /// for display.
        /// </summary>
        public bool bHidePlugin = false;
        public string sFilename;
        public string sName;
        public string sDescription;
        public string sAuthor;
        public string sVersion;
        public string sComaptibleWith;
        /// <summary>
        /// Persistent notifications are those notifications which the user remains to acknowledge, like friend request or message arrived
        /// </summary>
        public bool bSupportsPersistentNotifications = false;
        public bool bRequiresWM5 = false;

        public override string ToString()
        {
            return sName;
        }
    }
}
