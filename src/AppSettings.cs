using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// A wallpaper source for one cell in a monitor's grid.
    /// Each cell has its own mute/volume state.
    /// </summary>
    public sealed class WallpaperCell
    {
        public WallpaperType Type { get; set; }
        public string? Source { get; set; }
        /// <summary>
        /// New cells start muted at half volume.
        /// </summary>
        public bool Muted { get; set; } = true;
        public double Volume { get; set; } = 0.5;
    }

    /// <summary>
    /// Wallpaper configuration for one monitor: how it is split and the source(s).
    /// </summary>
    public sealed class MonitorWallpaper
    {
        public string DeviceName { get; set; } = null!;
        /// <summary>
        /// 1, 2 or 4; the form treats 0 or less as 1.
        /// </summary>
        public int SplitMode { get; set; } = 1;

        /// <summary>Cells for the current <see cref="SplitMode"/>.</summary>
        public List<WallpaperCell> Cells { get; set; } = new();

        /// <summary>Cells keyed by split mode (1/2/4).</summary>
        public Dictionary<int, List<WallpaperCell>> CellsBySplitMode { get; set; } = new();
    }

    public sealed class AppSettings
    {
        public List<MonitorWallpaper> Monitors { get; set; } = new();
        public bool RunAtStartup { get; set; }
        public bool PauseOnFullscreen { get; set; } = true;
        /// <summary>Japanese postal code used when a wallpaper is on weather mode. Empty = unset.</summary>
        public string WeatherPostalCode { get; set; } = "";
        /// <summary>JMA area code resolved from the postal code.</summary>
        public string WeatherAreaCode { get; set; } = "";
        /// <summary>Area name resolved from the postal code.</summary>
        public string WeatherAreaName { get; set; } = "";

        /// <summary>
        /// Per-user settings under %AppData%\DesktopMediaPlayer\settings.json.
        /// </summary>
        static string SettingsPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "DesktopMediaPlayer", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                // A missing, unreadable or null-deserializing file gives default settings; errors
                // are only logged.
                if (File.Exists(SettingsPath))
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            }
            catch (System.Exception ex)
            {
                Logger.Log("Settings load failed: " + ex.Message);
            }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                // Creates the folder on first save. A write failure is logged and otherwise
                // ignored, so the caller is not told.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (System.Exception ex)
            {
                Logger.Log("Settings save failed: " + ex.Message);
            }
        }

        public MonitorWallpaper GetFor(string deviceName)
        {
            foreach (var monitorWallpaper in Monitors)
            {
                if (monitorWallpaper.DeviceName == deviceName)
                    return monitorWallpaper;
            }
            // Returns null when no monitor matches, despite the non-nullable return type, so
            // callers must check the result.
            return null!;
        }

        public void SetFor(MonitorWallpaper wallpaper)
        {
            // Replaces any entry with the same DeviceName, keeping at most one entry per monitor;
            // the new entry goes to the end of the list.
            Monitors.RemoveAll(m => m.DeviceName == wallpaper.DeviceName);
            Monitors.Add(wallpaper);
        }
    }
}
