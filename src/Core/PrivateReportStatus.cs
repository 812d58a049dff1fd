/*
 * Immutable records carry a private report's polling status (state, retry delay, optional expiry)
 * and, when present, the report's timings, sections, actions and evidence.
 */
namespace GarnoRel.Recorder.Core;

internal sealed record NativeTiming(string Label, double Ms);

internal sealed record NativeSection(string Title, string[] Lines);

internal sealed record NativeReport(string Title, string Detail, string Game,
    double? DurationSeconds, long? FrameCount, long? SensorSampleCount,
    string[] Actions, string[] ActionEvidence, NativeTiming[] Timing, NativeSection[] Sections,
    bool EvidenceTruncated)
{
    /// <summary>
    /// Not a positional parameter, so it is set through an object initializer or a with expression;
    /// it still counts in record equality.
    /// </summary>
    internal PlayerAnswer? Feedback { get; init; }
}

internal sealed record PrivateReportStatus(string State, TimeSpan RetryAfter,
    DateTimeOffset? ExpiresAt = null, NativeReport? Report = null);
