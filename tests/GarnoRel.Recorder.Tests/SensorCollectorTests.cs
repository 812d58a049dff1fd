/*
 * Runs CompatibilityCheck.RunAsync where the hardware library lists nothing and the Windows
 * readers fail. The test expects a zip holding only README.txt and compatibility.json, five polls
 * and a failed driver status. It also expects the collector errors to be grouped by source with a
 * count, and the memory data feature to be marked not_observed.
 */
using System.IO.Compression;
using System.Text.Json;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Tests;

public sealed class SensorCollectorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garnorel-sensors-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    // Here the library stand-in lists no hardware and the Windows readers (memory status, PawnIO
    // service state, ASUS WMI) fail: the check still saves its report, with each failure recorded
    // by type on every poll.
    [Fact]
    public async Task CompatibilityCheckSavesReportWhenWindowsReadersFail()
    {
        var export = await CompatibilityCheck.RunAsync(_root);

        using var archive = ZipFile.OpenRead(export.Path);
        // Ordinal ordering makes the comparison independent of the order of entries in the zip.
        Assert.Equal(["README.txt", "compatibility.json"], archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        using var json = JsonDocument.Parse(archive.GetEntry("compatibility.json")!.Open());
        var report = json.RootElement;
        Assert.Equal(5, report.GetProperty("polls").GetInt32());
        Assert.Equal("failed", report.GetProperty("driver_status").GetString());
        var diagnostics = report.GetProperty("collector_diagnostics");
        // ToDictionary throws on a repeated source, so each failing reader must appear once,
        // carrying a count.
        var errors = diagnostics.GetProperty("errors").EnumerateArray()
            .ToDictionary(e => e.GetProperty("source").GetString()!, e => (e.GetProperty("error").GetString(), e.GetProperty("count").GetInt32()));
        // A count of 5 matches the five polls, one failure per poll.
        Assert.Equal(("DllNotFoundException", 5), errors["GlobalMemoryStatusEx"]);
        // Only the presence of this source is checked, not its error type.
        Assert.Contains("PawnIO service state", errors.Keys);
        Assert.Equal("PlatformNotSupportedException", errors["ASUS WMI/AsusAtkWmi_WMNB.DSTS"].Item1);
        // Single throws unless exactly one feature matches memory/0 with the data signal.
        Assert.Equal("not_observed", report.GetProperty("features").EnumerateArray()
            .Single(f => f.GetProperty("hardware_id").GetString() == "memory/0" && f.GetProperty("signal").GetString() == "data")
            .GetProperty("observation").GetString());
    }
}
