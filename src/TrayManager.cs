/*
 * Owns the process lifetime from the tray icon. At startup it creates one wallpaper window per
 * screen and loads that screen's saved wallpaper. It also starts a fullscreen watcher that reads
 * the window list and the pause setting through lambdas, so it always sees their current values.
 * The tray menu opens the settings window, shows license status and exits. The settings window
 * calls back into ApplyOne for each change, and live playback changes are saved through
 * PersistLiveChange.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WpfApp = System.Windows.Application;

namespace DesktopMediaPlayer
{
    // タスクトレイアイコンと、プロセス全体のライフサイクル管理。
    internal sealed class TrayManager
    {
        private readonly NotifyIcon _trayIcon;
        private readonly List<WallpaperForm> _windows = new List<WallpaperForm>();
        private readonly AppSettings _settings;
        private readonly FullscreenWatcher _watcher;

        public TrayManager(AppSettings settings)
        {
            _settings = settings;

            // 全モニターに 1 ウィンドウずつ作って、保存済みの設定の通り壁紙を流す。
            foreach (Screen screen in Screen.AllScreens)
            {
                var win = new WallpaperForm(screen);
                win.AttachToDesktop();
                _windows.Add(win);
                // Windows are matched to saved settings by device name. A screen with no saved
                // entry gets a window that shows nothing until it is set from the settings window.
                MonitorWallpaper wallpaper = _settings.GetFor(screen.DeviceName);
                if (wallpaper != null)
                    win.LoadWallpaper(wallpaper, () => PersistLiveChange(wallpaper), () => _settings.WeatherPostalCode);
            }

            // フルスクリーンアプリ起動中の一時停止を監視する
            _watcher = new FullscreenWatcher(() => _windows, () => _settings.PauseOnFullscreen);

            _trayIcon = new NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Visible = true,
                Text = "デスクトップメディア"
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add("壁紙を設定...", null, (s, e) => OpenSettings());
            menu.Items.Add(new ToolStripSeparator());

            // ライセンス認証メニュー。試用中は残り日数を、認証済みなら「認証済み」を表示する
            var licenseDataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopMediaPlayer");
            var miLicense = new ToolStripMenuItem("ライセンス認証...");
            miLicense.Click += (s, e) => LicenseForm.ShowActivation(licenseDataDir, false);
            menu.Items.Add(miLicense);
            // メニューを開くたびに表示を即時更新する
            menu.Opening += (s, e) =>
                miLicense.Text = LicenseManager.IsUnlocked(licenseDataDir)
                    ? "ライセンス認証済み"
                    : $"試用期間: 残り{LicenseManager.DaysRemaining(licenseDataDir)}日（認証...）";
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終了", null, (s, e) => Shutdown());
            _trayIcon.ContextMenuStrip = menu;
            // Double-clicking the icon does the same as the first menu item.
            _trayIcon.DoubleClick += (s, e) => OpenSettings();
        }

        public void OpenSettings()
        {
            var settingsWindow = new SettingsWindow(_settings, ApplyOne)
            {
                // 壁紙一覧ウィンドウが他の通常ウィンドウの背面に回るのを防ぐため、常に最前面扱いにする
                Topmost = true
            };
            // Blocks until the settings window closes. ApplyOne is handed to it as its callback.
            settingsWindow.ShowDialog();
        }

        // 一覧から選んだ壁紙を、対応する 1 モニター分だけ反映する。未設定なら黒のままにする。
        private void ApplyOne(MonitorWallpaper wallpaper)
        {
            // A wallpaper whose device name matches no open window, for example after a monitor is
            // removed, is ignored.
            WallpaperForm win = _windows.FirstOrDefault(w => w.DeviceName == wallpaper.DeviceName);
            if (win == null) return;

            // 表示中のセルにソースが 1 つも設定されていなければ、表示を消す
            int mode = wallpaper.SplitMode <= 0 ? 1 : wallpaper.SplitMode;
            // Split mode 1 gives 1 cell, 2 or 3 gives 2, and 4 gives 4, while 0 or less is treated
            // as 1. Take tolerates lists shorter than this count.
            int cellCount = (mode == 4 ? 2 : 1) * (mode == 1 ? 1 : 2);
            // Widget types count as configured even without a source, but media cells need a
            // non-empty Source.
            bool anyConfigured = wallpaper.Cells.Take(cellCount).Any(c =>
                c.Type == WallpaperType.SystemInfo || c.Type == WallpaperType.Weather ||
                c.Type == WallpaperType.Flyer || c.Type == WallpaperType.Ime ||
                c.Type == WallpaperType.Calendar || c.Type == WallpaperType.Memo ||
                !string.IsNullOrEmpty(c.Source));
            if (!anyConfigured)
            {
                win.Clear();
                return;
            }

            win.LoadWallpaper(wallpaper, () => PersistLiveChange(wallpaper), () => _settings.WeatherPostalCode);
        }

        // 現在の再生状態を、その時点の分割モードの保存枠に書き込む
        private void PersistLiveChange(MonitorWallpaper wallpaper)
        {
            // The current cells are stored under the raw SplitMode key, so switching modes later
            // can restore this layout, and then the whole settings object is written.
            wallpaper.CellsBySplitMode[wallpaper.SplitMode] = wallpaper.Cells;
            _settings.SetFor(wallpaper);
            _settings.Save();
        }

        public void Shutdown()
        {
            // The icon is hidden before disposal so it does not linger in the tray, then each
            // window stops its wallpaper before the WPF application exits.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            foreach (WallpaperForm win in _windows)
                win.CloseWallpaper();
            WpfApp.Current.Shutdown();
        }
    }
}
