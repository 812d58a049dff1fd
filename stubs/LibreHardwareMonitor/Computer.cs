// Stand-in for LibreHardwareMonitor.Hardware.Computer from the LibreHardwareMonitorLib package, which
// the registry does not serve; a Windows build takes the real package. It has no device access, so
// opening it finds no hardware, as on a machine whose sensors the library cannot reach.
namespace LibreHardwareMonitor.Hardware;

public class Computer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }

    public bool IsGpuEnabled { get; set; }

    public bool IsMotherboardEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();
}
