/*
 * Defines the data shapes shared by the recorder: a snapshot of recorder state for display, a
 * session manifest, and clock metadata that maps high-resolution timestamps to elapsed seconds and
 * UTC times. RecorderJson supplies the serializer settings these types are written with.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarnoRel.Recorder.Core;

public sealed record RecorderView(
    string State, string Message, string SavedPath, double ElapsedSeconds,
    long FrameCount, long SensorSampleCount, bool IsBusy, bool CanRecord, string CoverageSummary,
    int RequestedDurationSeconds = RecordingDuration.DefaultSeconds, bool IsPreparingReport = false, bool IsSendingReport = false);

public sealed class SessionManifest
{
    public string FormatVersion { get; set; } = "1.0";
    /// <summary>
    /// Drops any '+' build suffix so the manifest stores only the plain version.
    /// </summary>
    public string AppVersion { get; set; } = BuildInfo.Version.Split('+')[0];
    public string SourceCommit { get; set; } = BuildInfo.Commit;
    public Guid SessionId { get; set; } = Guid.NewGuid();
    public bool IsSynthetic { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset EndedUtc { get; set; }
    public double DurationSeconds { get; set; }
    public double RequestedDurationSeconds { get; set; } = RecordingDuration.DefaultSeconds;
    /// <summary>
    /// Unless overwritten, a manifest reads as incomplete with end reason "crash_recovery".
    /// </summary>
    public string State { get; set; } = "incomplete";
    public string EndReason { get; set; } = "crash_recovery";
    public TargetProcess Target { get; set; } = null!;
    public ClockMetadata Timing { get; set; } = new();
    public long FrameCount { get; set; }
    public long SensorSampleCount { get; set; }
    public bool CollectionComplete { get; set; }
}

public sealed class ClockMetadata
{
    public long QpcFrequency { get; set; } = Stopwatch.Frequency;
    public long RecordingStartQpc { get; set; }
    public long RecordingEndQpc { get; set; }
    public long AnchorQpc { get; set; }
    public DateTimeOffset AnchorUtc { get; set; }
    public long AnchorUncertaintyTicks { get; set; }

    /// <summary>
    /// Takes UtcNow between two timestamps; the anchor is their midpoint and the uncertainty is the
    /// full gap, e.g. before 1000 and after 1010 give anchor 1005 with uncertainty 10.
    /// RecordingStartQpc and RecordingEndQpc are left at zero here.
    /// </summary>
    public static ClockMetadata Create()
    {
        var before = Stopwatch.GetTimestamp();
        var utc = DateTimeOffset.UtcNow;
        var after = Stopwatch.GetTimestamp();
        return new ClockMetadata { AnchorQpc = before + (after - before) / 2, AnchorUtc = utc, AnchorUncertaintyTicks = after - before };
    }

    /// <summary>
    /// With frequency 10,000,000 and qpc 25,000,000 ticks after the start, this returns 2.5
    /// seconds.
    /// </summary>
    public double Elapsed(long qpc) => (qpc - RecordingStartQpc) / (double)QpcFrequency;
    /// <summary>
    /// Converts the tick offset from the anchor into seconds and adds it to the anchor time;
    /// timestamps before the anchor give earlier times.
    /// </summary>
    public DateTimeOffset Utc(long qpc) => AnchorUtc.AddSeconds((qpc - AnchorQpc) / (double)QpcFrequency);
}

public static class RecorderJson
{
    /// <summary>
    /// Property names become lowercase snake case, so FrameCount is written as frame_count.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };
}
