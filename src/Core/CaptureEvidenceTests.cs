/*
 * Self-check routine that reports each expectation through a caller-supplied assert callback with
 * a named label. It runs the owner stop checks first, then decodes raw ETW loss query results,
 * then tests the observe wrapper's gating, exception and timeout paths through an injected query
 * delegate, and finally serializes acquisition timing reports to JSON. A shared call counter makes
 * order matter: both gated observe calls must run before the call expected to invoke the delegate.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class CaptureEvidenceTests
{
    internal static async Task RunAsync(Action<bool, string> assert)
    {
        OwnerFinalStopTests.Run(assert);
        assert(
            EtwLossQuery.LayoutSupported,
            "etw_query_x64_native_layout");

        // The assertions read the arguments back as status, QPC before, QPC after, events lost,
        // log buffers lost and realtime buffers lost; status 0 yields an observed snapshot.
        var zero = EtwLossQuery.Decode(0, 10, 20, 0, 0, 0);
        assert(zero.State == "observed_snapshot" && zero.EventsLost == 0
            && zero.QpcBefore == 10 && zero.QpcAfter == 20,
            "etw_query_zero_requires_success_and_has_qpc_bracket");

        var unsigned = EtwLossQuery.Decode(0, 10, 20, uint.MaxValue, 2, 3);
        assert(unsigned.EventsLost == uint.MaxValue
            && unsigned.LogBuffersLost == 2
            && unsigned.RealtimeBuffersLost == 3,
            "etw_query_unsigned_counters_stay_separate");
        // For each nonzero status, the counters 7, 8 and 9 passed alongside must be dropped,
        // leaving only the status.
        foreach (uint error in new[] { 5U, 4201U, 234U })
        {
            var failed = EtwLossQuery.Decode(error, 10, 20, 7, 8, 9);
            assert(failed.State == "query_failed" && failed.Win32Status == error
                && failed.EventsLost is null && failed.LogBuffersLost is null
                && failed.RealtimeBuffersLost is null,
                $"etw_query_failure_never_leaks_buffer_{error}");
        }

        // The gated calls below must leave this at 0, so the later ready, owned call should bring
        // it to exactly 1.
        int calls = 0;
        var seam = (string _) => { calls++; return zero; };
        string name = "GarnoRel-" + Guid.NewGuid().ToString("N");
        var unready = await EtwLossQuery.ObserveAsync(name, false, seam, 500);
        var foreign = await EtwLossQuery.ObserveAsync(
            "NT Kernel Logger", true, seam, 500);
        assert(
            calls == 0 && unready.EventsLost is null
            && foreign.State == "not_attempted",
            "etw_query_requires_ready_owned_helper_name");
        var observed = await EtwLossQuery.ObserveAsync(name, true, seam, 500);
        assert(calls == 1 && observed == zero,
            "etw_query_uses_exact_named_helper_once");
        var exception = await EtwLossQuery.ObserveAsync(
            name, true, _ => throw new InvalidOperationException(), 500);
        assert(exception.State == "query_exception" && exception.EventsLost is null,
            "etw_query_exception_is_unknown");

        // The delegate blocks on this until after the observe call with timeout argument 10
        // returns, and the signal is then set so the blocked delegate can finish.
        var signal = new ManualResetEventSlim(false);
        try
        {
            var timeout = await EtwLossQuery.ObserveAsync(
                name, true, _ => { signal.Wait(); return zero; }, 10);
            signal.Set();
            assert(timeout.State == "query_timeout" && timeout.EventsLost is null,
                "etw_query_timeout_cannot_become_measured_zero");

            AcquisitionTiming timing = new();
            var empty = JsonSerializer.SerializeToElement<object>(
                timing.Report, RecorderJson.Options);
            assert(empty.GetProperty("maximum_foreground_local_call_gap100ns").ValueKind
                == JsonValueKind.Null,
                "acquisition_no_poll_is_unknown_not_zero");
            // Poll gaps are 100 and 550, so the maximum is 550; batch spans are 30 and 150, giving
            // 150. No passive physical gap is ever fed in, so it must stay null.
            timing.Poll(100);
            timing.Poll(200);
            timing.Poll(750);
            timing.Batch(150, 180);
            timing.Batch(250, 400);
            var measured = JsonSerializer.SerializeToElement<object>(
                timing.Report, RecorderJson.Options);
            assert(measured.GetProperty("maximum_foreground_local_call_gap100ns").GetInt64() == 550
                && measured.GetProperty("maximum_event_batch_span100ns").GetInt64() == 150
                && measured.GetProperty("maximum_foreground_passive_physical_gap100ns").ValueKind
                    == JsonValueKind.Null,
                "acquisition_measures_delay_without_inventing_sensor_freshness");

            AcquisitionTiming foreground = new();
            long clock = 100;
            // The clock starts at 100, but each read takes the time after its delegate runs, 250
            // and then 900, so the gap is 650 rather than 800.
            var first = foreground.ReadForeground(() => { clock = 250; return 42; }, () => clock);
            var second = foreground.ReadForeground(() => { clock = 900; return 43; }, () => clock);
            var fgReport = JsonSerializer.SerializeToElement<object>(
                foreground.Report, RecorderJson.Options);
            // Every successful read is timestamped at its own completion, and
            // the gap is measured between those completions.
            assert(first == (42, 250) && second == (43, 900)
                && fgReport.GetProperty("maximum_foreground_local_call_gap100ns").GetInt64() == 650,
                "foreground_timestamp_and_gap_use_query_completion_not_earlier_loop_time");
        }
        finally
        {
            signal.Dispose();
        }
    }
}
