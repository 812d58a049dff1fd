/*
 * Runs one recording at a time and then offers the saved file for sending. InitializeAsync reads
 * the device, opens the sensors, takes a warm-up sample, recovers interrupted recordings and moves
 * to "Waiting for game". ArmAsync then starts RunSessionAsync on a background task, which waits
 * for the game, publishes a SessionWriter, polls every 100 ms for a stop condition and samples
 * sensors about once a second. After stopping, it finishes and exports the recording and starts
 * report preparation. SendReportAsync and ResumeReportAsync run transfers that restore the
 * previous state afterwards. View rebuilds a snapshot from the shared fields, and Changed tells
 * listeners to read it again.
 */
using System.Diagnostics;
using System.Windows;
using GarnoRel.Recorder.Collection;
using GarnoRel.Recorder.UI;

namespace GarnoRel.Recorder.Core;

/// <summary>
/// Its state is written by the session and transfer tasks and read from callers on other threads,
/// which is why the flags are volatile and the start decisions are taken under a lock.
/// </summary>
public sealed class RecorderController
{
    private readonly string _desktopPath, _dataRoot;
    private readonly RecorderTestEnvironment? _testEnvironment;
    /// <summary>
    /// _gate makes the busy check and the start of a session or transfer one atomic step.
    /// _visibilityGate keeps a UI visibility change and the publishing of the writer in order, so
    /// the writer's first ui event matches _uiVisible.
    /// </summary>
    private readonly object _gate = new(), _visibilityGate = new();
    /// <summary>
    /// Each transfer token is linked to this source, so cancelling it in ShutdownAsync also cancels
    /// any running transfer.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private SensorCollector? _sensors;
    private PresentMonCapture? _capture;
    private SessionWriter? _writer;
    private CancellationTokenSource? _sessionCancellation;
    private Task? _sessionTask;
    private readonly SavedReportPreparation _reportPreparation;
    private Task<TransferReceipt>? _transferTask;
    private CancellationTokenSource? _transferCancellation;
    private volatile bool _sendingReport;
    private volatile bool _initializing, _stopping, _shuttingDown;
    /// <summary>
    /// A null _savedPath means there is no saved recording; PrepareSavedReport, PreparedReportAsync
    /// and SendReportAsync all test for it.
    /// </summary>
    private string _state = "Preparing", _message = "Checking device and recording requirements…", _savedPath = null!, _coverage = null!;
    /// <summary>
    /// Zero means no recording window is open. View and the finally block of RunSessionAsync depend
    /// on this.
    /// </summary>
    private long _startedQpc;
    private int _selectedDurationSeconds = RecordingDuration.DefaultSeconds;
    private TargetProcess? _preferredTarget;
    private volatile bool _uiVisible = true;
    internal IReadOnlyList<RecordingReadiness.Row> Readiness { get; private set; } = Array.Empty<RecordingReadiness.Row>();
    internal IReadOnlyList<HardwareDescriptor> DashboardDevices { get; private set; } = Array.Empty<HardwareDescriptor>();
    internal IReadOnlyList<string> DashboardAdapters { get; private set; } = Array.Empty<string>();
    internal volatile SensorSnapshot? DashboardSnapshot;
    /// <summary>
    /// These keep the last session's totals, so View can still report them after _writer has been
    /// cleared.
    /// </summary>
    private double _lastDuration;
    private long _lastFrames, _lastSamples;
    /// <summary>
    /// Uses integer division, so 90 selected seconds would read as 1 minute.
    /// </summary>
    public int DurationMinutes => _selectedDurationSeconds / 60;
    /// <summary>
    /// Returns false without any change while busy or shutting down. It returns true without
    /// raising Changed when the value is already set, and raises Changed outside the lock.
    /// </summary>
    public bool SetDurationMinutes(int minutes)
    {
        var seconds = RecordingDuration.Seconds(minutes);
        lock (_gate)
        {
            if (View.IsBusy || _shuttingDown) return false;
            if (_selectedDurationSeconds == seconds) return true;
            _selectedDurationSeconds = seconds;
        }
        Changed?.Invoke();
        return true;
    }
    internal TargetProcess? PreferredTarget => _preferredTarget;
    internal string DesktopPath => _desktopPath; internal string DataRoot => _dataRoot;
    private RecorderView? _preview;
    /// <summary>
    /// Once set, View returns this fixed view instead of live state.
    /// </summary>
    internal void SetUiTestPreview(RecorderView view) { _preview = view; Changed?.Invoke(); }
    public DeviceSnapshot? Device { get; private set; }
    internal TransferProgress? TransferStatus { get; private set; }
    internal long? SavedBytes { get; private set; }
    internal long? PreviousBytes { get; private set; }
    internal double PreviousSeconds { get; private set; }
    /// <summary>
    /// Computed again on every access, from the test environment if there is one, otherwise from
    /// live process discovery.
    /// </summary>
    public IReadOnlyList<TargetProcess> Candidates =>
        _testEnvironment?.Candidates() ?? TargetDiscovery.GetCandidates();
    public bool DriverMissing => _sensors?.DriverMissing ?? false;
    /// <summary>
    /// Takes the first known answer: the test environment, then the sensor collector, then the
    /// startup context.
    /// </summary>
    public bool IsElevated => _testEnvironment?.Elevated() ?? _sensors?.IsElevated ?? StartupContext.IsAdministrator;
    public event Action? Changed; public event Action? HideRequested;
    /// <summary>
    /// Builds a fresh view on every read, so callers see current values without any caching.
    /// </summary>
    public RecorderView View
    {
        get
        {
            if (_preview != null) return _preview;
            var writer = _writer;
            // While recording, elapsed time is capped at the selected length, e.g. 612.3 s elapsed
            // of 600 shows 600. Otherwise it uses the active writer's manifest, or else the last
            // saved duration.
            var duration = _state == "Recording" && _startedQpc > 0 ? Math.Min(_selectedDurationSeconds, Stopwatch.GetElapsedTime(_startedQpc).TotalSeconds) : writer?.Manifest.DurationSeconds ?? _lastDuration;
            // The session task counts as busy until its finally block has run. _stopping covers
            // the time between the loop exiting and cleanup ending.
            bool busy = _initializing || _sessionTask?.IsCompleted == false || _stopping || _sendingReport;
            // The flag after busy is the one ArmAsync reads as CanRecord: not busy, device known
            // and not shutting down.
            return new(_state, _message, _savedPath, duration, writer?.FrameCount ?? _lastFrames, writer?.SensorSampleCount ?? _lastSamples, busy,
                !busy && Device != null && !_shuttingDown, _coverage, _selectedDurationSeconds, _reportPreparation.IsPreparing, _sendingReport);
        }
    }

