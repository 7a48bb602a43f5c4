using System;
using System.Threading;
using System.IO;
using System.Net;

namespace lastfmcore
{
    #region EventArgs class for the BufferingRadioEvent
    public class BufferingEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the precentage of the whole track that was buffered
        /// </summary>
        public int iPercent
        {
            get
            {
                return iPercentage;
            }
        }

        /// <summary>
        /// Gets the total filesize
        /// </summary>
        public int iFileSize
        {
            get
            {
                return iKBSize;
            }
        }

        /// <summary>
        /// Gets the current speed of the download thread
        /// </summary>
        public int iSpeed
        {
            get
            {
                return iBandwidth;
            }
        }

        /// <summary>
        /// Gets the track that triggered this event
        /// </summary>
        public CRadioTrackData DownloadTrack
        {
            get
            {
                return RTrack;
            }
        }

        private int iPercentage;
        private int iKBSize;
        private int iBandwidth;
        private CRadioTrackData RTrack;

        /// <summary>
        /// Defines a BufferingEventArgs Object
        /// </summary>
        /// <param name="iPercent">Buffering progress</param>
        /// <param name="iKB">Filesize of the track</param>
        /// <param name="iSpeed">Current Download speed</param>
        public BufferingEventArgs(int iPercent, int iKB, int iSpeed, CRadioTrackData Track)
        {
            iPercentage = iPercent;
            iKBSize = iKB;
            iBandwidth = iSpeed;
            RTrack = Track;
        }
    }
    #endregion

    #region EventsArgs class for the FinishDownloadEvent
    public class FinishEventArgs : EventArgs
    {
        private CRadioTrackData Track;

        /// <summary>
        /// Gets the finished track
        /// </summary>
        public CRadioTrackData TrackData
        {
            get
            {
                return Track;
            }
        }

        /// <summary>
        /// Defines a FinishEventArgs Object
        /// </summary>
        /// <param name="TrackData">Finished track</param>
        public FinishEventArgs(CRadioTrackData TrackData)
        {
            Track = TrackData;
        }
    }
    #endregion

    /// <summary>
    /// Represents the CRadioDownloadThread class which is used to manage the downloading process of a radiotrack
    /// </summary>
    public class CRadioDownloadThread
    {
        /// <summary>
        /// Radiotrack which is part of the session.
        /// </summary>
        public CRadioTrackData RadioTrack;

        #region Event implementation
        /// <summary>
        /// Raised to inform the client that a radiostation is being buffered locally
        /// </summary>
        public event BufferingRadioEvent OnBuffering;

        /// <summary>
        /// Raised to inform the client that the radiostation has finished buffering
        /// </summary>
        public event FinishDownloadEvent OnFinish;

        /// <summary>
        /// Raised when an error occured, this could either be serious or not
        /// </summary>
        public event LogEvent OnFailure;
        #endregion

        /// <summary>
        /// Thread of this class, handles the downloading process
        /// </summary>
        internal void DownloadFile()
        {
            // Cleared at the start so a cancel from an earlier run does not stop this download.
            bCancel = false;
            //Variables

            //Webstuff
            WebResponse oResponse = null;
            
            //Filestuff
            FileStream oLocalFile = null;

            //Vars for setting bufferconstraints
            iLowerBufferPosition = iLowerBufferLimit = 0;
            bLowerBufferBoundChanged = false;
            iMaxFileSize = 500;

            WebRequest NewRequest;
            Byte[] NewRadioData;
            Stream oResponseStream;
            int iByteSize, iDownloadedBytes, iCurrentProgress, iProgress, iDownloadRateKBPerSecond;
            DateTime oStartTime;
            TimeSpan oPassedTime;

            try
            {                
                if (RadioTrack != null) //steady track?
                {
                    // Shares the lock with the chunk writes and ClearFile, so the file is never
                    // replaced while it is being written or blanked.
                    lock (oFileWriteOperation)
                    {
                        //Create a new local track
                        if (File.Exists(RadioTrack.sLocalFilename))
                            File.Delete(RadioTrack.sLocalFilename);
                        // CreateNew throws if the file still exists, so the delete above must come
                        // first.
                        oLocalFile = new FileStream(RadioTrack.sLocalFilename, FileMode.CreateNew);
                        iLowerBufferPosition = 0;                        
                        iMaxFileSize = 500;
                    }

                    //Create and send a new request command, and handle the response
                    NewRequest = WebRequest.Create(RadioTrack.sURL);
                    oResponse = NewRequest.GetResponse();

                    //Is there a response? Nice, isn't it?
                    if (oResponse.ContentLength > 0)
                    {
                        NewRadioData = new Byte[32768];
                        oResponseStream = oResponse.GetResponseStream();

                        iByteSize = 0;
                        iDownloadedBytes = 0;
                        iCurrentProgress = 0;
                        iProgress = 0;

                        iDownloadRateKBPerSecond = 0;
                        oStartTime = DateTime.Now;
                        oPassedTime = TimeSpan.Zero;

                        //Start downloading, the tricky part
                        while ((iByteSize = oResponseStream.Read(NewRadioData, 0, NewRadioData.Length)) > 0 &&
                                !bCancel)
                        {
                            //Write the received bytes to the stream
                            lock (oFileWriteOperation)
                            {
                                oLocalFile.Write(NewRadioData, 0, iByteSize);
                            }
                            iDownloadedBytes = iDownloadedBytes + iByteSize;
                            // Integer percentage of the announced length. For example, 1,048,576
                            // of 4,194,304 bytes gives 25. Integer division can stop below 100,
                            // which is why a final 100% event is sent after the loop.
                            iProgress = (int)((iDownloadedBytes * 100L) / oResponse.ContentLength);

                            #region Event triggering
                            if (OnBuffering != null)
                            {
                                oPassedTime = DateTime.Now.Subtract(oStartTime);
                                // Average rate since the request started, not per chunk. For
                                // example, 524,288 bytes after 4 seconds gives 128 KB/s.
                                if (oPassedTime.TotalSeconds > 0)
                                    iDownloadRateKBPerSecond = (int)(iDownloadedBytes / oPassedTime.TotalSeconds / 1024);
                                //If the thread got canceled, the event won't fire
                                if (!bCancel)
                                {
                                    // The size argument carries the kilobytes downloaded so far,
                                    // not the total announced length.
                                    OnBuffering(this, new BufferingEventArgs(iProgress,
                                        iDownloadedBytes / 1024, iDownloadRateKBPerSecond, RadioTrack));
                                }
                                iCurrentProgress = iProgress;
                            }
                            // SetLowerFileBound may be called from another thread at any time. The
                            // blanking is applied here, after each chunk is written, so it never
                            // overlaps a write.
                            if (bLowerBufferBoundChanged)
                            {
                                ClearFile(ref oLocalFile);
                            }
                            #endregion
                        }
                        oLocalFile.Flush();
                        // A cancelled download gets neither the final 100% event nor the finish
                        // event.
                        if (OnBuffering != null && iCurrentProgress < 100)
                        {
                            //If the thread got canceled, the event won't fire
                            if (!bCancel)
                            {
                                OnBuffering(this, new BufferingEventArgs(100, iDownloadedBytes / 1024, iDownloadRateKBPerSecond, RadioTrack));
                            }
                        }
                        //Inform the Client about the download finish
                        if (OnFinish != null)
                        {
                            //If the thread got canceled, the event won't fire
                            if (!bCancel)
                            {
                                OnFinish(this, new FinishEventArgs(RadioTrack));
                            }
                        }
                        // Reset so this instance can be reused for the next download.
                        bCancel = false;
                    }
                }
            }
            #region Exception handling
            catch (Exception Exc)
            {
                // Abort and disposed exceptions are expected when playback stops the thread or
                // closes the stream, so they are not logged.
                if (
                    !(Exc is System.Threading.ThreadAbortException) &&
                    !(Exc is System.ObjectDisposedException))
                {
                    if (OnFailure != null)
                        OnFailure(this, new LogEventArgs(Exc.Message, EEventType.Error));
                }
            }
            #endregion
            finally
            {
                // Response and file are closed on success, on failure and on cancel alike.
                if (oResponse != null)
                    oResponse.Close();

                if (oLocalFile != null)
                    oLocalFile.Close();
            }
        }

        #region internal methods
        /// <summary>
        /// Ensures, that the saved file won't exceed a certain limit,
        /// this is necessary
        /// </summary>
        /// <param name="iFileSize">New maximal filesize</param>
        internal void SetMaxSavedFileSize(long iFileSize)
        {
            // The limit only grows; a smaller value is ignored.
            if (iFileSize > iMaxFileSize)
                iMaxFileSize = iFileSize;
        }

        /// <summary>
        /// Moves the lower limit of the saved buffer to the point where you are listening,
        /// just in case you don't listen to the track on the beginning
        /// </summary>
        /// <param name="iLimit">The filebound</param>
        internal void SetLowerFileBound(long iLimit)
        {
            iLowerBufferLimit = iLimit;
            // The flag is consumed by the download loop after its next chunk, or dropped when no
            // download runs.
            bLowerBufferBoundChanged = true;
        }
        #endregion

        #region private methods
        private void ClearFile(ref FileStream output)
        {
            // Cleared before the limit is read, so a limit set meanwhile is blanked next time.
            bLowerBufferBoundChanged = false;
            try
            {
                if (output != null && File.Exists(RadioTrack.sLocalFilename))
                {
                    lock (oFileWriteOperation)
                    {
                        // Zero bytes covering the span from the last blanked position up to the
                        // new limit. A limit below the current position makes the length negative;
                        // that exception is swallowed.
                        Byte[] bClearByte = new Byte[iLowerBufferLimit - iLowerBufferPosition];
                        // The write position is saved and restored so the next downloaded chunk is
                        // still appended at the end of the file.
                        long iPositionTemp = output.Position;
                        output.Seek(iLowerBufferPosition, SeekOrigin.Begin);
                        output.Write(bClearByte, 0, bClearByte.Length);
                        output.Flush();
                        output.Position = iPositionTemp;
                        // Advancing the position means a later call blanks only the newly played
                        // span, never the same bytes twice.
                        iLowerBufferPosition = iLowerBufferLimit;
                    }
                }
            }
#pragma warning disable
            catch (Exception e)
            {
                //We are on the bottom of everything
                //Don't inform anyone, it's not so important about clearing up an empty space
            }
#pragma warning restore
        }
        #endregion

        #region member variables
        //Cancel flag
        public bool bCancel;

        long iMaxFileSize = 500;

        long iLowerBufferPosition;
        long iLowerBufferLimit;
        bool bLowerBufferBoundChanged;

        object oFileWriteOperation = new object();
        #endregion
    }
}
