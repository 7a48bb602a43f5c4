/*
 * Starts the application: it refuses to run when CTools reports a PocketPC, and otherwise runs
 * MainForm with the command-line arguments until the form closes. Any exception that escapes
 * startup or the message loop is stored in ExceptionHandler.E. A second thread then shows the
 * message and appends it, with its stack trace, to stacktrace.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using lastfmcore;
using System.Reflection;

namespace last.fm_Mobile__Smartphone_
{
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            try
            {
                // deny running the Smartphone version of the application on a PocketPC
                if (CTools.IsPocketPC())
                {
                    MessageBox.Show("You are trying to run the Smartphone version of Pocket Scrobbler on your PocketPC. This won't work. Please uninstall the application and install the Pocket PC release.", "Platform not supported", MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                    Application.Exit();
                    // Returning here, before Application.Run, means no MainForm is ever created on
                    // this platform.
                    return;
                }
                Application.Run(new MainForm(args));
                
            }
            catch (Exception E)
            {
                ExceptionHandler.E = E;
                Thread tExceptionShower = new Thread(ExceptionHandler.ShowHandler);
                tExceptionShower.Start();
                // Join blocks Main until the dialog is dismissed and the log is written, so the
                // process cannot exit first.
                tExceptionShower.Join();
            }
        }        
    }

    static class ExceptionHandler
    {
        /// <summary>
        /// Must be set before ShowHandler runs, because ShowHandler reads it without a null check.
        /// </summary>
        internal static Exception E;

        public static void ShowHandler()
        {
            MessageBox.Show("A fatal error occured:\r\n\r\n" + E.Message + "\r\n\r\nSee stacktrace.txt for details. Pocket Scrobbler will be closed.");

            // The log lands in the install folder, beside the executable.
            string fPath = CTools.GetAssemblyDir();
            fPath += "\\stacktrace.txt";

            StreamWriter sw = null;

            // Appending keeps entries from earlier crashes, and the file is created only on the
            // first crash.
            if (File.Exists(fPath))
            {
                sw = File.AppendText(fPath);
            }
            else
            {
                sw = File.CreateText(fPath);
            }

            sw.WriteLine(DateTime.Now.ToShortTimeString()+" - " + E.Message + "\r\n" + E.StackTrace + "\r\n\r\n");
            sw.Flush();
            sw.Close();
        }
    }
}
