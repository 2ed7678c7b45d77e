// Stand-in for the LibreHardwareMonitorLib package for Linux builds; reads /proc and /sys.
namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Fewer members than LibreHardwareMonitor's enums, which also list Memory, Storage, Voltage,
    /// Fan and more.
    /// </summary>
    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        Network
    }

    public enum SensorType
    {
        Clock,
        Temperature,
        Load,
        SmallData,
        Throughput
    }

    public interface IParameter
    {
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }
}
