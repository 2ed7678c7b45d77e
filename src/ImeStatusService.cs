/*
 * Reads the IME state of the focused window in the foreground application and reduces it to one of
 * five mode strings. It returns "A" whenever no IME window is found or the IME is closed, and the
 * last known mode while the app itself is in front.
 */
using System;
using System.Runtime.InteropServices;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// フォアグラウンドウィンドウの本物のIMEモードを "全" / "A" / "あ" / "カ" / "ｶﾅ" で返す。
    /// </summary>
    internal static class ImeStatusService
    {
        private const uint WM_IME_CONTROL = 0x0283;
        private const int IME_CMODE_NATIVE = 0x1;
        private const int IME_CMODE_KATAKANA = 0x2;
        private const int IME_CMODE_FULLSHAPE = 0x8;

        /// <param name="ownHwnd">アプリ自身のメインウィンドウHWND。前面がこのウィンドウのときは判定せず lastMode を返す。</param>
        /// <param name="lastMode">直近に取得できた実モード。クリックで一瞬自ウィンドウに前面が移ったときに誤って上書きしてしまうのを防ぐため、self-hwndの時はこれを返す。</param>
        public static string GetMode(IntPtr ownHwnd, string lastMode)
        {
            IntPtr hwnd = Win32.GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
                return "A";

            // 前面が自アプリのとき: 自ウィンドウのIME状態は判定に使わず、最後に確認した実モードを維持する。
            if (hwnd == ownHwnd)
            {
                if (!string.IsNullOrEmpty(lastMode))
                    return lastMode;

                return "A";
            }

            // Other fields of the struct start at zero, so if GetGUIThreadInfo fails the fallback
            // below lands on the foreground window itself.
            uint tid = Win32.GetWindowThreadProcessId(hwnd, out _);
            var threadInfo = new Win32.GUITHREADINFO { cbSize = (uint)Marshal.SizeOf(typeof(Win32.GUITHREADINFO)) };
            Win32.GetGUIThreadInfo(tid, ref threadInfo);

            IntPtr targetHwnd = threadInfo.hwndFocus != IntPtr.Zero ? threadInfo.hwndFocus
                : threadInfo.hwndActive != IntPtr.Zero ? threadInfo.hwndActive
                : hwnd;

            IntPtr imeWnd = Win32.ImmGetDefaultIMEWnd(targetHwnd);
            if (imeWnd == IntPtr.Zero && targetHwnd != hwnd)
                imeWnd = Win32.ImmGetDefaultIMEWnd(hwnd);

            if (imeWnd == IntPtr.Zero)
                return "A";

            // WM_IME_CONTROL sent to the default IME window reports on its thread's input context;
            // a zero open status means the IME is off, shown as A.
            IntPtr openStatus = Win32.SendMessage(imeWnd, WM_IME_CONTROL, Win32.IMC_GETOPENSTATUS, IntPtr.Zero);
            if (openStatus == IntPtr.Zero)
                return "A";

            // Example: conversion mode 0x9 (native, full shape) gives あ because katakana is clear;
            // 0xB gives カ, 0x3 gives ｶﾅ, 0x8 gives 全 and 0 gives A.
            int conv = Win32.SendMessage(imeWnd, WM_IME_CONTROL, Win32.IMC_GETCONVERSIONMODE, IntPtr.Zero).ToInt32();
            bool native = (conv & IME_CMODE_NATIVE) != 0;
            bool katakana = (conv & IME_CMODE_KATAKANA) != 0;
            bool fullshape = (conv & IME_CMODE_FULLSHAPE) != 0;

            if (native && !katakana) return "あ";
            if (native && katakana && fullshape) return "カ";
            if (native && katakana && !fullshape) return "ｶﾅ";
            if (!native && fullshape) return "全";
            return "A";
        }
    }
}
