/*
 * Runs the smoke and self-test checks against this window, using a RecorderController that is fed
 * fixed synthetic processes, device details, hardware and sensor readings. Most checks go through
 * SmokeWindowAsync: it shows a new window, initializes the controller, settles the dispatcher,
 * runs the check, and then shuts the controller down and really closes the window, even when the
 * check throws. Checks drive the controls through Press, which runs the work Act stored on each
 * button, and they read what is visible through Texts. After every change to state they await
 * Settle before reading anything back. VerifyDurationSmokeAsync and CaptureLayoutSmokeAsync are
 * instance methods and work on the window they are called on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

// The checks behind --ui-smoke, --dashboard-ui-smoke and --self-test. They drive this window with a
// controller on synthetic data (no game, no hardware) and read back what the player would see.
internal sealed partial class MainWindow
{
    /// <summary>
    /// Both games carry an ExecutablePath, which lets a restarted copy with a new pid be matched
    /// again. SmokeTool has no path, and the activation check expects it never to be chosen.
    /// </summary>
    private static readonly TargetProcess SmokeGame = new(4242, "cs2.exe", DateTimeOffset.UnixEpoch) { ExecutablePath = @"C:\Games\cs2.exe" };
    private static readonly TargetProcess SmokeOtherGame = new(4343, "r5apex.exe", DateTimeOffset.UnixEpoch) { ExecutablePath = @"C:\Games\r5apex.exe" };
    private static readonly TargetProcess SmokeTool = new(4444, "SyntheticTool.exe", DateTimeOffset.UnixEpoch);
    /// <summary>
    /// The dashboard check expects "Synthetic CPU", "Synthetic GPU" and "16 GiB installed" among
    /// the card texts, so changing these values changes what VerifyDashboardUiAsync must find.
    /// </summary>
    private static readonly DeviceSnapshot SmokeDevice = new("Synthetic CPU", "Synthetic GPU", "16 GiB", new { mode = "synthetic_ui_fixture" }, DateTimeOffset.UnixEpoch)
        { DisplayAdapterNames = ["Synthetic GPU"], MemoryCapacitySource = "ram.installed" };
    private static readonly HardwareDescriptor[] SmokeHardware = [new("cpu/0", "Synthetic CPU", "Cpu", "fixture"), new("gpu/0", "Synthetic GPU", "GpuNvidia", "fixture")];

    /// <summary>
    /// Only the CPU package temperature is a parameter, so the dashboard check can tell the startup
    /// snapshot (65) from a later one (71). Every other reading is fixed.
    /// </summary>
    private static SensorReading[] SmokeReadings(double cpuTemperature) =>
    [
        new(0, "cpu/0/temperature/package", "cpu/0", "CPU Package", "temperature", "C", cpuTemperature, "ok", "fixture"),
        new(0, "cpu/0/load/total", "cpu/0", "CPU Total", "load", "%", 40, "ok", "fixture"),
        new(0, "gpu/0/temperature/core", "gpu/0", "GPU Core", "temperature", "C", 70, "ok", "fixture"),
        new(0, "gpu/0/load/core", "gpu/0", "GPU Core", "load", "%", 85, "ok", "fixture"),
        new(0, "memory/0/data/physical_used", "memory/0", "Memory Used", "data", "GiB", 8.5, "ok", "GlobalMemoryStatusEx"),
        new(0, "memory/0/load/physical_load", "memory/0", "Memory", "load", "%", 53, "ok", "GlobalMemoryStatusEx")
    ];

    // Candidates are copied on every read, as discovery returns a new list each time.
    private static RecorderController SmokeController(string root, TargetProcess[] candidates, Func<TargetProcess, int, CancellationToken, Task> session) =>
        new(Path.Combine(root, "desktop"), Path.Combine(root, "data"), null, new(() => Task.FromResult(SmokeDevice), () => [.. candidates],
            () => true, _ => true, session, SmokeReadings(65), SmokeHardware, DateTimeOffset.Now));

    // Each armed session ends at once, like a recording that has finished; the list keeps what
    // Record handed over.
    private static async Task<T> SmokeWindowAsync<T>(string root, TargetProcess[] candidates, Func<MainWindow, List<(TargetProcess Target, int Seconds)>, Task<T>> check)
    {
        // The session delegate fills this list, and the check reads it after Record has been
        // pressed. Every add is made under a lock on the list itself.
        var armed = new List<(TargetProcess Target, int Seconds)>();
        // Each armed session records its target and seconds, then completes at once.
        var window = new MainWindow(SmokeController(root, candidates, (target, seconds, _) => { lock (armed) armed.Add((target, seconds)); return Task.CompletedTask; }));
        // The window is shown before initialization so that visibility checks (IsVisible in Press
        // and Texts) see real values.
        window.Show();
        try
        {
            // Initialization raises Changed. The Settle that follows lets those queued refreshes
            // run before the check reads the window.
            await window._controller.InitializeAsync();
            await window.Settle();
            // Whether the check returns or throws, the finally stops the controller, and
            // CloseAfterSmoke gets past the Closing handler that would otherwise only hide the
            // window.
            return await check(window, armed);
        }
        finally { await window._controller.ShutdownAsync(); window.CloseAfterSmoke(); }
    }

    internal static async Task VerifyRecordActivationAsync(string directory, Action<bool, string> assert) =>
        await SmokeWindowAsync(directory, [SmokeTool, SmokeGame], async (window, armed) =>
        {
            // Of SyntheticTool.exe and cs2.exe, the check expects LoadCandidates to pick cs2.exe
            // on its own and the title to read "Counter-Strike 2".
            assert(Equals(window._games.SelectedItem, SmokeGame) && window._gameTitle.Text == "Counter-Strike 2", "record_window_selects_the_only_known_game");
            // Duration items are whole minutes, so selecting 1 asks for one minute, which the
            // assert below expects as 60 seconds in armed.
            window._duration.SelectedItem = 1;
            // Press returns false when Record is hidden or disabled, so the assert also checks
            // that the button was there to click.
            bool pressed = await Press(window._record);
            await window._controller.StopAndSaveAsync();
            // Exactly one session may have been armed: SmokeGame for 60 seconds.
            assert(pressed && armed.SequenceEqual(new[] { (SmokeGame, 60) }), "record_arms_selected_game_with_selected_duration");
            return true;
        });

    internal static Task<object> VerifyDashboardUiAsync(string root) => SmokeWindowAsync<object>(root, [SmokeGame], async (window, _) =>
    {
        var startup = Texts(window._dashboard).ToList();
        // All seven texts must appear. "Temperature: 65 °C" comes from the SmokeReadings(65) that
        // SmokeController passes in.
        bool cards = new[] { "PROCESSOR", "GRAPHICS", "MEMORY", "Synthetic CPU", "Synthetic GPU", "16 GiB installed", "Temperature: 65 °C" }.All(startup.Contains);
        // New readings arrive without Changed while recording; the window's clock must show them.
        window._controller.SetUiTestPreview(new RecorderView("Recording", "synthetic recording fixture", null!, 30, 3000, 120, true, false, "", 600));
        // Settles the Recording preview so that Refresh and the dashboard header are drawn for the
        // recording state.
        await window.Settle();
        // The snapshot is assigned without raising Changed, so only the one-second _clock tick in
        // the window can bring 71 °C onto the screen.
        window._controller.DashboardSnapshot = new(true, DateTimeOffset.Now, SmokeReadings(71));
        // 1500 ms covers at least one tick of the one-second clock.
        await Task.Delay(1500);
        var live = Texts(window._dashboard).ToList();
        // Needs both the new temperature and a header that marks the snapshot as taken during
        // recording.
        bool refreshed = live.Contains("Temperature: 71 °C") && live.Any(t => t.StartsWith("Live during recording", StringComparison.Ordinal));
        string png = Path.Combine(root, "dashboard.png");
        // The screenshot goes next to the results so a person can look at the dashboard as drawn.
        window.Capture(png);
        return new { ok = cards && refreshed, mode = "synthetic_dashboard_ui", startupCardsShown = cards, refreshedWhileRecording = refreshed, png, startup, live };
    });

    internal Task<object> VerifyRecordAgainSmokeAsync(string root)
    {
        // SmokeController copies this array on every discovery read, so replacing running[0] below
        // changes what the next read returns.
        TargetProcess[] running = [SmokeGame, SmokeOtherGame];
        return SmokeWindowAsync<object>(Path.Combine(root, "record-again"), running, async (window, armed) =>
        {
            // Two known games run, so nothing is chosen until the player picks one.
            bool waitsForChoice = window._games.SelectedItem == null;
            // Picks a game the way the player would; the SelectionChanged handler then refreshes
            // the portrait and the Record button.
            window._games.SelectedItem = SmokeGame;
            bool first = await Press(window._record);
            await window._controller.StopAndSaveAsync();
            // The fixture's session leaves the window waiting, so the player cancels to see Record Again.
            window._controller.CancelWaiting();
            // Lets the refresh after CancelWaiting run, so Record Again is visible for Press.
            await window.Settle();
            // The game restarts before Record Again and must be found again by its path.
            var restarted = running[0] = SmokeGame with { Pid = 4545, StartedUtc = SmokeGame.StartedUtc.AddMinutes(1) };
            // Record Again runs RecordAgainAsync: it initializes the controller again and reloads
            // the candidate list.
            bool again = await Press(window._again);
            await window.Settle();
            // Equals compares by value, so this passes only for the restarted process (pid 4545),
            // not for the old SmokeGame.
            bool kept = Equals(window._games.SelectedItem, restarted) && window._message.Text.Contains("Ready for another recording of " + SmokeGame.Name, StringComparison.Ordinal);
            bool second = await Press(window._record);
            await window._controller.StopAndSaveAsync();
            // Arming order must be the original process first and the restarted one second.
            bool same = armed.Select(a => a.Target).SequenceEqual(new[] { SmokeGame, restarted });
            return new { ok = waitsForChoice && first && again && kept && second && same, mode = "synthetic_record_again_ui", waitsForChoice, recordAgainShown = again, keptSameGame = kept,
                armed = armed.Select(a => new { target = a.Target.Name, pid = a.Target.Pid, seconds = a.Seconds }), message = window._message.Text };
        });
    }

    internal async Task<object> VerifyDurationSmokeAsync(string root)
    {
        // The loop ends by selecting this value again, so the window is left on the duration it
        // started with.
        int original = _controller.DurationMinutes;
        var choices = new List<object>();
        // The box must list the minutes 1 through 60 in order: 60 items, with 1 first and 60 last.
        bool chosen = _duration.Items.Count == 60 && Equals(_duration.Items[0], 1) && Equals(_duration.Items[59], 60);
        foreach (int minutes in new[] { RecordingDuration.MinimumMinutes, RecordingDuration.MaximumMinutes, original })
        {
            _duration.SelectedItem = minutes;
            await Settle();
            // Both the controller's minutes and the view's requested seconds must follow each
            // choice; for example, 60 minutes gives 3600 seconds.
            chosen &= _controller.DurationMinutes == minutes && _controller.View.RequestedDurationSeconds == minutes * 60;
            choices.Add(new { minutes, controllerMinutes = _controller.DurationMinutes, advice = _advice.Text });
        }
        // A busy window shows the choice disabled, and a change that still arrives is put back.
        var busy = new MainWindow(SmokeController(Path.Combine(root, "duration-busy"), [SmokeGame], (_, _, _) => Task.CompletedTask));
        // A separate window is used so that the busy preview does not change the state of the
        // window under test.
        busy.Show();
        bool refused;
        try
        {
            // A Recording preview makes the window busy, and Refresh then disables the duration
            // box.
            busy._controller.SetUiTestPreview(new RecorderView("Recording", "synthetic busy fixture", null!, 30, 300, 30, true, false, "", 600));
            await busy.Settle();
            // A change that arrives anyway goes through the SelectionChanged handler. The check
            // expects SetDurationMinutes to refuse it, and the handler then puts the controller's
            // value back.
            busy._duration.SelectedItem = 5;
            await busy.Settle();
            // The box must be disabled, and both the controller and the box must still show 10
            // minutes, not the 5 that was attempted.
            refused = !busy._duration.IsEnabled && busy._controller.DurationMinutes == 10 && Equals(busy._duration.SelectedItem, 10);
        }
        finally { await busy._controller.ShutdownAsync(); busy.CloseAfterSmoke(); }
        return new { ok = chosen && refused, mode = "duration_selection_ui", choices, refusedWhileBusy = refused };
    }

    internal Task<object> VerifyCompatibilitySmokeAsync(string root) => SmokeWindowAsync<object>(Path.Combine(root, "compatibility-ui"), [SmokeGame], async (window, _) =>
    {
        // Origin may be null, and then the transfer controls stay hidden.
        var origin = ReportTransferClient.Origin;
        bool checkIdle = window._checkDevice.IsVisible && window._checkDevice.IsEnabled;
        // Mirrors the constructor's rules: the transfer panel is shown only when there is an
        // origin, and the compatibility send only when that origin is not the beta service.
        bool matchesOrigin = window._transfer.IsVisible == (origin != null) && window._sendCompatibility.IsVisible == (origin != null && origin != ReportTransferClient.BetaOrigin);
        // A Saved preview with IsPreparingReport set makes Refresh add the preparing sentence to
        // _saved.
        window._controller.SetUiTestPreview(new RecorderView("Saved", "synthetic saved fixture", Path.Combine(root, "GarnoRel_synthetic.zip"), 600, 6000, 2400, false, true, "", 600, IsPreparingReport: true));
        await window.Settle();
        bool preparing = window._saved.Text.Contains("Preparing the compatibility report", StringComparison.Ordinal);
        // The beta service needs review consent before Send can be pressed.
        bool consentGate = !BuildInfo.PublicBeta || !window._send.IsEnabled;
        // Ticking consent raises Checked, which calls Refresh. The Settle that follows lets the
        // Send state update.
        window._consent.IsChecked = true;
        await window.Settle();
        // Send needs a saved path, an idle window and consent, and the Saved preview above
        // supplies all three.
        bool sendable = window._send.IsEnabled;
        window._controller.SetUiTestPreview(new RecorderView("Recording", "synthetic busy fixture", null!, 30, 300, 30, true, false, "", 600));
        await window.Settle();
        // Once the window is busy, both the device check and Send must be disabled.
        bool busyBlocked = !window._checkDevice.IsEnabled && !window._send.IsEnabled;
        return new { ok = checkIdle && matchesOrigin && preparing && consentGate && sendable && busyBlocked, mode = "synthetic_compatibility_controls",
            intakeOrigin = origin?.AbsoluteUri, checkDeviceWhenIdle = checkIdle, transferControlsMatchOrigin = matchesOrigin, preparingShown = preparing,
            consentGate, sendableAfterSave = sendable, blockedWhileBusy = busyBlocked };
    });

    internal Task<object> VerifyNativeReportUiAsync(string root) => SmokeWindowAsync<object>(Path.Combine(root, "native-report-ui"), [SmokeGame], async (window, _) =>
    {
        var id = Guid.NewGuid();
        // Builds a receipt on the beta origin whose reference is "SFPS-" followed by the first 12
        // hex digits of the GUID in upper case. The report URI carries a fragment made of repeated
        // characters and expires in seven days.
        var receipt = new TransferReceipt(id.ToString("D"), "SFPS-" + id.ToString("N")[..12].ToUpperInvariant(),
            new Uri(ReportTransferClient.BetaOrigin, $"recorder-beta/results/{id:D}/#{new string('k', 43)}"), DateTimeOffset.UtcNow.AddDays(7));
        // ShowReport is called directly with a status built here, so no network check runs. A
        // pending status with 30 seconds should show the retry sentence and keep feedback hidden,
        // because there is no report.
        window.ShowReport(receipt, new("pending", TimeSpan.FromSeconds(30)));
        await window.Settle();
        bool pending = Texts(window._report).Any(t => t.Contains("Checking again in 30 seconds", StringComparison.Ordinal)) && !window._feedback.IsVisible;
        // The 600 seconds and the 12 ms timing show up below as "600 s recorded" and "Synthetic
        // frame time: 12 ms". The stored feedback should fill in the form.
        var report = new NativeReport("Synthetic report title", "Synthetic detail for the UI check.", "Counter-Strike 2", 600, 60000, 2400,
            ["Synthetic action"], ["Synthetic evidence"], [new("Synthetic frame time", 12)], [new("Synthetic section", ["Synthetic line"])], false)
            { Feedback = new("partly", "Synthetic comment") };
        // A ready status that carries the report replaces the pending text and reveals the
        // feedback form.
        window.ShowReport(receipt, new("ready", TimeSpan.Zero, receipt.ExpiresAt, report));
        await window.Settle();
        var shown = Texts(window._reportSection).ToList();
        bool complete = new[] { report.Title, report.Detail, report.Game, "• Synthetic action", "Synthetic evidence", "Synthetic frame time: 12 ms", "Synthetic section", "Synthetic line" }.All(shown.Contains)
            && shown.Any(t => t.StartsWith("600 s recorded", StringComparison.Ordinal));
        // Selecting "partly" from the stored feedback fires the _answer handler, which enables
        // Save answer.
        bool feedback = window._feedback.IsVisible && Equals(window._answer.SelectedItem, "partly") && window._comment.Text == "Synthetic comment" && window._saveFeedback.IsEnabled;
        string png = Path.Combine(root, "native-report-ui.png");
        window.Capture(png);
        // The result also returns every shown text, so a failed run shows what the section
        // actually contained.
        return new { ok = pending && complete && feedback, mode = "synthetic_native_report_ui", pendingShown = pending, reportShown = complete, feedbackShown = feedback, png, shown };
    });

    internal async Task<object> CaptureLayoutSmokeAsync(string root)
    {
        // Lets pending refreshes draw before measuring and capturing the real window.
        await Settle();
        string png = Path.Combine(root, "layout.png");
        var (width, height) = Capture(png);
        // The capture passes when the image is larger than 1×1 and at least one readiness row was
        // built.
        return new { ok = width > 1 && height > 1 && _readiness.Children.Count > 0, mode = "real_window_layout", png, width, height,
            state = _controller.View.State, readinessRows = _readiness.Children.Count, dashboardShown = _dashboard.Children.Count > 0, recordShown = _record.IsVisible };
    }

    // Changed refreshes are queued at normal priority, so this empty action at background priority
    // runs only after them; the checks then see what the window itself showed.
    private Task Settle() => Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task;

    // Runs what a click runs, but only where the player could click.
    private static async Task<bool> Press(Button button)
    {
        // Matches what the player can do: a hidden or disabled button is not run, and the result
        // is false.
        if (!button.IsVisible || !button.IsEnabled) return false;
        // Runs the work that Act stored on the button, not the Click handler. Exceptions therefore
        // reach the check instead of being written to _note.
        await ((Func<Task>)button.Tag)();
        return true;
    }

    /// <summary>
    /// Walks the logical tree and collects the text of each TextBlock. It skips any invisible
    /// element together with everything under it. Children that are not dependency objects, such as
    /// a button's string content, are dropped.
    /// </summary>
    private static IEnumerable<string> Texts(DependencyObject root) => LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()
        .Where(child => child is not UIElement { IsVisible: false })
        .SelectMany(child => child is TextBlock text ? new[] { text.Text } : Texts(child));

    // The whole scrolled content is drawn through a brush, so parts below the fold are included.
    private (int Width, int Height) Capture(string path)
    {
        // Brings ActualWidth and ActualHeight up to date before they are read.
        UpdateLayout();
        // Rounds up, so 727.4 becomes 728. It also keeps at least 1 pixel in each direction,
        // because the bitmap needs a positive size.
        int width = Math.Max(1, (int)Math.Ceiling(_layout.ActualWidth)), height = Math.Max(1, (int)Math.Ceiling(_layout.ActualHeight));
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            var area = new Rect(0, 0, width, height);
            // Pbgra32 starts out transparent, so a white fill gives the image an opaque
            // background.
            context.DrawRectangle(Brushes.White, null, area);
            // The brush paints _layout itself rather than the ScrollViewer, so the whole content
            // is drawn at its full height.
            context.DrawRectangle(new VisualBrush(_layout), null, area);
        }
        // At 96 DPI, one pixel equals one device-independent unit, which matches the measured
        // size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The folder for the output is created first, so a fresh results path works.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        encoder.Save(file);
        return (width, height);
    }
}
