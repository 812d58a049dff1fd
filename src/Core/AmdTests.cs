/*
 * Exercises AmdLimitSource against an in-memory IAmdMetrics driver, then pushes its readings
 * through the real session writer and compatibility report. Run steps one shared source through a
 * fixed sequence of polls, advancing the Stopwatch-tick clock before each Sample call; every
 * assert depends on the source's state left by the polls before it. The cases cover warm-up,
 * one-second throttling, repeated or reset driver timestamps, mask decoding, driver failures and
 * adapter identity matching. ExportAsync repeats four polls while writing sensors, frames and a
 * manifest, then builds and saves a compatibility report. Metrics builds a successful frame
 * carrying one GPU value and one CPU value.
 */
namespace GarnoRel.Recorder.Core;

using System.Diagnostics;
using System.Runtime.InteropServices;
using GarnoRel.Recorder.Collection;

internal static class AmdTests {
    /// <summary>
    /// Implements IAmdMetrics with replaceable adapters and frame factory; Reads counts Read calls
    /// so the tests can prove that a poll skipped the driver, and Disposed records that the source
    /// released it.
    /// </summary>
    private sealed class FixtureDriver : IAmdMetrics {
        public string Status { get; set; } = "ok";
        public string Reason => "SYNTHETIC AMD driver; never a physical AMD test.";
        public IReadOnlyList<AmdAdapter> Adapters { get; set; } = [new(7, "Radeon synthetic", @"PCI\SYNTHETIC_A", 1, 0, 0)];
        /// <summary>
        /// Swapped before each poll to script the next frame; the adapter index is passed through
        /// so one delegate can answer differently per adapter.
        /// </summary>
        internal Func<int, AmdMetricFrame> Next = _ => new("ok", 1, 1_000, new Dictionary<int, uint>());
        internal int Reads;
        internal bool Disposed;
        public AmdMetricFrame Read(int adapter) {
            Reads++;
            return Next(adapter);
        }
        public void Dispose() => Disposed = true;
    }

