/*
 * Defines immutable positional records for a compatibility export: its file path and summary,
 * platform facts, per-hardware sensor observations and backend scope.
 */
using LibreHardwareMonitor.Hardware;
using System.Management;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;

namespace GarnoRel.Recorder.Core;

public sealed record CompatibilityExport(string Path, string Summary);

internal sealed record PlatformFacts(
    string Manufacturer,
    string Model,
    string Board,
    string WindowsVersion,
    string Architecture,
    string Status);

/// <summary>
/// Record equality compares MissingStatuses by array reference, not by its contents.
/// </summary>
internal sealed record CompatibilityFeature(
    string HardwareId,
    string Signal,
    string Observation,
    int SensorsWithReadings,
    string[] MissingStatuses);

internal sealed record BackendScope(
    string Backend,
    string Implementation,
    string Scope);
