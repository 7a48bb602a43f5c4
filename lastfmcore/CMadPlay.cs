using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace lastfmcore
{
      /// <summary>
      /// Plays a buffered file through madplay.exe in a separate process. It tracks elapsed time so
      /// playback can resume where an unexpected exit left off.
      /// </summary>
      public class CMadPlay
      {
          public event EventHandler OnPlaybackEnded;
          public bool bIsPlaying;
          
          
          
          private Process m_Process;
          
          
          
          
          public string sFilename = "";
          
         
         
          
          private DateTime LaunchTime = DateTime.MinValue;
          private DateTime StopTime = DateTime.MinValue;
        
         
         
          

          private int m_iExpectedRuntime;
          private bool bHasBeenStopped;
          
          /// <summary>
          /// The Exited handler is detached before stopping, so collection does not raise
          /// OnPlaybackEnded.
          /// </summary>
          ~CMadPlay()
          {
              if (m_Process != null)
              {
                  m_Process.Exited -= new EventHandler(m_Process_Exited);
                  this.Stop();
              }
          }


          public void Start(int iExpectedRuntime)
          {
              // Set here from the first launch of this file; Continue moves it on by the time the
              // player stood still, so Runtime counts only the time played.
              LaunchTime = DateTime.Now;

              m_iExpectedRuntime = iExpectedRuntime;
              LaunchMadPlay(0);
              

              bIsPlaying = true;
          }
        
          private void LaunchMadPlay(int iStartAtSecond)
          {


              string sPath = GetPath() + "\\madplay.exe";
              if (File.Exists(sPath))
              {

                  // Detaches the old process's exit handler, so its late exit cannot end the new
                  // playback.
                  ResetProcess();
                  
                  // Reset so the exit of this new process counts as an unrequested end.
                  this.bHasBeenStopped = false;
                   // The filename is quoted for paths with spaces; -s passes the start offset in
                   // seconds.
                   string sArgs = "\"" + sFilename + "\" -Q --noconsole -s" + iStartAtSecond.ToString();
                  ProcessStartInfo pi = new ProcessStartInfo(sPath, sArgs);

                  if (!CTools.IsPocketPC())
                  {
                      pi.UseShellExecute = false;
                  }
                  
                  m_Process = Process.Start(pi);
                  m_Process.EnableRaisingEvents = true;
                  m_Process.Exited += new EventHandler(m_Process_Exited);
              }
              else
              {
                  throw (new Exception("Madplay.exe missing"));
              }
          }

          private void ResetProcess()
          {
              if (m_Process != null)
              {
                  m_Process.Exited -= new EventHandler(m_Process_Exited);
                  m_Process.Close();
                  m_Process = null;
              }
              
          }

          /// <summary>
          /// Resume play if player was accidentially closed.
          /// </summary>
          public void Continue()
          {
              // Resumes at the elapsed seconds. Expected 240 and exited at 95 relaunches with
              // -s95; after a later exit 105 seconds after that relaunch it resumes at 200.
              if (!this.bEndOfFileReached)
              {
                  TimeSpan Played = Runtime;
                  LaunchTime = DateTime.Now.Subtract(Played);
                  LaunchMadPlay((int)Played.TotalSeconds);
                  this.bIsPlaying = true;
              }
          }

          public bool bEndOfFileReached
          {
              get
              {
                  // True once measured runtime reaches the expected length, or after an explicit
                  // Stop.
                  return ((Runtime.TotalSeconds >= m_iExpectedRuntime) 
                      || (bHasBeenStopped));
              }
          }

          private TimeSpan Runtime
          {
              get
              {
                  return StopTime.Subtract(LaunchTime);
              }
          }



          private void m_Process_Exited(object sender, EventArgs e)
          {
              // StopTime is recorded only for exits this object did not request, which Continue
              // then resumes from.
              if (!bHasBeenStopped)  //Event triggered by our own Stop() method?
              {
                  StopTime = DateTime.Now;
                  // Cleared before the handlers run, so one that resumes playback is not undone.
                  bIsPlaying = false;
                  if (OnPlaybackEnded != null)
                  {
                      OnPlaybackEnded(this, null);
                  }
              }
          }

          public void Stop()
          {
              StopTime = DateTime.Now;
              this.bIsPlaying = false;
              this.bHasBeenStopped = true;
              if (m_Process != null)
              {
                  // Detached first so the exit caused here does not raise OnPlaybackEnded.
                  m_Process.Exited -= new EventHandler(m_Process_Exited);
                  try
                  {
                      m_Process.CloseMainWindow();
                  }
                  catch { }

                  // Gives the player 1.5 s to close after the window request. A player still
                  // running then is terminated.
                  if (!m_Process.WaitForExit(1500))
                  {
                      try
                      {
                          m_Process.Kill();
                      }
                      catch (Exception ex)
                      {
                          CLogFile.Add(new CLogFileEntry("Terminating the player failed: " + ex.Message, EEventType.Error));
                      }
                  }
                  ResetProcess();
              }
          }

          private string GetPath()
          {
              // madplay.exe is expected in the same folder as this assembly.
              return CTools.GetAssemblyDir();
          }
    }
}
