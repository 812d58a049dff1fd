/*
 * Checks the build constants first, so that each build flavour has a distinct version string and
 * data folder. Then feeds SensorSessionSummary synthetic sensor rows and inspects its serialized
 * Report, mainly the valid, active and missing sample counts and the latest status and source of
 * each indicator and fan. JSON snapshots show that empty or unrelated batches change nothing.
 * Explicit failure statuses override an earlier success and recover on the next good reading.
 * Hardware scopes stay separate, and only aggregate sensors feed the CPU flags. The last block
 * routes rows through SensorValuePolicy.Normalize, so out-of-range values become failed, missing
 * samples while true zeros stay valid.
 */
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

/// <summary>
/// Proves the incremental summary remains stable across no-op and partial
/// batches while preserving real zeroes and later stale or failed states.
/// </summary>
internal static class SensorSessionSummaryTests
{
    /// <summary>
    /// Passes the id twice and a constant 1 as the first argument. The sixth argument is RPM for
    /// fan rows and ratio otherwise. value defaults to 0 and status to ok.
    /// </summary>
    private static SensorReading Row(
        string id,
        double? value = 0,
        string status = "ok",
        string hardware = "cpu/0",
        string type = "factor",
        string source = "synthetic-current")
        => new(1, id, hardware, id, type, type == "fan" ? "RPM" : "ratio",
            value, status, source);

    /// <summary>
    /// Serializes the whole report with the shared recorder options, so any field change makes two
    /// snapshots unequal as strings.
    /// </summary>
    private static string Snapshot(SensorSessionSummary summary)
        => JsonSerializer.Serialize(summary.Report, RecorderJson.Options);

    /// <summary>
    /// Single throws if the name is absent or repeated, which stops the run instead of failing a
    /// named assert.
    /// </summary>
    private static JsonElement Indicator(SensorSessionSummary summary, string name)
        => JsonSerializer.SerializeToElement(summary.Report, RecorderJson.Options)
            .GetProperty("indicators").EnumerateArray()
            .Single(i => i.GetProperty("name").GetString() == name);

    /// <summary>
    /// Example: Counts(item, 2, 1, 0) means two valid readings, one of them active (nonzero), and
    /// none missing.
    /// </summary>
    private static bool Counts(
        JsonElement item,
        int valid,
        int active,
        int missing)
        => item.GetProperty("valid_samples").GetInt32() == valid
           && item.GetProperty("active_samples").GetInt32() == active
           && item.GetProperty("missing_samples").GetInt32() == missing;

