/*
 * P/Invoke signatures with the constants and structs they take. The structs use sequential layout
 * so each field lines up with its native counterpart in order, and a caller owns every handle or
 * remote buffer these calls hand back and must release it with CloseHandle or VirtualFreeEx. The
 * process-memory calls are typed for LVHITTESTINFO only, so a list-view hit test can be written
 * into another process's memory, run there with SendMessage and read back.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// user32 / kernel32 / imm32 declarations used by the desktop attachment, the mouse hook, the
    /// full-screen watcher, the IME reader and the system monitor.
    /// </summary>
    internal static class Win32
    {
        /// <summary>
        /// For GetAncestor: the root window, found by walking the parent chain.
        /// </summary>
        public const uint GA_ROOT = 2;

        // Passed as wParam of WM_IME_CONTROL.
        public static readonly IntPtr IMC_GETCONVERSIONMODE = new IntPtr(0x0001);
        public static readonly IntPtr IMC_GETOPENSTATUS = new IntPtr(0x0005);

        /// <summary>
        /// Rights OR-ed together for OpenProcess; VirtualAllocEx and VirtualFreeEx need
        /// VM_OPERATION, WriteProcessMemory VM_WRITE and ReadProcessMemory VM_READ.
        /// </summary>
        public const uint PROCESS_VM_OPERATION = 0x0008;
        public const uint PROCESS_VM_READ = 0x0010;
        public const uint PROCESS_VM_WRITE = 0x0020;
        /// <summary>
        /// Page protection for the VirtualAllocEx buffer, which is both written and read.
        /// </summary>
        public const uint PAGE_READWRITE = 0x04;
        /// <summary>
        /// With MEM_RELEASE, VirtualFreeEx must be given a size of zero and frees the whole
        /// allocation.
        /// </summary>
        public const uint MEM_RELEASE = 0x8000;

        /// <summary>
        /// Bits tested in LVHITTESTINFO.flags after a hit test to tell whether the point lies on an
        /// item's icon, label or state icon.
        /// </summary>
        public const uint LVHT_ONITEMICON = 0x0002;
        public const uint LVHT_ONITEMLABEL = 0x0004;
        public const uint LVHT_ONITEMSTATEICON = 0x0008;

        /// <summary>
        /// Returning true continues the enumeration; false stops it.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Right and Bottom are exclusive, so the width is Right - Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// dwLength must be set to the struct's marshalled size before GlobalMemoryStatusEx is
        /// called, or the call fails; dwMemoryLoad is a percentage from 0 to 100.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// cbSize must hold the struct's marshalled size before GetGUIThreadInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            public uint cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        /// <summary>
        /// pt is in the list view's client coordinates; iItem is -1 when no item is hit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LVHITTESTINFO
        {
            public POINT pt;
            public uint flags;
            public int iItem;
            public int iSubItem;
            public int iGroup;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// user32 exports GetWindowLongPtr only in 64-bit Windows, so these two declarations
        /// resolve only in a 64-bit process.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// Returns zero on failure or timeout and does not wait past uTimeout for a hung window;
        /// the message's own result comes back in lpdwResult.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam,
            uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// Blocks until the target window's thread has handled the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        /// <summary>
        /// Has an effect only on a window that has the WS_EX_LAYERED extended style.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// nMaxCount should match the StringBuilder's capacity; the return value is the name's
        /// length, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// The return value is the thread id; the process id comes back through the out parameter.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        /// <summary>
        /// Takes the point by value, in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT Point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// Gives the window that WM_IME_CONTROL with the IMC_ values is sent to.
        /// </summary>
        [DllImport("imm32.dll")]
        public static extern IntPtr ImmGetDefaultIMEWnd(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Returns IntPtr.Zero on failure; a nonzero handle must be closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        /// <summary>
        /// The address returned is valid only inside the other process and can be reached only
        /// through Write/ReadProcessMemory; IntPtr.Zero means failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

        /// <summary>
        /// nSize should be the marshalled size of LVHITTESTINFO.
        /// </summary>
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, ref LVHITTESTINFO lpBuffer, int nSize, out IntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, out LVHITTESTINFO lpBuffer, int nSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
