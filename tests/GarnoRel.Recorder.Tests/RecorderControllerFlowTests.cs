/*
 * Drives a RecorderController through RecorderTestEnvironment, whose device read, process list and
 * arming step are lambdas, the way the main window would. A crashed session is written to the data
 * folder first, so InitializeAsync is expected to recover it into one desktop zip and still end up
 * waiting for the game. ArmAsync then has to hand the game and the duration in seconds to the
 * arming lambda. The duration stays locked while the session is busy and is released only after
 * CancelWaiting and StopAndSaveAsync. ShutdownAsync comes last.
 */
using System.Diagnostics;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Tests;

// The controller flow the main window drives: device check, recovery, Record, duration lock.
public sealed class RecorderControllerFlowTests
{
    [Fact]
    public async Task InitializeRecoversThenArmHandsOverTargetAndLocksDuration()
    {
        string root = Directory.CreateTempSubdirectory("garnorel-flow-").FullName, data = Path.Combine(root, "data"), desktop = Path.Combine(root, "desktop");
        try
        {
            var device = new DeviceSnapshot("Synthetic CPU", "Synthetic GPU", "16 GiB", new { }, DateTimeOffset.UtcNow);
            // A session left behind by a crash, to be recovered during the start.
            var manifest = new SessionManifest { IsSynthetic = true, RequestedDurationSeconds = 600, Timing = ClockMetadata.Create() };
            // Starting the recording at the clock anchor makes every QPC offset below count from
            // the anchor.
            manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
            manifest.StartedUtc = manifest.Timing.AnchorUtc;
            var crashed = new SessionWriter(data, manifest, device, "Application,CPUStartQPC");
            // One second after the start, since Stopwatch.Frequency is ticks per second.
            long qpc = manifest.Timing.RecordingStartQpc + Stopwatch.Frequency;
            crashed.Frame(new FrameRecord(qpc, $"Game.exe,{qpc}"));
            // Disposing without FinishAsync leaves the session unfinished in the data folder,
            // where InitializeAsync should find it.
            await crashed.DisposeAsync();

            var game = new TargetProcess(7, "cs2.exe", DateTimeOffset.UtcNow);
            // RunContinuationsAsynchronously keeps the test's await from running inline inside the
            // arming lambda when SetResult is called.
            var armed = new TaskCompletionSource<(TargetProcess, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var environment = new RecorderTestEnvironment(() => Task.FromResult(device), () => [game], () => true, _ => true,
                async (target, seconds, token) =>
                {
                    armed.SetResult((target, seconds));
                    // The session waits, as for the game's preparation, until it is cancelled.
                    try { await Task.Delay(Timeout.Infinite, token); } catch (OperationCanceledException) { }
                },
                [new SensorReading(1, "cpu/0/load", "cpu/0", "CPU Total", "load", "%", 40, "ok", "fixture")],
                [new HardwareDescriptor("cpu/0", "Synthetic CPU", "Cpu", "fixture")]);
            // The report factory throws, so any attempt to prepare a report during this flow fails
            // the test.
            var controller = new RecorderController(desktop, data, _ => throw new InvalidOperationException("No report is prepared here."), environment);

            await controller.InitializeAsync();
            Assert.Equal("Waiting for game", controller.View.State);
            Assert.StartsWith("Recovered 1 interrupted recording(s)", controller.View.Message);
            Assert.Single(Directory.GetFiles(desktop, "*.zip"));
            // The expected description joins the hardware name with the reading's "load" kind from
            // the fixture sensor.
            Assert.Contains(controller.Readiness, r => r.Part == "CPU" && r.Description.StartsWith("Synthetic CPU · Read at startup: load."));
            Assert.True(controller.View.CanRecord);

            Assert.True(controller.SetDurationMinutes(1));
            await controller.ArmAsync(game);
            // One minute becomes 60 seconds. The ten-second WaitAsync makes a controller that
            // never arms fail the test instead of hanging it.
            Assert.Equal((game, 60), await armed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(controller.View.IsBusy);
            // While busy, SetDurationMinutes returns false and the requested 60 seconds stays in
            // place.
            Assert.False(controller.SetDurationMinutes(5));
            Assert.Equal(60, controller.View.RequestedDurationSeconds);

            // Cancelling the token ends the infinite delay inside the arming lambda, so
            // StopAndSaveAsync has a finished session to save.
            controller.CancelWaiting();
            await controller.StopAndSaveAsync();
            Assert.True(controller.SetDurationMinutes(5));
            await controller.ShutdownAsync();
        }
        finally { Directory.Delete(root, true); }
    }
}
