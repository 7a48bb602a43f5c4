/*
 * Shows an icon in the device tray and raises OnClick when it is tapped. Add registers the icon
 * with Shell_NotifyIcon and names the hidden message window's handle and WM_TRAYNOTIFY as the
 * target for its callbacks. That window's WndProc turns a left-button-up callback into Click,
 * which fires OnClick. Remove deletes the icon with the same IconData, so it belongs after Add,
 * and then disposes the window.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;
using lastfmcore;

namespace BackgroundService
{
    /// <summary>
    /// The service's icon in the device's tray. Shell_NotifyIcon shows it, and its taps come back
    /// as callback messages to a message window.
    /// </summary>
    class CNotifyIcon
    {
        private const int WM_USER = 0x0400;
        private const int WM_LBUTTONUP = 0x0202;
        /// <summary>
        /// A private message id above WM_USER, so it cannot be taken for a system message.
        /// </summary>
        private const int WM_TRAYNOTIFY = WM_USER + 2000;

        public event EventHandler OnClick;

        private TrayMessageWindow MessageWindow;
        private CWin32.NOTIFYICONDATA IconData = new CWin32.NOTIFYICONDATA();

        public CNotifyIcon()
        {
            MessageWindow = new TrayMessageWindow(this);
        }

        public void Add(IntPtr hIcon)
        {
            IconData.cbSize = Marshal.SizeOf(IconData);
            IconData.hWnd = MessageWindow.Hwnd;
            // NIM_DELETE in Remove finds the icon again by this id together with hWnd.
            IconData.uID = 1;
            IconData.uFlags = CWin32.NIF_MESSAGE | CWin32.NIF_ICON;
            IconData.uCallbackMessage = WM_TRAYNOTIFY;
            IconData.hIcon = hIcon;
            CWin32.Shell_NotifyIcon(CWin32.NIM_ADD, ref IconData);
        }

        public void Remove()
        {
            CWin32.Shell_NotifyIcon(CWin32.NIM_DELETE, ref IconData);
            MessageWindow.Dispose();
        }

        private void Click()
        {
            if (OnClick != null)
                OnClick(this, EventArgs.Empty);
        }

        private class TrayMessageWindow : MessageWindow
        {
            private CNotifyIcon Owner;

            public TrayMessageWindow(CNotifyIcon Owner)
            {
                this.Owner = Owner;
            }

            protected override void WndProc(ref Message m)
            {
                // The icon reports the mouse message in lParam.
                if (m.Msg == WM_TRAYNOTIFY && (int)m.LParam == WM_LBUTTONUP)
                    Owner.Click();
                // Every message, the tray callback included, still reaches the base handler.
                base.WndProc(ref m);
            }
        }
    }
}
