/*
 * Immutable records hold recorded data: a device snapshot, hardware descriptors, timestamped
 * sensor readings, sensor capability status, raw frame rows and error codes. Properties marked
 * JsonIgnore are left out of System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace GarnoRel.Recorder.Core;

public sealed record DeviceSnapshot(string Cpu, string Gpu, string Ram, object Details, DateTimeOffset CollectedUtc)
{
    /// <summary>
    /// Left out of serialized JSON; can be set only in initializers within this assembly.
    /// </summary>
    [JsonIgnore]
    internal IReadOnlyList<string> DisplayAdapterNames { get; init; }

    [JsonIgnore]
    internal string MemoryCapacitySource { get; init; }
}

public sealed record HardwareDescriptor(
    string HardwareId,
    string Name,
    string Type,
    string Source);

/// <summary>
/// Value is nullable, so a reading can carry a Status with no number.
/// </summary>
public sealed record SensorReading(
    long TimestampQpc,
    string SensorId,
    string HardwareId,
    string Name,
    string Type,
    string Unit,
    double? Value,
    string Status,
    string Source)
{
    [JsonIgnore]
    internal string ValidationFailure { get; init; }
}

public sealed record SensorCapability(
    string SensorId,
    string Status,
    string Reason);

/// <summary>
/// RawCsv keeps the frame row as unparsed text beside its Qpc timestamp.
/// </summary>
public sealed record FrameRecord(
    long Qpc,
    string RawCsv);

public sealed record CollectionError(
    string Code,
    string Message);
