// Stand-in for the LibreHardwareMonitorLib package for Linux builds; reads /proc and /sys.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        /// <summary>
        /// Plain flags read only by Open here; LibreHardwareMonitor adds or removes hardware when
        /// one changes after Open.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware.AsReadOnly();

        // GPU, memory, motherboard and storage produce no hardware here.
        public void Open()
        {
            _hardware.Clear();
            if (IsCpuEnabled) _hardware.Add(new CpuHardware());
            if (IsNetworkEnabled) _hardware.AddRange(NetworkHardware.FindAll());
        }

        public void Close() => _hardware.Clear();

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in _hardware.ToArray()) hardware.Accept(visitor);
        }
    }
}
