using System.Diagnostics;
using System.Management;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Collection;

// Reads the CPU and GPU fan speeds through the ASUS ATK WMI interface (DSTS). It is enabled only on
// the board it was tested on; other models are left untested rather than declared unsupported.
internal sealed class AsusFanSource : IDisposable
{
    internal const string Source = "ASUS WMI/AsusAtkWmi_WMNB.DSTS";
    private const uint CpuFan = 0x00110013, GpuFan = 0x00110014;
    private ManagementObject? _device;
    internal string Status { get; private set; } = "unsupported";
    internal string Reason { get; private set; } = "The ASUS fan adapter is enabled only on the tested G634JZR; this board was not enabled.";

    internal static bool SupportsBoard(string manufacturer, string model) =>
        manufacturer.StartsWith("ASUSTeK", StringComparison.OrdinalIgnoreCase) && model.Equals("G634JZR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bit 16 marks a present device and the low word is the speed in hundreds of RPM, so 0x1002D is
    /// 4500 RPM and 0x10000 a stopped fan. Without the presence bit alone above the low word, or above
    /// 10,000 RPM, the value is missing.
    /// </summary>
    internal static double? Decode(uint raw) => raw >> 16 == 1 && (raw & 0xffff) <= 100 ? (raw & 0xffff) * 100.0 : null;

    internal AsusFanSource()
    {
        string manufacturer = "", model = "";
        using (var boards = new ManagementObjectSearcher("SELECT Manufacturer,Product FROM Win32_BaseBoard"))
            foreach (ManagementObject board in boards.Get())
                using (board) { manufacturer = board["Manufacturer"]?.ToString()?.Trim() ?? ""; model = board["Product"]?.ToString()?.Trim() ?? ""; }
        if (!SupportsBoard(manufacturer, model)) return;
        // Without the ATK driver WMI has no such class (or namespace) at all, which is no device.
        try
        {
            using var devices = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM AsusAtkWmi_WMNB");
            foreach (ManagementObject device in devices.Get())
                if (_device is null) _device = device; else device.Dispose();
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.InvalidClass or ManagementStatus.InvalidNamespace) { }
        (Status, Reason) = _device is null
            ? ("driver_missing", "The ASUS ATK WMI interface is absent on this G634JZR.")
            : ("ok", "ASUS DSTS fan speeds on the tested G634JZR; a stopped fan reads zero.");
    }

    /// <summary>
    /// On an unenabled board nothing is reported. On the enabled board each fan is reported, with the
    /// setup status when the interface is absent.
    /// </summary>
    internal IReadOnlyList<SensorReading> Sample(string cpuHardware, string gpuHardware)
    {
        var result = new List<SensorReading>();
        if (Status == "unsupported") return result;
        foreach (var (id, index, hardware, name) in new[] { (CpuFan, 0, cpuHardware, "CPU fan"), (GpuFan, 1, gpuHardware, "GPU fan") })
        {
            double? rpm = null; string status = Status;
            if (_device is not null)
            {
                using var input = _device.GetMethodParameters("DSTS");
                input["Device_ID"] = id;
                using var output = _device.InvokeMethod("DSTS", input, null);
                uint raw = Convert.ToUInt32(output["device_status"]);
                rpm = Decode(raw);
                // A present fan with an implausible speed is a failed read; no presence bit means
                // the board does not expose this fan.
                status = rpm is not null ? "ok" : raw >> 16 == 1 ? "failed" : "unsupported";
            }
            result.Add(new SensorReading(Stopwatch.GetTimestamp(), $"{hardware}/asus/fan/{index}", hardware, name, "fan", "RPM", rpm, status, Source));
        }
        return result;
    }

    public void Dispose() { _device?.Dispose(); _device = null; }
}