    public RecorderController(string desktopPath, string dataRoot) : this(desktopPath, dataRoot, null) { }
    internal RecorderController(string desktopPath, string dataRoot, Func<CancellationToken, Task<CompatibilityExport>>? prepare,
        RecorderTestEnvironment? testEnvironment = null)
    {
        _desktopPath = desktopPath; _dataRoot = dataRoot; _testEnvironment = testEnvironment;
        // Without an injected delegate, preparation runs CompatibilityRunner with output under a
        // prepared-reports folder in the data root.
        _reportPreparation = new(prepare ?? (token => CompatibilityRunner.RunAsync(_dataRoot,
            Path.Combine(_dataRoot, "prepared-reports"), token)));
        _reportPreparation.Changed += () => Changed?.Invoke();
    }
    /// <summary>
    /// Called from background tasks as well as from callers, so Changed may fire on any thread.
    /// </summary>
    private void State(string state, string message) { _state = state; _message = message; Changed?.Invoke(); }
    public async Task InitializeAsync()
    {
        // Returns early if initialization, a session or a send is already running. Otherwise it
        // clears earlier results under the lock before any await, so View never mixes old and new
        // data.
        lock (_gate) { if (_initializing || _sessionTask?.IsCompleted == false || _sendingReport) return; _savedPath = null!; SavedBytes = null;
            DashboardSnapshot = null; DashboardDevices = Array.Empty<HardwareDescriptor>(); DashboardAdapters = Array.Empty<string>();
            Readiness = Array.Empty<RecordingReadiness.Row>();
            Device = null; _lastDuration = 0; _lastFrames = 0; _lastSamples = 0; _initializing = true; State("Preparing", "Checking device and recording requirements…"); }
            try
        {
            await _reportPreparation.ResetAsync();
            Directory.CreateDirectory(_dataRoot);
            IReadOnlyList<SensorReading> warmup = Array.Empty<SensorReading>();
            if (_testEnvironment is { } testEnvironment)
            {
                Device = await testEnvironment.Prepare(); warmup = testEnvironment.StartupReadings ?? Array.Empty<SensorReading>();
            }
            else
            {
                // The live path reads system data off the calling thread, replaces any earlier
                // sensor collector (disposing it) and then warms it up. The collector must exist
                // before SampleSensors runs.
                Device = await Task.Run(SystemCollector.Read);
                _sensors?.Dispose(); _sensors = new();
                warmup = await Task.Run(SampleSensors);
                // Wraps the Windows details together with the sensor hardware catalog so both
                // travel with Device.
                Device = Device with { Details = new { windows = Device.Details, RecorderHardware = _sensors.HardwareCatalog } };
            }
            // Prefers test hardware, then the live catalog, and otherwise an empty list.
            DashboardDevices = _testEnvironment?.StartupHardware ?? _sensors?.HardwareCatalog ?? Array.Empty<HardwareDescriptor>();
            DashboardAdapters = SensorDashboard.WindowsGpus(Device);
            DashboardSnapshot = new(false, _testEnvironment?.StartupSampleTime ?? DateTimeOffset.Now, warmup, false);
            Readiness = RecordingReadiness.Describe(Device, warmup, DashboardDevices);
            // Any capability whose status is not "ok" counts as unavailable. With no collector the
            // list is empty, so the message says readings are available.
            var failed = _sensors?.Capabilities.Where(x => x.Status != "ok").ToList() ?? new();
            _coverage = failed.Count == 0 ? "Sensor readings available; diagnostic eligibility is checked from the saved data." : $"{failed.Count} sensor capabilities unavailable. Partial data will be marked in the recording.";
            int recovered = await Recovery.RecoverAsync(_dataRoot, _desktopPath);
            // Joins three parts: a recovery count when non-zero, a line depending on whether a
            // game was chosen before, and fixed instructions.
            State("Waiting for game", (recovered > 0 ? $"Recovered {recovered} interrupted recording(s) to your desktop. " : "") +
                (_preferredTarget == null ? "Open your game or select it here. " : $"Ready for another recording of {_preferredTarget.Name}; it does not need to restart. ") +
                "Check the selected game and click Record. Then return to the game for 15 seconds of foreground frames. Menus count too.");
        }
        catch (Exception ex) { State("Failed", $"Preparation failed: {ex.Message}"); }
        finally { _initializing = false; Changed?.Invoke(); }
    }
    /// <summary>
    /// All checks and setup happen under _gate, so two quick calls cannot start two sessions. The
    /// returned task is already complete; StopAndSaveAsync is the way to wait for the session.
    /// </summary>
    public Task ArmAsync(TargetProcess target)
    {
        lock (_gate)
        {
            if (!View.CanRecord) return Task.CompletedTask;
            bool alive = _testEnvironment?.Alive(target) ?? TargetDiscovery.IsAlive(target);
            // A target that has exited can only be used if its executable path is known.
            if (!alive && target.ExecutablePath == null) { State("Waiting for game", "That process exited and its path was unavailable. Select your game again."); return Task.CompletedTask; }
            _savedPath = null!; _lastDuration = 0; _lastFrames = 0; _lastSamples = 0; _errors.Clear(); _preferredTarget = target;
            _sessionCancellation?.Dispose(); _sessionCancellation = new();
            // The duration and token are copied into locals so the session uses the values from
            // the moment it was armed.
            var requestedSeconds = _selectedDurationSeconds;
            var token = _sessionCancellation.Token;
            _sessionTask = Task.Run(() => _testEnvironment == null ? RunSessionAsync(target, requestedSeconds, token) : _testEnvironment.RunSession(target, requestedSeconds, token));
        }
        Changed?.Invoke();
        return Task.CompletedTask;
    }
    private async Task RunSessionAsync(TargetProcess target, int requestedSeconds, CancellationToken cancellationToken)
    {
        SessionWriter? writer = null;
        // Starts as capture_failed, so any exit not assigned a reason is reported as a failure.
        var reason = "capture_failed"; var endQpc = 0L;
        var summaryAccumulator = new SensorSessionSummary();
        var acquisitionTiming = new AcquisitionTiming();
        var attempts = 0;
        // Keeps only readings inside the inclusive window from the start to start plus the
        // requested length. For example, at 10,000,000 ticks per second and 600 s the window ends
        // 6,000,000,000 ticks after the start.
        bool Recording(SensorReading r) => r.TimestampQpc >= _startedQpc && r.TimestampQpc <= _startedQpc + Stopwatch.Frequency * requestedSeconds;
        try
        {
            try
            {
                HideRequested?.Invoke();
                State("Waiting for game", $"Waiting for your game to finish starting. The {requestedSeconds / 60}-minute timer has not started.");
                // The capture is sized 120 s longer than the recording. Frames go to whichever
                // writer is published at that moment, so frames that arrive before the writer
                // exists are dropped.
                var prepared = await new GamePreparation(null, null, null,
                    create: () => new PresentMonCapture(null, requestedSeconds + 120), null, null).WaitAsync(target,
                    frame => Volatile.Read(ref _writer)?.Frame(frame),
                    message => State("Waiting for game", message), cancellationToken);
                // Preparation may return a different process, and that one becomes both the
                // recorded target and the preferred target.
                target = prepared.Target;
                _preferredTarget = target;
                _capture = (PresentMonCapture)prepared.Capture;
                attempts = prepared.Attempts;
                if (!TargetDiscovery.IsAlive(target)) throw new InvalidOperationException("The game exited immediately after preparation. Choose Record Again.");
                var manifest = new SessionManifest
                {
                    Target = target,
                    Timing = ClockMetadata.Create(),
                    RequestedDurationSeconds = requestedSeconds
                };
                // One timestamp fixes the start. Start and end begin equal so the manifest is
                // consistent before the recording ends.
                manifest.Timing.RecordingStartQpc = Stopwatch.GetTimestamp();
                _startedQpc = manifest.Timing.RecordingStartQpc;
                manifest.StartedUtc = manifest.Timing.Utc(_startedQpc);
                manifest.EndedUtc = manifest.StartedUtc;
                manifest.Timing.RecordingEndQpc = _startedQpc;
                // Device is non-null here because CanRecord required it when the session was
                // armed.
                writer = new(_dataRoot, manifest, Device!, _capture.Header);
                // Publishing the writer and writing its first events under the visibility lock
                // means a NoteUiVisibility call lands either before (and is reflected in the
                // initial ui event) or after (and is written as its own event).
                lock (_visibilityGate)
                {
                    Volatile.Write(ref _writer, writer);
                    writer.Event("recording_start", target.Name, _startedQpc);
                    writer.Event(_uiVisible ? "ui_open" : "ui_hidden", "true", _startedQpc);
                }
                // checked makes an overflowing window end throw, and the catch below records that
                // as capture_failed.
                _capture.AnnounceRecordingWindow(_startedQpc,
                    checked(_startedQpc + Stopwatch.Frequency * requestedSeconds), Stopwatch.Frequency);
                State("Recording", $"Recording {target.Name}. Your session saves automatically after {requestedSeconds / 60} minutes.");
                long lastSensorQpc = 0; bool? foregroundWasKnown = null;
                while (true)
                {
                    var now = Stopwatch.GetTimestamp();
                    // The duration check comes first, so an elapsed window ends exactly at start
                    // plus the length even if other conditions are also true.
                    if (manifest.Timing.Elapsed(now) >= requestedSeconds) { endQpc = _startedQpc + Stopwatch.Frequency * requestedSeconds; reason = "duration_elapsed"; break; }
                    if (cancellationToken.IsCancellationRequested) { reason = "user_stop"; break; }
                    if (!TargetDiscovery.IsAlive(target)) { reason = "game_exit"; break; }
                    if (_capture.HasExited) { reason = "capture_failed"; _errors.Add(new("presentmon_exited", _capture.StandardError)); break; }
                    if (writer.Failure != null || writer.OverflowCount > 0) { reason = "write_failed"; break; }
                    var foreground = acquisitionTiming.ReadForeground(
                        () => TargetDiscovery.ForegroundPid, Stopwatch.GetTimestamp);
                    // The first pass always writes an event because foregroundWasKnown starts
                    // null; after that, events are written only when the state changes.
                    var knownNow = foreground.Value == target.Pid;
                    if (foregroundWasKnown != knownNow)
                    { writer.Event("foreground_target", knownNow ? "true" : "false", foreground.Qpc);
                      foregroundWasKnown = knownNow; }
                    // Samples on the first pass and then whenever at least one second has passed
                    // since the last sample.
                    if (lastSensorQpc == 0 || Stopwatch.GetElapsedTime(lastSensorQpc, now).TotalSeconds >= 1)
                    {
                        lastSensorQpc = now;
                        try
                        {
                            var readStarted = Stopwatch.GetTimestamp();
                            var all = _sensors!.Sample();
                            var valid = all.Where(Recording).ToArray();
                            acquisitionTiming.Batch(readStarted, Stopwatch.GetTimestamp());
                            writer.Sensors(valid);
                            summaryAccumulator.Observe(valid);
                            DashboardSnapshot = new(true, DateTimeOffset.Now, valid, false);
                        }
                        catch (Exception ex) { DashboardSnapshot = new(true, DateTimeOffset.Now, Array.Empty<SensorReading>(), true); _errors.Add(new("sensor_read_failed", $"{ex.GetType().Name}: {ex.Message}")); }
                    }
                    // The delay takes no token, so a cancellation is noticed on the next pass,
                    // within about 100 ms.
                    await Task.Delay(100);
                }
            }
            catch (OperationCanceledException) { reason = writer == null ? "cancelled" : "user_stop"; }
            catch (Exception ex) { reason = "capture_failed"; _errors.Add(new("capture_failed", ex.Message)); }
        }
        finally
        {
            // Keeps View busy from here until cleanup ends.
            _stopping = true;
            if (endQpc == 0) endQpc = Stopwatch.GetTimestamp();
            // The end is capped at the window end, so a late stop never extends the recording past
            // its requested length.
            if (writer != null) { endQpc = Math.Min(endQpc, _startedQpc + Stopwatch.Frequency * requestedSeconds); writer.EndWindow(endQpc); writer.Event("recording_end", reason, endQpc); }
            // A failure while stopping the capture replaces any earlier reason with
            // capture_failed.
            try { if (_capture != null) await _capture.StopAsync(); }
            catch (Exception ex) { _errors.Add(new("capture_stop_failed", $"{ex.GetType().Name}: {ex.Message}")); reason = "capture_failed"; }
            // Clears the writer before saving so the frame callback and NoteUiVisibility stop
            // writing to it.
            Volatile.Write(ref _writer, null);
            if (writer != null)
            {
                State("Saving", "Saving your recording. You can keep playing.");
                try
                {
                    var sensorCapabilities = _sensors?.Capabilities.ToList() ?? new();
                    var capture = _capture;
                    await writer.FinishAsync(endQpc, reason, new
                    {
                        errors = _errors.ToArray(),
                        capabilities = sensorCapabilities,
                        summary = new
                        {
                            note = "Reader must derive eligibility from actual readings; no thermal conclusion from temperature alone.",
                            sensors = summaryAccumulator.Report,
                            sourceDiagnostics = _sensors?.SourceDiagnostics,
                            valueValidation = writer.ValueValidationReport,
                            preparationAttempts = attempts,
                            lossEvidence = capture?.LossEvidence,
                            ownerEvidence = capture?.OwnerEvidence,
                            acquisition = acquisitionTiming.Report
                        },
                        presentMon = new
                        {
                            version = capture?.CaptureVersion ?? "unknown",
                            exitCode = capture?.ExitCode,
                            standardError = capture?.StandardError ?? "",
                            lastErrorCode = (int?)null,
                            rowsRejected = capture?.RowsRejected ?? 0L,
                            overflowCount = writer.OverflowCount
                        }
                    });
                    // Keep terminal UI data independent of later Recorder closure or folder changes.
                    _lastDuration = writer.Manifest.DurationSeconds;
                    _lastFrames = writer.FrameCount;
                    _lastSamples = writer.SensorSampleCount;
                    // The exported desktop path becomes the saved recording that send and
                    // preparation use.
                    _savedPath = await writer.ExportAsync(_desktopPath);
                    try
                    {
                        // If the file size cannot be read, SavedBytes stays null, which later
                        // blocks preparation in public beta builds.
                        SavedBytes = new FileInfo(_savedPath).Length;
                        PreviousBytes = SavedBytes;
                        PreviousSeconds = _lastDuration;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SavedBytes = null; }
                    _coverage = summaryAccumulator.Text;
                    var savedText = writer.Manifest.CollectionComplete
                        ? $"Your {requestedSeconds / 60}-minute recording is saved."
                        : $"Partial recording saved ({_lastDuration:0} seconds; {writer.Manifest.EndReason.Replace('_', ' ')}).";
                    // Without a configured transfer origin, the message leaves out the prompt to
                    // send.
                    State("Saved", ReportTransferClient.Origin == null
                        ? savedText
                        : $"{savedText} Send to GarnoRel to see your results.");
                }
                catch (Exception ex) { State("Failed", $"Could not finish saving: {ex.Message}. Recoverable files remain in {writer.WorkingDirectory}"); }
                finally
                {
                    // Disposing the writer must happen after conversion because the working session's
                    // CSV and JSON files serve as the recovery source after a crash.
                    await writer.DisposeAsync();
                }
            }
            else State(reason == "cancelled" ? "Cancelled" : "Failed", reason == "cancelled" ? "Recording cancelled before measurement started." :
                $"Recording could not start. {string.Join(" ", _errors.Select(e => e.Message))}");
            // The capture must be cleared before PrepareSavedReport, which requires _capture to be
            // null.
            if (_capture != null) { await _capture.DisposeAsync(); _capture = null; }
            PrepareSavedReport();
            _startedQpc = 0; _stopping = false;
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// Awaiting the session task means this returns only after saving and cleanup have ended.
    /// </summary>
    public async Task StopAndSaveAsync() { _sessionCancellation?.Cancel(); if (_sessionTask != null) await _sessionTask; }
    /// <summary>
    /// Starts preparation only when there is a saved file, no shutdown and no active writer or
    /// capture. In public beta builds the saved size must also be known and above
    /// BetaGameplayMaxBytes.
    /// </summary>
    internal void PrepareSavedReport()
    {
        lock (_gate)
            if (_savedPath != null && !_shuttingDown && _writer == null && _capture == null &&
                (!BuildInfo.PublicBeta || SavedBytes is > SingleClickTransfer.BetaGameplayMaxBytes))
                _reportPreparation.Start(_savedPath);
    }
    internal Task<CompatibilityExport> PreparedReportAsync(CancellationToken token)
        => _reportPreparation.GetAsync(_savedPath ?? throw new InvalidOperationException("Save a recording first."), token);
    /// <summary>
    /// Sets _sendingReport under the lock, so View turns busy before the task starts. The current
    /// state and message are captured so they can be restored when the send ends.
    /// </summary>
    internal Task<TransferReceipt> SendReportAsync(bool allowReview = false)
    {
        lock (_gate)
        {
            if (_savedPath == null || View.IsBusy || _shuttingDown || ReportTransferClient.Origin == null)
                throw new InvalidOperationException("Wait until Recorder is idle and the isolated intake lab is configured.");
            _sendingReport = true;
            _transferCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _transferTask = RunTransferAsync(_savedPath, _state, _message, _transferCancellation.Token, allowReview);
            return _transferTask;
        }
    }

    private async Task<TransferReceipt> RunTransferAsync(
        string recording, string previousState, string previousMessage,
        CancellationToken token, bool allowReview)
    {
        // Clears old progress so the UI does not show it during preparation.
        TransferStatus = null;
        State("Preparing report", "Preparing your recording and compatibility result. Clicking Send shares device details, game names, frame timings and sensor readings with GarnoRel.");
        try
        {
            var prepared = await _reportPreparation.GetAsync(recording, token);
            return await SingleClickTransfer.SendAsync(
                recording, prepared.Path, ProgressChanged, token, allowReview);
        }
        finally
        {
            // Resets in every case, success, error or cancellation, and restores the earlier state
            // unless shutting down.
            _sendingReport = false;
            _transferCancellation?.Dispose();
            _transferCancellation = null;
            if (!_shuttingDown) State(previousState, previousMessage);
        }
    }
    private void ProgressChanged(TransferProgress progress)
    {
        TransferStatus = progress;
        State("Sending to GarnoRel", progress.Message);
    }
    /// <summary>
    /// Unlike SendReportAsync, this needs neither a saved file nor a configured origin; it only
    /// requires idle and not shutting down.
    /// </summary>
    internal Task<TransferReceipt> ResumeReportAsync(DeliveryRecovery recovery, bool allowReview)
    {
        lock (_gate)
        {
            if (View.IsBusy || _shuttingDown) throw new InvalidOperationException("Wait for the current operation to finish.");
            _sendingReport = true;
            TransferStatus = null;
            _transferCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _transferTask = RunResumeAsync(recovery, _state, _message, allowReview, _transferCancellation.Token);
            return _transferTask;
        }
    }
    private async Task<TransferReceipt> RunResumeAsync(
        DeliveryRecovery recovery, string oldState, string oldMessage,
        bool allowReview, CancellationToken token)
    {
        try
        {
            State("Checking delivery", "Looking for the previous receipt before retrying.");
            return await SingleClickTransfer.ResumeAsync(recovery, ProgressChanged, token, allowReview);
        }
        finally
        {
            _sendingReport = false;
            _transferCancellation?.Dispose();
            _transferCancellation = null;
            if (!_shuttingDown) State(oldState, oldMessage);
        }
    }
    internal void CancelReportTransfer() => _transferCancellation?.Cancel();
    /// <summary>
    /// If no session is running, nothing will report the cancellation, so the state is set here;
    /// otherwise the session's finally block reports it.
    /// </summary>
    public void CancelWaiting() { _sessionCancellation?.Cancel(); if (_sessionTask == null || _sessionTask.IsCompleted) State("Cancelled", "Recording cancelled. Choose Record Again when you are ready."); }
    /// <summary>
    /// Repeated values are ignored. The event is written without an explicit timestamp, unlike the
    /// session's own events.
    /// </summary>
    public void NoteUiVisibility(bool visible)
    {
        lock (_visibilityGate)
        {
            if (_uiVisible == visible) return;
            _uiVisible = visible;
            var writer = Volatile.Read(ref _writer);
            writer?.Event(visible ? "ui_open" : "ui_hidden", "true");
        }
    }
    public async Task SetupSensorsAsync()
    {
        if (View.IsBusy || _state == "Recording") return;
        // Without admin rights, a successful elevated restart receives the current minutes and
        // shuts this instance down on the UI dispatcher; a failed or declined restart leaves the
        // state Cancelled.
        if (!StartupContext.IsAdministrator)
        { State("Preparing", "Approve Windows permission before recording starts."); if (await StartupContext.RestartElevatedAsync(true, DurationMinutes)) { Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown()); return; } State("Cancelled", "Permission was declined or setup could not start. You can retry or record partial sensor data."); return; }
        State("Preparing", "Setting up hardware sensors…");
        try
        { if (DriverMissing) await SensorSetup.RunAsync(); await InitializeAsync(); if (DriverMissing) State("Failed", "The sensor driver is still unavailable. Sensor setup did not enable the required readings."); }
        catch (Exception ex) { State("Failed", $"Sensor setup failed: {ex.Message}"); }
    }
    public async Task ShutdownAsync()
    { _shuttingDown = true; _lifetime.Cancel(); if (_transferTask != null) { try { await _transferTask; } catch { } } await StopAndSaveAsync(); await _reportPreparation.ResetAsync(); _sensors?.Dispose(); _lifetime.Dispose(); }
    /// <summary>
    /// Cleared by ArmAsync and filled by the session, then written into the finished recording's
    /// metadata.
    /// </summary>
    private readonly List<CollectionError> _errors = new();
    private IReadOnlyList<SensorReading> SampleSensors()
    {
        // Opens the collector before the first sample; it runs on the thread pool during
        // initialization.
        _sensors!.Open();
        return _sensors.Sample();
    }
}
