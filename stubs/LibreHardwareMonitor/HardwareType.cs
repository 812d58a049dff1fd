// Stand-in for LibreHardwareMonitor.Hardware.HardwareType from the LibreHardwareMonitorLib package,
// which the registry does not serve; a Windows build takes the real package. Only the kinds the
// recorder names are declared.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel
}
