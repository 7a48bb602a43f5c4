/*
 * End-to-end tests that copy an install and start its programs as separate processes with a
 * platform name. Windows are found by title with FindWindow, and processes are counted by the
 * install directory they run from. EndAll runs in finally so that no program or window is left
 * behind for the next test. The launcher test also shows a window of its own that looks like a
 * running user interface and reads the launcher keys the launcher writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using lastfmcore;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The programs as the README starts them: the two user interface editions and the launcher.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Registry path under the current user where launcher entries are kept.
        /// </summary>
        private const string sLaunchers = @"Software\Microsoft\WindowsMobile\Status\Launchers";

        private static bool WindowUp(string sTitle)
        {
            // Passing 0 for the class makes FindWindow match on title alone; a zero handle means
            // no such window.
            return CWin32.FindWindow(0, sTitle) != IntPtr.Zero;
        }

        private static void EndAll(string sDir)
        {
            // Asks a running user interface to exit, kills whatever still runs from this install,
            // then waits up to 5 seconds for the main window to go; the wait's result is ignored,
            // so cleanup never fails a test.
            new CInterProcComm().SendData(EAppRole.arUserInterface, "EXIT");
            foreach (int iId in Support.Running(sDir))
                Support.Kill(Process.GetProcessById(iId));
            Support.WaitFor(() => !WindowUp("Pocket Scrobbler"), 5000);
        }

        [Fact]
        public void SmartphoneEdition_OpensAndStartsTheServiceOnce_AndRefusesToRunOnAPocketPC()
        {
            string sDir = Support.CopyInstall();
            try
            {
                Support.StartProgram(sDir, "fm_Mobile__Smartphone_.exe", "", "SmartPhone");
                Assert.True(Support.WaitFor(() => WindowUp("Pocket Scrobbler"), 20000));
                // Starting the user interface also starts exactly one background service.
                Assert.True(Support.WaitFor(() => Support.Running(sDir, "BackgroundService.exe").Count == 1, 20000));
                Assert.True(Support.WaitFor(() => new CInterProcComm().IsServerRunning(), 10000));

                Support.StartProgram(sDir, "fm_Mobile__Smartphone_.exe", "", "SmartPhone");
                Assert.True(Support.WaitFor(() => Support.Running(sDir, "fm_Mobile__Smartphone_.exe").Count == 2, 10000));
                // A fixed 5-second wait gives the second instance time to start a service, so the
                // single count afterwards shows it did not.
                Support.WaitFor(() => false, 5000);
                Assert.Single(Support.Running(sDir, "BackgroundService.exe"));
                EndAll(sDir);

                // Given the PocketPC platform, this edition shows only an error window and starts
                // no service.
                Support.StartProgram(sDir, "fm_Mobile__Smartphone_.exe", "", "PocketPC");
                Assert.True(Support.WaitFor(() => WindowUp("Platform not supported"), 20000));
                Assert.False(WindowUp("Pocket Scrobbler"));
                Assert.Empty(Support.Running(sDir, "BackgroundService.exe"));
            }
            finally
            {
                EndAll(sDir);
            }
        }

        [Fact]
        public void PocketPCEdition_OpensTheSameMainForm()
        {
            string sDir = Support.CopyInstall();
            try
            {
                Support.StartProgram(sDir, "fm_Mobile.exe", "", "PocketPC");
                Assert.True(Support.WaitFor(() => WindowUp("Pocket Scrobbler"), 20000));
                Assert.True(Support.WaitFor(() => Support.Running(sDir, "BackgroundService.exe").Count == 1, 20000));
            }
            finally
            {
                EndAll(sDir);
            }
        }

        [Fact]
        public void Launcher_StartsTheUserInterfaceOnlyWithoutItsWindow_AndRecordsTheLaunchers()
        {
            string sDir = Support.CopyInstall();
            // Synchro on and WLAN off; a stale OnWlan key and no OnSynchronizing key let the test
            // see both being rewritten by the launcher.
            Support.SetOption(sDir, "LaunchOnSynchro", "True");
            Support.SetOption(sDir, "LaunchOnWlan", "False");
            Registry.CurrentUser.CreateSubKey(sLaunchers + @"\PocketScrobbler.OnWlan").Close();
            Registry.CurrentUser.DeleteSubKeyTree(sLaunchers + @"\PocketScrobbler.OnSynchronizing", false);
            Form Window = new Form();
            try
            {
                // A window with the main title makes the launcher take the user interface as
                // already open, so it starts nothing.
                Window.Text = "Pocket Scrobbler";
                Window.Show();
                Assert.True(Support.WaitFor(() => { Application.DoEvents(); return WindowUp("Pocket Scrobbler"); }, 5000));
                // The launcher must exit within 20 seconds, and no fm_Mobile process may have been
                // started.
                Assert.True(Support.StartProgram(sDir, "LaunchApp.exe", "autorun", "SmartPhone").WaitForExit(20000));
                Assert.Empty(Support.Running(sDir, "fm_Mobile"));
                Window.Close();
                Assert.True(Support.WaitFor(() => { Application.DoEvents(); return !WindowUp("Pocket Scrobbler"); }, 5000));

                using (RegistryKey Launcher = Registry.CurrentUser.OpenSubKey(sLaunchers + @"\PocketScrobbler.OnSynchronizing"))
                {
                    Assert.Equal(Path.Combine(sDir, "LaunchApp.exe"), Launcher.GetValue("Application"));
                    Assert.Equal("autorun activesync", Launcher.GetValue("Arguments"));
                }
                Assert.Null(Registry.CurrentUser.OpenSubKey(sLaunchers + @"\PocketScrobbler.OnWlan"));

                // With the window closed, the wlan autorun starts the smartphone edition and
                // passes its arguments on to it.
                Assert.True(Support.StartProgram(sDir, "LaunchApp.exe", "autorun wlan", "SmartPhone").WaitForExit(20000));
                Assert.True(Support.WaitFor(() => Support.Running(sDir, "fm_Mobile__Smartphone_.exe", "autorun wlan").Count == 1, 10000));
                Assert.True(Support.WaitFor(() => WindowUp("Pocket Scrobbler"), 20000));
            }
            finally
            {
                EndAll(sDir);
            }
        }
    }
}
