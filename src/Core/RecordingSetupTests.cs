/*
 * Runs self-checks of the recording setup rules and reports each result through a caller-supplied
 * assert callback that takes a pass flag and a label. The checks cover duration limits, the
 * controller refusing duration changes while busy, and how a restarted or next game process is
 * chosen. They also cover the GamePreparation loop and the decoding of Intel, NVIDIA and ASUS
 * sensor values. The preparation checks share one mutable now variable: each delay delegate adds
 * 0.25 seconds and pumps FakeCapture instances, whose frames and exit depend on that clock. Each
 * block resets now, and where needed the capture list, before building its own GamePreparation.
 */
using System.Text.Json;
using GarnoRel.Recorder.Collection;
namespace GarnoRel.Recorder.Core;

static class RecordingSetupTests
{
    internal static async Task RunAsync(Action<bool, string> assert)
    {
        // Minutes map to seconds by a factor of 60, so the range 1 to 60 minutes gives 60 to 3600
        // seconds.
        assert(RecordingDuration.Seconds(1) == 60 && RecordingDuration.Seconds(60) == 3600, "duration_one_to_sixty_minutes_default_ten");
        foreach (int minutes in new[] { 0, -1, 61 })
        {
            var rejected = false;
            try { RecordingDuration.Seconds(minutes); } catch (ArgumentOutOfRangeException) { rejected = true; }
            assert(rejected, "invalid_duration_minutes_rejected_" + minutes);
        }
        // 61 seconds is rejected even though it lies between one minute and one hour, so validity
        // is not just a range check.
        assert(!RecordingDuration.IsValidSeconds(double.NaN) && !RecordingDuration.IsValidSeconds(61) && !RecordingDuration.IsValidSeconds(0) && !RecordingDuration.IsValidSeconds(3601), "manifest_duration_invalid_values_rejected");
        var controller = new RecorderController("unused-test-desktop", "unused-test-root");
        // A new controller starts at 10 minutes; a successful change to 60 must show up in the
        // view as 3600 seconds.
        assert(controller.DurationMinutes == 10 && controller.SetDurationMinutes(60) && controller.View.RequestedDurationSeconds == 3600, "controller_reports_selected_duration");
        // Injects a view in the Recording state so the controller treats itself as busy without
        // starting a real capture.
        controller.SetUiTestPreview(new RecorderView("Recording", "synthetic busy fixture", null, 0, 0, 0, true, false, null, 3600, false, false));
        // While busy, SetDurationMinutes returns false and the earlier 60-minute choice is kept.
        assert(!controller.SetDurationMinutes(1) && controller.DurationMinutes == 60, "active_duration_cannot_change");
        await controller.ShutdownAsync();
        // 3720 seconds is the full 3600-second hour plus 120 seconds for preparation.
        var presentMon = new PresentMonCapture(null, 3720);
        try { assert(presentMon.MaximumCaptureSeconds == 3720, "presentmon_watchdog_covers_full_hour_and_preparation"); }
        finally { await presentMon.DisposeAsync(); }
        var now = 0.0;
        var original = new TargetProcess(1, "Game.exe", DateTimeOffset.UnixEpoch) { ExecutablePath = @"C:\Games\Game.exe" };
        // The replacement keeps the original's name and path, but gets a new pid and starts one
        // second later, which is what a relaunch looks like.
        var startedReplacement = original with { Pid = 2, StartedUtc = DateTimeOffset.UnixEpoch.AddSeconds(1) };
        assert(TargetDiscovery.SelectReplacement(original, new[] { startedReplacement }) == startedReplacement, "restart_exact_path_rebinds");
        assert(TargetDiscovery.SelectReplacement(original, new[] { startedReplacement with { ExecutablePath = @"C:\Other\Game.exe" } }) is null, "same_name_wrong_path_never_rebinds");
        // A candidate that started before the original is an instance that already existed, not a
        // restart.
        assert(TargetDiscovery.SelectReplacement(original, new[] { startedReplacement with {
            StartedUtc = original.StartedUtc.AddSeconds(-1)
        } }) is null, "older_existing_instance_never_becomes_replacement");
        assert(TargetDiscovery.SelectReplacement(original with { ExecutablePath = null }, new[] { startedReplacement }) is null,
            "missing_path_never_rebinds_by_name");
        // Two matching candidates give no answer, so the caller keeps waiting rather than
        // guessing.
        assert(TargetDiscovery.SelectReplacement(original, new[] { startedReplacement, startedReplacement with { Pid = 3 } }) is null,
            "ambiguous_replacement_waits");
        var serializedTarget = JsonSerializer.Serialize(original, RecorderJson.Options);
        // The executable path is used for matching but must not appear in the JSON produced with
        // RecorderJson.Options.
        assert(!serializedTarget.Contains("executable_path"), "target_installation_path_never_exported");
        var game = new TargetProcess(21, "RainbowSix.exe", original.StartedUtc) { ExecutablePath = @"C:\Games\RainbowSix.exe" };
        var unrelatedGame = new TargetProcess(22, "cs2.exe", original.StartedUtc) { ExecutablePath = @"C:\Other\cs2.exe" };
        // With a previous target, Find keeps that game even when other candidates are running.
        assert(NextRecordingTarget.Find(new[] { original, game, unrelatedGame }, original) == original,
            "record_again_prefers_same_running_manual_game_even_with_other_candidates");
        assert(NextRecordingTarget.Find(new[] { game }, game) == game,
            "record_again_accepts_same_pid_without_relaunch");
        // Find reuses the SelectReplacement rules, so a relaunched copy at the same path is
        // accepted.
        assert(NextRecordingTarget.Find(new[] { startedReplacement }, original) == startedReplacement,
            "record_again_retains_existing_path_matching_policy");
        assert(NextRecordingTarget.Find(new[] { unrelatedGame }, game) is null,
            "record_again_does_not_switch_to_an_unrelated_game");
        // Without a previous target, Find picks the single candidate and returns null when there
        // are two.
        assert(NextRecordingTarget.Find(new[] { game, unrelatedGame }, null) is null &&
            NextRecordingTarget.Find(new[] { game }, null) == game,
            "initial_automatic_selection_policy_unchanged");
        now = 0;
        var captures = new List<FakeCapture>();
        // The pid steps from 1 to 4 every 2 seconds: 1 before t=2, 2 before t=4, 3 before t=6,
        // then 4 from t=6 on.
        int CurrentPid() => Math.Min(4, 1 + (int)(now / 2));
        var preparation = new GamePreparation(
            _ => original with { Pid = CurrentPid() },
            process => process.Pid == CurrentPid(),
            CurrentPid,
            () => { var capture = new FakeCapture(() => now, CurrentPid() == 4 ? double.PositiveInfinity : CurrentPid() * 2); captures.Add(capture); return capture; },
            () => now,
            _ => { now += 0.25; foreach (var capture in captures) capture.Pump(); return Task.CompletedTask; });
        var prepared = await preparation.WaitAsync(original, _ => { }, _ => { }, CancellationToken.None);
        // The last restart happens at t=6, so 15 seconds of stability end no earlier than t=21,
        // after four capture attempts.
        assert(prepared.Target.Pid == 4 && prepared.Attempts == 4 && now >= 21,
            "four_launcher_restarts_wait_for_final_15s_stability");
        // Abandoned traces are disposed by GamePreparation; the surviving capture belongs to the
        // caller, which disposes it next.
        assert(captures.Take(3).All(c => c.Disposed) && !captures[3].Disposed,
            "each_abandoned_trace_disposed_final_capture_transferred");
        await prepared.Capture.DisposeAsync();

        now = 0; captures.Clear();
        // Two rounds against the same unchanged process check that a finished preparation leaves
        // nothing that a second one reuses.
        for (var round = 0; round < 2; round++)
        {
            var reusable = new GamePreparation(
                _ => original,
                _ => true,
                () => original.Pid,
                () => { var capture = new FakeCapture(() => now, double.PositiveInfinity); captures.Add(capture); return capture; },
                () => now,
                _ => { now += 0.25; captures[captures.Count - 1].Pump(); return Task.CompletedTask; });
            var reused = await reusable.WaitAsync(original, _ => { }, _ => { }, CancellationToken.None);
            assert(reused.Target == original && reused.Attempts == 1, "same_process_preparation_round_" + (round + 1));
            await reused.Capture.DisposeAsync();
        }
        assert(captures.Count == 2 && captures.All(c => c.Disposed), "repeat_rounds_use_separate_owned_captures");

        now = 0; captures.Clear();
        using var cancel = new CancellationTokenSource();
        var cancelling = new GamePreparation(
            _ => original,
            _ => true,
            () => 1,
            () => { var capture = new FakeCapture(() => now, double.PositiveInfinity); captures.Add(capture); return capture; },
            () => now,
            _ => { now += 0.25; if (now >= 2) cancel.Cancel(); return Task.CompletedTask; });
        var stopped = false;
        try { await cancelling.WaitAsync(original, _ => { }, _ => { }, cancel.Token); }
        catch (OperationCanceledException) { stopped = true; }
        // The trace created before cancelling must be disposed even though no prepared result
        // reaches the caller.
        assert(stopped && captures.All(c => c.Disposed), "cancel_during_preparation_disposes_trace_without_session");

        now = 0;
        // The process is never found and the capture factory is null, so the loop never reaches
        // the capture stage.
        var timeout = new GamePreparation(_ => null, _ => false, () => 0, null, () => now,
            _ => { now += 0.25; return Task.CompletedTask; });
        var timedOut = false;
        try { await timeout.WaitAsync(original, _ => { }, _ => { }, CancellationToken.None); }
        catch (TimeoutException) { timedOut = true; }
        // Steps of 0.25 seconds reach exactly 90 after 360 delays, so the deadline is checked
        // against the total time, not per attempt.
        assert(timedOut && now == 90, "restart_search_has_total_90s_deadline");

        foreach (var stall in new[] { true, false })
        {
            now = 0;
            FakeCapture? capture = null;
            // In the foreground case, the third delegate returns 0 instead of 1 for 5 <= t < 8.
            var resetting = new GamePreparation(_ => original, _ => true, () => !stall && now >= 5 && now < 8 ? 0 : 1,
                () => capture = new FakeCapture(() => now, double.PositiveInfinity, time => !stall || time < 5 || time >= 9),
                () => now, _ => { now += 0.25; capture?.Pump(); return Task.CompletedTask; });
            var result = await resetting.WaitAsync(original, _ => { }, _ => { }, CancellationToken.None);
            // Stability restarts when the interruption ends: 9 + 15 = 24 for the stall case and 8
            // + 15 = 23 for the foreground case.
            assert(now >= (stall ? 24 : 23),
                stall ? "frame_stall_resets_preparation_stability" : "foreground_loss_resets_preparation_stability");
            await result.Capture.DisposeAsync();
        }

        now = 0;
        FakeCapture? failed = null;
        // The failing capture reports HasExited at once while the process is still found and
        // matched.
        var liveFailure = new GamePreparation(_ => original, _ => true, () => 1, () => failed = new FakeCapture(() => now, double.PositiveInfinity, null, true),
            () => now, _ => { now += 0.25; return Task.CompletedTask; });
        var failedClosed = false;
        try { await liveFailure.WaitAsync(original, _ => { }, _ => { }, CancellationToken.None); }
        catch (InvalidOperationException) { failedClosed = true; }
        // The error must surface as InvalidOperationException within the first second, with the
        // capture disposed, rather than be retried as a game restart.
        assert(failedClosed && failed!.Disposed && now < 1,
            "live_game_capture_failure_is_not_hidden_as_restart");

        // Bit(value, index) returns the single bit at index; in 0b10, bit 0 is 0 and bit 1 is 1.
        assert(IntelLimitSource.Bit(0b10, 0) == 0 && IntelLimitSource.Bit(0b10, 1) == 1,
            "intel_sticky_history_does_not_become_current_throttling");
        assert(IntelLimitSource.Bit(1UL << 10, 10) == 1, "intel_current_power_bit_decode");
        // The low half holds 800 and the high half 1600; the expected 100 and 200 equal each
        // divided by 8, that is 2 to the power 3.
        assert(IntelLimitSource.RaplWatts((1600UL << 32) | 800, 3, false) == 100 &&
            IntelLimitSource.RaplWatts((1600UL << 32) | 800, 3, true) == 200,
            "intel_pl1_pl2_watts_decode_independently");
        const ulong nvThermalMask = (1UL<<5)|(1UL<<6);
        // Bit 3 is set but lies outside the mask of bits 5 and 6, so the result is 0 rather than
        // 1.
        assert(NvidiaLimitSource.Decode(nvThermalMask, 1UL<<3, nvThermalMask) == 0,
            "nvml_ambiguous_hw_slowdown_is_not_thermal");
        assert(NvidiaLimitSource.Decode(nvThermalMask, 1UL<<6, nvThermalMask) == 1 && NvidiaLimitSource.Decode(nvThermalMask, 1UL<<5, nvThermalMask) == 1,
            "nvml_sw_and_hw_thermal_bits");
        // The supported set holds only bit 5 of the two mask bits, so the result is null instead
        // of a reading.
        assert(NvidiaLimitSource.Decode(1UL<<5, 0, nvThermalMask) is null,
            "nvml_incomplete_supported_mask_stays_missing");
        // Bit 2 counts when set; bit 7, outside the mask, does not turn the result into 1.
        assert(NvidiaLimitSource.Decode(1UL<<2, 1UL<<2, 1UL<<2) == 1 && NvidiaLimitSource.Decode(1UL<<2, 1UL<<7, 1UL<<2) == 0,
            "nvml_power_cap_is_separate_from_external_power_brake");
        assert(NvidiaLimitSource.Status(3) == "unsupported" && NvidiaLimitSource.Status(4) == "permission_denied" && NvidiaLimitSource.Status(999) == "failed",
            "nvml_errors_never_become_healthy_zero");
        // 65581 is 65536 + 45; the low 16 bits, 45, give 4500, and 65536 with low bits 0 gives a
        // real 0.
        assert(AsusFanSource.Decode(65581u) == 4500 && AsusFanSource.Decode(65536u) == 0,
            "asus_rpm_scale_and_real_stopped_fan");
        // 65791 is 65536 + 255, which would mean 25500, and is treated as missing, as are 0 and
        // uint.MaxValue.
        assert(AsusFanSource.Decode(0u) is null && AsusFanSource.Decode(uint.MaxValue) is null && AsusFanSource.Decode(65791u) is null,
            "asus_absence_sentinel_and_implausible_speed_missing");
        var historyOnly = new SensorSessionSummary();
        // The only reading is the thermal history value, with status ok and value 1.
        historyOnly.Observe(new[] { new SensorReading(1, "cpu/0/intel/thermal_history", "cpu/0", "CPU package thermal status history since reset or clear", "factor", "ratio", 1, "ok", "Intel architectural MSR/PawnIO/LHM-0.9.6") });
        // A history-only reading must not count as current CPU thermal data in the summary text.
        assert(historyOnly.Text.Contains("CPU thermal: unavailable"), "saved_summary_excludes_preexisting_sticky_history");
    }
    /// <summary>
    /// Stands in for a frame capture whose exit and frame flow depend only on the shared test
    /// clock.
    /// </summary>
    sealed class FakeCapture : IFrameCapture
    {
        /// <summary>
        /// Holds the clock, the time at which the capture dies, an optional check of whether frames
        /// flow at a given time, and a flag for immediate failure.
        /// </summary>
        Func<double> now; double death; Func<double, bool>? producing; bool fail;
        public FakeCapture(Func<double> now, double death, Func<double, bool>? producing = null, bool fail = false)
        { this.now = now; this.death = death; this.producing = producing; this.fail = fail; }
        /// <summary>
        /// Read by the assertions to check who disposed each capture.
        /// </summary>
        internal bool Disposed;
        /// <summary>
        /// With fail set, the capture counts as exited from the start, whatever the clock says.
        /// </summary>
        public bool HasExited => fail || now() >= death;
        public string StandardError => "synthetic test capture failure";
        public Task StartAsync(TargetProcess target, string sessionName, Action<FrameRecord> onFrame, CancellationToken token)
        { _frame = onFrame; Pump(); Pump(); Pump(); return Task.CompletedTask; }
        Action<FrameRecord>? _frame;
        internal void Pump()
        {
            // Frames stop for good once the capture is disposed or its death time is reached.
            if (Disposed || now() >= death) return;
            // Without a producing check, every pump sends one frame.
            if (producing?.Invoke(now()) ?? true) _frame?.Invoke(new FrameRecord(1, "synthetic"));
        }
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }
}
