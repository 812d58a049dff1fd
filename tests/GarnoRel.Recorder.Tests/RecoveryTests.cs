/*
 * Simulates a crash 1800 seconds into a session that asked for 3600, then runs
 * Recovery.RecoverAsync twice. The first call should recover one session and the second none. The
 * single GarnoRel_ zip on the desktop is expected to hold six entries, and its session.json should
 * report the duration up to the last surviving frame, the original requested duration and one
 * frame.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Tests;

public class RecoveryTests
{
    [Fact]
    public async Task InterruptedRecordingIsRecoveredOnceFromItsSurvivingRows()
    {
        string root = Directory.CreateTempSubdirectory().FullName, data = Path.Combine(root, "data"), desktop = Path.Combine(root, "desktop");
        try
        {
            var manifest = new SessionManifest { IsSynthetic = true, RequestedDurationSeconds = 3600, Timing = ClockMetadata.Create() };
            manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
            manifest.StartedUtc = manifest.Timing.AnchorUtc;
            var writer = new SessionWriter(data, manifest, new DeviceSnapshot("cpu", "gpu", "ram", new { }, DateTimeOffset.UtcNow), "Application,CPUStartQPC");
            // The only frame, 1800 seconds after the recording start in QPC ticks.
            long qpc = manifest.Timing.RecordingStartQpc + Stopwatch.Frequency * 1800L;
            writer.Frame(new FrameRecord(qpc, $"Game.exe,{qpc}"));
            // Disposed without FinishAsync, as a crash leaves the recording.
            await writer.DisposeAsync();

            Assert.Equal(1, await Recovery.RecoverAsync(data, desktop));
            // Nothing is left to recover the second time, so a session is never packaged twice.
            Assert.Equal(0, await Recovery.RecoverAsync(data, desktop));
            using var archive = ZipFile.OpenRead(Directory.GetFiles(desktop, "GarnoRel_*.zip").Single());
            Assert.Equal(6, archive.Entries.Count);
            using var stream = archive.GetEntry("session.json")!.Open();
            var saved = JsonSerializer.Deserialize<SessionManifest>(stream, RecorderJson.Options)!;
            // The 1800-second duration comes from the surviving frame's timestamp, not from the
            // 3600 seconds requested.
            Assert.Equal((1800d, 3600d, 1L), (saved.DurationSeconds, saved.RequestedDurationSeconds, saved.FrameCount));
        }
        finally { Directory.Delete(root, true); }
    }
}
