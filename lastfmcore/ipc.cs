/*
 * Lets the user-interface process and the background process exchange text messages over loopback
 * TCP on two fixed ports, one per role. Each message uses its own connection: SendData writes and
 * closes, and the Server loop reads until the sender closes, then raises OnReceive. "TEST" and
 * "TEST OK" form a built-in handshake used by TestConnection. CMutex wraps a named Win32 mutex
 * shared between processes.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace lastfmcore
{
    internal class CMutex
    {
        private IntPtr hMutex = System.IntPtr.Zero;

        public CMutex(string mutexName)
        {
            // Created without initial ownership; the same name opens the same mutex in another
            // process.
            hMutex = CWin32.CreateMutex(IntPtr.Zero, false, mutexName);
            if (hMutex.Equals(System.IntPtr.Zero))
                throw new Exception("Could not retrieve a mutex handle for \"" + mutexName + "\"");
        }

        /// <summary>
        /// Releases and closes the handle when the object is collected.
        /// </summary>
        ~CMutex()
        {
            CWin32.ReleaseMutex(hMutex);
            CWin32.CloseHandle(hMutex);
        }

        /// <summary>
        /// Tries to get a lock on the mutex
        /// </summary>
        /// <param name="uWaitForMillisecs">Number of milliseconds to wait for</param>
        /// <returns>Returns true if we got a lock on the mutex</returns>
        public bool TryLock(uint uWaitForMillisecs)
        {
            // Any other result, such as a timeout, gives false.
            return (CWin32.WaitForSingleObject(hMutex, uWaitForMillisecs) == CWin32.WAIT_OBJECT_0);
        }

        /// <summary>
        /// Releases a lock on the mutex
        /// </summary>
        public void Unlock()
        {
            bool bSucceeded = CWin32.ReleaseMutex(hMutex);
            if (!bSucceeded && Marshal.GetLastWin32Error() != 288) // 288 = "Attempt to release mutex not owned by caller"
                throw new Exception("Couldn't release mutex.");
        }
    }

    public class CInterProcComm
    {
        public event IPCEvent OnReceive;

        private EAppRole CurrentAppRole = EAppRole.arUndefined;
        /// <summary>
        /// The user interface listens here and the background process sends here.
        /// </summary>
        private const int iUserInterfacePort = 5380;
        /// <summary>
        /// The background process listens here, and IsServerRunning probes this port.
        /// </summary>
        private const int iBackgroundProcessPort = 5381;

        private System.Threading.Thread ServerThread = null;


        public void CreateServerThread(EAppRole AppRole, bool bCreateAsBackground)
        {
            this.CurrentAppRole = AppRole;

            ServerThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Server));
            ServerThread.IsBackground = bCreateAsBackground;
            ServerThread.Start();
        }

        public void Server()
        {
            // Any role other than user interface listens on the background port.
            int Port = (CurrentAppRole == EAppRole.arUserInterface) ? iUserInterfacePort : iBackgroundProcessPort;

            TcpListener tl = null;
            TcpClient tc = null;
            NetworkStream ns = null;

            byte[] buffer = new byte[1024];
            DateTime Last = DateTime.Now;

            try
            {
                tl = new TcpListener(IPAddress.Loopback, Port);
                // Lets a restarted side listen again while the last connections linger on the port.
                tl.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                tl.Start();
                Log("[SERVER] " + CurrentAppRole.ToString() + " listening", true);

                while (true)
                {
                    tc = tl.AcceptTcpClient();
                    // A connection that fails or a subscriber that throws loses that message only;
                    // the loop goes on accepting.
                    try
                    {
                        ns = tc.GetStream();

                        int n = 0;
                        n = ns.Read(buffer, 0, buffer.Length);

                        string sReceived = "";

                        // Read returns 0 only once the sender closes its socket, which marks the
                        // end of one message of any length.
                        while (n > 0)
                        {
                            sReceived += System.Text.Encoding.UTF8.GetString(buffer, 0, n);
                            n = ns.Read(buffer, 0, buffer.Length);
                        }

                        ns.Close();

                        // The reply goes through SendData with this side's role, so it reaches the
                        // peer's listening port.
                        if (sReceived == "TEST")
                            SendData(this.CurrentAppRole, "TEST OK");

                        // Set on the server thread and read by TestConnection on the caller's
                        // thread.
                        if (sReceived == "TEST OK")
                            bTestSuccessful = true;

                        if (this.OnReceive != null)
                        {
                            // this delay is to be sure that the sender already called "close" on his socket
                            if (DateTime.Now.Subtract(Last).TotalSeconds < 2)
                                System.Threading.Thread.Sleep(1000);

                            OnReceive(this, sReceived);
                        }
                    }
                    catch (Exception E)
                    {
                        // Rethrown so the outer handler can end the thread quietly on Abort.
                        if (E is System.Threading.ThreadAbortException)
                            throw;
                        tc.Close();
                        Log("[SERVER] " + this.CurrentAppRole.ToString() + " exception: " + E.Message, true, E);
                    }
                }
            }
            catch (Exception E)
            {
                if (E is System.Threading.ThreadAbortException)
                    return;

                Log("[SERVER] " + this.CurrentAppRole.ToString() + " exception: " + E.Message, true, E);
            }
            finally
            {
                // Closes the last accepted client and frees the port when the thread ends.
                if (tc != null) tc.Close();
                if (tl != null) tl.Stop();
            }
        }

        public void SendData(EAppRole Role, string sCommand)
        {
            // Blank commands are not sent.
            if (sCommand.Trim().Length > 0)
            {
                // Sends to the other role's port: user interface to 5381, any other role to 5380.
                int PortToSendTo = (Role == EAppRole.arUserInterface) ? iBackgroundProcessPort : iUserInterfacePort;

                TcpClient tc = null;
                NetworkStream ns = null;

                try
                {
                    tc = new TcpClient();
                    tc.Connect(new IPEndPoint(IPAddress.Loopback, PortToSendTo));

                    ns = tc.GetStream();
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(sCommand);
                    ns.Write(buffer, 0, buffer.Length);
                }
                catch { }
                finally
                {
                    if (ns != null) ns.Close();
                    if (tc != null) tc.Close();
                }
            }
        }

        private void Log(string sMessage, bool bVerbose, Exception E)
        {
            CLogFile.Add(new CLogFileEntry(sMessage, EEventType.Info, (bVerbose) ? EVerbosity.Verbose : EVerbosity.Default, E));
        }
        private void Log(string sMessage, bool bVerbose)
        {
            Log(sMessage, bVerbose, null);
        }

        public void LaunchBackgroundService()
        {
            // Launches the service only if nothing already listens on the background port.
            bool bServerRunning = IsServerRunning();

            if (!bServerRunning)
            {
                System.Diagnostics.ProcessStartInfo PSInfo = new System.Diagnostics.ProcessStartInfo();
                PSInfo.FileName = Path.Combine(CTools.GetAssemblyDir(), "BackgroundService.exe");
                if (!System.IO.File.Exists(PSInfo.FileName))
                    throw new Exception("Cannot find BackgroundService.exe");

                System.Diagnostics.Process.Start(PSInfo);
            }
        }

        /// <summary>
        /// True if any loopback listener on port 5381 accepts a connection; the probe connection is
        /// closed at once.
        /// </summary>
        public bool IsServerRunning()
        {
            bool bRunning = false;
            TcpClient tc = null;
            try
            {
                tc = new TcpClient();
                tc.Connect(new IPEndPoint(IPAddress.Loopback, iBackgroundProcessPort));
                bRunning = true;
            }
            catch { }
            finally
            {
                if (tc != null)
                    tc.Close();
            }
            return bRunning;
        }

        public void CloseServer()
        {
            try
            {
                // Throws a ThreadAbortException in the server thread, which its handlers turn into
                // a quiet exit; a null thread or other failure here is swallowed.
                ServerThread.Abort();
            }
            catch { }
        }

        private bool bTestSuccessful = false;
        /// <summary>
        /// Needs this side's server thread running to receive the "TEST OK" reply. Blocks for about
        /// 2 seconds, then pumps pending window messages before reading the flag.
        /// </summary>
        public bool TestConnection()
        {
            this.bTestSuccessful = false;
            SendData(this.CurrentAppRole, "TEST");
            System.Threading.Thread.Sleep(2000);
            Application.DoEvents();

            return (this.bTestSuccessful);
        }

    }
}
