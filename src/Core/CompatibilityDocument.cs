namespace GarnoRel.Recorder.Core;

/// <summary>
/// One sensor's tally across the check's polls. CompatibilityBuilder fixes the identity from the
/// first reading and updates the rest on every reading of the same id.
/// </summary>
internal sealed class CompatibilitySensor
{
    public string SensorId { get; init; } = "";
    public string HardwareId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Unit { get; init; } = "";
    public string Source { get; init; } = "";
    public long LastQpc { get; set; }
    public string LastStatus { get; set; } = "";
    public double? LastValue { get; set; }
    public string Reason { get; set; } = "";
    public Dictionary<string, int> Statuses { get; } = new();
    public int ValidSamples { get; set; }
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
    public int ActiveFlagSamples { get; set; }
}

/// <summary>
/// The compatibility.json document. ReportType is what an intake checks before accepting the ZIP.
/// </summary>
internal sealed record CompatibilityDocument(
    string ReportType,
    string FormatVersion,
    string AppVersion,
    string SourceCommit,
    bool IsSynthetic,
    DateTimeOffset CreatedUtc,
    double DurationSeconds,
    bool IsElevated,
    string DriverStatus,
    object Device,
    PlatformFacts Platform,
    HardwareDescriptor[] Hardware,
    object CollectorDiagnostics,
    BackendScope[] Backends,
    CompatibilityFeature[] Features,
    CompatibilitySensor[] Sensors,
    int Polls,
    int OmittedObservations,
    string[] Errors,
    string Summary,
    object Scope);
