using System;
using System.Runtime.InteropServices;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// Attaches a window to the desktop: sends 0x052C to Progman, enumerates
    /// top-level windows to find the one that contains SHELLDLL_DefView and the
    /// WorkerW that follows it, then parents our hwnd to Progman on the raised layout and to
    /// that WorkerW otherwise.
    /// </summary>
    internal static class WorkerWAttacher
    {
        /// <summary>
        /// Filled by Discover and passed to Attach and EnsureWorkerWZOrder; any handle left as
        /// IntPtr.Zero means that window was not found.
        /// </summary>
        public sealed class DesktopInfo
        {
            public IntPtr Progman;
            public IntPtr WorkerW;
            public IntPtr ShellDllDefView;
            public bool IsRaisedDesktopWithLayeredShellView;
        }

        public static DesktopInfo Discover()
        {
            var info = new DesktopInfo();
            info.Progman = Win32.FindWindow("Progman", null);

            // Detect "raised desktop" (Windows 11 24H2 style)
            var progmanExStyle = Win32.GetWindowLongPtr(info.Progman, -20);   // GWL_EXSTYLE
            info.IsRaisedDesktopWithLayeredShellView =
                (progmanExStyle.ToInt64() & 0x00200000) != 0;   // WS_EX_NOREDIRECTIONBITMAP
            Logger.Log($"Progman=0x{info.Progman.ToInt64():X} isRaisedDesktopWithLayeredShellView={info.IsRaisedDesktopWithLayeredShellView}");

            // Ask Shell to create a WorkerW as a sibling of the SHELLDLL_DefView parent
            Win32.SendMessageTimeout(
                info.Progman, 0x052C,
                new IntPtr(0xD), new IntPtr(0x1), 0, 1000, out _);

            // The callback never stops early, so if several top-level windows hold
            // SHELLDLL_DefView, the last one enumerated wins.
            Win32.EnumWindows(delegate (IntPtr topHandle, IntPtr _)
            {
                var shellView = Win32.FindWindowEx(topHandle, IntPtr.Zero, "SHELLDLL_DefView", null);
                if (shellView != IntPtr.Zero)
                {
                    // Searches top-level windows after topHandle, so this is the WorkerW that
                    // follows the icon host in z-order.
                    info.WorkerW = Win32.FindWindowEx(IntPtr.Zero, topHandle, "WorkerW", null);
                    info.ShellDllDefView = shellView;
                }
                return true;
            }, IntPtr.Zero);

            // On the raised layout the WorkerW is a child of Progman, so this overrides any
            // top-level WorkerW found above.
            if (info.IsRaisedDesktopWithLayeredShellView)
            {
                info.WorkerW = Win32.FindWindowEx(info.Progman, IntPtr.Zero, "WorkerW", null);
            }

            // If no top-level window hosts the icon view, it is looked for directly under Progman.
            if (info.ShellDllDefView == IntPtr.Zero)
            {
                info.ShellDllDefView = Win32.FindWindowEx(info.Progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            }

            Logger.Log($"workerW=0x{info.WorkerW.ToInt64():X} shellDllDefView=0x{info.ShellDllDefView.ToInt64():X}");
            return info;
        }

        /// <summary>
        /// Apply the style changes and SetParent, then fix up the Z-order.
        /// </summary>
        public static void Attach(DesktopInfo info, IntPtr hwnd)
        {
            // Step 1: make it a child window
            var style = Win32.GetWindowLongPtr(hwnd, -16).ToInt64();   // GWL_STYLE
            // A window with WS_POPUP set cannot take WS_CHILD, so the popup bit is cleared before
            // SetParent.
            style = (style & ~0x80000000L) | 0x40000000L; // not WS_POPUP; WS_CHILD
            Win32.SetWindowLongPtr(hwnd, -16, new IntPtr(style));

            if (info.IsRaisedDesktopWithLayeredShellView)
            {
                var extStyle = Win32.GetWindowLongPtr(hwnd, -20).ToInt64();   // GWL_EXSTYLE
                extStyle |= 0x00080000;   // WS_EX_LAYERED
                Win32.SetWindowLongPtr(hwnd, -20, new IntPtr(extStyle));
                // With alpha 255 the layered window stays fully opaque; only the extended style
                // changes.
                Win32.SetLayeredWindowAttributes(hwnd, 0, 255, 0x2);   // LWA_ALPHA
            }

            // Step 2: parent our window into Progman on the raised layout; otherwise the WorkerW
            // found behind the icons covers Progman, so our window goes into that WorkerW.
            Win32.SetParent(hwnd, info.IsRaisedDesktopWithLayeredShellView ? info.Progman : info.WorkerW);

            // Step 3: pin Z-order right after parenting
            if (info.IsRaisedDesktopWithLayeredShellView)
            {
                // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_FRAMECHANGED
                Win32.SetWindowPos(hwnd, info.ShellDllDefView, 0, 0, 0, 0, 0x0033);
                // Our window is placed just below the icon view first, then WorkerW is checked so
                // it stays beneath both.
                EnsureWorkerWZOrder(info);
            }

            Logger.Log($"WorkerWAttacher.Attach: hwnd=0x{hwnd.ToInt64():X} newStyle=0x{style:X}");
        }

        public static void EnsureWorkerWZOrder(DesktopInfo info)
        {
            if (!info.IsRaisedDesktopWithLayeredShellView || info.WorkerW == IntPtr.Zero) return;

            IntPtr lastChild = IntPtr.Zero;
            // EnumChildWindows visits children top to bottom, so the last handle seen is the
            // bottom-most child.
            Win32.EnumChildWindows(info.Progman, delegate (IntPtr h, IntPtr _) { lastChild = h; return true; }, IntPtr.Zero);
            // Does nothing once WorkerW is already last, so repeated calls are harmless.
            if (lastChild != info.WorkerW)
            {
                Logger.Log("Unexpected WorkerW z-order; pushing to bottom.");
                // HWND_BOTTOM; SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
                Win32.SetWindowPos(info.WorkerW, new IntPtr(1), 0, 0, 0, 0, 0x0013);
            }
        }
    }
}
