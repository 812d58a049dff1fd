// Stand-in for LibreHardwareMonitor.Hardware.Gpu.GenericGpu from the LibreHardwareMonitorLib package,
// which the registry does not serve; a Windows build takes the real package. The stand-in Computer
// lists no GPU, so nothing derives from it here.
namespace LibreHardwareMonitor.Hardware.Gpu;

public abstract class GenericGpu : IHardware
{
    /// <summary>The display driver's device id; for an AMD GPU, its ADL PNP string.</summary>
    public abstract string DeviceId { get; }

    public abstract HardwareType HardwareType { get; }

    public abstract Identifier Identifier { get; }

    public abstract string Name { get; set; }

    public abstract ISensor[] Sensors { get; }

    public abstract IHardware[] SubHardware { get; }

    public abstract void Update();
}
