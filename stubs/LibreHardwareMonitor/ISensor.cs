// Stand-in for LibreHardwareMonitor.Hardware.ISensor from the LibreHardwareMonitorLib package, which
// the registry does not serve; a Windows build takes the real package. Only the members the recorder
// reads are declared.
namespace LibreHardwareMonitor.Hardware;

public interface ISensor
{
    Identifier Identifier { get; }

    int Index { get; }

    string Name { get; set; }

    SensorType SensorType { get; }

    float? Value { get; }
}
