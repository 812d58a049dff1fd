/*
 * Accumulates sensor batches into sample counts for CPU/GPU thermal and power-limit indicators and
 * for each fan, then exposes them as a structured Report and a one-line Text. The constructor
 * seeds cpu/0 and gpu/0 entries. Each Observe call adds entries for newly seen cpu/ or gpu/
 * hardware, picks at most one factor reading per indicator, and passes it and every fan reading to
 * Update, which changes the counters and last status. State lives only in the two dictionaries,
 * and counts grow across calls.
 */
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Collection;

/// <summary>Hard-limit indicator summary; it is not a fault detector or polling completeness guarantee.</summary>
internal sealed class SensorSessionSummary
{
    /// <summary>
    /// Shared by Report and Text so both state the same selection rule.
    /// </summary>
    private const string ThermalSelection = "CPU thermal uses the aggregate current flag (Intel: any-core), not a union with package thermal current.";
    /// <summary>
    /// Keyed as "&lt;hardwareId&gt; &lt;kind&gt;", e.g. "cpu/0 thermal".
    /// </summary>
    private readonly Dictionary<string, Indicator> _indicators = [];
    /// <summary>
    /// Keyed by SensorId, so fans sharing a display name stay separate.
    /// </summary>
    private readonly Dictionary<string, Indicator> _fans = [];
    /// <summary>
    /// ValidSamples counts ok, finite readings, and ActiveSamples is the subset above zero.
    /// MissingSamples counts the rest. LastStatus stays "not_observed" until a reading matches.
    /// </summary>
    internal sealed class Indicator { public string Name { get; init; } = ""; public string HardwareId { get; init; } = ""; public string LastStatus { get; set; } = "not_observed"; public string Source { get; set; } = "none"; public int ValidSamples { get; set; } public int ActiveSamples { get; set; } public int MissingSamples { get; set; } public string? SensorId { get; set; } }

    internal SensorSessionSummary()
    {
        // Seeding makes these four appear even if no batch ever reports them; Text then shows
        // "unavailable (not_observed)".
        foreach (var part in new[] { "CPU", "GPU" }) foreach (var kind in new[] { "thermal", "power" })
        _indicators[part.ToLowerInvariant() + "/0 " + kind] = new Indicator { Name = part + " " + kind, HardwareId = part.ToLowerInvariant() + "/0" };
    }

    internal void Observe(IReadOnlyList<SensorReading> readings)
    {
        // An empty batch changes nothing, so it is never counted as missing.
        if (readings.Count == 0) { return; }
        // TryAdd keeps existing counts. Only new domains get an upper-cased name such as "GPU/1
        // thermal", while seeded ones keep "CPU thermal".
        foreach (var domain in readings.Select(r => r.HardwareId).Where(h => h.StartsWith("cpu/") || h.StartsWith("gpu/")).Distinct())
        foreach (var kind in new[] { "thermal", "power" })
        _indicators.TryAdd(domain + " " + kind, new Indicator { Name = domain.ToUpperInvariant() + " " + kind, HardwareId = domain });
        foreach (var entry in _indicators)
        {
            var domain = entry.Value.HardwareId;
            var thermal = entry.Key.EndsWith("thermal");
            var currentSuffix = thermal ? "/thermal_current" : "/power_current";
            var unavailableId = domain + (thermal ? "/factor/thermal_throttling" : "/factor/power_limit");
            // A SensorId ending in "/thermal_current" or "/power_current" wins. Only if none
            // exists is the exact factor/thermal_throttling or factor/power_limit reading used. If
            // neither appears, the indicator is left untouched for this batch.
            var reading = readings.FirstOrDefault(r => r.HardwareId == domain && r.Type == "factor" && r.SensorId.EndsWith(currentSuffix, StringComparison.Ordinal))
                          ?? readings.FirstOrDefault(r => r.HardwareId == domain && r.Type == "factor" && r.SensorId == unavailableId);
            if (reading is not null) { Update(entry.Value, reading); }
        }
        // Repeated readings of one fan in a single batch are each counted.
        foreach (var fan in readings.Where(r => r.Type == "fan"))
        {
            if (!_fans.TryGetValue(fan.SensorId, out var summary))
            { summary = new Indicator { Name = fan.Name, HardwareId = fan.HardwareId }; _fans[fan.SensorId] = summary; }
            Update(summary, fan);
        }
    }

    private static void Update(Indicator summary, SensorReading reading)
    {
        // These are overwritten even for invalid readings, so they always describe the last
        // reading seen.
        summary.LastStatus = reading.Status; summary.Source = reading.Source; summary.SensorId = reading.SensorId;
        // Status "ok" with value 0 is valid but not active. Status "ok" with NaN or null becomes
        // missing and is relabelled "failed". Any other status is missing and kept as given.
        if (reading.Status == "ok" && reading.Value is { } value && double.IsFinite(value))
        {
            summary.ValidSamples++;
            if (value > 0) { summary.ActiveSamples++; }
        }
        else { summary.MissingSamples++; if (reading.Status == "ok") { summary.LastStatus = "failed"; } }
    }

    internal object Report => new
    {
        indicators = _indicators.Values,
        fans = _fans.Values,
        rule = "Active sample counts, not episode counts or exact durations. " + ThermalSelection + " Missing counts reflect explicit unavailable/invalid readings; absent indicators in partial or empty batches are not observations. Last status/source describe the last observed reading, not freshness at recording end. AMD ADL flags describe the last driver metrics sampling period, not an instantaneous state; physical AMD validation is pending. Polling may miss short events. Sticky history is excluded. Power limiting does not by itself establish a fault."
    };

    internal string Text
    {
        get
        {
            // E.g. 3 active of 10 valid with a latest status of "ok" gives "CPU thermal: 3/10
            // active samples". The latest status is appended only when it is not "ok".
            var indicators = string.Join(" · ", _indicators.Values.Select(i => i.ValidSamples <= 0
                ? $"{i.Name}: unavailable ({i.LastStatus})"
                : $"{i.Name}: {i.ActiveSamples}/{i.ValidSamples} active samples" + (i.LastStatus == "ok" ? "" : $" (latest: {i.LastStatus})")));
            // Counts fans with at least one valid sample, not fans merely seen.
            return $"{indicators}. Fans: {_fans.Values.Count(i => i.ValidSamples > 0)} with readings. {ThermalSelection} Sampled flags do not establish the cause of a frame spike.";
        }
    }
}
