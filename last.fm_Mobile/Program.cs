/*
 * Entry point that runs the main form and catches any exception that escapes it. Outside a Pocket
 * PC, the failure is taken to mean the wrong build is installed and is reported that way.
 * Otherwise the exception is passed to ExceptionHandler.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;
using System.Threading;
using lastfmcore;
using last.fm_Mobile__Smartphone_;

namespace last.fm_Mobile {
    /// <summary>
    /// Static class holding the application entry point.
    /// </summary>
    static class Program {

        /// <summary>
        /// Creates and starts the main form.
        /// </summary>
        /// <param name="args">Arguments given to the application</param>
        [MTAThread]
        static void Main(string[] args) {
            try {
                Application.Run(new MainForm(args));
            }
            catch (Exception E) {
                if (!CTools.IsPocketPC()) {
                    MessageBox.Show("You are trying to run the Pocket PC version of Pocket Scrobbler on your Smartphone. This won't work. Please uninstall the application and install the Smartphone release.", "Platform not supported", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    Application.Exit();
                    return;
                }
                ExceptionHandler.E = E;
                // The exception goes through the static field because ThreadStart takes no
                // arguments. Join keeps Main from returning until the message is dismissed and the
                // log is written.
                Thread ExceptionHandlerThread = new Thread(new ThreadStart(ExceptionHandler.ShowHandler));
                ExceptionHandlerThread.Start();
                ExceptionHandlerThread.Join();
            }
        }
    }
}
