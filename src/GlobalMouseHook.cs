/*
 * Installs one process-wide low-level mouse hook while any WallpaperCellPlayer is registered, and
 * turns raw mouse events over the desktop background into per-player notifications. Register and
 * Unregister maintain the shared Registered list, installing the hook when the list goes from
 * empty to non-empty and removing it when the list empties again. HookCallback checks each left
 * press, middle press and move against the desktop window classes. For clicks it also checks the
 * icon ListView found by SetDesktopShellView, then hands the event to the first player whose area
 * contains the point. Static fields carry double-click timing and the current hover owner between
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    internal static class GlobalMouseHook
    {
        private const int WH_MOUSE_LL = 14;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MOUSEMOVE = 0x0200;
        /// <summary>
        /// Allocation type and ListView message used to run a hit test inside the process that owns
        /// the desktop icon view.
        /// </summary>
        private const uint MEM_COMMIT_RESERVE = 0x3000;
        private const uint LVM_HITTEST = 0x1012;

        /// <summary>
        /// Holds the previous unpaired left press; the default MinValue time means the very first
        /// press can never complete a double click.
        /// </summary>
        private static DateTime _lastClickTime;
        private static Point _lastClickPos;
        /// <summary>
        /// Player that received the last move, kept so it can be told when the pointer leaves it.
        /// </summary>
        private static WallpaperCellPlayer _hoverOwner;
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Managed layout of the record passed through lParam for low-level mouse events; only pt,
        /// in screen coordinates, is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Kept in a static field so the delegate given to SetWindowsHookEx stays reachable; if it
        /// were collected while the native hook still called it, the process would crash.
        /// </summary>
        private static readonly LowLevelMouseProc Proc = HookCallback;
        private static IntPtr _hookId = IntPtr.Zero;
        private static readonly List<WallpaperCellPlayer> Registered = new List<WallpaperCellPlayer>();
        /// <summary>
        /// Stays zero until SetDesktopShellView finds the view; while zero, the icon test reports
        /// no icon, so clicks are never filtered out as icon clicks.
        /// </summary>
        private static IntPtr _desktopListView = IntPtr.Zero;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        // ---- 公開API -------------------------------------------------------

        /// <summary>
        /// 指定された ShellDLL_DefView ウィンドウからデスクトップアイコン用 ListView を探して保持します。
        /// 呼び出し元は WorkerWAttacher.Discover() で Progman直下 / WorkerW 配下を探し、ここに渡してください。
        /// </summary>
        public static void SetDesktopShellView(IntPtr shellDllDefView)
        {
            if (shellDllDefView == IntPtr.Zero)
                return;

            _desktopListView = Win32.FindWindowEx(shellDllDefView, IntPtr.Zero, "SysListView32", null);
        }

        public static void Register(WallpaperCellPlayer player)
        {
            // Duplicates are allowed; each Add needs its own Unregister before the count can reach
            // zero and the hook is removed.
            Registered.Add(player);
            EnsureHook();
        }

        public static void Unregister(WallpaperCellPlayer player)
        {
            Registered.Remove(player);
            if (Registered.Count == 0)
                RemoveHook();
        }

        private static void EnsureHook()
        {
            if (_hookId != IntPtr.Zero)
                return;
            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                // Thread id 0 makes the hook global; low-level hooks are called back on the
                // installing thread, so that thread must keep pumping messages.
                _hookId = SetWindowsHookEx(WH_MOUSE_LL, Proc, GetModuleHandle(curModule.ModuleName), 0);
            }
            Logger.Log($"GlobalMouseHook installed: 0x{_hookId.ToInt64():X}");
        }

        private static void RemoveHook()
        {
            if (_hookId == IntPtr.Zero)
                return;
            UnhookWindowsHookEx(_hookId);
            _hookId = IntPtr.Zero;
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must be passed on untouched; every path, handled or not, ends in
            // CallNextHookEx, so no event is swallowed.
            if (nCode >= 0 && wParam.ToInt32() == WM_LBUTTONDOWN)
            {
                var info = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                var pos = new Point(info.pt.x, info.pt.y);
                DateTime now = DateTime.UtcNow;
                TimeSpan diff = now - _lastClickTime;

                // Example: with a 500 ms double-click time and a 4x4 box, presses at 0 ms and 300
                // ms, two pixels apart, pair up as a double click.
                bool isDoubleClick = diff.TotalMilliseconds <= SystemInformation.DoubleClickTime
                    && Math.Abs(pos.X - _lastClickPos.X) <= SystemInformation.DoubleClickSize.Width
                    && Math.Abs(pos.Y - _lastClickPos.Y) <= SystemInformation.DoubleClickSize.Height;

                if (isDoubleClick)
                {
                    // 1クリック目のタイミングを消して3連ダブルトリプルクリック対策
                    _lastClickTime = DateTime.MinValue;

                    // Clicks on an icon are left to the shell; otherwise only the first player
                    // containing the point is notified.
                    if (IsPointOverDesktop(pos) && !IsOverDesktopIcon(pos))
                    {
                        // A snapshot is iterated so a handler that registers or unregisters
                        // players cannot invalidate the enumeration.
                        foreach (WallpaperCellPlayer player in Registered.ToArray())
                        {
                            if (player.ContainsScreenPoint(pos))
                            {
                                player.NotifyDoubleClick(pos);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Example: presses at 0, 300 and 600 ms pair the first two; the reset above
                    // makes the third start a new pair rather than a second double click.
                    _lastClickTime = now;
                    _lastClickPos = pos;
                }
            }
            else if (nCode >= 0 && wParam.ToInt32() == WM_MBUTTONDOWN)
            {
                var info = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                var pos = new Point(info.pt.x, info.pt.y);

                if (IsPointOverDesktop(pos) && !IsOverDesktopIcon(pos))
                {
                    foreach (WallpaperCellPlayer player in Registered.ToArray())
                    {
                        if (player.ContainsScreenPoint(pos))
                        {
                            player.NotifyMiddleClick(pos);
                            break;
                        }
                    }
                }
            }
            else if (nCode >= 0 && wParam.ToInt32() == WM_MOUSEMOVE)
            {
                var info = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                var pos = new Point(info.pt.x, info.pt.y);

                // Moves skip the icon test, so hovering over an icon still counts as over the
                // player beneath it; a change of owner, including to none, sends leave to the old
                // owner before the new one gets the move.
                WallpaperCellPlayer over = null;
                if (IsPointOverDesktop(pos))
                {
                    foreach (WallpaperCellPlayer player in Registered.ToArray())
                    {
                        if (player.ContainsScreenPoint(pos)) { over = player; break; }
                    }
                }
                if (over != _hoverOwner)
                {
                    _hoverOwner?.NotifyMouseLeave();
                    _hoverOwner = over;
                }
                over?.NotifyMouseMove(pos);
            }

            return CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// 指定座標にあるウィンドウがデスクトップ背景（Progman / WorkerW）かどうか判定する。
        /// </summary>
        private static bool IsPointOverDesktop(Point pos)
        {
            IntPtr hwnd = Win32.WindowFromPoint(new Win32.POINT { X = pos.X, Y = pos.Y });
            if (hwnd == IntPtr.Zero)
                return false;

            // The root ancestor's class decides, so any child of Progman or WorkerW also counts as
            // desktop.
            IntPtr root = Win32.GetAncestor(hwnd, Win32.GA_ROOT);
            if (root == IntPtr.Zero)
                root = hwnd;

            var sb = new StringBuilder(64);
            Win32.GetClassName(root, sb, sb.Capacity);
            string cls = sb.ToString();
            return cls == "Progman" || cls == "WorkerW";
        }

        /// <summary>
        /// デスクトップの ListView にヒットテストを問い合わせ、指定座標がアイコン上かどうか判定する。
        /// ListViewハンドルが取れていない場合は false。
        /// </summary>
        private static bool IsOverDesktopIcon(Point pos)
        {
            IntPtr listView = _desktopListView;
            if (listView == IntPtr.Zero)
                return false;

            Win32.POINT clientPt = new Win32.POINT { X = pos.X, Y = pos.Y };
            if (!Win32.ScreenToClient(listView, ref clientPt))
                return false;

            // LVM_HITTEST passes a pointer the ListView reads and writes in its own process, so
            // the structure is allocated, written, sent and read back in that process's memory.
            uint pid;
            Win32.GetWindowThreadProcessId(listView, out pid);
            IntPtr hProc = Win32.OpenProcess(Win32.PROCESS_VM_OPERATION | Win32.PROCESS_VM_READ | Win32.PROCESS_VM_WRITE, false, pid);
            // Any failure along the way returns false, which lets the click through to the
            // players.
            if (hProc == IntPtr.Zero)
                return false;

            try
            {
                int size = Marshal.SizeOf(typeof(Win32.LVHITTESTINFO));
                IntPtr remote = Win32.VirtualAllocEx(hProc, IntPtr.Zero, (UIntPtr)size, MEM_COMMIT_RESERVE, Win32.PAGE_READWRITE);
                if (remote == IntPtr.Zero)
                    return false;
                try
                {
                    Win32.LVHITTESTINFO info = new Win32.LVHITTESTINFO { pt = clientPt };
                    if (!Win32.WriteProcessMemory(hProc, remote, ref info, size, out _))
                        return false;
                    Win32.SendMessage(listView, LVM_HITTEST, IntPtr.Zero, remote);
                    Win32.LVHITTESTINFO result;
                    if (!Win32.ReadProcessMemory(hProc, remote, out result, size, out _))
                        return false;
                    // Only hits on an item's icon, label or state icon count; empty space in the
                    // view does not.
                    const uint anyHit = Win32.LVHT_ONITEMICON | Win32.LVHT_ONITEMLABEL | Win32.LVHT_ONITEMSTATEICON;
                    return (result.flags & anyHit) != 0;
                }
                finally { Win32.VirtualFreeEx(hProc, remote, UIntPtr.Zero, Win32.MEM_RELEASE); }
            }
            finally { Win32.CloseHandle(hProc); }
        }
    }
}
