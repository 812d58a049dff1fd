/*
 * Builds a DeviceSnapshot from a MachineScan. The CPU name and memory capacity come from scan
 * facts, and the GPU summary from non-software DXGI adapters. Two WMI queries add memory-module
 * and video-driver detail to a telemetry object. Each WMI query sits in its own try block: a
 * failure is recorded by exception type in scan.ReaderFailures, and the snapshot is still built
 * from whatever was read. The public Read runs a fresh scan, while the internal overload accepts
 * one.
 */
using System.Globalization;
using System.Management;
using GarnoRel.Recorder.Collection.Native;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Collection;

/// <summary>Read-only management query. CPU/GPU names come from an independent scan, not from legacy WMI GPU entries.</summary>
public static class SystemCollector
{
    /// <summary>
    /// Returns display text plus the fact key used; a null key means no fact qualified.
    /// </summary>
    internal static (string Display, string? Provenance) MemoryCapacity(IEnumerable<Fact> facts)
    {
        // Prefer the OS-reported installed/supported capacity. The visible/committed limit can be lower and
        // must not be presented as the machine's memory size.
        foreach (var key in new[] { "ram.installed", "ram.visible" })
        {
            // Only Ok, Native, GiB facts whose Value parses under the current culture as finite
            // and positive qualify. "0" and "NaN" are skipped, and ram.installed is tried before
            // ram.visible.
            var fact = facts.FirstOrDefault(f => f.Key == key && f.Status == FactStatus.Ok && f.Source == FactSource.Native && f.Unit == "GiB" && double.TryParse(f.Value, NumberStyles.Float, CultureInfo.CurrentCulture, out var gib) && double.IsFinite(gib) && gib > 0);
            if (fact is not null) { return (fact.Display, key); }
        }
        return ("Unavailable", null);
    }

    public static DeviceSnapshot Read() => Read(MachineScanner.Scan());

    internal static DeviceSnapshot Read(MachineScan scan)
    {
        // Takes the first Ok fact with the key; anything else reads "Unavailable".
        string FactValue(string id) => scan.Facts.FirstOrDefault(fact => fact.Key == id && fact.Status == FactStatus.Ok)?.Value ?? "Unavailable";
        var memory = new List<object>(); var display = new List<object>();
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber FROM Win32_PhysicalMemory");
            // Each object is disposed right after its properties are copied. Raw WMI values are
            // kept unconverted.
            foreach (ManagementObject o in s.Get())
            { using (o) memory.Add(new { capacityBytes = o["Capacity"], speedMhz = o["Speed"], configuredClockMHz = o["ConfiguredClockSpeed"], manufacturer = o["Manufacturer"]?.ToString()?.Trim(), partNumber = o["PartNumber"]?.ToString()?.Trim(), source = "WMI/Win32_PhysicalMemory", status = "ok" }); }
        }
        catch (Exception exception)
        { scan.ReaderFailures.Add("WMI memory modules: " + exception.GetType().Name); }
        // A separate try means a failed memory query does not block this one. Rows added before a
        // failure remain.
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name,DriverVersion FROM Win32_VideoController");
            foreach (ManagementObject o in s.Get())
            { using (o) display.Add(new { adapterName = o["Name"]?.ToString(), driverVersion = o["DriverVersion"]?.ToString(), source = "WMI/Win32_VideoController", status = "ok" }); }
        }
        catch (Exception exception)
        { scan.ReaderFailures.Add("WMI graphics driver: " + exception.GetType().Name); }

        var cpu = FactValue("cpu.name");
        // Unknown-kind adapters are kept and only Software is dropped. E.g. a 512 MiB adapter and
        // an 8 GiB adapter join as the 8 GiB one first.
        var gpu = string.Join(" / ", scan.Gpus
            .Where(g => g.Kind != AdapterKind.Software)
            .OrderByDescending(g => g.DedicatedVideoMemoryBytes)
            .Select(g => g.Description));
        // This is empty when there are no adapters or all are software.
        if (string.IsNullOrWhiteSpace(gpu)) { gpu = "Unavailable"; }
        var (memoryCapacity, memorySource) = MemoryCapacity(scan.Facts);

        // Unlike the gpu string, this lists every fact and every adapter, software ones included.
        var telemetry = new
        {
            cpu = System.Linq.Enumerable.Select(scan.Facts, f => new { key = f.Key, value = f.Value, unit = f.Unit, status = f.Status.ToString().ToLowerInvariant(), api = f.Api }),
            gpus = System.Linq.Enumerable.Select(scan.Gpus, g => new { name = g.Description, vendorId = g.VendorId, deviceId = g.DeviceId, dedicatedVramBytes = g.DedicatedVideoMemoryBytes, sharedMemoryBytes = g.SharedSystemMemoryBytes, source = "DXGI/IDXGIAdapter1.GetDesc1", status = "ok" }),
            displays = System.Linq.Enumerable.Select(scan.Displays, d => new { name = d.FriendlyName, width = d.Width, height = d.Height, refreshNumerator = d.RefreshNumerator, refreshDenominator = d.RefreshDenominator, primary = d.IsPrimary, source = "QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS)", status = "ok" }),
            memory,
            displayDrivers = display,
            readerFailures = scan.ReaderFailures,
            limitations = new[] { "Display refresh rate does not establish active VRR.", "DXGI VRAM is the API reading, not a verified nameplate capacity." }
        };
        // DisplayAdapterNames keeps scan order rather than the VRAM order used for gpu.
        return new(cpu, gpu, memoryCapacity, telemetry, scan.ScannedAtUtc) { MemoryCapacitySource = memorySource, DisplayAdapterNames = [.. scan.Gpus.Where(g => g.Kind != AdapterKind.Software).Select(g => g.Description)] };
    }
}
