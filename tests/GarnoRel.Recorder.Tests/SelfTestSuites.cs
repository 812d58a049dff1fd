/*
 * Wraps the project's self-test suites as xUnit facts. Each suite reports through Check, which
 * turns a failed check into an assertion failure whose message is the check's name. Suites that
 * write files get a temporary root of their own, and Dispose deletes it. One fact runs two suites
 * in order because the second one reads the file the first one writes.
 */
using GarnoRel.Recorder.Core;
using GarnoRel.Recorder.UI;

namespace GarnoRel.Recorder.Tests;

// The project's own self-test suites that are plain .NET, as --self-test runs them on Windows.
public sealed class SelfTestSuites : IDisposable
{
    /// <summary>
    /// Shared by every suite. A false check fails the current test with that check's name as the
    /// message.
    /// </summary>
    private static readonly Action<bool, string> Check = (ok, name) => Assert.True(ok, name);
    /// <summary>
    /// xUnit creates a new instance for each fact, so every test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("garnorel-suite-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact] public Task RecordingSetup() => RecordingSetupTests.RunAsync(Check);
    [Fact] public Task CaptureEvidence() => CaptureEvidenceTests.RunAsync(Check);
    [Fact] public void GpuRetention() => GpuRetentionTests.Run(Check);
    [Fact] public void SensorSessionSummary() => SensorSessionSummaryTests.Run(Check);
    [Fact] public void RecordingReadiness() => RecordingReadinessTests.Run(Check);
    [Fact] public Task SensorValuePolicy() => SensorValuePolicyTests.RunAsync(Check, _root);
    [Fact] public Task PlayerFeedback() => PlayerFeedbackTests.RunAsync(Check);
    [Fact] public Task SavedReportPreparation() => SavedReportPreparationTests.RunAsync(Check, _root);
    [Fact] public void Amd() => AmdTests.Run(Check);
    [Fact] public Task AmdExport() => AmdTests.ExportAsync(Check, _root);

    [Fact]
    public async Task CompatibilityThenSingleClickTransfer()
    {
        // SingleClickTransferTests sends the compatibility.zip that CompatibilityTests writes.
        CompatibilityTests.Run(Check, _root);
        // Runs only after the synchronous compatibility run has finished writing its zip under
        // _root.
        await SingleClickTransferTests.RunAsync(Check, _root);
    }
}
