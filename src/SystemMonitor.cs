/*
 * Builds one reading of the machine's state per call: hardware sensors through
 * LibreHardwareMonitor, physical memory through GlobalMemoryStatusEx and disk space through
 * DriveInfo. A single Computer is opened in the constructor and reused. Each GetSnapshot first
 * refreshes every hardware node with UpdateVisitor, then copies chosen sensor values into a new
 * SystemSnapshot through CollectFrom. Each of the three sources fails on its own: an error is
 * logged and only that part of the snapshot stays empty. Dispose closes the Computer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using LibreHardwareMonitor.Hardware;

namespace DesktopMediaPlayer
{
    // システム情報ウィジェット用の計測。LibreHardwareMonitorLib（ローカルセンサーを直接読むだけ）と
    // Windows API を使う。
    internal sealed class SystemMonitor : IDisposable
    {
        private readonly Computer _computer;
        private readonly UpdateVisitor _visitor = new UpdateVisitor();

        public SystemMonitor()
        {
            // Every hardware group this class reads is switched on here, because CollectFrom only
            // sees hardware whose group was enabled before Open.
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsStorageEnabled = true,
                IsNetworkEnabled = true
            };

            // A failed Open is only logged, so the object is still built and later snapshots may
            // simply lack sensor data.
            try { _computer.Open(); }
            catch (Exception ex) { Logger.Log("SystemMonitor open failed: " + ex.Message); }
        }

        // 1 スナップショット分の値を返す。
        public SystemSnapshot GetSnapshot()
        {
            // A new snapshot is made on every call, so values such as the summed network rates
            // never carry over from an earlier call.
            var snap = new SystemSnapshot();

            try
            {
                // The visitor calls Update on every node first, so the values read below reflect
                // this call and not an earlier one.
                _computer.Accept(_visitor);
                foreach (var hw in _computer.Hardware)
                {
                    CollectFrom(hw, snap);
                    // Sub-hardware is collected only one level deep, although the visitor
                    // refreshes deeper levels as well.
                    foreach (var sub in hw.SubHardware) CollectFrom(sub, snap);
                }
            }
            catch (Exception ex) { Logger.Log("SystemMonitor snapshot failed: " + ex.Message); }

            // メモリ使用量は GlobalMemoryStatusEx で取る（LHM でも取れるが軽量な OS 呼び出しを優先）
            var memStatus = new Win32.MEMORYSTATUSEX();
            // The API requires dwLength to hold the struct size before the call, so it must be set
            // first.
            memStatus.dwLength = (uint)Marshal.SizeOf(typeof(Win32.MEMORYSTATUSEX));
            if (Win32.GlobalMemoryStatusEx(ref memStatus))
            {
                // Bytes are divided by 1024 three times to give GB, for example 17179869184 bytes
                // gives 16.
                snap.MemoryTotalGB = memStatus.ullTotalPhys / 1024.0 / 1024 / 1024;
                // Used memory is total minus available, both in GB, and dwMemoryLoad below is
                // already a whole percentage from the OS.
                snap.MemoryUsedGB = snap.MemoryTotalGB - memStatus.ullAvailPhys / 1024.0 / 1024 / 1024;
                snap.MemoryUsagePercent = memStatus.dwMemoryLoad;
            }

            // ディスク容量
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Only fixed drives that are ready are counted, so removable, network and
                    // empty optical drives are skipped.
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                    double totalGB = drive.TotalSize / 1024.0 / 1024 / 1024;
                    double freeGB = drive.TotalFreeSpace / 1024.0 / 1024 / 1024;
                    // The trailing backslash is trimmed, so "C:\" becomes "C:". A drive of 500 GB
                    // with 125 GB free gives UsedGB 375 and 75 percent, and a size of zero gives 0
                    // percent instead of a division by zero.
                    snap.Disks.Add(new DiskInfo
                    {
                        Name = drive.Name.TrimEnd('\\'),
                        TotalGB = totalGB,
                        UsedGB = totalGB - freeGB,
                        UsagePercent = totalGB > 0 ? (totalGB - freeGB) / totalGB * 100 : 0
                    });
                }
            }
            catch (Exception ex) { Logger.Log("SystemMonitor disk enum failed: " + ex.Message); }

            return snap;
        }

        /// <summary>
        /// Sorts one hardware node's sensors into the snapshot. Some fields keep the first value
        /// found, while others are overwritten by each later match, so the order of hardware and
        /// sensors decides the result.
        /// </summary>
        private static void CollectFrom(IHardware hw, SystemSnapshot snap)
        {
            bool isCpu = hw.HardwareType == HardwareType.Cpu;
            bool isGpu = hw.HardwareType == HardwareType.GpuNvidia ||
                         hw.HardwareType == HardwareType.GpuAmd ||
                         hw.HardwareType == HardwareType.GpuIntel;
            bool isMobo = hw.HardwareType == HardwareType.Motherboard ||
                          hw.HardwareType == HardwareType.SuperIO;
            bool isNetwork = hw.HardwareType == HardwareType.Network;

            // Names keep the first match, so with two GPUs the name comes from whichever is
            // enumerated first.
            if (isCpu && string.IsNullOrEmpty(snap.CpuName)) snap.CpuName = hw.Name;
            if (isGpu && string.IsNullOrEmpty(snap.GpuName)) snap.GpuName = hw.Name;
            if (isMobo && string.IsNullOrEmpty(snap.MotherboardName)) snap.MotherboardName = hw.Name;

            foreach (var s in hw.Sensors)
            {
                // Sensors without a current reading are skipped and leave the snapshot field
                // unchanged.
                if (!s.Value.HasValue) continue;
                float v = s.Value.Value;
                string name = s.Name ?? "";

                if (isCpu)
                {
                    if (s.SensorType == SensorType.Temperature)
                    {
                        // 複数コア温度があるが、最初に取れた値またはパッケージ温度を使う
                        if (!snap.CpuTempC.HasValue || name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0)
                            snap.CpuTempC = v;
                    }
                    else if (s.SensorType == SensorType.Load && name.IndexOf("Total", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The Total check comes before the Core check, so a load sensor whose name
                        // contains both words counts as total load and is not added to the core
                        // list.
                        snap.CpuLoadPercent = v;
                    }
                    else if (s.SensorType == SensorType.Load && name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 &&
                             name.IndexOf("Max", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Per-core loads are appended in sensor order. Names containing "Max" are
                        // left out so the aggregate maximum is not treated as a core.
                        snap.CpuCoreLoads.Add(v);
                    }
                    else if (s.SensorType == SensorType.Clock && !snap.CpuClockMHz.HasValue)
                    {
                        // Only the first clock sensor is kept, whichever sensor that is.
                        snap.CpuClockMHz = v;
                    }
                }
                else if (isGpu)
                {
                    // With more than one GPU, temperature keeps the first value, but load and
                    // memory values are overwritten by each later GPU.
                    if (s.SensorType == SensorType.Temperature && !snap.GpuTempC.HasValue)
                        snap.GpuTempC = v;
                    else if (s.SensorType == SensorType.Load && name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0)
                        snap.GpuLoadPercent = v;
                    else if (s.SensorType == SensorType.SmallData && name.IndexOf("Memory Used", StringComparison.OrdinalIgnoreCase) >= 0)
                        snap.GpuMemoryUsedMB = v;
                    else if (s.SensorType == SensorType.SmallData && name.IndexOf("Memory Total", StringComparison.OrdinalIgnoreCase) >= 0)
                        snap.GpuMemoryTotalMB = v;
                }
                else if (isMobo)
                {
                    // SuperIO usually appears as sub-hardware of the motherboard, and both count
                    // as motherboard, so the first temperature from either one wins.
                    if (s.SensorType == SensorType.Temperature && !snap.MotherboardTempC.HasValue)
                        snap.MotherboardTempC = v;
                }
                else if (isNetwork)
                {
                    // Throughput is divided by 1024 and summed over every network adapter, so 2048
                    // on one adapter plus 1024 on another gives 3.
                    if (s.SensorType == SensorType.Throughput && name.IndexOf("Upload", StringComparison.OrdinalIgnoreCase) >= 0)
                        snap.NetworkUploadKBs = (snap.NetworkUploadKBs ?? 0) + v / 1024f;
                    else if (s.SensorType == SensorType.Throughput && name.IndexOf("Download", StringComparison.OrdinalIgnoreCase) >= 0)
                        snap.NetworkDownloadKBs = (snap.NetworkDownloadKBs ?? 0) + v / 1024f;
                }
            }
        }

        public void Dispose()
        {
            // Errors from Close are swallowed so disposal never throws.
            try { _computer.Close(); } catch { }
        }

        /// <summary>
        /// Only refreshes the hardware: VisitComputer walks the top-level hardware, VisitHardware
        /// updates each node and recurses into its sub-hardware, and sensors and parameters are
        /// ignored.
        /// </summary>
        private sealed class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer) => computer.Traverse(this);
            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (var sub in hardware.SubHardware) sub.Accept(this);
            }
            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }
    }
}
