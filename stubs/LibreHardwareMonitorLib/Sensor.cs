// Stand-in for the LibreHardwareMonitorLib package for Linux builds; reads /proc and /sys.
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType)
        {
            Name = name;
            SensorType = sensorType;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
    }

    internal static class SysFile
    {
        // Whole file text, or null when it is missing or unreadable.
        public static string Read(string path)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) { return null; }
            catch (System.UnauthorizedAccessException) { return null; }
        }
    }
}
