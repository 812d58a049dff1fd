using System.Diagnostics;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Collection;

/// <summary>
/// The AMD display driver's PMLog metrics as AmdLimitSource reads them; AmdAdlNative is the real one.
/// </summary>
internal interface IAmdMetrics : IDisposable
{
    string Status { get; }
    string Reason { get; }
    IReadOnlyList<AmdAdapter> Adapters { get; }
    AmdMetricFrame Read(int adapter);
}

// Experimental AMD limit flags: PMLog sensor 35 carries the GPU's and sensor 45 the CPU's limit bits
// for the driver's last metrics sampling period. A value is attributed only through one exact adapter
// match and counts only when the driver timestamp has advanced past the last frame seen.
internal sealed class AmdLimitSource : IDisposable
{
    internal const string Source = "AMD ADL/PMLog-last-period/experimental";
    internal const int GpuSensor = 35, CpuSensor = 45;
    private const uint PowerBit = 1, ThermalBit = 2, CurrentBit = 4, KnownBits = PowerBit | ThermalBit | CurrentBit;
    /// <summary>
    /// The driver is asked for 1000 ms periods. A longer period than two of those would describe
    /// time well before the poll, so such a frame is not fresh.
    /// </summary>
    private const uint MaxSampleRateMs = 2_000;
    private static readonly IReadOnlyDictionary<int, uint> NoValues = new Dictionary<int, uint>();
    private readonly IAmdMetrics _driver;
    private readonly Dictionary<int, (long? LastReadQpc, ulong? Stamp)> _adapters = [];
    internal string Reason { get; private set; }
    internal object[] LastQueries { get; private set; } = [];

    internal AmdLimitSource(IAmdMetrics driver) { _driver = driver; Reason = driver.Reason; }

    /// <summary>
    /// Index, PNP string and name must all agree; an empty PNP string never matches, so neither a
    /// name nor enumeration order alone can attribute a device.
    /// </summary>
    internal static bool Matches(AmdGpuIdentity gpu, AmdAdapter adapter) =>
        gpu.AdapterIndex == adapter.Index && gpu.Pnp.Length > 0 && gpu.Pnp == adapter.Pnp &&
        gpu.Name.Trim().Equals(adapter.Name, StringComparison.OrdinalIgnoreCase);

    internal IReadOnlyList<SensorReading> Sample(IReadOnlyList<AmdGpuIdentity> gpus, string? cpuHardware, bool cpuEnabled, string cpuFallbackStatus, long nowQpc)
    {
        var result = new List<SensorReading>(); var queries = new List<object>();
        var polled = new List<(string Status, IReadOnlyDictionary<int, uint> Values)>();
        foreach (var gpu in gpus)
        {
            var adapters = _driver.Adapters.Where(a => Matches(gpu, a)).ToArray();
            // Two adapters with one identity, or two library devices on one adapter, cannot be told
            // apart, so neither is queried.
            bool unique = adapters.Length == 1 && gpus.Count(g => Matches(g, adapters[0])) == 1;
            var (status, values, stamp) = _driver.Status != "ok" ? (_driver.Status, NoValues, null) : unique ? Poll(adapters[0].Index, nowQpc) : ("unsupported", NoValues, null);
            if (unique && _driver.Status == "ok") polled.Add((status, values));
            Add(result, gpu.Hardware, "GPU", status, values, GpuSensor, nowQpc);
            queries.Add(new { gpu.Hardware, gpu.AdapterIndex, Matched = unique, Status = status, DriverTimestamp = stamp });
        }
        if (cpuEnabled)
        {
            string status; var values = NoValues;
            if (cpuHardware is null) status = cpuFallbackStatus;
            else if (_driver.Status != "ok") status = _driver.Status;
            else
            {
                // The CPU value is used only when exactly one adapter supplies it in a fresh frame.
                var providers = polled.Where(p => p.Status == "ok" && p.Values.ContainsKey(CpuSensor)).ToArray();
                if (providers.Length == 1) (status, values) = providers[0];
                else status = providers.Length > 1 ? "unsupported" : polled.Select(p => p.Status).FirstOrDefault(s => s != "ok") ?? "unsupported";
            }
            Add(result, cpuHardware ?? "cpu/0", "CPU", status, values, CpuSensor, nowQpc);
            queries.Add(new { Hardware = cpuHardware ?? "cpu/0", Status = status });
        }
        LastQueries = queries.ToArray(); return result;
    }

    /// <summary>
    /// Reads one adapter at most once a second. Only an ok frame whose timestamp is above the last
    /// one seen, with a valid period, is fresh; the first frame, a repeated timestamp and a counter
    /// that went backwards only set the baseline. Failed reads leave the baseline alone.
    /// </summary>
    private (string Status, IReadOnlyDictionary<int, uint> Values, ulong? Stamp) Poll(int adapter, long nowQpc)
    {
        var state = _adapters.GetValueOrDefault(adapter);
        if (state.LastReadQpc is long last && nowQpc - last < Stopwatch.Frequency) return ("stale", NoValues, state.Stamp);
        _adapters[adapter] = state with { LastReadQpc = nowQpc };
        AmdMetricFrame frame;
        try { frame = _driver.Read(adapter); Reason = _driver.Reason; }
        catch (Exception exception) { Reason = "AMD metrics read failed: " + exception.GetType().Name; return ("failed", NoValues, state.Stamp); }
        if (frame.Status != "ok") return (frame.Status, NoValues, state.Stamp);
        _adapters[adapter] = (nowQpc, frame.DriverTimestamp);
        bool fresh = state.Stamp is ulong previous && frame.DriverTimestamp > previous && frame.SampleRate is > 0 and <= MaxSampleRateMs;
        return fresh ? ("ok", frame.Values, frame.DriverTimestamp) : ("stale", NoValues, frame.DriverTimestamp);
    }

    /// <summary>
    /// Bit 0 is the power limit, bit 1 the thermal limit and bit 2 the electrical current limit. Any
    /// other bit, the all-ones sentinel included, makes the value unreadable rather than zero.
    /// </summary>
    private static void Add(List<SensorReading> result, string hardware, string part, string status, IReadOnlyDictionary<int, uint> values, int sensor, long nowQpc)
    {
        uint raw = 0;
        if (status == "ok") status = !values.TryGetValue(sensor, out raw) ? "unsupported" : (raw & ~KnownBits) != 0 ? "failed" : "ok";
        void R(string id, string name, uint bit) => result.Add(new SensorReading(nowQpc, hardware + "/amd/" + id, hardware,
            $"{part} {name} in the last AMD metrics sampling period", "factor", "ratio", status == "ok" ? (raw & bit) != 0 ? 1 : 0 : null, status, Source));
        R("thermal_current", "thermal limit", ThermalBit);
        R("power_current", "power limit", PowerBit);
        R("current_limit_sampled", "electrical current limit", CurrentBit);
    }

    public void Dispose() => _driver.Dispose();
}
