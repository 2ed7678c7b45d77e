// Stand-in for the LibreHardwareMonitorLib package for Linux builds; reads /proc and /sys.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class NetworkHardware : IHardware
    {
        private readonly Sensor _upload = new Sensor("Upload Speed", SensorType.Throughput);
        private readonly Sensor _download = new Sensor("Download Speed", SensorType.Throughput);
        private readonly Stopwatch _clock = new Stopwatch();
        private ulong _lastRx, _lastTx;

        private NetworkHardware(string name)
        {
            Name = name;
            // Only the two throughput sensors; LibreHardwareMonitor's network hardware also
            // reports data totals and utilization.
            Sensors = new ISensor[] { _upload, _download };
        }

        public HardwareType HardwareType => HardwareType.Network;
        public string Name { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        // One hardware per interface in /proc/net/dev except "lo".
        public static IEnumerable<IHardware> FindAll()
        {
            var list = new List<IHardware>();
            foreach (var name in ReadCounters().Keys)
                if (name != "lo") list.Add(new NetworkHardware(name));
            return list;
        }

        // Bytes per second between this Update and the previous one; null until there are two.
        public void Update()
        {
            if (!ReadCounters().TryGetValue(Name, out var now))
            {
                _upload.Value = _download.Value = null;
                _clock.Reset();
                return;
            }
            double seconds = _clock.Elapsed.TotalSeconds;
            if (_clock.IsRunning && seconds > 0 && now[0] >= _lastRx && now[1] >= _lastTx)
            {
                _download.Value = (float)((now[0] - _lastRx) / seconds);
                _upload.Value = (float)((now[1] - _lastTx) / seconds);
            }
            else
            {
                _upload.Value = _download.Value = null;
            }
            _lastRx = now[0];
            _lastTx = now[1];
            _clock.Restart();
        }

        // interface -> { rx bytes, tx bytes } from /proc/net/dev.
        private static Dictionary<string, ulong[]> ReadCounters()
        {
            var result = new Dictionary<string, ulong[]>();
            string text = SysFile.Read("/proc/net/dev");
            if (text == null) return result;
            foreach (var line in text.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var fields = line.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 9) continue;
                if (!ulong.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var rx) ||
                    !ulong.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out var tx))
                    continue;
                result[line.Substring(0, colon).Trim()] = new[] { rx, tx };
            }
            return result;
        }
    }
}
