/*
 * Watches the device's cradle connection and Wi-Fi state through the Windows Mobile SystemState
 * API. StartMonitoringEvents hooks cradle changes, and OnActiveSyncStatusChange subscribers hear
 * only about changes to Synchronizing. RegisterPersistentNotifications reads the LaunchOnSynchro
 * and LaunchOnWlan options, then enables or removes launchers that start the program file from
 * CTools.GetLauncherFilename with an "autorun" argument. DisablePersistentNotifications removes
 * them. Cradle work needs CTools.GetOSVersion above 4, and Wi-Fi work needs it above 5.
 */
using System;
using Microsoft.WindowsMobile.Status;

namespace lastfmcore
{
	public class CConnectionTrigger : IDisposable
	{
		/// <summary>
		/// These launcher IDs identify the persistent notifications, so registering, checking and
		/// disabling must all use the same string.
		/// </summary>
		private const string sApplicationLaunchIDActiveSync="PocketScrobbler.OnSynchronizing";
		private const string sApplicationLaunchIDWlan = "PocketScrobbler.OnWlan";
		private ActiveSyncStatusChange AactiveSyncStatusChange;
		private SystemState ActiveSyncSts;
		private SystemState WlanSts;

		public event ActiveSyncStatusChange OnActiveSyncStatusChange
		{
			add
			{
	            // Additions and removals lock on this instance, so concurrent subscribers do not
	            // lose each other's delegates.
	            lock (this)
	            {
				AactiveSyncStatusChange += value;
	            }
			}
			remove
			{
	            lock (this)
	            {
				AactiveSyncStatusChange -= value;
	            }
			}
		}

		public static bool IsWLANAvailable()
		{
			bool bIsWlanAvailable = false;

			// Returns false when the version is 5 or lower, or when reading the state throws,
			// because every exception is swallowed.
			try
			{
				if(CTools.GetOSVersion()>5)
					bIsWlanAvailable = SystemState.WiFiStateHardwarePresent;
			}
			catch
			{
				//do nothing
			}
			return bIsWlanAvailable;
		}

		public static bool IsWLANConnected()
		{
			bool bIsWlanConnected = false;

			try
			{
				if (CTools.GetOSVersion() > 5)
					bIsWlanConnected = SystemState.WiFiStateConnected;
			}
			catch
			{
				//do nothing
			}
			return bIsWlanConnected;
		}

		public void StartMonitoringEvents()
		{
			// At version 4 or lower nothing is hooked, so OnActiveSyncStatusChange never fires.
			if (CTools.GetOSVersion() > 4)
			{
				if (ActiveSyncSts == null)
					ActiveSyncSts = new SystemState(SystemProperty.CommNetCradleInserted, true);

				ActiveSyncSts.Changed += new ChangeEventHandler(ActiveSyncStatus_Changed);


				if (CTools.GetOSVersion() > 5)
				{
					if (WlanSts == null)
						WlanSts = new SystemState(SystemProperty.WiFiStateNetworkCount, true);
				}
			}
		}


		private void ActiveSyncStatus_Changed(object sender, ChangeEventArgs args)
		{
			if (AactiveSyncStatusChange != null)
			{
				// Other cradle states, such as plain insertion, are ignored.
				if ((ActiveSyncStatus)ActiveSyncSts.CurrentValue == ActiveSyncStatus.Synchronizing)
				{
					AactiveSyncStatusChange();
				}
			}
		}

		public void RegisterPersistentNotifications()
		{
			// EnableApplicationLauncher is an instance call, so the state objects are created here
			// if monitoring never started.
			if (ActiveSyncSts == null)
				ActiveSyncSts = new SystemState(SystemProperty.CommNetCradleInserted, true);
			if (WlanSts == null)
			{
				if (CTools.GetOSVersion() > 5)
					WlanSts = new SystemState(SystemProperty.WiFiStateNetworkCount, true);
			}

			CSettings Settings = new CSettings();

			string sSynchronising = Settings.GetOption("LaunchOnSynchro", "False");
			string sOnWlan = Settings.GetOption("LaunchOnWlan", "False");

			// Only the exact string "True" enables a launcher. A missing option defaults to
			// "False" and clears any earlier registration.
			if (sSynchronising == "True")
			{
				ActiveSyncSts.EnableApplicationLauncher(sApplicationLaunchIDActiveSync, CTools.GetLauncherFilename(), "autorun activesync");
			}
			else //previously set - diable
			{
				if(SystemState.IsApplicationLauncherEnabled(sApplicationLaunchIDActiveSync))
					SystemState.DisableApplicationLauncher(sApplicationLaunchIDActiveSync);
			}

			// WlanSts stays null at version 5 or lower, so the version test keeps this call off a
			// null object.
			if (sOnWlan == "True" && CTools.GetOSVersion() > 5)
			{
				WlanSts.EnableApplicationLauncher(sApplicationLaunchIDWlan, CTools.GetLauncherFilename(), "autorun wlan");
			}
			else
			{				
				if (SystemState.IsApplicationLauncherEnabled(sApplicationLaunchIDWlan))
					SystemState.DisableApplicationLauncher(sApplicationLaunchIDWlan);
			}

		}

		public void DisablePersistentNotifications()
		{
			if (SystemState.IsApplicationLauncherEnabled(sApplicationLaunchIDActiveSync))
				SystemState.DisableApplicationLauncher(sApplicationLaunchIDActiveSync);

			if (CTools.GetOSVersion() > 5)
			{
				if (SystemState.IsApplicationLauncherEnabled(sApplicationLaunchIDWlan))
					SystemState.DisableApplicationLauncher(sApplicationLaunchIDWlan);
			}

		}
		public void Dispose()
		{
			if (ActiveSyncSts != null)
			{
				// The handler is detached before disposal so no change callback reaches a released
				// object.
				ActiveSyncSts.Changed -= new ChangeEventHandler(ActiveSyncStatus_Changed);
				ActiveSyncSts.Dispose();
				GC.SuppressFinalize(ActiveSyncSts);
				ActiveSyncSts = null;
			}
			if (WlanSts != null)
			{
				WlanSts.Dispose();
				GC.SuppressFinalize(WlanSts);
				WlanSts = null;
			}
			GC.SuppressFinalize(this);
		}

	}
}
