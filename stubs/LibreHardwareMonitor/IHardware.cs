// Stand-in for LibreHardwareMonitor.Hardware.IHardware from the LibreHardwareMonitorLib package, which
// the registry does not serve; a Windows build takes the real package. Only the members the recorder
// reads are declared.
namespace LibreHardwareMonitor.Hardware;

public interface IHardware
{
    HardwareType HardwareType { get; }

    Identifier Identifier { get; }

    string Name { get; set; }

    ISensor[] Sensors { get; }

    IHardware[] SubHardware { get; }

    void Update();
}
