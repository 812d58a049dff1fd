/*
 * Drives SessionWriter through two cases: a 60-second window that ends by duration_elapsed with 60
 * seconds requested, and a 12-second window ended by user_stop with 600 requested. Frames arrive
 * ten per second and sensor rows once per second. The test also writes a frame before the window
 * and rows after EndWindow, then checks the counts, completeness, the events file, that the export
 * works once only, and that a second writer for the same session throws.
 */
using System.Diagnostics;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Tests;

// The recording job as the self-test's duration cases drive SessionWriter.
public sealed class RecordingTests
{
    [Theory]
    [InlineData(60, "duration_elapsed", 60)]
    [InlineData(12, "user_stop", 600)]
    public async Task RecordsInsideTheWindowAndExportsOnce(int seconds, string reason, int requested)
    {
        string root = Directory.CreateTempSubdirectory("garnorel-recording-").FullName;
        var manifest = new SessionManifest { IsSynthetic = true, RequestedDurationSeconds = requested,
            Target = new TargetProcess(4242, "SyntheticGame.exe", DateTimeOffset.UtcNow.AddHours(-1)), Timing = ClockMetadata.Create() };
        manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
        manifest.StartedUtc = manifest.Timing.AnchorUtc;
        // The window end is seconds×Frequency ticks after the start, for example 12 seconds of
        // ticks in the user_stop case.
        long start = manifest.Timing.RecordingStartQpc, end = start + seconds * Stopwatch.Frequency;
        var device = new DeviceSnapshot("Synthetic CPU", "Synthetic GPU", "16 GiB", new { mode = "synthetic" }, DateTimeOffset.UtcNow);
        await using var writer = new SessionWriter(root, manifest, device, "Application,CPUStartQPC");
        writer.Event("recording_start", "SyntheticGame.exe", start);
        // Sits one tick before the start. The FrameCount check expects it to be left out.
        writer.Frame(new FrameRecord(start - 1, "pre-roll"));
        for (int i = 0; i < seconds * 10; i++)
        {
            // Frame i sits at i/10 seconds; for example, i = 5 lands half a second after the
            // start.
            long qpc = start + (long)(i * Stopwatch.Frequency / 10.0);
            writer.Frame(new FrameRecord(qpc, $"SyntheticGame.exe,{qpc}"));
            // Every tenth frame adds one sensor row, so the sample count equals the number of
            // seconds.
            if (i % 10 == 0)
                writer.Sensors([new(qpc, "cpu.load", "cpu/0", "CPU Total", "load", "%", 40, "ok", "LibreHardwareMonitorLib/0.9.6")]);
        }
        writer.EndWindow(end);
        writer.Event("recording_end", reason, end);
        // These rows fall after EndWindow. The frame count below expects the post-roll frame to be
        // excluded.
        writer.Event("ui_open", "true", end + 1);
        writer.Frame(new FrameRecord(end + 1, "post-roll"));
        await writer.FinishAsync(end, reason, new { errors = Array.Empty<CollectionError>() });

        Assert.Equal(seconds * 10, writer.FrameCount);
        Assert.Equal(seconds, writer.SensorSampleCount);
        Assert.Equal(seconds, writer.Manifest.DurationSeconds);
        // Only the duration_elapsed case counts as complete. Stopping after 12 of 600 requested
        // seconds does not.
        Assert.Equal(reason == "duration_elapsed", writer.Manifest.CollectionComplete);
        Assert.Equal(3, File.ReadLines(Path.Combine(writer.WorkingDirectory, "events.csv")).Count());
        string packages = Path.Combine(root, "packages");
        Assert.True(File.Exists(await writer.ExportAsync(packages)));
        // A second export must throw IOException and leave just one package in the folder.
        await Assert.ThrowsAnyAsync<IOException>(() => writer.ExportAsync(packages));
        Assert.Single(Directory.GetFiles(packages));
        // A second writer for the same session fails without replacing the saved recording's files.
        Assert.ThrowsAny<IOException>(() => new SessionWriter(root, manifest, device with { Cpu = "Other CPU" }, "Application,CPUStartQPC"));
        // system.json still names the first device, so the failed constructor wrote nothing over
        // it.
        Assert.Contains("Synthetic CPU", File.ReadAllText(Path.Combine(writer.WorkingDirectory, "system.json")));
        Directory.Delete(root, true);
    }
}