    internal static void Run(Action<bool, string> assert) {
        // Pins the marshalled sizes of the ADL interop structs and the LastUpdated field offset;
        // the test fails if a struct layout changes.
        assert(Marshal.SizeOf<AmdAdlNative.AdapterInfo>() == 1572 &&
            Marshal.SizeOf<AmdAdlNative.SupportInfo>() == 576 &&
            Marshal.SizeOf<AmdAdlNative.StartInput>() == 576 &&
            Marshal.SizeOf<AmdAdlNative.StartOutput>() == 64 &&
            Marshal.SizeOf<AmdAdlNative.LogData>() == 3088 &&
            Marshal.OffsetOf<AmdAdlNative.LogData>(nameof(AmdAdlNative.LogData.LastUpdated)).ToInt32() == 8,
            "amd_adl_abi_matches_pinned_windows_headers");
        // Negative ADL codes map to named failures, and a positive code such as 1 must not be
        // treated as success.
        assert(AmdAdlNative.ResultStatus(-23) == "permission_denied" &&
            AmdAdlNative.ResultStatus(-8) == "unsupported" &&
            AmdAdlNative.ResultStatus(-1) == "failed" &&
            AmdAdlNative.ResultStatus(1) != "ok",
            "amd_only_exact_adl_success_qualifies");

        var gpu = new AmdGpuIdentity("gpu/2", "Radeon synthetic", 7, @"PCI\SYNTHETIC_A");
        var driver = new FixtureDriver();
        var source = new AmdLimitSource(driver);
        // The clock starts one second of ticks in, and each step below adds whole or half seconds
        // to it.
        long frequency = Stopwatch.Frequency, time = frequency;
        IReadOnlyList<SensorReading> Poll(bool cpu = true, string cpuHardware = "cpu/0") =>
            source.Sample([gpu], cpuHardware, cpu, "permission_denied", time);
        driver.Next = _ => Metrics(100);
        // The first frame, with driver timestamp 100, has nothing earlier to compare against, so
        // every reading stays stale with no value.
        assert(Poll().All(r => r.Status == "stale" && r.Value is null), "amd_warmup_requires_driver_timestamp_to_advance");
        // Under the assert below, GPU mask 2 sets only thermal_current and CPU mask 1 sets only
        // power_current, so the bit values 2 and 1 must stay apart.
        driver.Next = _ => Metrics(101, 2, 1);
        time += frequency;
        var sensors = Poll();
        assert(sensors.Single(r => r.HardwareId == "gpu/2" && r.SensorId.EndsWith("/thermal_current")).Value == 1 &&
            sensors.Single(r => r.HardwareId == "gpu/2" && r.SensorId.EndsWith("/power_current")).Value == 0 &&
            sensors.Single(r => r.HardwareId == "cpu/0" && r.SensorId.EndsWith("/thermal_current")).Value == 0 &&
            sensors.Single(r => r.HardwareId == "cpu/0" && r.SensorId.EndsWith("/power_current")).Value == 1,
            "amd_gpu_35_cpu_45_and_thermal_power_bits_never_mix");
        assert(sensors.All(r => r.Name.Contains("last AMD metrics sampling period") &&
            r.Source == "AMD ADL/PMLog-last-period/experimental"),
            "amd_period_semantics_and_experimental_source_exported");

        int reads = driver.Reads;
        // Half a second later the source must not call the driver again and must report stale
        // rather than repeat the cached values.
        time += frequency / 2;
        assert(Poll().All(r => r.Status == "stale" && r.Value is null) && driver.Reads == reads,
            "amd_polling_limited_to_one_second_cached_values_not_fresh");
        // A full second later the driver still returns timestamp 101, which counts as no new
        // period.
        time += frequency;
        assert(Poll().All(r => r.Status == "stale" && r.Value is null),
            "amd_duplicate_driver_timestamp_stays_stale");
        driver.Next = _ => Metrics(102, 0, 0);
        time += frequency;
        // A fresh frame with both masks at 0 yields ok readings of 0, not missing values.
        assert(Poll().All(r => r.Status == "ok" && r.Value == 0),
            "amd_supported_fresh_zero_mask_is_valid");
        driver.Next = _ => Metrics(103, 4, 4);
        time += frequency;
        sensors = Poll();
        // Mask 4 sets only current_limit_sampled, and thermal and power stay 0.
        assert(sensors.Where(r => r.SensorId.EndsWith("/thermal_current") || r.SensorId.EndsWith("/power_current"))
                .All(r => r.Value == 0) &&
            sensors.Where(r => r.SensorId.EndsWith("/current_limit_sampled")).All(r => r.Value == 1),
            "amd_electrical_current_does_not_become_thermal_or_power");
        // Bit 8 is outside the bits tested above and uint.MaxValue is a sentinel, so every reading
        // must fail rather than read as 0.
        driver.Next = _ => Metrics(104, 8, uint.MaxValue);
        time += frequency;
        assert(Poll().All(r => r.Status == "failed" && r.Value is null),
            "amd_unknown_bits_and_sentinel_do_not_become_healthy_zero");
        // The frame carries only key 35, the GPU entry, so the CPU readings below must be
        // unsupported and not filled in.
        driver.Next = _ => new AmdMetricFrame("ok", 105, 1_000,
            new Dictionary<int, uint> { [35] = 1 });
        time += frequency;
        sensors = Poll();
        assert(sensors.Where(r => r.HardwareId.StartsWith("cpu/")).All(r => r.Status == "unsupported" && r.Value is null),
            "amd_no_cpu_flags_inferred_from_gpu_only_sensor");

        driver.Next = _ => Metrics(106, 3, 3);
        time += frequency;
        // With the CPU flag false, only readings for the GPU's hardware id come back.
        assert(source.Sample([gpu], "cpu/0", false, "permission_denied", time).All(r => r.HardwareId == "gpu/2"),
            "amd_display_cpu_sensor_never_attributed_to_intel_cpu");
        time += frequency;
        // With no CPU hardware id, any cpu/0 reading must keep the permission_denied status passed
        // in, not a value.
        assert(Poll(true, null).Where(r => r.HardwareId == "cpu/0")
                .All(r => r.Status == "permission_denied" && r.Value is null),
            "amd_unidentified_cpu_package_keeps_permission_or_topology_gap");

        // Each driver failure status must reach the GPU readings unchanged, with no value.
        foreach (string failure in new[] { "unsupported", "permission_denied", "failed" }) {
            driver.Next = _ => new AmdMetricFrame(failure, 0, 0, new Dictionary<int, uint>());
            time += frequency;
            assert(Poll().Where(r => r.HardwareId == "gpu/2").All(r => r.Status == failure && r.Value is null),
                "amd_driver_" + failure + "_never_zero");
        }
        // A thrown interop exception becomes failed readings instead of escaping Sample.
        driver.Next = _ => throw new EntryPointNotFoundException();
        time += frequency;
        assert(Poll().All(r => r.Status == "failed" && r.Value is null), "amd_runtime_driver_exception_is_missing_not_fatal");
        driver.Next = _ => Metrics(107, 1, 2);
        time += frequency;
        assert(Poll().All(r => r.Status == "ok"), "amd_query_recovers_after_transient_failure");
        // Timestamp 1 is below the 107 just seen, so the source treats it as a counter reset and
        // warms up again.
        driver.Next = _ => Metrics(1);
        time += frequency;
        assert(Poll().All(r => r.Status == "stale" && r.Value is null), "amd_driver_counter_reset_warms_up_again");
        // Same stamp order as a warm-up, but the sample rate is 6000 where Metrics uses 1000; the
        // test expects stale readings.
        driver.Next = _ => Metrics(2) with { SampleRate = 6_000 };
        time += frequency;
        assert(Poll().All(r => r.Status == "stale" && r.Value is null), "amd_invalid_driver_sample_interval_not_fresh");
        // Matching needs both the adapter index and the exact PnP string, so an empty or different
        // PnP or a wrong index each fails.
        assert(AmdLimitSource.Matches(gpu with { Pnp = "" }, driver.Adapters[0]) == false &&
            AmdLimitSource.Matches(gpu with { AdapterIndex = 0 }, driver.Adapters[0]) == false &&
            AmdLimitSource.Matches(gpu with { Pnp = @"PCI\OTHER" }, driver.Adapters[0]) == false,
            "amd_requires_index_and_exact_pnp_not_name_or_order_only");
        // An identity whose PnP matches no adapter must give unsupported readings without any Read
        // call.
        int before = driver.Reads;
        time += frequency;
        assert(source.Sample([gpu with { Pnp = @"PCI\OTHER" }], null, false, "unsupported", time)
                .All(r => r.Status == "unsupported") && driver.Reads == before,
            "amd_unmatched_device_is_never_queried_or_misattributed");

        // Two adapters share a name and differ only in index and PnP.
        driver.Adapters = [driver.Adapters[0],
            new AmdAdapter(12, "Radeon synthetic", @"PCI\SYNTHETIC_B", 2, 0, 0)];
        var second = new AmdGpuIdentity("gpu/0", "Radeon synthetic", 12, @"PCI\SYNTHETIC_B");
        ulong stamp = 200;
        // Adapter 7 (gpu/2) reports GPU mask 1 and adapter 12 (gpu/0) mask 2, and both report CPU
        // mask 3.
        driver.Next = adapter => Metrics(stamp, adapter == 7 ? 1u : 2, 3);
        time += frequency;
        // This first poll at stamp 200 only warms up the source; after stamp++ the next poll is
        // fresh.
        source.Sample([second, gpu], "cpu/0", true, "unsupported", time);
        stamp++;
        time += frequency;
        sensors = source.Sample([second, gpu], "cpu/0", true, "unsupported", time);
        // gpu/0 gets thermal from mask 2 and gpu/2 gets power from mask 1, even though the
        // identities are passed in reverse order.
        assert(sensors.Single(r => r.HardwareId == "gpu/0" && r.SensorId.EndsWith("/thermal_current")).Value == 1 &&
            sensors.Single(r => r.HardwareId == "gpu/2" && r.SensorId.EndsWith("/power_current")).Value == 1,
            "amd_identical_gpu_names_with_distinct_pnp_map_without_order");
        // Both adapters return a CPU value, so the source cannot choose one and the CPU readings
        // are unsupported.
        assert(sensors.Where(r => r.HardwareId == "cpu/0")
                .All(r => r.Status == "unsupported" && r.Value is null),
            "amd_multiple_cpu_metric_providers_are_ambiguous");

        // Two adapters with the same index and PnP must not be matched to either.
        driver.Adapters = [driver.Adapters[0], driver.Adapters[0]];
        time += frequency;
        assert(source.Sample([gpu], null, false, "unsupported", time).All(r => r.Status == "unsupported"),
            "amd_duplicate_native_identity_never_guessed");
        driver.Adapters = [driver.Adapters[0]];
        time += frequency;
        // Two identities that resolve to one adapter are likewise left unsupported.
        assert(source.Sample([gpu, gpu with { Hardware = "gpu/4" }], null, false, "unsupported", time)
            .All(r => r.Status == "unsupported"), "amd_duplicate_library_identity_never_guessed");

        // The source owns the driver and disposes it.
        source.Dispose();
        assert(driver.Disposed, "amd_collector_disposes_owned_driver_context");
    }

