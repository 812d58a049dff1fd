// Stand-in for LibreHardwareMonitor.PawnIo.IntelMsr from the LibreHardwareMonitorLib package, which
// the registry does not serve. It has no device access: opening it fails as it does where the
// PawnIO driver is absent.
namespace LibreHardwareMonitor.PawnIo;

public class IntelMsr
{
    public IntelMsr() => throw new InvalidOperationException("The PawnIO driver is not installed.");

    public bool ReadMsr(uint index, ref ulong value) => false;

    public bool ReadMsr(uint index, ref uint eax, ref uint edx) => false;

    public void Close() { }
}
