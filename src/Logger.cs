/*
 * Appends time-stamped lines to log.txt under the roaming application data folder and creates the
 * folder on each call. A lock serializes writers within this process, and any error is swallowed.
 */
using System;
using System.IO;

namespace DesktopMediaPlayer
{
    internal static class Logger
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DesktopMediaPlayer", "log.txt");

        private static readonly object _lock = new object();

        public static void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    // The stamp is time of day only, for example "[14:03:27.045] message".
                    File.AppendAllText(LogPath, string.Format("[{0:HH:mm:ss.fff}] {1}{2}",
                        DateTime.Now, message, Environment.NewLine));
                }
            }
            catch { }
        }
    }
}
