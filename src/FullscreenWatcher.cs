/*
 * Once a second, checks whether the foreground window covers a whole monitor, pausing the
 * wallpaper window on that monitor and resuming the others. The window list and the on/off switch
 * come from the two delegates and are read fresh on each tick. When the switch is off or no window
 * is in front, every wallpaper window is resumed, and a foreground desktop or taskbar window never
 * pauses any.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Threading;

namespace DesktopMediaPlayer
{
    // アクティブなウィンドウが画面全体を覆っているか（フルスクリーン/ボーダレス最大化）を
    // 1 秒ごとに監視して、影響を受けるモニターの壁紙ウィンドウを自動で一時停止する。
    internal sealed class FullscreenWatcher
    {
        private readonly DispatcherTimer _timer;
        private readonly Func<IEnumerable<WallpaperForm>> _windowsProvider;
        private readonly Func<bool> _enabledProvider;

        public FullscreenWatcher(Func<IEnumerable<WallpaperForm>> windowsProvider, Func<bool> enabledProvider)
        {
            _windowsProvider = windowsProvider;
            _enabledProvider = enabledProvider;
            // DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so Tick
            // runs on that thread.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
        }

        private void Tick()
        {
            var windows = _windowsProvider().ToList();
            if (windows.Count == 0) return;

            if (!_enabledProvider())
            {
                foreach (var w in windows) w.Resume();
                return;
            }

            IntPtr fg = Win32.GetForegroundWindow();
            if (fg == IntPtr.Zero)
            {
                foreach (var w in windows) w.Resume();
                return;
            }

            // デスクトップ自身（Progman/WorkerW）が前面にあるとき
            var className = new StringBuilder(256);
            Win32.GetClassName(fg, className, className.Capacity);
            string cls = className.ToString();
            bool fgIsDesktop = cls == "Progman" || cls == "WorkerW" || cls.StartsWith("Shell_TrayWnd");

            Win32.GetWindowRect(fg, out Win32.RECT rect);
            var fgRect = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);

            foreach (var w in windows)
            {
                // Wallpaper windows are matched to monitors by device name, and one whose monitor
                // is missing is resumed.
                var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == w.DeviceName);
                if (screen == null) { w.Resume(); continue; }

                bool cover = !fgIsDesktop && CoversFullscreen(fgRect, screen.Bounds);
                if (cover) w.Pause(); else w.Resume();
            }
        }

        // 誤差 2px までを「全画面」として扱う（枠線や DPI 差などを吸収）
        private static bool CoversFullscreen(Rectangle fg, Rectangle screen)
        {
            // For example, on a 1920×1080 monitor at (0,0), a window at (-1,-1) sized 1922×1082
            // counts as covering, but one only 1040 high does not.
            return fg.Width >= screen.Width - 2
                && fg.Height >= screen.Height - 2
                && Math.Abs(fg.X - screen.X) <= 2
                && Math.Abs(fg.Y - screen.Y) <= 2;
        }
    }
}
