using System;
using System.IO;

namespace DesktopMediaPlayer.Tests
{
    /// <summary>
    /// Points the user folders (ApplicationData, LocalApplicationData under Mono) at a fresh
    /// temporary folder before any store reads its path.
    /// </summary>
    static class TestFolders
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dmp-tests-" + Guid.NewGuid().ToString("N"));

        static TestFolders()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            LibVLCSharp.Shared.Core.Initialize();
        }

        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopMediaPlayer");

        public static void Init() { }
    }
}
