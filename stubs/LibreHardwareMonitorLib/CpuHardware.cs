// Stand-in for the LibreHardwareMonitorLib package for Linux builds; reads /proc and /sys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class CpuHardware : IHardware
    {
        private readonly Sensor _clock;
        private readonly Sensor _total = new Sensor("CPU Total", SensorType.Load);
        // Keyed by the /proc/stat label ("cpu", "cpu0", ...).
        private readonly Dictionary<string, Sensor> _loads = new Dictionary<string, Sensor>();
        // Last (busy, total) jiffies per label; starts at zero, so the first Update is since boot.
        private readonly Dictionary<string, ulong[]> _last = new Dictionary<string, ulong[]>();
        private readonly List<KeyValuePair<string, Sensor>> _temps = new List<KeyValuePair<string, Sensor>>();

        public CpuHardware()
        {
            var sensors = new List<ISensor>();
            string cpuinfo = SysFile.Read("/proc/cpuinfo");
            Name = CpuInfoValue(cpuinfo, "model name") ?? "CPU";
            if (CpuInfoValue(cpuinfo, "cpu MHz") != null)
            {
                // One whole-CPU clock read from the first cpu MHz line, whereas
                // LibreHardwareMonitor gives a clock sensor per core.
                _clock = new Sensor("CPU Clock", SensorType.Clock);
                sensors.Add(_clock);
            }

            _loads["cpu"] = _total;
            sensors.Add(_total);
            foreach (var label in ReadStat().Keys)
            {
                if (label == "cpu") continue;
                int n = int.Parse(label.Substring(3), CultureInfo.InvariantCulture);
                var core = new Sensor("CPU Core #" + (n + 1).ToString(CultureInfo.InvariantCulture), SensorType.Load);
                _loads[label] = core;
                sensors.Add(core);
            }

            bool havePackage = false;
            // Every thermal zone becomes a temperature sensor of this CPU, whatever device it
            // measures, and only the first whose type mentions pkg, cpu or x86 is renamed CPU
            // Package; LibreHardwareMonitor's CPU reports only temperatures read from the
            // processor itself.
            foreach (var zone in ThermalZones())
            {
                string type = (SysFile.Read(Path.Combine(zone, "type")) ?? Path.GetFileName(zone)).Trim();
                string lower = type.ToLowerInvariant();
                string name = type;
                if (!havePackage && (lower.Contains("pkg") || lower.Contains("cpu") || lower.Contains("x86")))
                {
                    name = "CPU Package";
                    havePackage = true;
                }
                var sensor = new Sensor(name, SensorType.Temperature);
                _temps.Add(new KeyValuePair<string, Sensor>(Path.Combine(zone, "temp"), sensor));
                sensors.Add(sensor);
            }

            Sensors = sensors.ToArray();
        }

        public HardwareType HardwareType => HardwareType.Cpu;
        public string Name { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        public void Update()
        {
            if (_clock != null)
                _clock.Value = ParseFloat(CpuInfoValue(SysFile.Read("/proc/cpuinfo"), "cpu MHz"));

            var stat = ReadStat();
            foreach (var entry in _loads)
            {
                if (!stat.TryGetValue(entry.Key, out var now))
                {
                    entry.Value.Value = null;
                    continue;
                }
                _last.TryGetValue(entry.Key, out var before);
                if (before == null || now[1] < before[1]) before = new ulong[2];
                long busy = (long)now[0] - (long)before[0];
                long total = (long)now[1] - (long)before[1];
                _last[entry.Key] = now;
                if (total > 0)
                    entry.Value.Value = Math.Min(100f, Math.Max(0f, 100f * busy / total));
            }

            foreach (var temp in _temps)
            {
                float? milli = ParseFloat(SysFile.Read(temp.Key));
                temp.Value.Value = milli / 1000f;
            }
        }

        // First "key : value" in /proc/cpuinfo text, or null.
        private static string CpuInfoValue(string cpuinfo, string key)
        {
            if (cpuinfo == null) return null;
            foreach (var line in cpuinfo.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim() == key)
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private static float? ParseFloat(string text)
        {
            if (text != null && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
            return null;
        }

        // label -> { busy, total } jiffies from the "cpu"/"cpuN" lines of /proc/stat.
        // Total is user..steal (guest time is already counted in user); busy = total - idle - iowait.
        private static Dictionary<string, ulong[]> ReadStat()
        {
            var result = new Dictionary<string, ulong[]>();
            string stat = SysFile.Read("/proc/stat");
            if (stat == null) return result;
            foreach (var line in stat.Split('\n'))
            {
                if (!line.StartsWith("cpu", StringComparison.Ordinal)) continue;
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 5) continue;
                if (parts[0] != "cpu" && !int.TryParse(parts[0].Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    continue;
                ulong total = 0, idle = 0;
                for (int i = 1; i < parts.Length && i <= 8; i++)
                {
                    ulong.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var j);
                    total += j;
                    if (i == 4 || i == 5) idle += j;
                }
                result[parts[0]] = new[] { total - idle, total };
            }
            return result;
        }

        private static IEnumerable<string> ThermalZones()
        {
            try
            {
                var zones = Directory.GetDirectories("/sys/class/thermal", "thermal_zone*");
                Array.Sort(zones, (a, b) => ZoneNumber(a).CompareTo(ZoneNumber(b)));
                return zones;
            }
            catch (IOException) { return new string[0]; }
            catch (UnauthorizedAccessException) { return new string[0]; }
        }

        private static int ZoneNumber(string path)
        {
            int.TryParse(Path.GetFileName(path).Substring("thermal_zone".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n);
            return n;
        }
    }
}
