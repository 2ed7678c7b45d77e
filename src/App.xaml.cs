/*
 * Starts the tray-resident player. A named mutex limits it to one running process, and unhandled
 * WPF and WinForms exceptions are logged instead of ending the app. License activation must
 * succeed before LibVLC is initialized and settings are loaded into the TrayManager. On first run
 * (no monitors saved) it registers a per-user autostart entry through AutostartHelper. That
 * entry's command line carries --autostart, which OnStartup reads to skip opening the settings
 * window.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Windows;

namespace DesktopMediaPlayer;

public partial class App : Application
{
    private TrayManager? _trayManager;
    private static Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // If another process already owns the named mutex, createdNew is false and this instance
        // exits; the static field keeps the mutex referenced while the process runs.
        _singleInstanceMutex = new Mutex(true, "DesktopMediaPlayer_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            Logger.Log("Another instance is already running -- exiting.");
            Shutdown();
            return;
        }

        // The app has no main window, so the default mode would end it when its last window
        // closed; now it runs until Shutdown is called.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        DispatcherUnhandledException += (s, ex) =>
        {
            Logger.Log($"UNHANDLED: {ex.Exception}");
            // Marking the exception handled keeps the dispatcher running after it is logged.
            ex.Handled = true;
        };
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (s, ex) =>
            Logger.Log($"UNHANDLED (WinForms): {ex.Exception}");

        Logger.Log("=== App start ===");

        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopMediaPlayer");
        try { Directory.CreateDirectory(dataDir); } catch { }
        // If activation is declined or fails, startup ends before any media or tray setup.
        if (LicenseManager.NeedsActivation(dataDir))
        {
            if (!LicenseForm.ShowActivation(dataDir, true))
            {
                Shutdown();
                return;
            }
        }

        LibVLCSharp.Shared.Core.Initialize();

        AppSettings settings = AppSettings.Load();
        _trayManager = new TrayManager(settings);

        // モニタ未設定（初回起動）の場合のみ設定ウィンドウを表示する。
        // --autostart 引数付き起動（スタートアップ経由）では表示しない。
        bool startedFromAutostart = e.Args.Contains("--autostart");

        if (settings.Monitors.Count == 0)
        {
            // 初回起動時はスタートアップ登録を有効にする
            AutostartHelper.SetEnabled(true);
            if (!startedFromAutostart)
                _trayManager.OpenSettings();
        }
    }
}

static class AutostartHelper
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "DesktopMediaPlayer";

    public static bool IsEnabled()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false);
        return key?.GetValue(ValueName) != null;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                        ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!;
            // The exe path is quoted so a path with spaces stays one argument, and --autostart is
            // the flag App.OnStartup checks.
            key.SetValue(ValueName, $"\"{exe}\" --autostart");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
