/*
 * Reads hardware sensors through LibreHardwareMonitor, Windows memory status and optional vendor
 * limit and fan sources, and turns each poll into a list of normalized SensorReading values. Open
 * must run first. It gives each hardware item a stable id per kind, builds the catalog, works out
 * why native CPU flags may be unreadable, and creates vendor sources only where the CPU vendor or
 * the GPUs call for them. Sample then reads every source, adds placeholder throttling flags where
 * none were reported, normalizes the readings and records each sensor's status and reason. One
 * lock guards all shared state, and failures are counted by source and exception type name.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text;
using GarnoRel.Recorder.Collection.Native;
using GarnoRel.Recorder.Core;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Gpu;

namespace GarnoRel.Recorder.Collection;

/// <summary>
/// Opens the hardware sensor sources once and turns each poll of them into readings. A source that
/// fails adds nothing to that poll and is recorded in SourceDiagnostics by exception type only.
/// </summary>
internal sealed class SensorCollector : IDisposable
{
    internal const string LibrarySource = "LibreHardwareMonitorLib/0.9.6";
    private const string MemorySource = "GlobalMemoryStatusEx";
    /// <summary>
    /// Open, Sample, Dispose, Capabilities and SourceDiagnostics all take this lock, because they
    /// read and replace the same fields.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by sensor id. Each Sample overwrites the entry, so it holds the latest status and
    /// reason of every sensor seen so far.
    /// </summary>
    private readonly Dictionary<string, SensorCapability> _capabilities = [];
    private readonly Dictionary<(string Source, string Error), int> _errors = [];
    private Computer? _computer;
    /// <summary>
    /// Pairs each library hardware object with its assigned id, such as "gpu/1".
    /// </summary>
    private (IHardware Hardware, string Id)[] _hardware = [];
    private (string Hardware, string Name)[] _nvidiaGpus = [];
    private AmdGpuIdentity[] _amdGpus = [];
    private IntelLimitSource? _intel; private NvidiaLimitSource? _nvidia; private AmdLimitSource? _amd; private AsusFanSource? _asus;
    /// <summary>
    /// _cpuGap is null when native CPU flags can be read; otherwise it holds the status those flags
    /// report.
    /// </summary>
    private string _cpu = "cpu/0"; private string? _amdCpu; private bool _amdCpuEnabled; private string? _cpuGap; private bool _opened;

    internal HardwareDescriptor[] HardwareCatalog { get; private set; } = [];
    /// <summary>The PawnIO driver's state: ok, driver_missing, permission_denied or failed; null before Open.</summary>
    internal string? DriverStatus { get; private set; }
    internal bool DriverMissing => DriverStatus == "driver_missing";
    internal bool IsElevated { get; private set; }
    internal string? Failure { get; private set; }
    /// <summary>
    /// Returns a sorted copy made under the lock, so callers never enumerate the dictionary while
    /// Sample writes to it.
    /// </summary>
    internal IReadOnlyList<SensorCapability> Capabilities { get { lock (_gate) return [.. _capabilities.Values.OrderBy(c => c.SensorId, StringComparer.Ordinal)]; } }

    internal object SourceDiagnostics
    {
        get
        {
            lock (_gate) return new
            {
                library = new { source = LibrarySource, status = Failure is null ? "ok" : "failed", failure = Failure, hardware = _hardware.Length },
                driverStatus = DriverStatus, elevated = IsElevated, cpuFlagGap = _cpuGap,
                intel = _intel is null ? null : new { reason = _intel.Reason },
                nvidia = _nvidia is null ? null : new { reason = _nvidia.Reason, queries = _nvidia.LastQueries },
                amd = _amd is null ? null : new { reason = _amd.Reason, queries = _amd.LastQueries },
                asus = _asus is null ? null : new { status = _asus.Status, reason = _asus.Reason },
                errors = _errors.Select(e => new { source = e.Key.Source, error = e.Key.Error, count = e.Value }).ToArray()
            };
        }
    }

    internal void Open()
    {
        lock (_gate)
        {
            // The flag is set before any step that can fail, so a second call returns at once even
            // after a failed open.
            if (_opened) return;
            _opened = true;
            IsElevated = Elevated();
            DriverStatus = PawnIoStatus();
            // A failed open is recorded, but setup continues so that memory and vendor sources can
            // still be used.
            try { _computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true }; _computer.Open(); }
            catch (Exception exception) { Failure = "LibreHardwareMonitor could not open: " + exception.GetType().Name; Error(LibrarySource, exception.GetType().Name); }
            // Each kind is numbered in the library's order: cpu/0, gpu/0, gpu/1, motherboard/0.
            var counts = new Dictionary<string, int>();
            _hardware = [.. (_computer?.Hardware ?? []).Select(h =>
            {
                // All three GPU vendors share the "gpu" kind, so their indices count together. Any
                // other type uses its lowercased enum name.
                string kind = h.HardwareType switch { HardwareType.Cpu => "cpu", HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "gpu", var other => other.ToString().ToLowerInvariant() };
                // The lambda runs once per item while the collection expression materializes, so
                // each index is assigned once, in the library's order.
                int index = counts.GetValueOrDefault(kind); counts[kind] = index + 1;
                return (h, $"{kind}/{index}");
            })];
            // Memory gets a fixed memory/0 entry tied to its own source, not to the library.
            HardwareCatalog = [.. _hardware.Select(h => new HardwareDescriptor(h.Id, h.Hardware.Name, h.Hardware.HardwareType.ToString(), LibrarySource)),
                new HardwareDescriptor("memory/0", "Physical memory", "Memory", MemorySource)];
            var cpus = _hardware.Where(h => h.Hardware.HardwareType == HardwareType.Cpu).Select(h => h.Id).ToArray();
            _cpu = cpus.Length == 1 ? cpus[0] : "cpu/0";
            // Native CPU flags need one identified package, a readable PawnIO driver and
            // administrator permission; the first gap is the status those flags carry.
            _cpuGap = cpus.Length > 1 ? "unsupported" : DriverStatus != "ok" ? DriverStatus : !IsElevated ? "permission_denied" : cpus.Length == 0 ? "unsupported" : null;
            _nvidiaGpus = [.. _hardware.Where(h => h.Hardware.HardwareType == HardwareType.GpuNvidia).Select(h => (h.Id, h.Hardware.Name))];
            // The library names an AMD GPU /gpu-amd/<ADL adapter index> and gives its PNP string as DeviceId.
            _amdGpus = [.. _hardware.Where(h => h.Hardware.HardwareType == HardwareType.GpuAmd).Select(h => new AmdGpuIdentity(h.Id, h.Hardware.Name,
                int.TryParse(h.Hardware.Identifier.ToString().Split('/')[^1], NumberStyles.None, CultureInfo.InvariantCulture, out int adapter) ? adapter : -1,
                (h.Hardware as GenericGpu)?.DeviceId ?? ""))];
            string vendor = CpuVendor();
            _amdCpuEnabled = vendor == "AuthenticAMD";
            // An AMD CPU id is kept only when exactly one CPU was found.
            _amdCpu = cpus.Length == 1 ? cpus[0] : null;
            // Start isolates each constructor: a source that throws leaves its field null and is
            // counted, and the sources after it are still created.
            if (vendor == "GenuineIntel") Start(IntelLimitSource.Source, () => _intel = new IntelLimitSource(_cpu, _cpuGap is null, _cpuGap ?? "unsupported"));
            if (_nvidiaGpus.Length > 0) Start(NvidiaLimitSource.Source, () => _nvidia = new NvidiaLimitSource());
            // One AMD source serves both the AMD GPUs and an AMD CPU.
            if (_amdGpus.Length > 0 || _amdCpuEnabled) Start(AmdLimitSource.Source, () => _amd = new AmdLimitSource(new AmdAdlNative()));
            Start(AsusFanSource.Source, () => _asus = new AsusFanSource());
        }
    }

    internal IReadOnlyList<SensorReading> Sample()
    {
        lock (_gate)
        {
            var readings = new List<SensorReading>(); var failedFlags = new HashSet<string>();
            // The source string includes the hardware id, so a failure on gpu/1 is counted
            // separately and the other hardware still reports.
            foreach (var (hardware, id) in _hardware) AppendOptional(readings, LibrarySource + " " + id, () => Library(hardware, id), Error);
            AppendOptional(readings, MemorySource, Memory, Error);
            // A flag source that throws leaves its hardware's placeholder flags failed, not unsupported.
            void Flags(string source, IEnumerable<string> covered, Func<IReadOnlyList<SensorReading>> read) =>
                AppendOptional(readings, source, read, (s, e) => { Error(s, e); failedFlags.UnionWith(covered); });
            // The covered ids are the hardware whose placeholder flags become "failed" if this
            // read throws.
            if (_intel is { } intel) Flags(IntelLimitSource.Source, [_cpu], intel.Sample);
            if (_nvidia is { } nvidia) Flags(NvidiaLimitSource.Source, _nvidiaGpus.Select(g => g.Hardware), () => nvidia.Sample(_nvidiaGpus));
            // The AMD source covers its GPUs and, when the CPU is AMD, the CPU id, which falls
            // back to "cpu/0".
            if (_amd is { } amd) Flags(AmdLimitSource.Source, [.. _amdGpus.Select(g => g.Hardware), .. _amdCpuEnabled ? [_amdCpu ?? "cpu/0"] : Array.Empty<string>()],
                () => amd.Sample(_amdGpus, _amdCpu, _amdCpuEnabled, _cpuGap ?? "unsupported", Stopwatch.GetTimestamp()));
            // The enabled ASUS board's GPU fan cools its NVIDIA GPU.
            if (_asus is { } asus) AppendOptional(readings, AsusFanSource.Source, () => asus.Sample(_cpu, _nvidiaGpus.FirstOrDefault().Hardware ?? "gpu/0"), Error);
            // Where no current-flag source applies, the flags are reported as explicitly unavailable
            // rather than left out, so a summary does not read their absence as no throttling.
            long now = Stopwatch.GetTimestamp();
            // Only cpu/ and gpu/ catalog entries get placeholders; the motherboard and memory
            // entries do not.
            foreach (string hardware in HardwareCatalog.Select(h => h.HardwareId).Where(h => h.StartsWith("cpu/", StringComparison.Ordinal) || h.StartsWith("gpu/", StringComparison.Ordinal)))
                foreach (var (suffix, id, name) in new[] { ("/thermal_current", "thermal_throttling", "Thermal throttling flag"), ("/power_current", "power_limit", "Power limit flag") })
                    if (!readings.Any(r => r.HardwareId == hardware && r.Type == "factor" && r.SensorId.EndsWith(suffix, StringComparison.Ordinal)))
                        readings.Add(new SensorReading(now, $"{hardware}/factor/{id}", hardware, name, "factor", "ratio", null, failedFlags.Contains(hardware) ? "failed" : "unsupported", LibrarySource));
            // Normalization runs before capabilities are stored, so Reason can see a validation
            // failure.
            NormalizeReadings(readings);
            foreach (var reading in readings) _capabilities[reading.SensorId] = new SensorCapability(reading.SensorId, reading.Status, Reason(reading));
            return readings;
        }
    }

    /// <summary>
    /// Only the exception's type name is reported: a message can carry paths or device details.
    /// </summary>
    internal static void AppendOptional(List<SensorReading> readings, string source, Func<IReadOnlyList<SensorReading>> read, Action<string, string> error)
    {
        // A read that throws adds nothing, because AddRange runs only after read() has returned
        // its full list.
        try { readings.AddRange(read()); }
        catch (Exception exception) { error(source, exception.GetType().Name); }
    }

    internal static void NormalizeReadings(IList<SensorReading> readings)
    {
        // Replaces each reading in place, so the list keeps its order and length.
        for (int i = 0; i < readings.Count; i++) readings[i] = SensorValuePolicy.Normalize(readings[i]);
    }

    /// <summary>
    /// Sensors of a sub-device (such as a board's Super I/O chip) are listed under their parent. The
    /// id ends in the library's index and a hash of its identifier, so it stays stable and unique.
    /// </summary>
    private static IReadOnlyList<SensorReading> Library(IHardware hardware, string id)
    {
        // Both the parent and its sub-devices are refreshed before any sensor value is read.
        hardware.Update();
        foreach (var sub in hardware.SubHardware) sub.Update();
        long now = Stopwatch.GetTimestamp();
        var result = new List<SensorReading>();
        foreach (var sensor in hardware.Sensors.Concat(hardware.SubHardware.SelectMany(s => s.Sensors)))
        {
            // Sensor types that Kind does not map are skipped.
            if (Kind(sensor.SensorType) is not ({ } type, { } unit)) continue;
            // Takes the first 8 bytes of the SHA-256 of the identifier, which gives 16 lowercase
            // hex characters, so an id looks like "cpu/0/temperature/3-" followed by those
            // characters.
            string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sensor.Identifier.ToString())), 0, 8);
            // A sensor the library lists without a value is reported as failed and keeps a null
            // value.
            result.Add(new SensorReading(now, $"{id}/{type}/{sensor.Index}-{hash}", id, sensor.Name, type, unit, sensor.Value, sensor.Value is null ? "failed" : "ok", LibrarySource));
        }
        return result;
    }

    /// <summary>
    /// Any type not listed here returns null, and Library drops those sensors.
    /// </summary>
    private static (string Type, string Unit)? Kind(SensorType type) => type switch
    {
        SensorType.Temperature => ("temperature", "C"), SensorType.Load => ("load", "%"), SensorType.Clock => ("clock", "MHz"),
        SensorType.Power => ("power", "W"), SensorType.Fan => ("fan", "RPM"), SensorType.Voltage => ("voltage", "V"),
        SensorType.Data => ("data", "GiB"), SensorType.SmallData => ("small_data", "MiB"), SensorType.Throughput => ("throughput", "B/s"),
        SensorType.Factor => ("factor", "ratio"), _ => null
    };

    private static IReadOnlyList<SensorReading> Memory()
    {
        // The call expects Length to be set to the structure size before it runs.
        var status = new MachineScanner.MemoryStatus { Length = (uint)Marshal.SizeOf<MachineScanner.MemoryStatus>() };
        // The Win32Exception reaches AppendOptional, which counts it under MemorySource.
        if (!MachineScanner.GlobalMemoryStatusEx(ref status)) throw new Win32Exception(Marshal.GetLastWin32Error());
        long now = Stopwatch.GetTimestamp();
        // Bytes are divided by 2^30. For example, 16 GiB total with 6 GiB available gives 10.0.
        return [new SensorReading(now, "memory/0/data/physical_used", "memory/0", "Physical memory used", "data", "GiB", (status.TotalPhys - status.AvailPhys) / 1073741824.0, "ok", MemorySource),
            new SensorReading(now, "memory/0/load/physical_load", "memory/0", "Physical memory load", "load", "%", status.MemoryLoad, "ok", MemorySource)];
    }

    private string Reason(SensorReading reading)
    {
        // A validation failure takes precedence over any source-specific reason.
        if (reading.ValidationFailure is { } failure) return SensorValuePolicy.Describe(failure);
        return reading.Source switch
        {
            LibrarySource when reading.SensorId.EndsWith("/factor/thermal_throttling", StringComparison.Ordinal) || reading.SensorId.EndsWith("/factor/power_limit", StringComparison.Ordinal)
                => reading.Status == "failed" ? "The current-flag source for this hardware failed; see source diagnostics." : "No current-flag source applies to this hardware. A missing flag does not mean there is no limiting.",
            LibrarySource => reading.Status == "ok" ? "Exposed by " + LibrarySource + "; coverage varies by hardware and permission." : "The library lists this sensor but returned no value.",
            MemorySource => "Windows physical memory status.",
            IntelLimitSource.Source => _intel?.Reason ?? "",
            NvidiaLimitSource.Source => _nvidia?.Reason ?? "",
            AmdLimitSource.Source => _amd?.Reason ?? "",
            AsusFanSource.Source => _asus?.Reason ?? "",
            _ => ""
        };
    }

    /// <summary>Distinct source failures are counted; at most 32 are kept.</summary>
    private void Error(string source, string error)
    {
        // Once 32 distinct pairs are held, new pairs are dropped, but pairs already held keep
        // counting.
        if (_errors.Count < 32 || _errors.ContainsKey((source, error))) _errors[(source, error)] = _errors.GetValueOrDefault((source, error)) + 1;
    }

    private void Start(string source, Action create)
    {
        try { create(); }
        catch (Exception exception) { Error(source, exception.GetType().Name); }
    }

    private static bool Elevated()
    {
        // Any exception while checking the administrator state is treated as not elevated.
        try { return StartupContext.IsAdministrator; }
        catch { return false; }
    }

    /// <summary>An installed PawnIO driver registers its service; its absence is what sensor setup repairs.</summary>
    private string PawnIoStatus()
    {
        try
        {
            // Only the key's existence is checked, opened read-only; whether the service is
            // running is not examined.
            using var service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            return service is null ? "driver_missing" : "ok";
        }
        catch (Exception exception)
        {
            Error("PawnIO service state", exception.GetType().Name);
            // Access errors map to "permission_denied", and every other error maps to "failed".
            return exception is UnauthorizedAccessException or System.Security.SecurityException ? "permission_denied" : "failed";
        }
    }

    private static string CpuVendor()
    {
        // On a processor without X86Base the vendor is "", so neither the Intel source nor the CPU
        // side of the AMD source starts.
        if (!X86Base.IsSupported) return "";
        var (_, ebx, ecx, edx) = X86Base.CpuId(0, 0);
        // CPUID leaf 0 returns the 12-byte vendor string in the register order EBX, EDX, ECX.
        Span<int> vendor = [ebx, edx, ecx];
        return Encoding.ASCII.GetString(MemoryMarshal.AsBytes(vendor));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Close errors are ignored so that the vendor sources are still disposed.
            try { _computer?.Close(); } catch { }
            _computer = null; _hardware = [];
            _intel?.Dispose(); _nvidia?.Dispose(); _amd?.Dispose(); _asus?.Dispose();
            // _opened and HardwareCatalog stay set, so Open will not reopen. A Sample after this
            // still reads memory and emits placeholder flags for the catalog entries.
            _intel = null; _nvidia = null; _amd = null; _asus = null;
        }
    }
}
