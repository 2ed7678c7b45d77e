/*
 * Xunit tests of AppSettings. A Save then Load round trip keeps the postal code, the fullscreen
 * flag and one monitor's split mode, cells and per-split-mode cells. A settings.json that does not
 * parse loads as defaults, and SetFor keeps one entry per DeviceName. All three tests use the same
 * settings.json under TestFolders.DataDir, inside the temporary root that is created once per
 * process.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DesktopMediaPlayer.Tests
{
    public class AppSettingsTests
    {
        static string SettingsFile => Path.Combine(TestFolders.DataDir, "settings.json");

        /// <summary>
        /// Init is empty. Calling it only forces the TestFolders static constructor to run, so the
        /// XDG variables point at the temporary root before AppSettings is first used.
        /// </summary>
        public AppSettingsTests() => TestFolders.Init();

        [Fact]
        public void SaveThenLoadKeepsMonitorsCellsAndPostalCode()
        {
            var settings = new AppSettings { WeatherPostalCode = "1000001", PauseOnFullscreen = false };
            var left = new WallpaperCell { Type = WallpaperType.Video, Source = "/videos/a.mp4", Muted = false, Volume = 0.25 };
            settings.SetFor(new MonitorWallpaper
            {
                DeviceName = "DISPLAY1",
                SplitMode = 2,
                Cells = { left, new WallpaperCell { Type = WallpaperType.Weather } },
                CellsBySplitMode = { [1] = new List<WallpaperCell> { new WallpaperCell { Type = WallpaperType.Memo } } }
            });
            settings.Save();

            AppSettings loaded = AppSettings.Load();
            Assert.Equal("1000001", loaded.WeatherPostalCode);
            Assert.False(loaded.PauseOnFullscreen);
            MonitorWallpaper monitor = loaded.GetFor("DISPLAY1");
            Assert.Equal(2, monitor.SplitMode);
            Assert.Equal(new List<WallpaperType> { WallpaperType.Video, WallpaperType.Weather }, monitor.Cells.ConvertAll(c => c.Type));
            Assert.Equal(("/videos/a.mp4", false, 0.25), (monitor.Cells[0].Source, monitor.Cells[0].Muted, monitor.Cells[0].Volume));
            Assert.Equal(WallpaperType.Memo, Assert.Single(monitor.CellsBySplitMode[1]).Type);
        }

        [Fact]
        public void BrokenFileGivesDefaults()
        {
            Directory.CreateDirectory(TestFolders.DataDir);
            // The JSON breaks off inside the Monitors array, so it cannot be parsed.
            File.WriteAllText(SettingsFile, "{ \"Monitors\": [ broken");
            AppSettings loaded = AppSettings.Load();
            Assert.Empty(loaded.Monitors);
            Assert.True(loaded.PauseOnFullscreen);
            Assert.Equal("", loaded.WeatherPostalCode);
        }

        [Fact]
        public void SetForReplacesTheSameMonitor()
        {
            var settings = new AppSettings();
            settings.SetFor(new MonitorWallpaper { DeviceName = "A", SplitMode = 1 });
            settings.SetFor(new MonitorWallpaper { DeviceName = "B", SplitMode = 2 });
            settings.SetFor(new MonitorWallpaper { DeviceName = "A", SplitMode = 4 });
            // A replaces its earlier entry and now comes after B, so a replaced monitor moves to
            // the end of Monitors instead of keeping its place.
            Assert.Equal(new[] { "B", "A" }, settings.Monitors.ConvertAll(m => m.DeviceName));
            Assert.Equal(4, settings.GetFor("A").SplitMode);
            Assert.Null(settings.GetFor("C"));
        }
    }
}
