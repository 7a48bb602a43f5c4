// Stand-in for the device's forms extras (Microsoft.WindowsCE.Forms): the notification balloon
// and the message-only window, plain. This machine has no balloons and no tray, so nothing is
// shown and no message ever reaches a MessageWindow.
using System;

namespace Microsoft.WindowsCE.Forms
{
    /// <summary>
    /// Notification only stores its fields and raises BalloonChanged when Visible changes value;
    /// each MessageWindow's Hwnd is a number from a shared counter, not a real window handle.
    /// </summary>
    public class BalloonChangedEventArgs : EventArgs
    {
    }

    public delegate void BalloonChangedEventHandler(object sender, BalloonChangedEventArgs e);

    public class ResponseSubmittedEventArgs : EventArgs
    {
    }

    public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs e);

    public class Notification : IDisposable
    {
        public event BalloonChangedEventHandler BalloonChanged;
        public event ResponseSubmittedEventHandler ResponseSubmitted;

        public string Caption = "";
        public string Text = "";
        public int InitialDuration;

        private bool bVisible;

        public bool Visible
        {
            get { return bVisible; }
            set
            {
                if (bVisible != value)
                {
                    bVisible = value;
                    if (BalloonChanged != null)
                        BalloonChanged(this, new BalloonChangedEventArgs());
                }
            }
        }

        public void Dispose()
        {
            bVisible = false;
        }
    }

    public struct Message
    {
        public IntPtr HWnd;
        public int Msg;
        public IntPtr WParam;
        public IntPtr LParam;
    }

    public class MessageWindow : IDisposable
    {
        private static int iLastHwnd;
        private readonly IntPtr hWnd = new IntPtr(System.Threading.Interlocked.Increment(ref iLastHwnd));

        public IntPtr Hwnd
        {
            get { return hWnd; }
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        public void Dispose()
        {
        }
    }
}
