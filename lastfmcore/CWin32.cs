/*
 * Declares the Windows CE native calls the other classes use, with the constants and structs they
 * take: mutex handles and waits, a thread message loop, the tray icon, window lookup, the platform
 * type and disk space. The structs copy native layouts field by field in sequential order, so
 * their fields must not be reordered. SetLastError is set only on the mutex, wait and message
 * calls, so only their failures can be read back with Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace lastfmcore
{
	/// <summary>
	/// The device OS functions the parts call, all from coredll.dll.
	/// </summary>
	public class CWin32
	{
		/// <summary>
		/// The WaitForSingleObject result meaning the object was signalled, which for a mutex means
		/// it was acquired.
		/// </summary>
		public const uint WAIT_OBJECT_0 = 0;
		public const int WM_QUIT = 0x0012;
		public const uint SPI_GETPLATFORMTYPE = 257;
		public const int NIM_ADD = 0;
		public const int NIM_DELETE = 2;
		public const int NIF_MESSAGE = 1;
		public const int NIF_ICON = 2;

		/// <summary>
		/// pt_x and pt_y lay out the native POINT member inline.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MSG
		{
			public IntPtr hwnd;
			public int message;
			public IntPtr wParam;
			public IntPtr lParam;
			public int time;
			public int pt_x;
			public int pt_y;
		}

		/// <summary>
		/// cbSize must hold the marshalled size of this struct; CNotifyIcon sets it with
		/// Marshal.SizeOf.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct NOTIFYICONDATA
		{
			public int cbSize;
			public IntPtr hWnd;
			public int uID;
			public int uFlags;
			public int uCallbackMessage;
			public IntPtr hIcon;
		}

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern bool ReleaseMutex(IntPtr hMutex);

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern bool PostThreadMessage(int idThread, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

		[DllImport("coredll.dll")]
		public static extern bool TranslateMessage(out MSG lpMsg);

		[DllImport("coredll.dll")]
		public static extern IntPtr DispatchMessage(ref MSG lpMsg);

		[DllImport("coredll.dll")]
		public static extern IntPtr LoadIcon(IntPtr hInstance, string lpIconName);

		[DllImport("coredll.dll")]
		public static extern IntPtr GetModuleHandle(string lpModuleName);

		[DllImport("coredll.dll")]
		public static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

		/// <summary>
		/// The class name is declared as an int so callers can pass 0 for none, which matches by
		/// window title alone.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern IntPtr FindWindow(int lpClassName, string lpWindowName);

		[DllImport("coredll.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("coredll.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("coredll.dll")]
		public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

		/// <summary>
		/// A nonzero result means success; CTools.GetFreeSpace tests for a result greater than 0.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern int GetDiskFreeSpaceEx(string lpDirectoryName, ref ulong lpFreeBytesAvailable, ref ulong lpTotalNumberOfBytes, ref ulong lpTotalNumberOfFreeBytes);
	}
}
