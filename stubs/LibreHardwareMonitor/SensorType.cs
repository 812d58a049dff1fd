// Stand-in for LibreHardwareMonitor.Hardware.SensorType from the LibreHardwareMonitorLib package, which
// the registry does not serve; a Windows build takes the real package. Only the kinds the recorder
// keeps are declared.
namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Voltage,
    Power,
    Clock,
    Temperature,
    Load,
    Fan,
    Factor,
    Data,
    SmallData,
    Throughput
}
