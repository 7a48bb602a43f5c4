// Stand-in for the device's state and notifications broker (Microsoft.WindowsMobile.Status).
// Every state is a registry value; a state that tracks changes polls its value on the creating
// thread's WinForms loop and raises Changed when it differs. Application launchers are only
// recorded in the registry under LauncherKey.
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Microsoft.WindowsMobile.Status
{
    /// <summary>
    /// Maps each SystemProperty to a registry key and value name, and StateBase reads that value,
    /// giving null when the key or value is missing or the read throws. With change tracking, the
    /// constructor records the current value and a 200 ms WinForms timer compares each new read
    /// with it, so Changed fires once per difference seen, and a change undone between two ticks is
    /// missed. RegistryState takes the hive from the start of a full key name, treats anything not
    /// starting with HKEY_LOCAL_MACHINE as HKEY_CURRENT_USER, and drops the text up to the first
    /// backslash. The SystemState getters convert on read, so a missing value gives a null string,
    /// 0 or false.
    /// </summary>
    public enum SystemProperty
    {
        MediaPlayerTrackTitle,
        MediaPlayerTrackArtist,
        MediaPlayerAlbumTitle,
        MediaPlayerTrackTimeElapsed,
        CommNetCradleInserted,
        WiFiStateNetworkCount,
        WiFiStateConnected,
        WiFiStateHardwarePresent
    }

    public enum ActiveSyncStatus
    {
        None = 0,
        Synchronizing = 1
    }

    public class ChangeEventArgs : EventArgs
    {
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

    public abstract class StateBase : IDisposable
    {
        public const string LauncherKey = @"Software\Microsoft\WindowsMobile\Status\Launchers";

        public event ChangeEventHandler Changed;

        private readonly RegistryKey Hive;
        private readonly string sKey;
        private readonly string sValueName;
        private Timer PollTimer;
        private object oLastValue;

        protected StateBase(RegistryKey Hive, string sKey, string sValueName, bool bTrackChanges)
        {
            this.Hive = Hive;
            this.sKey = sKey;
            this.sValueName = sValueName;
            if (bTrackChanges)
            {
                oLastValue = CurrentValue;
                PollTimer = new Timer();
                PollTimer.Interval = 200;
                PollTimer.Tick += new EventHandler(PollTimer_Tick);
                PollTimer.Enabled = true;
            }
        }

        public object CurrentValue
        {
            get { return Read(Hive, sKey, sValueName); }
        }

        internal static object Read(RegistryKey Hive, string sKey, string sValueName)
        {
            try
            {
                using (RegistryKey Key = Hive.OpenSubKey(sKey))
                {
                    return Key == null ? null : Key.GetValue(sValueName);
                }
            }
            catch
            {
                return null;
            }
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            object oValue = CurrentValue;
            if (!object.Equals(oValue, oLastValue))
            {
                oLastValue = oValue;
                if (Changed != null)
                    Changed(this, new ChangeEventArgs());
            }
        }

        public void EnableApplicationLauncher(string sAppId, string sFilename, string sArguments)
        {
            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(LauncherKey + "\\" + sAppId))
            {
                Key.SetValue("Application", sFilename);
                Key.SetValue("Arguments", sArguments);
                Key.SetValue("Key", Hive.Name + "\\" + sKey);
                Key.SetValue("Value", sValueName);
            }
        }

        public static bool IsApplicationLauncherEnabled(string sAppId)
        {
            using (RegistryKey Key = Registry.CurrentUser.OpenSubKey(LauncherKey + "\\" + sAppId))
            {
                return Key != null;
            }
        }

        public static void DisableApplicationLauncher(string sAppId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(LauncherKey + "\\" + sAppId, false);
        }

        public void Dispose()
        {
            if (PollTimer != null)
            {
                PollTimer.Dispose();
                PollTimer = null;
            }
        }
    }

    /// <summary>
    /// The device's system states, kept as values under HKEY_CURRENT_USER\System\State.
    /// </summary>
    public class SystemState : StateBase
    {
        public SystemState(SystemProperty Property, bool bTrackChanges)
            : base(Registry.CurrentUser, KeyOf(Property), ValueOf(Property), bTrackChanges)
        {
        }

        private static string KeyOf(SystemProperty Property)
        {
            switch (Property)
            {
                case SystemProperty.CommNetCradleInserted:
                    return @"System\State\ActiveSync";
                case SystemProperty.WiFiStateNetworkCount:
                case SystemProperty.WiFiStateConnected:
                case SystemProperty.WiFiStateHardwarePresent:
                    return @"System\State\WiFi";
                default:
                    return @"System\State\MediaPlayer";
            }
        }

        private static string ValueOf(SystemProperty Property)
        {
            switch (Property)
            {
                case SystemProperty.MediaPlayerTrackTitle: return "Title";
                case SystemProperty.MediaPlayerTrackArtist: return "WM/OriginalArtist";
                case SystemProperty.MediaPlayerAlbumTitle: return "WM/AlbumTitle";
                case SystemProperty.MediaPlayerTrackTimeElapsed: return "Elapsed";
                case SystemProperty.CommNetCradleInserted: return "Status";
                case SystemProperty.WiFiStateNetworkCount: return "NetworkCount";
                case SystemProperty.WiFiStateConnected: return "Connected";
                default: return "HardwarePresent";
            }
        }

        private static object Get(SystemProperty Property)
        {
            return Read(Registry.CurrentUser, KeyOf(Property), ValueOf(Property));
        }

        public static string MediaPlayerTrackTitle
        {
            get { return (string)Get(SystemProperty.MediaPlayerTrackTitle); }
        }

        public static string MediaPlayerTrackArtist
        {
            get { return (string)Get(SystemProperty.MediaPlayerTrackArtist); }
        }

        public static string MediaPlayerAlbumTitle
        {
            get { return (string)Get(SystemProperty.MediaPlayerAlbumTitle); }
        }

        public static int MediaPlayerTrackTimeElapsed
        {
            get { return Convert.ToInt32(Get(SystemProperty.MediaPlayerTrackTimeElapsed)); }
        }

        public static bool WiFiStateConnected
        {
            get { return Convert.ToInt32(Get(SystemProperty.WiFiStateConnected)) != 0; }
        }

        public static bool WiFiStateHardwarePresent
        {
            get { return Convert.ToInt32(Get(SystemProperty.WiFiStateHardwarePresent)) != 0; }
        }
    }

    /// <summary>
    /// A state read from any registry value; the key starts with its hive's name.
    /// </summary>
    public class RegistryState : StateBase
    {
        public RegistryState(string sFullKey, string sValueName)
            : this(sFullKey, sValueName, false)
        {
        }

        public RegistryState(string sFullKey, string sValueName, bool bTrackChanges)
            : base(HiveOf(sFullKey), sFullKey.Substring(sFullKey.IndexOf('\\') + 1), sValueName, bTrackChanges)
        {
        }

        private static RegistryKey HiveOf(string sFullKey)
        {
            return sFullKey.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? Registry.LocalMachine : Registry.CurrentUser;
        }
    }
}
