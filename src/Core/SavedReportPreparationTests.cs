namespace GarnoRel.Recorder.Core;

/// <summary>
/// Checks that the compatibility report for a saved recording is prepared
/// once, survives a cancelled send, and can be retried or regenerated.
/// </summary>
internal static class SavedReportPreparationTests
{
    /// <summary>
    /// assert takes a condition and a scenario name. root must be writable, because the fixture and
    /// the regenerated reports are written into it.
    /// </summary>
    internal static async Task RunAsync(Action<bool, string> assert, string root)
    {
        var fixture = Path.Combine(root, "prepared-report-fixture.zip");
        // Written so that returned exports name an existing file; the last scenario shows that a
        // deleted cached file forces regeneration.
        await File.WriteAllTextAsync(fixture, "SYNTHETIC preparation fixture only");
        // RunContinuationsAsynchronously keeps SetResult from running awaiting continuations
        // inline on the test's thread.
        var ready = new TaskCompletionSource<CompatibilityExport>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var calls = 0;
        // The generator blocks on ready until the test releases it, but observes the token through
        // WaitAsync so a reset can stop it.
        var preparation = new SavedReportPreparation(async token =>
        {
            Interlocked.Increment(ref calls);
            started.TrySetResult();
            return await ready.Task.WaitAsync(token);
        });
        // Constructing the preparation must not invoke the generator; work begins only at Start.
        assert(calls == 0 && !preparation.IsPreparing, "report_check_does_not_start_before_saved_recording");
        preparation.Start("recording-one.zip");
        // A repeated Start for the same recording must join the running generation, which calls ==
        // 1 below confirms.
        preparation.Start("recording-one.zip");
        // Waits until the generator is actually running, capped at five seconds so a hang fails
        // instead of blocking forever.
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
        using var cancel = new CancellationTokenSource();
        // Two callers for the same recording, one cancellable and one not, both waiting on the
        // single in-flight generation.
        var first = preparation.GetAsync("recording-one.zip", cancel.Token);
        var sendWait = preparation.GetAsync("recording-one.zip", CancellationToken.None);
        assert(calls == 1 && preparation.IsPreparing && !sendWait.IsCompleted,
            "send_waits_for_same_in_progress_report_without_second_helper");
        // Cancelling one caller must end only that wait; the shared generation and the other
        // caller stay pending.
        cancel.Cancel();
        var cancelled = false;
        try { await first; }
        catch (OperationCanceledException) { cancelled = true; }
        assert(cancelled && preparation.IsPreparing && !sendWait.IsCompleted,
            "cancel_send_preserves_background_preparation_for_retry");
        ready.SetResult(new CompatibilityExport(fixture, "synthetic"));
        var result = await sendWait;
        // A later call for the same recording returns the cached export without running the
        // generator again.
        var reused = await preparation.GetAsync("recording-one.zip", CancellationToken.None);
        assert(result.Path == reused.Path && calls == 1 && !preparation.IsPreparing,
            "completed_report_is_reused_on_send_retry");
        var wrongRecording = false;
        // With an export cached for another recording, this throws InvalidOperationException
        // instead of returning the old export or generating.
        try { await preparation.GetAsync("recording-two.zip", CancellationToken.None); }
        catch (InvalidOperationException) { wrongRecording = true; }
        assert(wrongRecording && calls == 1, "report_from_previous_game_cannot_be_attached_to_new_recording");
        // After ResetAsync the new recording gets its own generation, so calls reaches 2. ready is
        // already completed, so this generation returns at once.
        await preparation.ResetAsync();
        preparation.Start("recording-two.zip");
        await preparation.GetAsync("recording-two.zip", CancellationToken.None);
        assert(calls == 2, "new_recording_requires_its_own_fresh_report");

        await preparation.ResetAsync();
        var blockerStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var helperStopped = false;
        // This generator ends only through cancellation; the finally records that it really
        // unwound.
        var blocked = new SavedReportPreparation(async token =>
        {
            blockerStarted.SetResult();
            try { await Task.Delay(Timeout.Infinite, token); return new CompatibilityExport(fixture, "unreachable"); }
            finally { helperStopped = true; }
        });
        blocked.Start("old-recording.zip");
        await blockerStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // ResetAsync must cancel the owned generation and await it, so helperStopped is already
        // true when it returns.
        await blocked.ResetAsync();
        assert(helperStopped && !blocked.IsPreparing,
            "record_again_and_shutdown_wait_for_owned_helper_to_stop");

        var attempts = 0;
        var fail = new TaskCompletionSource<CompatibilityExport>(TaskCreationOptions.RunContinuationsAsynchronously);
        var failureStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var failed = new SavedReportPreparation(async token =>
        {
            // Only the first attempt blocks on fail; later attempts succeed at once, so attempts
            // counts how many generations ran.
            if (Interlocked.Increment(ref attempts) == 1) { failureStarted.SetResult(); return await fail.Task.WaitAsync(token); }
            return new CompatibilityExport(fixture, "retry");
        });
        failed.Start("recording.zip");
        await failureStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var send = failed.GetAsync("recording.zip", CancellationToken.None);
        fail.SetException(new IOException("Synthetic probe failure"));
        var sawFailure = false;
        try { await send; } catch (IOException) { sawFailure = true; }
        // The failure is not retried automatically: attempts stays at 1.
        assert(sawFailure && attempts == 1, "failed_background_check_does_not_retry_in_a_loop");
        // A new GetAsync for the same recording starts a second generation rather than rethrowing
        // the stored failure.
        var manualRetry = await failed.GetAsync("recording.zip", CancellationToken.None);
        assert(attempts == 2 && manualRetry.Path == fixture,
            "explicit_send_can_retry_failed_report_without_new_recording");
        await failed.ResetAsync();

        /// <summary>
        /// The cached path must always identify an existing report.
        /// </summary>
        var generations = 0;
        // Each generation writes a fresh numbered file, so the path changes and generations counts
        // the runs.
        var missing = new SavedReportPreparation(async token =>
        {
            var path = Path.Combine(
                root,
                "prepared-" + Interlocked.Increment(ref generations) + ".zip");
            await File.WriteAllTextAsync(path, "synthetic", token);
            return new CompatibilityExport(path, "synthetic");
        });
        // No Start is needed: GetAsync generates on demand (prepared-1.zip), and that file is then
        // deleted behind the cache.
        File.Delete((await missing.GetAsync(
            "recording.zip",
            CancellationToken.None)).Path);
        // The cached path no longer exists, so this call must generate again, producing
        // prepared-2.zip and making generations 2.
        var regenerated = await missing.GetAsync(
            "recording.zip",
            CancellationToken.None);
        assert(generations == 2 && File.Exists(regenerated.Path),
            "missing_cached_report_is_regenerated_before_send");
        await missing.ResetAsync();
    }
}
