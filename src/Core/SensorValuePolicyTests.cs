/*
 * Exercises the numeric sensor policy at its boundaries and checks that its rulings hold in the
 * policy, the collector, compatibility tracking and a full synthetic session write and export. The
 * fixture table drives each stage. Each reading is checked against the table's expected status,
 * value and failure code, and normalizing twice must change nothing. The compatibility builder is
 * fed a rejected sample and then a valid zero to test its history. Two recording passes, one
 * normalized by the collector first and one left to the writer, must give the same counts and
 * expected output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class SensorValuePolicyTests
{
    /// <summary>
    /// Failure is the expected validation code, where null means the value is accepted. Status is
    /// the input status, which is kept unchanged unless the value is rejected.
    /// </summary>
    private sealed record Case(string Type, string Unit, double? Input, string? Failure = null, string Status = "ok");

    /// <summary>
    /// BitIncrement and BitDecrement give the nearest double just outside each limit, so the limits
    /// are inclusive: load 0..100, temperature -273.15..2000, and the generic ±1e12.
    /// -double.Epsilon fails while -0.0 passes, and voltage and ratio may be negative.
    /// </summary>
    private static Case[] Cases() =>
    [
        new("load", "%", 0), new("load", "%", -0.0), new("load", "%", 100), new("load", "%", 50),
        new("load", "%", -double.Epsilon, "load_out_of_range"), new("load", "%", double.BitIncrement(100), "load_out_of_range"),
        new("load", "%", -123456, "load_out_of_range"), new("load", "%", 101, "load_out_of_range"),
        new("load", "%", null, "missing_value"), new("load", "%", double.NaN, "nonfinite_value"),
        new("load", "%", double.PositiveInfinity, "nonfinite_value"), new("load", "%", double.NegativeInfinity, "nonfinite_value"),
        new("temperature", "C", -273.15), new("temperature", "C", 2000), new("temperature", "C", -20),
        new("temperature", "C", double.BitDecrement(-273.15), "temperature_out_of_range"),
        new("temperature", "C", double.BitIncrement(2000), "temperature_out_of_range"),
        new("clock", "MHz", -1, "negative_value"), new("power", "W", -1, "negative_value"),
        new("data", "GiB", -1, "negative_value"), new("small_data", "MiB", -1, "negative_value"),
        new("fan", "RPM", -1, "negative_value"), new("throughput", "B/s", -1, "negative_value"),
        new("fan", "RPM", 0), new("clock", "MHz", 0), new("power", "W", 0),
        new("voltage", "V", -1), new("factor", "ratio", -1), new("factor", "ratio", 0.5),
        new("voltage", "V", -1e12), new("power", "W", 1e12),
        new("voltage", "V", double.BitDecrement(-1e12), "number_out_of_range"),
        new("power", "W", double.BitIncrement(1e12), "number_out_of_range"),
        new("factor", "ratio", double.MaxValue, "number_out_of_range"), new("factor", "ratio", double.MinValue, "number_out_of_range"),
        new("load", "%", 42, null, "unsupported"), new("load", "%", 42, null, "failed"), new("load", "%", 42, null, "stale"),
        new("load", "%", 42, null, "permission_denied"), new("load", "%", 42, null, "driver_missing")
    ];

    /// <summary>
    /// assert receives a condition and a check name. root is the directory under which both session
    /// outputs are written.
    /// </summary>
    internal static async Task RunAsync(Action<bool, string> assert, string root)
    {
        var cases = Cases();
        for (var i = 0; i < cases.Length; i++)
        {
            var c = cases[i];
            // i + 1 gives each fixture a distinct timestamp and sensor id.
            var source = new SensorReading(i + 1, "fixture/" + i, "gpu/0", "Synthetic boundary", c.Type, c.Unit, c.Input, c.Status, "synthetic");
            var normalized = SensorValuePolicy.Normalize(source);
            var expectedStatus = c.Failure == null ? c.Status : "failed";
            // A value survives only with status "ok". A non-ok status such as "stale" with 42
            // expects a null value but no failure code.
            double? expectedValue = expectedStatus == "ok" ? c.Input : null;
            assert(normalized.Status == expectedStatus && normalized.Value == expectedValue && normalized.ValidationFailure == c.Failure,
                "sensor_numeric_boundary_" + i);
            // Normalizing an already normalized reading must return an equal record, and the
            // source record must still hold the fixture input.
            assert(SensorValuePolicy.Normalize(normalized) == normalized && source.Value.Equals(c.Input),
                "sensor_numeric_idempotent_and_input_immutable_" + i);
        }

        var unknown = new SensorReading(1, "unknown", "gpu/0", "Unknown", "unrecognized", "wrong", 42, "made_up", "synthetic");
        // Unrecognized type, unit and status must pass through unchanged rather than be mapped to
        // known ones.
        assert(SensorValuePolicy.Normalize(unknown).Status == "made_up" && SensorValuePolicy.Normalize(unknown).Unit == "wrong",
            "sensor_numeric_policy_does_not_launder_unknown_metadata_or_status");

        var invalid = new SensorReading(1, "gpu/0/load/test", "gpu/0", "Synthetic load", "load", "%", -1000, "ok", "synthetic");
        var list = new List<SensorReading> { invalid };
        // NormalizeReadings replaces entries inside the list, so list[0] is read back after the
        // call.
        SensorCollector.NormalizeReadings(list);
        assert(list[0].Status == "failed" && list[0].Value == null && list[0].ValidationFailure == "load_out_of_range",
            "collector_boundary_rejects_finite_out_of_range_values");

        var device = new DeviceSnapshot("Synthetic CPU", "Synthetic GPU", "Synthetic RAM", new { }, DateTimeOffset.UnixEpoch);
        var builder = new CompatibilityBuilder();
        // The capability claims "ok", but the sample itself fails range checks. The builder must
        // report the sample's own failure instead of the claim.
        builder.Observe([invalid], [new SensorCapability(invalid.SensorId, "ok", "Untrusted success claim")]);
        // Each call builds a fresh document from everything the builder has observed so far.
        CompatibilityDocument Document() => builder.Build(device, [], new PlatformFacts("Synthetic", "Synthetic", "Synthetic", "Synthetic", "x64", "synthetic"),
            false, true, 5, true, null, null);
        var compatibility = Document().Sensors.Single();
        assert(compatibility.LastStatus == "failed" && compatibility.LastValue == null && compatibility.ValidSamples == 0 &&
            compatibility.Reason.Contains("load_out_of_range"), "compatibility_invalid_sample_cannot_inherit_success_claim");
        // A later copy of the same sensor with value 0 must count as a real reading. It moves the
        // last status to ok, while the earlier failure stays in Statuses.
        builder.Observe([invalid with { TimestampQpc = 2, Value = 0 }], []);
        compatibility = Document().Sensors.Single();
        assert(compatibility.LastStatus == "ok" && compatibility.ValidSamples == 1 && compatibility.LastValue == 0 &&
            compatibility.Statuses["failed"] == 1, "compatibility_recovers_to_real_zero_without_erasing_failure_count");

        var hardware = new[] { new HardwareDescriptor("gpu/0", "Synthetic NVIDIA GPU", "GpuNvidia", "LibreHardwareMonitorLib/0.9.6") };
        // The device details now carry a hardware entry for "gpu/0", which the sensor ids below
        // sit under.
        device = device with { Details = new { hardware } };

        // The collector pass rejects values before the writer sees them. The writer_defence pass
        // hands raw values to the writer, which must reject them itself.
        foreach (var useCollector in new[] { true, false })
        {
            var name = useCollector ? "collector" : "writer_defence";
            var output = Path.Combine(root, "sensor-range", name);
            var timing = ClockMetadata.Create();
            timing.RecordingStartQpc = timing.AnchorQpc;
            timing.RecordingEndQpc = timing.AnchorQpc;
            var run = new SessionManifest { IsSynthetic = true, RequestedDurationSeconds = 60, Timing = timing,
                Target = new TargetProcess(4242, "SyntheticGame.exe", timing.AnchorUtc.AddMinutes(-1)),
                StartedUtc = timing.AnchorUtc, EndedUtc = timing.AnchorUtc };
            await using var writer = new SessionWriter(output, run, device,
                "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,CPUStartQPC,FrameTime,CPUBusy,CPUWait,GPULatency,GPUTime,GPUBusy,GPUWait,DisplayLatency,DisplayedTime,AnimationError,AnimationTime,MsFlipDelay,AllInputToPhotonLatency,ClickToPhotonLatency");
            var rows = cases.Select((c, i) => new SensorReading(timing.AnchorQpc + (i + 1) * Stopwatch.Frequency / 10,
                "gpu/0/fixture/" + i, "gpu/0", "Synthetic boundary " + i, c.Type, c.Unit, c.Input,
                c.Status, "synthetic")).ToList();
            // One sensor goes 0 → 50 → -123456 → 100 → 101 → 0. Two of these readings fail, and
            // the stream then recovers to zero, which adds 2 to the expected failure counts.
            double[] sequence = [0, 50, -123456, 100, 101, 0];
            for (var i = 0; i < sequence.Length; i++)
                rows.Add(new SensorReading(timing.AnchorQpc + (i + 1) * Stopwatch.Frequency,
                    "gpu/0/load/5-970479410dd51c63", "gpu/0", "D3D 3D", "load", "%", sequence[i],
                    "ok", "LibreHardwareMonitorLib/0.9.6"));
            // ToArray fixes the expectations from the fixture table before the collector can
            // rewrite rows. Status and value mirror the per-case rule, and the sequence entries
            // follow the 0..100 load range.
            var expected = rows.Select((r, i) => new
            {
                r.SensorId,
                r.TimestampQpc,
                Status = i < cases.Length ? cases[i].Failure == null ? cases[i].Status : "failed" :
                    sequence[i - cases.Length] is >= 0 and <= 100 ? "ok" : "failed",
                Value = i < cases.Length ? cases[i].Failure == null && cases[i].Status == "ok" ? cases[i].Input : null :
                    sequence[i - cases.Length] is >= 0 and <= 100 ? sequence[i - cases.Length] : null
            }).ToArray();
            if (useCollector) SensorCollector.NormalizeReadings(rows);
            writer.Sensors(rows);
            // This sample is stamped one tick before the anchor. The assertion below requires that
            // it adds neither a sample nor a rejected row.
            writer.Sensors([invalid with { TimestampQpc = timing.AnchorQpc - 1 }]);
            // Ten frames at one-second steps, with fields in the order of the header passed to the
            // writer.
            for (var i = 1; i <= 10; i++)
            {
                var frameQpc = timing.AnchorQpc + i * Stopwatch.Frequency;
                writer.Frame(new(frameQpc, FormattableString.Invariant($"SyntheticGame.exe,4242,0x1,DXGI,0,0,1,Hardware: Independent Flip,{frameQpc},1000,2,998,0.2,5,5,0,6,1000,0,0,NA,NA,NA")));
            }
            writer.Event("foreground_target", "true", timing.AnchorQpc);
            // End falls 60 seconds after the anchor, matching RequestedDurationSeconds.
            var end = timing.AnchorQpc + 60 * Stopwatch.Frequency;
            await writer.FinishAsync(end, "duration_elapsed", new
            {
                errors = Array.Empty<CollectionError>(),
                capabilities = Array.Empty<SensorCapability>(),
                valueValidation = new { report = writer.ValueValidationReport, scope = "synthetic_numeric_roundtrip_only" },
                presentMon = new { command = "PresentMon/2.6.0 --v2_metrics --qpc_time", restarts = 0, lastError = "",
                    exitCode = (int?)null, malformedRows = 0, overflowRows = writer.OverflowCount }
            });
            var package = await writer.ExportAsync(Path.Combine(output, "packages"));
            // Stores the package path, per-row expectations and the expected failure total beside
            // the output for external checks.
            SessionWriter.WriteJsonAtomic(Path.Combine(output, "expected.json"), new { complete = true, package,
                rows = expected, expectedFailed = cases.Count(c => c.Failure != null) + 2, nonFinite = "gpu/0/load/5-970479410dd51c63" });
            var report = System.Text.Json.JsonSerializer.SerializeToElement(writer.ValueValidationReport, RecorderJson.Options);
            // The rejected total must equal the fixture failures plus the two sequence failures in
            // both passes. A reading rejected by the collector must not be counted again by the
            // writer.
            assert(writer.SensorSampleCount == rows.Count &&
                report.GetProperty("rejected_rows").GetInt64() == cases.Count(c => c.Failure != null) + 2,
                "sensor_numeric_writer_scope_and_once_only_failure_count_" + name);
            // The writer has already finished, so this invalid sample must leave both the sample
            // count and the rejected count unchanged.
            writer.Sensors([invalid with { TimestampQpc = timing.AnchorQpc }]);
            report = System.Text.Json.JsonSerializer.SerializeToElement(writer.ValueValidationReport, RecorderJson.Options);
            report = report.GetProperty("rejected_rows");
            assert(writer.SensorSampleCount == rows.Count &&
                report.GetInt64() == cases.Count(c => c.Failure != null) + 2, "sensor_numeric_closed_writer_does_not_count_rejected_samples_" + name);
        }
    }
}
