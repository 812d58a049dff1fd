/*
 * Runs compatibility-report self-checks on synthetic sensor fixtures and reports each outcome to
 * the supplied assert callback under a fixed label. Most scenarios feed readings into a fresh
 * CompatibilityBuilder through Observe, or through Error for source faults, and build a document
 * with the shared Build helper. The checks then inspect that document's features, sensors,
 * backends and errors. Other checks test GPU name matching and the ASUS board allowlist directly.
 * The run ends by serializing one report, saving an export under root, and expecting a second save
 * to the same path to throw IOException.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class CompatibilityTests
{
    internal static void Run(Action<bool, string> assert, string root)
    {
        // The anonymous object carries DO_NOT_EXPORT marker strings, and Build passes this
        // snapshot into every report, so the later serialization check can prove none of them
        // reaches the output.
        var device = new DeviceSnapshot("AMD Ryzen synthetic", "AMD Radeon synthetic", "32 GiB synthetic",
            new { User = "DO_NOT_EXPORT_USER", Serial = "DO_NOT_EXPORT_SERIAL", Path = "DO_NOT_EXPORT_PATH" }, DateTimeOffset.UtcNow);
        var hardware = new[]
        {
            new HardwareDescriptor("cpu/0", "AMD Ryzen synthetic", "Cpu", "synthetic"),
            new HardwareDescriptor("gpu/0", "AMD Radeon synthetic", "GpuAmd", "synthetic"),
        };
        var platform = new PlatformFacts("Synthetic OEM", "Unverified model", "Unknown board", "Synthetic Windows", "x64", "synthetic");
        // Every builder gets the same device, hardware, platform and trailing arguments, so
        // scenarios differ only in the readings they observed.
        CompatibilityDocument Build(CompatibilityBuilder builder) => builder.Build(
            device, hardware, platform, false, true, 5, true, null, null);
        // Defaults keep fixtures short: status "ok", display name equal to the sensor id, and
        // source "synthetic".
        static SensorReading R(long time, string id, string hardwareId, string kind, string unit, double? value,
            string status = "ok", string? name = null) =>
            new(time, id, hardwareId, name ?? id, kind, unit, value, status, "synthetic");

        // Three samples with timestamps 1 to 3 pair a hot CPU (99 C) with a busy GPU and an
        // unsupported fan, but supply no throttle or current-power sensor; those features must
        // stay not_observed rather than be inferred from the heat.
        var amd = new CompatibilityBuilder();
        for (var sample = 1; sample <= 3; sample++)
            amd.Observe(new[]
            {
                R(sample, "cpu/temp", "cpu/0", "temperature", "C", 99),
                R(sample, "gpu/load", "gpu/0", "load", "%", 90),
                R(sample, "gpu/power", "gpu/0", "power", "W", 100),
                R(sample, "cpu/fan", "cpu/0", "fan", "RPM", null, "unsupported"),
            }, Array.Empty<SensorCapability>());
        var amdReport = Build(amd);
        assert(amdReport.Features.Any(f => f.HardwareId == "cpu/0" && f.Signal == "temperature" && f.Observation == "readings_received"),
            "compat_amd_library_temperature_fixture_available");
        assert(amdReport.Features.Where(f => f.Signal is "thermal_current" or "power_current")
            .All(f => f.Observation == "not_observed"),
            "compat_hot_amd_fixture_does_not_invent_throttle_flags");
        assert(amdReport.Backends.Any(b => b.Backend.Contains("AMD") && b.Implementation == "experimental") && amdReport.IsSynthetic,
            "compat_amd_experimental_scope_and_fixture_identity_explicit");

        // Thermal_current reads 0 at every sample, while the history flag and the configured PL1
        // limit (175 W) carry values.
        var intel = new CompatibilityBuilder();
        for (var sample = 1; sample <= 3; sample++)
            intel.Observe(new[]
            {
                R(sample, "cpu/0/intel/thermal_current", "cpu/0", "factor", "ratio", 0),
                R(sample, "cpu/0/intel/thermal_history", "cpu/0", "factor", "ratio", 1),
                R(sample, "cpu/0/intel/pl1_watts", "cpu/0", "power", "W", 175, name: "CPU configured PL1 power limit"),
            }, Array.Empty<SensorCapability>());
        var intelReport = Build(intel);
        // A zero flag must count as a real reading (one sensor with readings, last value 0) and
        // must not be dropped as missing.
        assert(intelReport.Features.Single(f => f.HardwareId == "cpu/0" && f.Signal == "thermal_current").SensorsWithReadings == 1 &&
               intelReport.Sensors.Single(s => s.SensorId.EndsWith("/thermal_current")).LastValue == 0,
            "compat_successful_zero_flag_preserved");
        // Neither the sticky history flag nor the configured PL1 limit may count as evidence of
        // current throttling or measured power.
        assert(intelReport.Features.Single(f => f.HardwareId == "cpu/0" && f.Signal == "power_current").SensorsWithReadings == 0 &&
               intelReport.Features.Single(f => f.HardwareId == "cpu/0" && f.Signal == "measured_power").SensorsWithReadings == 0,
            "compat_sticky_history_and_configured_power_are_not_current_evidence");

        // Five failure statuses with null values, a NaN load, and a thermal_current of 0.5
        // (neither 0 nor 1) must all end with zero valid samples and a null last value.
        var rejected = new CompatibilityBuilder();
        foreach (var status in new[] { "permission_denied", "driver_missing", "failed", "stale", "unsupported" })
            rejected.Observe(new[] { R(1, "cpu/" + status, "cpu/0", "temperature", "C", null, status) }, Array.Empty<SensorCapability>());
        rejected.Observe(new[]
        {
            R(1, "cpu/nan", "cpu/0", "load", "%", double.NaN),
            R(1, "cpu/ratio/thermal_current", "cpu/0", "factor", "ratio", 0.5),
        }, Array.Empty<SensorCapability>());
        var rejectedReport = Build(rejected);
        assert(rejectedReport.Sensors.All(s => s.ValidSamples == 0 && s.LastValue is null),
            "compat_denied_missing_stale_nan_and_nonbinary_never_become_zero");

        var cached = new CompatibilityBuilder();
        var cachedReading = R(1, "cpu/temp", "cpu/0", "temperature", "C", 50);
        cached.Observe(new[] { cachedReading }, Array.Empty<SensorCapability>());
        // The same reading object, with timestamp 1, is observed twice, so the duplicate must not
        // count as a second fresh sample.
        cached.Observe(new[] { cachedReading }, Array.Empty<SensorCapability>());
        assert(Build(cached).Features.Single(f => f.HardwareId == "cpu/0" && f.Signal == "temperature").Observation == "not_observed",
            "compat_repeated_cached_timestamp_is_not_repeated_fresh_reading");

        var failures = new CompatibilityBuilder();
        for (var sample = 1; sample <= 3; sample++)
        {
            var partial = new List<SensorReading> { R(sample, "cpu/temp", "cpu/0", "temperature", "C", 50) };
            // The optional source throws on every sample, and its error callback records
            // "source:error" on the builder; this yields three errors, while the temperature
            // reading in the same batch must still be counted.
            SensorCollector.AppendOptional(partial, "synthetic optional source", () =>
                throw new EntryPointNotFoundException("DO_NOT_EXPORT_PATH"), (source, error) => failures.Error(source + ":" + error));
            failures.Observe(partial, Array.Empty<SensorCapability>());
        }
        var failureReport = Build(failures);
        assert(failureReport.Errors.Length == 3 && failureReport.Features.Any(f =>
            f.Signal == "temperature" && f.SensorsWithReadings == 1), "compat_optional_source_fault_keeps_other_readings");

        // "RTX A" appears once in each list at different positions, so matching must go by unique
        // name and not by index.
        assert(NvidiaLimitSource.UniqueNameMatch("RTX A",
            new[] { "RTX A", "RTX B" }, new[] { "RTX B", "RTX A" }),
            "compat_distinct_gpu_names_match_without_index_assumption");
        assert(!NvidiaLimitSource.UniqueNameMatch("RTX A", new[] { "RTX A", "RTX A" }, new[] { "RTX A", "RTX A" }) &&
               !NvidiaLimitSource.UniqueNameMatch("RTX A", new[] { "RTX A" }, new[] { "RTX B" }),
            "compat_identical_or_unmatched_gpus_never_guess_native_flags");
        assert(AsusFanSource.SupportsBoard("ASUSTeK", "G634JZR") &&
               !AsusFanSource.SupportsBoard("ASUSTeK", "Other model") &&
               !AsusFanSource.SupportsBoard("Other OEM", "G634JZR"),
            "compat_asus_model_allowlist_not_widened_by_fixtures");

        var bounded = new CompatibilityBuilder();
        // 2051 distinct sensor ids arrive in one batch; the report must keep 2048 and count the
        // other 3 as omitted.
        bounded.Observe(Enumerable.Range(0, 2051).Select(i => R(1, "synthetic/" + i, "cpu/0", "load", "%", 0)).ToArray(),
            Array.Empty<SensorCapability>());
        var boundedReport = Build(bounded);
        assert(boundedReport.Sensors.Length == 2048 && boundedReport.OmittedObservations == 3,
            "compat_sensor_report_is_bounded_and_reports_omission");

        // The serialized failure report must contain no marker text from the device snapshot or
        // the exception message, and must contain "not_established".
        var canonical = JsonSerializer.Serialize(failureReport, RecorderJson.Options);
        assert(!canonical.Contains("DO_NOT_EXPORT") && canonical.Contains("not_established"),
            "compat_no_user_details_raw_exception_paths_or_false_certification");
        var path = Path.Combine(root, "compatibility-synthetic");
        // Save returns the path of a zip that must hold exactly compatibility.json and README.txt.
        var check = CompatibilityCheck.Save(path, amdReport);
        using (var archive = ZipFile.OpenRead(check.Path))
            assert(archive.Entries.Count == 2 && archive.GetEntry("compatibility.json") is not null &&
                   archive.GetEntry("README.txt") is not null, "compat_export_is_separate_two_file_report_not_game_session");
        // The first save above ran outside any try block, so reaching this point means the path
        // was new; the repeat must fail with IOException.
        var overwriteRefused = false;
        try { CompatibilityCheck.Save(path, amdReport); }
        catch (IOException) { overwriteRefused = true; }
        assert(overwriteRefused, "compat_never_overwrites_existing_report");
    }
}
