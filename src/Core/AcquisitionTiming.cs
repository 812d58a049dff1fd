/*
 * Tracks acquisition timing from clock tick values: the largest gap between successive foreground
 * polls, the number of event batches and the largest batch span. It exposes these as an anonymous
 * report object. ReadForeground runs the query before reading the clock and then feeds that
 * reading to Poll.
 */
using System;

namespace GarnoRel.Recorder.Core;

internal sealed class AcquisitionTiming
{
    /// <summary>
    /// Stays null until the first poll, so the first call records no gap.
    /// </summary>
    private long? _lastPoll;
    private long? _maxPollGap;
    private long? _maxBatchSpan;
    private int _batches;

    internal (int Value, long Qpc) ReadForeground(Func<int> query, Func<long> clock)
    {
        var value = query();
        var after = clock();
        // Reading the clock after the query makes the timestamp mark when the query completed.
        Poll(after);
        return (value, after);
    }

    internal void Poll(long qpc)
    {
        // An earlier timestamp than the prior one still replaces it but records no gap; prior 500,
        // qpc 800 records 300.
        if (_lastPoll is { } prior && qpc >= prior) _maxPollGap = Math.Max(_maxPollGap ?? 0, qpc - prior);
        _lastPoll = qpc;
    }

    internal void Batch(long before, long after)
    {
        if (after < before) throw new ArgumentOutOfRangeException(nameof(after));
        _batches++;
        // before 100, after 250 records a span of 150.
        _maxBatchSpan = Math.Max(_maxBatchSpan ?? 0, after - before);
    }

    /// <summary>
    /// The maxima stay null until recorded; the passive gap is always null.
    /// </summary>
    internal object Report => new
    {
        schemaVersion = "garnorel.recorder.acquisition-timing.v1",
        clockDomain = "QPC",
        quantumHundredNanoseconds = 100,
        maximumForegroundLocalCallGap100ns = _maxPollGap,
        maximumForegroundLocalCallGapSemantics = "local completion of GetForegroundWindow/GetWindowThreadProcessId observation",
        batches = _batches,
        maximumEventBatchSpan100ns = _maxBatchSpan,
        maximumForegroundPassivePhysicalGap100ns = (long?)null,
        passivePhysicalObservationSemantics = "source-specific local observation; asynchronous fan results may precede this batch",
        passivePhysicalResolutionRate = "unknown",
        timerAuthority = "unknown",
        limitation = "Observed maxima are historical observations, not guaranteed bounds on missed transitions, backend freshness or future calls.",
    };
}
