/*
 * Runs one verification mode chosen by the first argument instead of starting the recorder UI, and
 * writes that mode's result object to result.json in the absolute directory given as the second
 * argument. Probe, sensor, capture, UI, package and synthetic self-test modes each build an
 * anonymous result. Any exception becomes an ok=false result and exit code 1. Modes that produce a
 * package all follow the same order: create a SessionManifest, pin its start and end QPC and UTC
 * to the clock anchor, then feed a SessionWriter with events, frames and sensors, call EndWindow,
 * FinishAsync, ExportAsync, and finally DisposeAsync.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using GarnoRel.Recorder.Collection;
using GarnoRel.Recorder.UI;

namespace GarnoRel.Recorder.Core;

public static class CommandLine
{
    /// <summary>Runs explicitly requested verification modes. Returns false for normal application startup.</summary>
    public static async Task<bool> TryRunAsync(string[] args)
    {
        bool usesMode = args.Length > 0 && args[0] is "--self-test" or "--native-adapter-test" or "--probe" or "--capture-smoke" or "--compatibility" or "--ui-smoke" or "--dashboard-ui-smoke" or "--transfer-smoke" or "--sensor-smoke" or "--package-info";
        if (!usesMode) return false;
        // This check sits outside the try, so a bad argument throws to the caller and writes no
        // result.json, because there may be no directory to write it to.
        if (args.Length != 2 || !Path.IsPathFullyQualified(args[1])) throw new ArgumentException("An absolute test output directory is required.");
        string root = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(root);
        try
        {
            // Anything not matched earlier falls through to ProbeAsync. Because usesMode only
            // admits the listed flags, that last branch handles only "--probe".
            object result = args[0] == "--package-info" ? PackageInfo() : args[0] == "--native-adapter-test" ? await NativeProducerAdapterTests.RunAsync(root) : args[0] == "--transfer-smoke" ? await ReportTransferSmoke.RunAsync(root) : args[0] == "--self-test" ? await SelfTestAsync(root) : args[0] == "--capture-smoke" ? await CaptureSmokeAsync(root) : args[0] == "--dashboard-ui-smoke" ? await MainWindow.VerifyDashboardUiAsync(root) : args[0] == "--ui-smoke" ? await UiSmokeAsync(root) : args[0] == "--sensor-smoke" ? await SensorSmokeAsync(root) : args[0] == "--compatibility" ? await CompatibilityAsync(root) : await ProbeAsync(root);
            // Exit code 0 means only that no exception escaped. A result whose ok is false, such
            // as a capture smoke that saw no frames, still exits 0.
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "result.json"), result);
            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            // exception.ToString() keeps the exception type, message and stack trace in the error
            // field.
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "result.json"), new { ok = false, error = exception.ToString() });
            Environment.ExitCode = 1;
        }
        return true;
    }

    private static object PackageInfo()
    {
        // This runs before anything else is read; if it throws, the catch in TryRunAsync turns the
        // failure into the ok=false result.
        Collection.DependencyPaths.VerifyPresentMon();
        // Resolves startup paths with an empty argument list, so dataRoot and desktopPath are what
        // a normal launch with no arguments would report.
        var startup = StartupContext.Resolve([]);
        return new
        {
            ok = true,
            mode = "readonly_package_identity",
            version = BuildInfo.Version,
            commit = BuildInfo.Commit,
            testLabel = BuildInfo.TestLabel,
            dataRoot = startup.DataRoot,
            desktopPath = startup.DesktopPath,
            ownerProducerSha256 = BuildInfo.OwnerProducerSha256,
            ownerEvidenceRevision = BuildInfo.OwnerEvidenceRevision,
            ownerGpuWindowRetention = BuildInfo.OwnerGpuWindowRetention,
            ownerAdapterEvidence = BuildInfo.OwnerAdapterEvidence,
            requiredGamePassed = false,
            recorderInputsObserved = 0
        };
    }

    private static async Task<object> CompatibilityAsync(string root)
    {
        // The report's path and summary are passed through; the remaining fields are fixed flags
        // describing what this mode does not do.
        var report = await CompatibilityCheck.RunAsync(root);
        return new { ok = true, mode = "local_sensor_compatibility_report", path = report.Path, summary = report.Summary, commit = BuildInfo.Commit, synthetic = false, diskSensorBenchmark = false, gameCaptured = false, systemModified = false };
    }

    private static async Task<object> SensorSmokeAsync(string root)
    {
        // Read-only physical-hardware integration test. It reads the system
        // description and sensor backends only. No game frames are captured.
        var device = await Task.Run(SystemCollector.Read);
        // The using declaration disposes the collector when the method returns, after the writer's
        // finally block has already run.
        using var sensors = new SensorCollector();
        sensors.Open();
        // The samples from this first call are discarded; it runs before HardwareCatalog is read
        // on the next line.
        sensors.Sample();
        // The with expression yields a new record whose Details nests the original details
        // alongside the sensor hardware catalog.
        device = device with { Details = new { device.Details, Hardware = sensors.HardwareCatalog } };
        var manifest = new SessionManifest
        {
            IsSynthetic = false,
            Target = null,
            Timing = ClockMetadata.Create()
        };
        // Start and end are both pinned to the anchor, so the recording window has zero length
        // until EndWindow and FinishAsync supply the real end.
        manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
        manifest.Timing.RecordingEndQpc = manifest.Timing.AnchorQpc;
        manifest.StartedUtc = manifest.Timing.AnchorUtc;
        manifest.EndedUtc = manifest.StartedUtc;
        // A frame header is required by the writer even though this mode writes no frames.
        var writer = new SessionWriter(Path.Combine(root, "work"), manifest, device, "Application,ProcessID,SwapChainAddress,CPUStartQPC");
        try
        {
            writer.Event("recording_start", "hardware-only test; no game frames", manifest.Timing.RecordingStartQpc);
            var summary = new SensorSessionSummary();
            // Takes 35 samples one second apart, so the session lasts roughly 35 seconds.
            for (int i = 0; i < 35; i++)
            {
                // Drops readings stamped before recording start, so no sample lands outside the
                // session window.
                var samples = sensors.Sample().Where(r => r.TimestampQpc >= manifest.Timing.RecordingStartQpc).ToArray();
                writer.Sensors(samples);
                summary.Observe(samples);
                await Task.Delay(1000);
            }
            // The same end timestamp is passed to EndWindow, the recording_end event and
            // FinishAsync, so all three agree on the boundary.
            long end = Stopwatch.GetTimestamp();
            writer.EndWindow(end);
            writer.Event("recording_end", "user_stop", end);
            // The metadata records frames_not_collected and a producer that never started, so the
            // package cannot be read as a gameplay session.
            await writer.FinishAsync(end, "user_stop", new
            {
                errors = new[] { new CollectionError("frames_not_collected", "Read-only hardware-only smoke test. No game or frame capture; not a gameplay session.") },
                capabilities = sensors.Capabilities,
                diagnostics = new { mode = "hardware_only_partial_test", sensorSummary = summary.Report, sourceDiagnostics = sensors.SourceDiagnostics, valueValidation = writer.ValueValidationReport },
                producer = new { mode = "not_started_hardware_only_test", exitCode = (int?)null, failureCode = "", reason = (int?)null, rowsRejected = 0 }
            });
            string package = await writer.ExportAsync(Path.Combine(root, "packages"));
            return new { ok = true, mode = "real_windows_sensors_only_partial_package", packagePath = package, durationSeconds = manifest.DurationSeconds, sensorSamples = writer.SensorSampleCount, frames = 0, gameCaptured = false, systemModified = false, driverMissing = sensors.DriverMissing, elevated = sensors.IsElevated };
        }
        finally { await writer.DisposeAsync(); }
    }

    private static async Task<object> UiSmokeAsync(string root)
    {
        // Desktop and data directories are placed under the output root, so the UI smoke writes
        // only inside the test directory.
        var controller = new RecorderController(Path.Combine(root, "desktop"), Path.Combine(root, "data"));
        var window = new MainWindow(controller);
        window.Show();
        try
        {
            // The window is shown before the controller initialises, and the checks below run
            // against the live window.
            await controller.InitializeAsync();
            var repeatEvidence = await window.VerifyRecordAgainSmokeAsync(root);
            // Each check's evidence is written before the next check starts, so earlier evidence
            // survives if a later step throws.
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "repeat-recording.json"), repeatEvidence);
            var durationEvidence = await window.VerifyDurationSmokeAsync(root);
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "duration-selection.json"), durationEvidence);
            var compatibilityEvidence = await window.VerifyCompatibilitySmokeAsync(root);
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "compatibility-ui.json"), compatibilityEvidence);
            var reportUiEvidence = await window.VerifyNativeReportUiAsync(root);
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "native-report-ui.json"), reportUiEvidence);
            return await window.CaptureLayoutSmokeAsync(root);
        }
        finally { await controller.ShutdownAsync(); window.CloseAfterSmoke(); }
    }
    private static async Task<object> CaptureSmokeAsync(string root)
    {
        // Scoped ETW test: the current process opens its own real window and
        // presents continuous artificial work. No user game is captured.
        var swatch = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.DarkSlateBlue, Child = new System.Windows.Controls.TextBlock { Text = "Recorder graphics smoke test\nArtificial workload — not a game recording", Foreground = System.Windows.Media.Brushes.White, FontSize = 18, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap } };
        var window = new Window { Title = "GarnoRel Recorder — graphics smoke test", Width = 440, Height = 220, Content = swatch, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = false };
        int tick = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // Every 16 ms tick sets the red channel to 30 + (tick % 100): tick 1 gives 31, tick 99
        // gives 129, and tick 100 wraps back to 30.
        timer.Tick += (_, _) => swatch.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(30 + (++tick % 100)), 45, 75));
        using var process = Process.GetCurrentProcess();
        // The target is this process itself, so only the test window's presents are captured.
        var target = new TargetProcess(process.Id, process.ProcessName + ".exe", process.StartTime.ToUniversalTime());
        await using var capture = new PresentMonCapture(null, 720);
        long count = 0, first = 0, last = 0;
        window.Show();
        timer.Start();
        try
        {
            await capture.StartAsync(target, "GarnoRel-" + Guid.NewGuid().ToString("N"), frame =>
            {
                // Interlocked.Increment makes exactly one callback see a count of 1 and record the
                // first QPC. Every callback overwrites last with its own QPC.
                if (Interlocked.Increment(ref count) == 1) first = frame.Qpc;
                last = frame.Qpc;
            }, CancellationToken.None);
            // Captures for a fixed five seconds before stopping.
            await Task.Delay(5000);
            await capture.StopAsync();
            return new
            {
                ok = count > 0,
                mode = "real_windows_etw_artificial_workload",
                frames = count,
                firstQpc = first,
                lastQpc = last,
                qpcFrequency = Stopwatch.Frequency,
                csvHeader = capture.Header,
                rejectedStreamRows = capture.RowsRejected,
                captureExitCode = capture.ExitCode,
                stderr = capture.StandardError,
                elevated = StartupContext.IsAdministrator,
                rowsMissing = count == 0,
                gameCaptured = false,
                uiSettingsWritten = false,
                recorderInputsObserved = tick
            };
        }
        finally { timer.Stop(); window.Close(); }
    }

    private static async Task<object> ProbeAsync(string root)
    {
        long before = Stopwatch.GetTimestamp();
        var device = await Task.Run(SystemCollector.Read);
        var sensors = new SensorCollector();
        try
        {
            await Task.Run(sensors.Open);
            // The first sample is discarded. Only the sample taken 200 ms later is written and
            // counted.
            await Task.Run(sensors.Sample);
            await Task.Delay(200);
            var sensorSamples = await Task.Run(sensors.Sample);
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "device.json"), device);
            SessionWriter.WriteJsonAtomic(Path.Combine(root, "sensor-probe.json"), new { sensors.IsElevated, sensors.DriverMissing, sensors.Failure, sensors.SourceDiagnostics, capabilities = sensors.Capabilities, samples = sensorSamples });
            // sensorValues counts only rows whose status is "ok" and whose value is non-null;
            // sensorSamples counts every row.
            return new { ok = true, mode = "read_only_windows_probe", durationSeconds = Stopwatch.GetElapsedTime(before).TotalSeconds, deviceRead = true, sensorSamples = sensorSamples.Count, sensorValues = sensorSamples.Count(r => r.Status == "ok" && r.Value != null), driverMissing = sensors.DriverMissing, elevated = sensors.IsElevated, gameCaptured = false, systemModified = false };
        }
        finally { sensors.Dispose(); }
    }

    private static async Task<object> SelfTestAsync(string root)
    {
        var assertions = new List<string>();
        // The first false assertion throws and ends the whole self test. Messages are recorded
        // only when they pass, so assertions lists the passed checks in order.
        void Assert(bool value, string message) { if (!value) throw new InvalidOperationException(message); assertions.Add(message); }
        await RecordingSetupTests.RunAsync(Assert);
        await CaptureEvidenceTests.RunAsync(Assert);
        await ProducerAdapterTests.RunAsync(Assert, root);
        SessionWriter.WriteJsonAtomic(Path.Combine(root, "owner-final-stop.synthetic.json"), OwnerFinalStopTests.RoundtripFixture());
        await MainWindow.VerifyRecordActivationAsync(Path.Combine(root, "record-activation"), Assert);
        SensorSessionSummaryTests.Run(Assert);
        GarnoRel.Recorder.UI.RecordingReadinessTests.Run(Assert);
        await SensorValuePolicyTests.RunAsync(Assert, root);
        CompatibilityTests.Run(Assert, root);
        await ReportTransferTests.RunAsync(Assert, root);
        await SavedReportPreparationTests.RunAsync(Assert, root);
        AmdTests.Run(Assert);
        await AmdTests.ExportAsync(Assert, root);
        var clock = ClockMetadata.Create();
        Assert(clock.QpcFrequency == Stopwatch.Frequency, "shared_qpc_frequency");
        // Checks CSV quoting: the input a,"b must become "a,""b", wrapped in quotes with the inner
        // quote doubled.
        Assert(SessionWriter.Cell("a,\"b") == "\"a,\"\"b\"", "csv_escaping");

        DeviceSnapshot device = new("Synthetic CPU", "Synthetic GPU", "16 GiB synthetic RAM",
            new { mode = "synthetic_test_fixture", os = "synthetic" }, DateTimeOffset.UtcNow);
        // The header has 21 columns, with CPUStartQPC ninth; the synthetic rows below have the
        // same 21 fields with the QPC in that position.
        const string customHeader =
            "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags," +
            "AllowsTearing,PresentMode,CPUStartQPC,FrameTime,CPUBusy,CPUWait,GPULatency,GPUTime," +
            "GPUBusy,GPUWait,DisplayLatency,DisplayedTime,AnimationError,AnimationTime,ClickToPhotonLatency";
        var exportPaths = new List<string>();
        // Each case gives the seconds of synthetic data, the stop reason, and the requested
        // duration limit. In the long_partial case, 700 s of data is stopped by the user under a
        // 1200 s limit.
        var durationCases = new (string Label, double Seconds, string Reason, int RequestedLimit)[]
        {
            ("full", 600, "duration_elapsed", 600),
            ("early", 12, "user_stop", 600),
            ("game_exit", 8, "game_exit", 600),
            ("one_minute", 60, "duration_elapsed", 60),
            ("one_hour", 3600, "duration_elapsed", 3600),
            ("long_partial", 700, "user_stop", 1200)
        };
        foreach (var durationCase in durationCases)
        {
            SessionManifest manifest = new()
            {
                IsSynthetic = true,
                RequestedDurationSeconds = durationCase.RequestedLimit,
                Target = new TargetProcess(4242, "SyntheticGame.exe", DateTimeOffset.UtcNow.AddHours(-1)),
                Timing = ClockMetadata.Create()
            };
            manifest.Timing.RecordingStartQpc = manifest.Timing.AnchorQpc;
            manifest.StartedUtc = manifest.Timing.AnchorUtc;
            manifest.EndedUtc = manifest.StartedUtc;
            manifest.Timing.RecordingEndQpc = manifest.Timing.RecordingStartQpc;
            string workingDirectory = Path.Combine(root, $"work-{durationCase.Label}");
            var writer = new SessionWriter(workingDirectory, manifest, device, customHeader);
            Exception? caseFailure = null;
            try
            {
                writer.Event("recording_start", "SyntheticGame.exe", manifest.Timing.RecordingStartQpc);
                // A frame stamped one tick before recording start must not be counted.
                writer.Frame(new FrameRecord(manifest.Timing.RecordingStartQpc - 1, "invalid pre-roll"));
                // Writes ten frames per simulated second, each i/10 s after start. For "full",
                // that is 6000 frames, the last at 599.9 s.
                for (int i = 0; i < durationCase.Seconds * 10; i++)
                {
                    long qpc = manifest.Timing.RecordingStartQpc + (long)(i * Stopwatch.Frequency / 10.0);
                    string row = $"SyntheticGame.exe,4242,0x1,DXGI,0,0,1,Hardware: Independent Flip,{qpc},100,2,98,0.2,5,5,0,6,100,0,0,NA";
                    writer.Frame(new FrameRecord(qpc, row));
                    // Every tenth frame, which is once per simulated second, adds a batch of four
                    // sensor rows. The unsupported one has a null value.
                    if (i % 10 == 0)
                        writer.Sensors([
                            new(qpc, "cpu.temperature", "cpu/0", "CPU Package", "temperature", "C", 65, "ok", "LibreHardwareMonitorLib/0.9.6"),
                            new(qpc, "cpu.load", "cpu/0", "CPU Total", "load", "%", 40, "ok", "LibreHardwareMonitorLib/0.9.6"),
                            new(qpc, "gpu.load", "gpu/0", "GPU Core", "load", "%", 85, "ok", "LibreHardwareMonitorLib/0.9.6"),
                            new(qpc, "cpu.throttle", "cpu/0", "Thermal throttling flag", "factor", "ratio", null, "unsupported", "LibreHardwareMonitorLib/0.9.6")
                        ]);
                }
                // End is Seconds after start, so every in-window frame, the last at Seconds − 0.1
                // s, falls before it.
                long end = manifest.Timing.RecordingStartQpc + (long)(durationCase.Seconds * Stopwatch.Frequency);
                writer.EndWindow(end);
                writer.Event("recording_end", durationCase.Reason, end);
                // A frame or event after the selected session boundary must be rejected.
                writer.Event("ui_open", "true", end + 1);
                writer.Frame(new FrameRecord(end + 1, "invalid post-roll"));
                await writer.FinishAsync(end, durationCase.Reason, new
                {
                    errors = Array.Empty<CollectionError>(),
                    capabilities = new[] { new SensorCapability("cpu.throttle", "unsupported", "No actual throttle flag in this synthetic fixture.") },
                    diagnostics = new { mode = "synthetic_fixture_no_real_diagnoses" },
                    producer = new { mode = "synthetic_fixture", exitCode = 0, failureCode = "", reason = (int?)null, rowsRejected = 0, overflowCount = writer.OverflowCount }
                });
                // Expects exactly Seconds × 10 frames, so both the pre-roll frame and the
                // post-roll frame were rejected.
                Assert(writer.FrameCount == (long)(durationCase.Seconds * 10), $"frame_boundary_and_count_{durationCase.Label}");
                // Four rows per simulated second, unsupported null-valued rows included: for
                // example, 12 s gives 48.
                Assert(writer.SensorSampleCount == (long)(durationCase.Seconds * 4), $"sensor_rows_{durationCase.Label}");
                Assert(writer.Manifest.DurationSeconds == durationCase.Seconds, $"monotonic_duration_{durationCase.Label}");
                // Only a duration_elapsed stop marks collection complete. Early, game_exit and
                // long_partial stops produce a package that is not complete.
                Assert(writer.Manifest.CollectionComplete == (durationCase.Reason == "duration_elapsed"), $"completion_separate_from_coverage_{durationCase.Label}");
                string packagesDirectory = Path.Combine(root, "packages");
                exportPaths.Add(await writer.ExportAsync(packagesDirectory));
                string copyDirectory = Path.Combine(root, "copy");
                // A second export of the same writer to a different directory must succeed.
                string reused = await writer.ExportAsync(copyDirectory);
                Assert(File.Exists(reused), $"export_reusable_{durationCase.Label}");
                bool overwriteRejected = false;
                // Exporting again into the packages directory must throw IOException, showing that
                // an existing package is never overwritten.
                try { await writer.ExportAsync(packagesDirectory); } catch (IOException) { overwriteRejected = true; }
                Assert(overwriteRejected, $"never_overwrite_{durationCase.Label}");
                // events.csv must hold exactly three lines; the ui_open event stamped after end
                // must not be one of them.
                int eventRows = File.ReadLines(Path.Combine(writer.WorkingDirectory, "events.csv")).Count();
                Assert(eventRows == 3, $"event_boundary_{durationCase.Label}");
            }
            catch (Exception exception) { caseFailure = exception; }
            // The writer is disposed before any case failure is rethrown, so its files are
            // released either way.
            if (writer != null) await writer.DisposeAsync();
            if (caseFailure != null) throw caseFailure;
        }

        // Simulates a process crash (work directory left in place) and verifies
        // the recovery is both correct and idempotent.
        string recoveryWork = Path.Combine(root, "recovery");
        SessionManifest recoveryManifest = new()
        {
            IsSynthetic = true,
            RequestedDurationSeconds = 3600,
            Target = new TargetProcess(4242, "SyntheticGame.exe", DateTimeOffset.UtcNow.AddHours(-1)),
            Timing = ClockMetadata.Create()
        };
        recoveryManifest.Timing.RecordingStartQpc = recoveryManifest.Timing.AnchorQpc;
        recoveryManifest.Timing.RecordingEndQpc = recoveryManifest.Timing.AnchorQpc;
        recoveryManifest.StartedUtc = recoveryManifest.Timing.AnchorUtc;
        recoveryManifest.EndedUtc = recoveryManifest.StartedUtc;
        // This writer receives one frame and is then disposed without FinishAsync or ExportAsync,
        // leaving its work directory as an interrupted session would.
        var recoveryWriter = new SessionWriter(recoveryWork, recoveryManifest, device, customHeader);
        Exception? recoveryWriteFailure = null;
        try
        {
            // The frame sits 1800 s after start, well past ten minutes and inside the 3600 s
            // limit.
            long qpc = recoveryManifest.Timing.RecordingStartQpc + Stopwatch.Frequency * 1800L;
            recoveryWriter.Frame(new FrameRecord(qpc, $"SyntheticGame.exe,4242,0x1,DXGI,0,0,1,Composed: Flip,{qpc},100,2,98,0.2,5,5,0,6,100,0,0,NA"));
        }
        catch (Exception exception) { recoveryWriteFailure = exception; }
        if (recoveryWriter != null) await recoveryWriter.DisposeAsync();
        if (recoveryWriteFailure != null) throw recoveryWriteFailure;
        string recoveredDirectory = Path.Combine(root, "recovered");
        Directory.CreateDirectory(recoveredDirectory);
        // The first recovery must report one recovered session; running it again must report none.
        Assert(await Recovery.RecoverAsync(recoveryWork, recoveredDirectory) == 1, "crash_recovery_preserves_complete_rows");
        Assert(await Recovery.RecoverAsync(recoveryWork, recoveredDirectory) == 0, "crash_recovery_idempotent");
        // Single() also confirms that the second recovery produced no extra package.
        string recoveryPackage = Directory.GetFiles(recoveredDirectory, "*.zip").Single();
        using (var archive = System.IO.Compression.ZipFile.OpenRead(recoveryPackage))
        using (var stream = archive.GetEntry("session.json")!.Open())
        {
            var manifest = JsonSerializer.Deserialize<SessionManifest>(stream, RecorderJson.Options)!;
            // The recovered duration must come from the last frame's QPC (1800 s), while the
            // requested 3600 s limit and the one frame are kept.
            Assert(manifest.DurationSeconds == 1800 && manifest.RequestedDurationSeconds == 3600 && manifest.FrameCount == 1,
                "recovery_preserves_rows_after_ten_minutes_with_selected_limit");
        }
        // Reports every passed assertion name and the package paths from the "packages" directory;
        // packages written to "copy" and "recovered" are not listed.
        return new { ok = true, mode = "synthetic_automated_tests", assertions, packages = exportPaths, gameCaptured = false };
    }
}
