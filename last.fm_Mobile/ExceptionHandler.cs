/*
 * Reports a fatal exception by showing its message to the user, then appending a timestamped
 * message and stack trace to stacktrace.txt in the assembly directory, creating the file if it is
 * absent. E must be set before ShowHandler runs, because the method reads the exception only from
 * that field.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace last.fm_Mobile
{
    /// <summary>
    /// Exception handler, shows exceptions gracefully to the user
    /// </summary>
    static class ExceptionHandler
    {
        static internal Exception E;

        public static void ShowHandler()
        {
            MessageBox.Show("A fatal error occured:"+ Environment.NewLine + Environment.NewLine + E.Message + Environment.NewLine + Environment.NewLine + "See stacktrace.txt for details. Pocket Scrobbler will be closed.");
            // The log goes into the install folder, next to the executable.
            string sLogFile = lastfmcore.CTools.GetAssemblyDir();
            sLogFile = sLogFile + "\\stacktrace.txt";
            StreamWriter f = null;
            if (File.Exists(sLogFile))
                f = File.AppendText(sLogFile);
            else
                f = File.CreateText(sLogFile);
            // Only the short time of day is written, so entries from different days carry no date.
            f.WriteLine(DateTime.Now.ToShortTimeString() + " - " + E.Message + Environment.NewLine + E.StackTrace + Environment.NewLine + Environment.NewLine);
            f.Flush();
            f.Close();
            f = null;
        }
    }
}
