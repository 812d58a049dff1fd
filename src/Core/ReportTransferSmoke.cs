using System.Diagnostics;

namespace GarnoRel.Recorder.Core;

/// <summary>
/// --transfer-smoke: sends a synthetic recording and a synthetic compatibility report to the
/// configured intake over real HTTP, the way the Send button does after a save.
/// </summary>
internal static class ReportTransferSmoke
{
    internal static async Task<object> RunAsync(string root)
    {
        _ = ReportTransferClient.Origin ?? throw new InvalidOperationException(
            "No intake is configured. Set GARNOREL_RECORDER_INTAKE_LAB=1 and GARNOREL_RECORDER_INTAKE_ORIGIN=http://127.0.0.1:PORT/.");
        var device = new DeviceSnapshot("Synthetic CPU", "Synthetic GPU", "16 GiB synthetic RAM",
            new { mode = "synthetic_test_fixture", os = "synthetic" }, DateTimeOffset.UtcNow);
        var manifest = new SessionManifest
        {
            IsSynthetic = true,
            RequestedDurationSeconds = 60,
            Target = new TargetProcess(4242, "SyntheticGame.exe", DateTimeOffset.UtcNow.AddHours(-1)),
            Timing = ClockMetadata.Create()
        };
        manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
        manifest.Timing.RecordingEndQpc = manifest.Timing.AnchorQpc;
        manifest.StartedUtc = manifest.Timing.AnchorUtc;
        manifest.EndedUtc = manifest.StartedUtc;
        var writer = new SessionWriter(Path.Combine(root, "work"), manifest, device, "Application,ProcessID,SwapChainAddress,CPUStartQPC,FrameTime");
        string recording;
        try
        {
            long start = manifest.Timing.RecordingStartQpc, end = start + 60 * Stopwatch.Frequency;
            writer.Event("recording_start", "SyntheticGame.exe", start);
            // One synthetic minute at ten frames a second, with one sensor reading a second.
            for (int i = 0; i < 600; i++)
            {
                long qpc = start + i * Stopwatch.Frequency / 10;
                writer.Frame(new FrameRecord(qpc, $"SyntheticGame.exe,4242,0x1,{qpc},100"));
                if (i % 10 == 0)
                    writer.Sensors([new(qpc, "cpu.load", "cpu/0", "CPU Total", "load", "%", 40, "ok", "synthetic")]);
            }
            writer.EndWindow(end);
            writer.Event("recording_end", "duration_elapsed", end);
            await writer.FinishAsync(end, "duration_elapsed", new
            {
                errors = Array.Empty<CollectionError>(),
                capabilities = Array.Empty<SensorCapability>(),
                diagnostics = new { mode = "synthetic_transfer_fixture" },
                producer = new { mode = "synthetic_fixture", exitCode = 0, failureCode = "", reason = (int?)null, rowsRejected = 0 }
            });
            recording = await writer.ExportAsync(Path.Combine(root, "packages"));
        }
        finally { await writer.DisposeAsync(); }
        var report = new CompatibilityBuilder().Build(device, [new("cpu/0", "Synthetic CPU", "Cpu", "synthetic")],
            new PlatformFacts("Synthetic OEM", "Synthetic model", "Synthetic board", "Synthetic Windows", "x64", "synthetic"),
            false, false, 5, true);
        // The session id keeps a second run into the same folder from meeting the first report,
        // which Save never overwrites.
        var check = CompatibilityCheck.Save(Path.Combine(root, "compatibility", manifest.SessionId.ToString("N")), report);
        var receipt = await SingleClickTransfer.SendAsync(recording, check.Path, _ => { }, CancellationToken.None, allowReview: true);
        // The receipt's link carries the private key in its fragment, so only id and reference leave.
        return new { ok = true, mode = "synthetic_intake_transfer", id = receipt.Id, reference = receipt.Reference, synthetic = true, gameCaptured = false };
    }
}
