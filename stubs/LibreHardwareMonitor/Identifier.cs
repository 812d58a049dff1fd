// Stand-in for LibreHardwareMonitor.Hardware.Identifier from the LibreHardwareMonitorLib package, which
// the registry does not serve; a Windows build takes the real package. Like the library's, it prints
// as a slash-separated path such as /gpu-amd/0/load/3.
namespace LibreHardwareMonitor.Hardware;

public class Identifier
{
    private readonly string _path;

    public Identifier(params string[] identifiers) => _path = "/" + string.Join("/", identifiers);

    public override string ToString() => _path;
}
