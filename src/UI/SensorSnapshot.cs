using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

// A collected reading set and when it was observed.
internal sealed record SensorSnapshot(
    bool DuringRecording,
    DateTimeOffset ObservedAt,
    IReadOnlyList<SensorReading> Readings,
    bool Failed = false);