    internal static void Run(Action<bool, string> assert)
    {
        // The manifest version must equal the build version without its '+' suffix. The version
        // must carry the label of this build's flavour: public beta, explicit-start when no owner
        // hash is set, otherwise owner-evidence plus its revision.
        assert(
            new SessionManifest().AppVersion
                == BuildInfo.Version.Split('+')[0]
            && BuildInfo.Version.Contains(BuildInfo.PublicBeta
                ? "public-beta.7"
                : BuildInfo.OwnerProducerSha256 == null
                    ? "explicit-start-test.1"
                    : "owner-evidence-test." + BuildInfo.OwnerEvidenceRevision)
            && !BuildInfo.Version.Contains("intake-lab"),
            "explicit_start_test1_consistent_distinct_version_without_implicit_intake");
        // Flavours are tested in the order public beta, integration test, explicit-start,
        // owner-evidence, and each maps to its own folder name.
        assert(
            StartupContext.DataDirectoryName == (BuildInfo.PublicBeta ? "Recorder-Beta" : (BuildInfo.IntegrationTest ? "Recorder-Integration-Test1" : (BuildInfo.OwnerProducerSha256 == null ? "Recorder-ExplicitStart-Test1" : "Recorder-OwnerEvidence-Test" + BuildInfo.OwnerEvidenceRevision)))
            // Known folders come from shell32, so the data root is resolved only on Windows.
            && (!OperatingSystem.IsWindows() || Path.GetFileName(StartupContext.Resolve([]).DataRoot)
                == StartupContext.DataDirectoryName),
            "explicit_start_test1_data_root_is_separate_from_alpha10_test1_and_test2");
        // Public beta builds must pin the upload origin and enable both owner evidence features.
        if (BuildInfo.PublicBeta)
            assert(
                ReportTransferClient.Origin
                    == new Uri("https://garnorel.com/")
                && BuildInfo.OwnerGpuWindowRetention
                && BuildInfo.OwnerAdapterEvidence,
                "public_beta_pinned_https_and_v4_capture");
        // Integration builds need their own version, title and data folder, while keeping the
        // revision 4 evidence features.
        if (BuildInfo.IntegrationTest)
        {
            assert(
                BuildInfo.Version.Split('+')[0]
                        == "0.1.0-owner-alpha.10-owner-evidence-test.4-integration.1"
                    && BuildInfo.TestLabel == "Integration TEST 1",
                "integration_test1_distinct_version_and_title");
            assert(
                BuildInfo.OwnerGpuWindowRetention
                    && BuildInfo.OwnerAdapterEvidence
                    && BuildInfo.OwnerEvidenceRevision == "4",
                "integration_test1_preserves_v4_evidence_features");
            assert(
                StartupContext.DataDirectoryName
                    != "Recorder-OwnerEvidence-Test4",
                "integration_test1_never_uses_previous_test4_data");
        }

        /// <summary>
        /// Empty batches are a no-op. A fan-only batch keeps the latest
        /// indicator evidence and changes no indicator count.
        /// </summary>
        var summary = new SensorSessionSummary();
        // Baseline taken before any batch. The empty Observe must leave it identical, and CPU
        // thermal must still read not_observed rather than a failure.
        var empty = Snapshot(summary);
        summary.Observe([]);
        assert(
            Snapshot(summary) == empty
            && Indicator(summary, "CPU thermal")
                .GetProperty("last_status").GetString()
                == "not_observed",
            "summary_empty_initial_batch_is_not_evidence_of_unsupported_hardware");
        // Seeds four indicators: CPU thermal and GPU power get value 1 (active), while CPU power
        // and GPU thermal get the default 0 (valid but inactive).
        summary.Observe(
        [
            Row("cpu/0/intel/thermal_current", 1),
            Row("cpu/0/intel/power_current"),
            Row("gpu/0/nvml/thermal_current", hardware: "gpu/0"),
            Row("gpu/0/nvml/power_current", 1, hardware: "gpu/0")
        ]);
        var report = JsonSerializer
            .SerializeToElement(summary.Report, RecorderJson.Options)
            .GetProperty("indicators");
        var before = report.GetRawText();
        // Fan-only rows must not touch any indicator, so the indicators JSON must match exactly.
        summary.Observe(
        [
            Row("cpu/0/asus/fan/0", 6100, hardware: "cpu/0", type: "fan"),
            Row("gpu/0/asus/fan/1", 5800, hardware: "gpu/0", type: "fan")
        ]);
        report = JsonSerializer.SerializeToElement(
            summary.Report, RecorderJson.Options).GetProperty("indicators");
        assert(
            report.GetRawText() == before,
            "summary_fan_only_tail_preserves_all_indicator_counts_status_and_sources");
        report = JsonSerializer.SerializeToElement(
            summary.Report, RecorderJson.Options).GetProperty("fans");
        // Each fan has one valid, active sample from its nonzero RPM, and none missing.
        assert(
            report.GetArrayLength() == 2
            && report.EnumerateArray().All(i => Counts(i, 1, 1, 0)),
            "summary_fan_only_tail_still_counts_fans");
        var afterTail = Snapshot(summary);
        summary.Observe([]);
        assert(
            Snapshot(summary) == afterTail,
            "summary_empty_final_batch_is_noop");
        // A zero thermal reading takes CPU thermal from 1 valid / 1 active to 2 valid / 1 active.
        // CPU power and GPU power keep their counts from the seeding batch.
        summary.Observe([Row("cpu/0/intel/thermal_current")]);
        assert(
            Counts(Indicator(summary, "CPU thermal"), 2, 1, 0)
            && Counts(Indicator(summary, "CPU power"), 1, 0, 0)
            && Counts(Indicator(summary, "GPU power"), 1, 1, 0),
            "summary_partial_indicator_batch_updates_only_that_indicator");

        /// <summary>
        /// Explicit current statuses remain visible even though an older
        /// success exists, and the same hardware still counts real data.
        /// </summary>
        foreach (var status in new[]
        {
            "unsupported", "failed", "permission_denied",
            "driver_missing", "stale"
        })
        {
            // A fresh summary for each status, so counts start at zero: one active ok reading,
            // then an explicit status with no value.
            var next = new SensorSessionSummary();
            next.Observe([Row("cpu/0/intel/thermal_current", 1)]);
            next.Observe([Row(
                "cpu/0/intel/thermal_current", null, status,
                source: "explicit-current-status")]);
            // The status row adds one missing sample, becomes last_status and source, and appears
            // as the latest entry in Text.
            var item = Indicator(next, "CPU thermal");
            assert(
                Counts(item, 1, 1, 1)
                && item.GetProperty("last_status").GetString() == status
                && item.GetProperty("source").GetString()
                    == "explicit-current-status"
                && next.Text.Contains("latest: " + status),
                "summary_explicit_current_" + status
                    + "_is_not_hidden_by_earlier_success");
            // A placeholder under a different id but the same indicator adds a second missing
            // sample and takes over status and source.
            next.Observe([Row(
                "cpu/0/factor/thermal_throttling", null, status,
                source: "explicit-placeholder")]);
            item = Indicator(next, "CPU thermal");
            assert(
                Counts(item, 1, 1, 2)
                && item.GetProperty("last_status").GetString() == status
                && item.GetProperty("source").GetString()
                    == "explicit-placeholder",
                "summary_collector_placeholder_preserves_" + status);
            // A following ok zero reading adds a valid sample, leaving active at 1 and missing at
            // 2, and returns last_status to ok.
            next.Observe([Row("cpu/0/intel/thermal_current")]);
            assert(
                Counts(
                    Indicator(next, "CPU thermal"),
                    2, 1, 2)
                && Indicator(next, "CPU thermal")
                    .GetProperty("last_status").GetString() == "ok",
                "summary_recovers_after_" + status);
        }

        /// <summary>
        /// CPU and GPU/1 are independent. Package, history, temperature and
        /// configured-limit sensors cannot become aggregate CPU flags or
        /// contribute active/missing samples.
        /// </summary>
        var scoped = new SensorSessionSummary();
        // Both failing rows are scoped to gpu/1. The thermal placeholder adds one missing sample
        // there, while the primary GPU thermal indicator must stay at zero counts.
        scoped.Observe(
        [
            Row(
                "gpu/1/factor/thermal_throttling", null, "unsupported",
                "gpu/1", source: "synthetic-library"),
            Row(
                "gpu/1/factor/power_limit", null, "failed", "gpu/1",
                source: "synthetic-library")
        ]);
        assert(
            Counts(Indicator(scoped, "GPU/1 thermal"), 0, 0, 1)
            && Indicator(scoped, "GPU/1 thermal")
                .GetProperty("last_status").GetString() == "unsupported"
            && Indicator(scoped, "GPU/1 power")
                .GetProperty("last_status").GetString() == "failed"
            && Counts(Indicator(scoped, "GPU thermal"), 0, 0, 0),
            "summary_secondary_gpu_explicit_status_is_scoped_to_its_hardware");
        var packageOnly = new SensorSessionSummary();
        // These rows are ok and nonzero, yet package, history, configured-limit and temperature
        // sensors add nothing to CPU thermal or CPU power.
        packageOnly.Observe(
        [
            Row("cpu/0/intel/package_thermal_current", 1),
            Row("cpu/0/intel/thermal_history", 1),
            Row("cpu/0/intel/power_history", 1),
            Row("cpu/0/intel/pl1_watts", 175, type: "power"),
            Row("cpu/0/temperature/0", 100, type: "temperature")
        ]);
        assert(
            Counts(Indicator(packageOnly, "CPU thermal"), 0, 0, 0)
            && Counts(Indicator(packageOnly, "CPU power"), 0, 0, 0),
            "summary_package_history_temperature_and_configured_limits_do_not_become_aggregate_flags");
        // The same three rows are fed twice, the second time reversed. Each pass only the
        // aggregate thermal_current row (value 0) counts, giving 2 valid, 0 active, 0 missing.
        // Neither the package row nor the placeholder adds a sample.
        foreach (var reversed in new[] { false, true })
        {
            var rows = new[]
            {
                Row("cpu/0/intel/package_thermal_current", 1),
                Row("cpu/0/intel/thermal_current"),
                Row("cpu/0/factor/thermal_throttling", null, "unsupported")
            };
            packageOnly.Observe(reversed ? [.. rows.Reverse()] : rows);
        }
        var selected = Indicator(packageOnly, "CPU thermal");
        assert(
            Counts(selected, 2, 0, 0)
            && selected.GetProperty("sensor_id").GetString()
                == "cpu/0/intel/thermal_current",
            "summary_cpu_thermal_uses_aggregate_not_package_union_or_placeholder_regardless_of_order");
        // The selection rule must be stated in both the report's rule field and the text output.
        assert(
            JsonSerializer.SerializeToElement(packageOnly.Report, RecorderJson.Options)
                .GetProperty("rule").GetString()!.Contains("Intel: any-core")
            && packageOnly.Text.Contains("not a union"),
            "summary_thermal_selection_is_explicit_in_saved_report_and_text");
        // Here Normalize is not applied, yet an ok status without a finite value still counts as
        // missing and reports failed.
        foreach (var nonFinite in
            new double?[] { null, double.NaN, double.PositiveInfinity,
                    double.NegativeInfinity })
        {
            var item = new SensorSessionSummary();
            item.Observe([Row("cpu/0/intel/thermal_current", nonFinite)]);
            assert(
                Counts(Indicator(item, "CPU thermal"), 0, 0, 1)
                && Indicator(item, "CPU thermal")
                    .GetProperty("last_status").GetString() == "failed",
                "summary_ok_without_finite_value_is_missing_"
                + (nonFinite?.ToString() ?? "null"));
        }

        /// <summary>
        /// An exact zero RPM is a valid reading; a later stale status is
        /// counted as missing.
        /// </summary>
        var stopped = new SensorSessionSummary();
        // Exactly 0 RPM counts as valid but not active. The stale follow-up adds a missing sample
        // and becomes last_status.
        stopped.Observe([Row("cpu/0/asus/fan/0", 0, hardware: "cpu/0", type: "fan")]);
        stopped.Observe([Row(
            "cpu/0/asus/fan/0", null, "stale", "cpu/0", "fan")]);
        var stoppedFan = JsonSerializer.SerializeToElement(stopped.Report, RecorderJson.Options)
            .GetProperty("fans")[0];
        assert(
            Counts(stoppedFan, 1, 0, 1)
            && stoppedFan.GetProperty("last_status").GetString() == "stale",
            "summary_real_zero_rpm_is_valid_and_later_stale_fan_is_missing");

        /// <summary>
        /// An out-of-range reading is missing, not active or unsupported;
        /// partial and empty batches keep that evidence, and a real zero
        /// recovers the status.
        /// </summary>
        var combined = new SensorSessionSummary();
        // These rows pass through Normalize first. For example, 1e13 exceeds the 1e12 bound, so
        // that row arrives failed with no value, giving counts of 1 valid, 1 active, 1 missing.
        combined.Observe([SensorValuePolicy.Normalize(Row(
            "cpu/0/intel/thermal_current", 1))]);
        combined.Observe([SensorValuePolicy.Normalize(Row(
            "cpu/0/intel/thermal_current", 1e13))]);
        var combinedItem = Indicator(combined, "CPU thermal");
        assert(
            Counts(combinedItem, 1, 1, 1)
            && combinedItem.GetProperty("last_status").GetString() == "failed",
            "combined_range_failure_is_missing_not_active_zero_or_unsupported");
        // -1 RPM breaks the non-negative rule for fans, so the fan gets a failed, missing sample.
        // This batch has no indicator rows, and the empty batch after it must also leave CPU
        // thermal unchanged.
        combined.Observe([SensorValuePolicy.Normalize(Row(
            "cpu/0/asus/fan/0", -1, hardware: "cpu/0", type: "fan"))]);
        combined.Observe([]);
        assert(
            Indicator(combined, "CPU thermal").GetRawText()
                == combinedItem.GetRawText(),
            "combined_partial_and_empty_batches_preserve_latest_range_failure");
        var combinedFan = JsonSerializer.SerializeToElement(
            combined.Report, RecorderJson.Options).GetProperty("fans")[0];
        assert(
            Counts(combinedFan, 0, 0, 1)
            && combinedFan.GetProperty("last_status").GetString() == "failed",
            "combined_negative_rpm_is_failed_not_stopped_fan");
        // Zero passes every factor and fan check. Thermal moves to 2 valid / 1 active / 1 missing
        // and back to ok.
        combined.Observe(
        [
            SensorValuePolicy.Normalize(Row("cpu/0/intel/thermal_current", 0)),
            SensorValuePolicy.Normalize(Row(
                "cpu/0/asus/fan/0", 0, hardware: "cpu/0", type: "fan"))
        ]);
        assert(
            Counts(Indicator(combined, "CPU thermal"), 2, 1, 1)
            && Indicator(combined, "CPU thermal")
                .GetProperty("last_status").GetString() == "ok",
            "combined_true_zero_recovers_after_range_failure");
        // Normalize keeps the unsupported status, with no value and no failure reason. Missing
        // rises to 2 and last_status shows unsupported rather than failed.
        combined.Observe([SensorValuePolicy.Normalize(Row(
            "cpu/0/factor/thermal_throttling", null, "unsupported"))]);
        assert(
            Counts(Indicator(combined, "CPU thermal"), 2, 1, 2)
            && Indicator(combined, "CPU thermal")
                .GetProperty("last_status").GetString() == "unsupported",
            "combined_actual_unsupported_remains_distinct_from_range_failure");
    }
}