    /// <summary>
    /// Runs four polls a second apart through a real SessionWriter, then checks the counts and
    /// writes a compatibility report and result.json under root.
    /// </summary>
    internal static async Task ExportAsync(Action<bool, string> assert, string root) {
        var device = new DeviceSnapshot("SYNTHETIC AMD Ryzen", "SYNTHETIC AMD Radeon", "32 GiB synthetic",
            new { status = "synthetic", available = false }, DateTimeOffset.UtcNow);
        var manifest = new SessionManifest {
            IsSynthetic = true,
            RequestedDurationSeconds = 60,
            Timing = ClockMetadata.Create(),
            Target = new TargetProcess(4242, "SyntheticAMD.exe", DateTimeOffset.UtcNow.AddHours(-1)),
        };
        // Start, end and the recording QPC bounds are all pinned to the clock anchor before the
        // writer is created.
        manifest.StartedUtc = manifest.Timing.AnchorUtc;
        manifest.EndedUtc = manifest.StartedUtc;
        manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
        manifest.Timing.RecordingEndQpc = manifest.Timing.AnchorQpc;
        var driver = new FixtureDriver();
        using var source = new AmdLimitSource(driver);
        var summary = new SensorSessionSummary();
        var compatibility = new CompatibilityBuilder();
        string frameHeader = "Application,ProcessID,SwapChainAddress,CPUStartQPC";
        string fixtureRoot = Path.Combine(root, "amd-synthetic");
        await using var writer = new SessionWriter(Path.Combine(fixtureRoot, "work"), manifest, device, frameHeader);
        IReadOnlyList<SensorReading> sensors = Array.Empty<SensorReading>();
        writer.Event("recording_start", "SYNTHETIC AMD fixture; no physical device", manifest.Timing.RecordingStartQpc);
        for (int poll = 0; poll < 4; poll++) {
            // Each poll is one second after the last: start, start+1 s, start+2 s and start+3 s.
            long stamp = manifest.Timing.RecordingStartQpc + poll * Stopwatch.Frequency;
            // Stamps 100 to 103 always advance, so only poll 0 is a warm-up; poll 2 puts mask 2 on
            // the GPU and 1 on the CPU, and the other polls swap them.
            driver.Next = _ => Metrics((ulong)(poll + 100), poll == 2 ? 2u : 1u, poll == 2 ? 1u : 2);
            sensors = source.Sample([new AmdGpuIdentity("gpu/0", "Radeon synthetic", 7, @"PCI\SYNTHETIC_A")],
                "cpu/0", true, "unsupported", stamp);
            writer.Sensors(sensors);
            summary.Observe(sensors);
            compatibility.Observe(sensors, sensors.Select(r => new SensorCapability(r.SensorId, r.Status,
                "Synthetic AMD fixture only.")).ToArray());
            writer.Frame(new FrameRecord(stamp,
                $"SyntheticAMD.exe,4242,0x1,{stamp}"));
        }
        // The window ends one second after the last poll.
        long end = manifest.Timing.RecordingStartQpc + 4 * Stopwatch.Frequency;
        writer.EndWindow(end);
        writer.Event("recording_end", "user_stop", end);
        await writer.FinishAsync(end, "user_stop", new {
            errors = Array.Empty<CollectionError>(),
            capabilities = sensors.Select(r => new SensorCapability(r.SensorId,
                r.Status, "Synthetic AMD fixture only.")).ToArray(),
            validation = new {
                status = "synthetic_amd_no_physical_validation",
                sensors = summary.Report,
                amd = new { reason = source.Reason, queries = source.LastQueries },
            },
            relight = new {
                status = "synthetic_fixture",
                removed = 0,
                detail = "",
                exitCode = (int?)null,
                kept = 0,
            },
        });
        string session = await writer.ExportAsync(fixtureRoot);
        // 24 sensor samples across 4 polls means six readings per poll.
        assert(writer.SensorSampleCount == 24 && writer.FrameCount == 4 && writer.Manifest.IsSynthetic &&
            !writer.Manifest.CollectionComplete, "amd_synthetic_flags_export_through_real_session_writer");
        var features = compatibility.Build(device, [new("cpu/0", "SYNTHETIC AMD CPU", "Cpu", "synthetic"),
            new("gpu/0", "SYNTHETIC AMD GPU", "GpuAmd", "synthetic")],
            new PlatformFacts("SYNTHETIC", "SYNTHETIC", "SYNTHETIC", "SYNTHETIC", "x64", "synthetic"),
            false, true, 4, true);
        var exported = CompatibilityCheck.Save(Path.Combine(fixtureRoot, "compatibility"), features);
        // Expects four thermal_current or power_current features, each with exactly one sensor
        // reading, while the report stays flagged synthetic.
        assert(features.Features.Count(f => f.Signal is "thermal_current" or "power_current" && f.SensorsWithReadings == 1) == 4 &&
            features.IsSynthetic, "amd_experimental_observations_reach_compatibility_report_without_certification");
        SessionWriter.WriteJsonAtomic(Path.Combine(fixtureRoot, "result.json"),
            new { success = true, synthetic = true, session, compatibility = exported.Path, physicalCollection = false });
    }

    /// <summary>
    /// Key 35 carries the GPU mask and key 45 the CPU mask, with sample rate 1000.
    /// </summary>
    internal static AmdMetricFrame Metrics(ulong stamp, uint gpuValue = 0, uint cpuValue = 0) =>
        new("ok", stamp, 1_000, new Dictionary<int, uint> {
            [35] = gpuValue,
            [45] = cpuValue
        });
}
