/*
 * The recorder's main window: it builds its whole layout in code, shows the state of a
 * RecorderController, and passes button actions to the controller or to the transfer and report
 * clients. Refresh is the one method that sets text, visibility and enabled state from the
 * controller's view. It runs when the controller raises Changed (marshalled to the dispatcher), on
 * each one-second clock tick while recording, and after local actions. Sends, report polling,
 * feedback saves and device checks all run under the _lifetime token, which is cancelled only when
 * the window really closes; an ordinary close only hides it. Each button keeps its work in Tag, so
 * the verification checks can run exactly what a click runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

internal sealed partial class MainWindow : Window
{
    private readonly RecorderController _controller;
    // Cancelled when the window really closes, which ends report checks, device checks and sends
    // started here.
    private readonly CancellationTokenSource _lifetime = new();
    // Elapsed time and live sensor readings change without Changed while recording.
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// These labels come from the Text helper, so they share the same wrapping and margins; only
    /// the state line and the game title get larger, bold type.
    /// </summary>
    private readonly TextBlock _state = Text("", 18, FontWeights.SemiBold), _message = Text(), _note = Text(), _gameTitle = Text("", 14, FontWeights.SemiBold),
        _advice = Text(), _progress = Text(), _saved = Text(), _transferText = Text(), _receiptText = Text(), _compatibilityText = Text(), _feedbackNote = Text();
    private readonly Image _portrait = new() { MaxHeight = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _games = new() { MinWidth = 280 }, _duration = new() { Width = 70 }, _answer = new() { Width = 100 };
    private readonly CheckBox _consent = new() { Content = "Allow the GarnoRel team to review my files" };
    private readonly TextBox _comment = new() { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48 };
    /// <summary>
    /// _layout and the three sections are readonly but are built in the constructor, because they
    /// need the buttons created there.
    /// </summary>
    private readonly StackPanel _readiness = new(), _dashboard = new(), _report = new(), _layout, _transfer, _reportSection, _feedback;
    private readonly ScrollViewer _scroll;
    private readonly Button _refresh, _record, _cancel, _stop, _again, _sensors, _send, _cancelSend, _resume, _openReport, _checkDevice, _sendCompatibility, _saveFeedback;
    /// <summary>
    /// _checking stays true while a device check runs, which keeps its button disabled.
    /// _closeForReal lets Close get past the hide-to-tray handler.
    /// </summary>
    private bool _checking, _closeForReal;
    /// <summary>
    /// These hold the last readiness list and dashboard snapshot that were drawn. Refresh compares
    /// them by reference and rebuilds a panel only when the controller hands over a new object.
    /// </summary>
    private object? _shownReadiness, _shownSnapshot;
    /// <summary>
    /// Holds the unfinished or finished send found at startup. ResumeAsync uses it.
    /// </summary>
    private DeliveryRecovery? _delivery;
    /// <summary>
    /// _receipt backs Open in browser. _feedbackReceipt is the receipt of the report whose feedback
    /// form is showing, so Save answer goes to that report.
    /// </summary>
    private TransferReceipt? _receipt, _feedbackReceipt;
    /// <summary>
    /// _compatibilitySend is set only while a manually picked ZIP is being sent, and Refresh reads
    /// it. _reportCheck is the one polling loop that is currently allowed to run.
    /// </summary>
    private CancellationTokenSource? _compatibilitySend, _reportCheck;

    internal MainWindow(RecorderController controller)
    {
        _controller = controller;
        Title = "GarnoRel Recorder · " + BuildInfo.TestLabel;
        Width = 760; Height = 860; MinWidth = 520;
        _refresh = Act("Refresh list", LoadCandidates);
        // If no game is selected, Record does nothing.
        _record = Act("Record", () => _games.SelectedItem is TargetProcess target ? _controller.ArmAsync(target) : Task.CompletedTask);
        _cancel = Act("Cancel", _controller.CancelWaiting);
        _stop = Act("Stop & Save", _controller.StopAndSaveAsync);
        _again = Act("Record Again", RecordAgainAsync);
        _sensors = Act("Set up sensors", _controller.SetupSensorsAsync);
        _send = Act("Send to GarnoRel", () => SendAsync(() => _controller.SendReportAsync(_consent.IsChecked == true)));
        // One button stops either kind of send: the controller's report transfer, or the manual
        // compatibility ZIP.
        _cancelSend = Act("Cancel sending", () => { _controller.CancelReportTransfer(); _compatibilitySend?.Cancel(); });
        _resume = Act("Resume the earlier send", ResumeAsync);
        _openReport = Act("Open in browser", () => ReportTransferClient.OpenBrowser(_receipt!.ReportUri));
        _checkDevice = Act("Check this device", CheckDeviceAsync);
        _sendCompatibility = Act("Send a compatibility ZIP…", SendCompatibilityAsync);
        _saveFeedback = Act("Save answer", SaveFeedbackAsync);
        // Whether Record is enabled depends on the selection, so a new pick refreshes both the
        // portrait and the buttons.
        _games.SelectionChanged += (_, _) => { ShowPortrait(); Refresh(); };
        // Range counts MaximumMinutes items starting at MinimumMinutes. With 1 and 60 this gives 1
        // through 60, which the duration check expects.
        _duration.ItemsSource = Enumerable.Range(RecordingDuration.MinimumMinutes, RecordingDuration.MaximumMinutes).ToArray();
        // A refused change (while busy) puts the shown choice back to the controller's.
        _duration.SelectionChanged += (_, _) =>
        {
            // The inequality check stops Refresh's own write of the controller's value from
            // calling SetDurationMinutes. When the value is put back after a refusal, the event
            // fires again, finds the values equal and stops.
            if (_duration.SelectedItem is int minutes && minutes != _controller.DurationMinutes && !_controller.SetDurationMinutes(minutes))
                _duration.SelectedItem = _controller.DurationMinutes;
        };
        _answer.ItemsSource = new[] { "yes", "partly", "no" };
        // Save answer stays disabled until an answer is chosen, including after ShowReport clears
        // the selection.
        _answer.SelectionChanged += (_, _) => _saveFeedback.IsEnabled = _answer.SelectedItem != null;
        // Send and Resume both depend on consent, so either change of the box refreshes them.
        _consent.Checked += (_, _) => Refresh();
        _consent.Unchecked += (_, _) => Refresh();
        _transfer = Stack(Heading("Send to GarnoRel"), _consent, Row(_send, _cancelSend, _resume), _transferText);
        _feedback = Stack(Text("Did this report match what you saw?"), Row(_answer, _saveFeedback), _comment, _feedbackNote);
        _reportSection = Stack(Heading("Your GarnoRel report"), _receiptText, Row(_openReport), _report, _feedback);
        // The order of the stack is the order on screen, from top to bottom; the verification
        // texts and captures walk it in this order.
        _layout = Stack(_state, _message, _note, Heading("Game"), Row(_games, _refresh), _portrait, _gameTitle,
            Heading("Duration"), Row(_duration, Text(" minutes")), _advice, Row(_record, _cancel, _stop, _again, _sensors), _progress, _saved,
            Heading("Recording readiness"), _readiness, Heading("Sensors"), _dashboard, _transfer, _reportSection,
            Heading("Compatibility"), Row(_checkDevice, _sendCompatibility), _compatibilityText);
        _layout.Margin = new(16);
        // Scrolling wraps _layout, which still holds the full content, so Capture can draw all of
        // it.
        Content = _scroll = new() { Content = _layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var origin = ReportTransferClient.Origin;
        // The transfer panel appears only when an intake origin is configured.
        Show(_transfer, origin != null);
        // Only the beta service asks for review consent; the browser-approved compatibility send
        // exists only for the local intake lab.
        Show(_consent, BuildInfo.PublicBeta);
        Show(_sendCompatibility, origin != null && origin != ReportTransferClient.BetaOrigin);
        // The report section stays hidden until a receipt or report is shown.
        Show(_reportSection, false);
        _saveFeedback.IsEnabled = false;
        // Unsubscribed again in Closed, so the controller holds no handlers from a closed window.
        _controller.Changed += OnChanged;
        _controller.HideRequested += OnHideRequested;
        // Tells the controller each time the window is shown or hidden.
        IsVisibleChanged += (_, e) => _controller.NoteUiVisibility((bool)e.NewValue);
        // Closing hides to the tray; the tray's Exit ends the program.
        Closing += (_, e) => { if (_closeForReal) return; e.Cancel = true; Hide(); };
        // A real close stops the clock and cancels _lifetime, which ends any send, report check or
        // device check still running, then removes the event handlers.
        Closed += (_, _) => { _clock.Stop(); _lifetime.Cancel(); _controller.Changed -= OnChanged; _controller.HideRequested -= OnHideRequested; };
        // Refreshes only while recording, because elapsed time and live readings change then
        // without Changed.
        _clock.Tick += (_, _) => { if (_controller.View.State == "Recording") Refresh(); };
        _clock.Start();
        // The restored delivery and the candidate list are loaded before the first Refresh, which
        // reads the selection and the send state.
        RestoreDelivery();
        LoadCandidates();
        Refresh();
    }

    /// <summary>
    /// Used by the checks to close the window for real instead of hiding it.
    /// </summary>
    internal void CloseAfterSmoke() { _closeForReal = true; Close(); }

    /// <summary>
    /// Changed may be raised off the UI thread. InvokeAsync queues Refresh at normal priority,
    /// which is what Settle relies on to run after it.
    /// </summary>
    private void OnChanged() => Dispatcher.InvokeAsync(Refresh);
    private void OnHideRequested() => Dispatcher.InvokeAsync(Hide);

    private void Refresh()
    {
        var view = _controller.View;
        // The window is idle when the view is not busy. Record and Cancel both use the waiting
        // state.
        bool idle = !view.IsBusy, waiting = view.State == "Waiting for game";
        _state.Text = view.State;
        _message.Text = view.Message;
        _games.IsEnabled = _refresh.IsEnabled = _duration.IsEnabled = idle;
        // Writing the controller's value back is harmless: the SelectionChanged handler sees equal
        // values and does nothing.
        _duration.SelectedItem = _controller.DurationMinutes;
        _advice.Text = RecordingReadiness.SizeAdvice(view.RequestedDurationSeconds, BuildInfo.PublicBeta, _controller.PreviousBytes, _controller.PreviousSeconds);
        // Record shows only while waiting and idle. It is enabled only when the controller allows
        // recording and a game is selected.
        Show(_record, waiting && idle);
        _record.IsEnabled = view.CanRecord && _games.SelectedItem != null;
        // Cancel replaces Record while the window is waiting and busy.
        Show(_cancel, waiting && !idle);
        Show(_stop, view.State == "Recording");
        // The or-pattern binds to State inside the is, so this reads as idle and (Saved, Cancelled
        // or Failed).
        Show(_again, idle && view.State is "Saved" or "Cancelled" or "Failed");
        // Sensor setup is offered while idle and not recording, when the driver is missing or the
        // process is not elevated.
        Show(_sensors, idle && view.State != "Recording" && (_controller.DriverMissing || !_controller.IsElevated));
        // For example, 125 seconds of a 600-second request reads "2:05 of 10:00", followed by the
        // frame and sample counts.
        _progress.Text = $"{Clock(view.ElapsedSeconds)} of {Clock(view.RequestedDurationSeconds)} · {view.FrameCount:N0} frames · {view.SensorSampleCount:N0} sensor samples";
        // Joins the saved path (with its size when known), the coverage summary and the preparing
        // note. Null or empty parts are dropped, so a state with none of them gives an empty line.
        _saved.Text = string.Join(" ", new[]
        {
            view.SavedPath == null ? null : $"Saved to {view.SavedPath}" + (_controller.SavedBytes is { } bytes ? $" ({RecordingReadiness.Size(bytes)})." : "."),
            view.CoverageSummary,
            view.IsPreparingReport ? "Preparing the compatibility report for this recording…" : null
        }.Where(x => !string.IsNullOrEmpty(x)));
        // The rows are rebuilt only when the controller exposes a different list object, not on
        // every tick.
        if (!ReferenceEquals(_shownReadiness, _controller.Readiness))
        {
            _shownReadiness = _controller.Readiness;
            _readiness.Children.Clear();
            foreach (var row in _controller.Readiness) _readiness.Children.Add(Text($"{row.Part}: {row.Description}"));
        }
        // The dashboard is rebuilt when a new snapshot object arrives; the clock tick uses this
        // check to pick up live readings.
        if (!ReferenceEquals(_shownSnapshot, _controller.DashboardSnapshot)) ShowDashboard();
        // Consent matters only on the public beta. Elsewhere it counts as given.
        bool consented = _consent.IsChecked == true || !BuildInfo.PublicBeta;
        _send.IsEnabled = view.SavedPath != null && idle && consented;
        _resume.IsEnabled = idle && consented;
        // Cancel sending is enabled while either the controller's send or a manual ZIP send is
        // running.
        _cancelSend.IsEnabled = view.IsSendingReport || _compatibilitySend != null;
        // The progress text is updated only while sending, so the last message stays in place
        // afterwards.
        if (view.IsSendingReport && _controller.TransferStatus is { } status) _transferText.Text = Describe(status);
        _sendCompatibility.IsEnabled = !view.IsSendingReport && _compatibilitySend == null;
        _checkDevice.IsEnabled = idle && !_checking;
    }

    // The list is read again after the device check, so the game recorded last is found again,
    // also when it has restarted since.
    private async Task RecordAgainAsync()
    {
        // Initialization runs before the list is reloaded, so the candidates reflect processes
        // running now.
        await _controller.InitializeAsync();
        LoadCandidates();
    }

    private void LoadCandidates()
    {
        var candidates = _controller.Candidates;
        // The game chosen here, or else the one recorded last, stays selected while it (or its
        // restarted process) runs; with neither, the only running known game is chosen.
        var chosen = NextRecordingTarget.Find(candidates, _games.SelectedItem as TargetProcess ?? _controller.PreferredTarget);
        _games.ItemsSource = candidates;
        _games.SelectedItem = chosen;
        ShowPortrait();
    }

    private void ShowPortrait()
    {
        // A null selection passes null through to get the title and art for no game.
        var (title, art) = GamePortrait.Identify(_games.SelectedItem as TargetProcess);
        _gameTitle.Text = title;
        _portrait.Source = GamePortrait.ImageFor(art);
        // The image is collapsed whenever no art was found.
        Show(_portrait, _portrait.Source != null);
    }

    private void ShowDashboard()
    {
        var snapshot = _controller.DashboardSnapshot;
        // The snapshot is recorded as shown even if this returns early, so Refresh does not keep
        // retrying the same empty snapshot.
        _shownSnapshot = snapshot;
        _dashboard.Children.Clear();
        // With no snapshot or no device details, the panel is left empty.
        if (snapshot == null || _controller.Device is not { } device) return;
        // The header says whether the readings are live or from startup, gives the local time they
        // were taken in long time format, and adds a note when the last read failed.
        _dashboard.Children.Add(Text((snapshot.DuringRecording ? "Live during recording" : "Startup check") + $" · {snapshot.ObservedAt.LocalDateTime:T}"
            + (snapshot.Failed ? " · The last sensor read failed." : "")));
        var cards = new WrapPanel();
        // Each card is a fixed 220-unit bordered panel in a wrap panel, so cards flow into as many
        // columns as the width allows.
        foreach (var card in SensorDashboard.Cards(device, _controller.DashboardAdapters, _controller.DashboardDevices, snapshot))
        {
            var panel = Stack(Text(card.Type, 11), Text(card.Name, 13, FontWeights.SemiBold));
            if (card.Note.Length > 0) panel.Children.Add(Text(card.Note, 11));
            // The tooltip shows the channel each value was read from.
            foreach (var tile in card.Metrics) panel.Children.Add(new TextBlock { Text = $"{tile.Label}: {tile.Value}", ToolTip = tile.Channel });
            cards.Children.Add(new Border { Child = panel, Width = 220, Padding = new(8), Margin = new(0, 4, 8, 4), BorderThickness = new(1), BorderBrush = System.Windows.Media.Brushes.Gray });
        }
        _dashboard.Children.Add(cards);
    }

    private async Task<bool> SendAsync(Func<Task<TransferReceipt>> send)
    {
        // Clears the text from any earlier send.
        _transferText.Text = "";
        // Returns true only when a receipt came back. ResumeAsync uses that to hide its button;
        // the Send button ignores the result.
        try { ShowReceipt(await send()); return true; }
        catch (OperationCanceledException) { _transferText.Text = "Sending stopped before GarnoRel confirmed it. Your local ZIP is safe."; }
        catch (Exception ex) { _transferText.Text = ex.Message; }
        return false;
    }

    private void RestoreDelivery()
    {
        // Resume stays hidden unless the restored send can be retried.
        bool retry = false;
        try
        {
            _delivery = SingleClickTransfer.RestoreLatest();
            // Retrying is offered only for a send that has no receipt and is marked retryable.
            retry = _delivery is { Receipt: null, CanRetry: true };
            // A send that already finished shows its receipt, which on the beta service also
            // starts polling for the report.
            if (_delivery?.Receipt is { } receipt) ShowReceipt(receipt);
            else if (_delivery != null) _transferText.Text = retry ? $"The earlier send {_delivery.Reference} did not finish. You can resume it."
                : $"The earlier send {_delivery.Reference} has expired or its files are gone.";
        }
        catch (IOException ex) { _transferText.Text = ex.Message; }
        Show(_resume, retry);
    }

    private async Task ResumeAsync()
    {
        // Resume is visible only when _delivery was restored with retry possible. It is hidden
        // after a successful send.
        if (await SendAsync(() => _controller.ResumeReportAsync(_delivery!, _consent.IsChecked == true))) Show(_resume, false);
    }

    private async Task SendCompatibilityAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Compatibility report (*.zip)|*.zip", InitialDirectory = _controller.DesktopPath };
        // Nothing happens if the dialog is dismissed.
        if (dialog.ShowDialog(this) != true) return;
        // The source is linked to _lifetime, so closing the window also stops the send. It is
        // stored for Cancel sending and Refresh, and disposed when the method ends.
        using var cancel = _compatibilitySend = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // This Refresh disables a second compatibility send and enables Cancel sending.
        Refresh();
        // Progress callbacks are marshalled to the dispatcher before they update the text.
        try { await SendAsync(() => ReportTransferClient.SendAsync(dialog.FileName, p => Dispatcher.InvokeAsync(() => _transferText.Text = Describe(p)), cancel.Token)); }
        finally { _compatibilitySend = null; Refresh(); }
    }

    private void ShowReceipt(TransferReceipt receipt)
    {
        _receipt = receipt;
        _transferText.Text = "";
        _receiptText.Text = $"GarnoRel received your files. Reference {receipt.Reference}.";
        // An earlier report and its feedback form are cleared, so they are not shown under a new
        // receipt.
        _report.Children.Clear();
        Show(_feedback, false);
        Show(_reportSection, true);
        // Only the beta service returns a private report to show here; a lab report opens in the
        // browser.
        if (ReportTransferClient.Origin == ReportTransferClient.BetaOrigin) _ = CheckReportAsync(receipt);
    }

    private async Task CheckReportAsync(TransferReceipt receipt)
    {
        // Linked to _lifetime, so closing the window also stops polling.
        var check = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Cancelling the earlier loop means only the newest receipt is polled.
        _reportCheck?.Cancel();
        _reportCheck = check;
        try
        {
            // A pending report is asked for again after the delay the service gave.
            while (true)
            {
                // Each answer is shown right away. Any state other than "pending" ends the loop.
                var status = await SingleClickTransfer.CheckReportAsync(receipt, check.Token);
                ShowReport(receipt, status);
                if (status.State != "pending") return;
                // Waits as long as the service asked. Cancellation during the wait ends the loop
                // quietly.
                await Task.Delay(status.RetryAfter, check.Token);
            }
        }
        catch (OperationCanceledException) when (check.IsCancellationRequested) { }
        catch (Exception ex) { _report.Children.Clear(); _report.Children.Add(Text("Could not check the report: " + ex.Message)); }
        finally
        {
            // A newer check may already have replaced the field, so it is cleared only when it
            // still points to this check.
            if (_reportCheck == check) _reportCheck = null;
            check.Dispose();
        }
    }

    private void ShowReport(TransferReceipt receipt, PrivateReportStatus status)
    {
        Show(_reportSection, true);
        _report.Children.Clear();
        var report = status.Report;
        // The feedback form only appears with a report.
        Show(_feedback, report != null);
        if (report == null)
        {
            // A missing report is explained by its state; any state not listed here reads as no
            // longer available.
            _report.Children.Add(Text(status.State switch
            {
                "pending" => $"GarnoRel is preparing your report. Checking again in {status.RetryAfter.TotalSeconds:0} seconds.",
                "failed" => "GarnoRel could not build a report from this recording.",
                "compatibility_only" => "GarnoRel received the compatibility report only, so there is no gameplay report.",
                _ => "This report is no longer available."
            }));
            return;
        }
        _report.Children.Add(Text(report.Title, 16, FontWeights.SemiBold));
        if (report.Game != null) _report.Children.Add(Text(report.Game, 13, FontWeights.SemiBold));
        _report.Children.Add(Text(report.Detail));
        // Missing counts are left out. For example, 600, 60000 and 2400 give "600 s recorded ·
        // 60,000 frames · 2,400 sensor samples" in an English culture.
        _report.Children.Add(Text(string.Join(" · ", new[]
        {
            report.DurationSeconds is { } seconds ? $"{seconds:0} s recorded" : null,
            report.FrameCount is { } frames ? $"{frames:N0} frames" : null,
            report.SensorSampleCount is { } samples ? $"{samples:N0} sensor samples" : null
        }.OfType<string>())));
        foreach (var action in report.Actions) _report.Children.Add(Text("• " + action));
        foreach (var evidence in report.ActionEvidence) _report.Children.Add(Text(evidence, 12));
        // When the evidence was cut short, a note says the report shows only part of it.
        if (report.EvidenceTruncated) _report.Children.Add(Text("The evidence was cut short; the report shows only part of it.", 12));
        // Shows up to two decimals: 12 gives "12 ms" and 12.345 gives "12.35 ms".
        foreach (var timing in report.Timing) _report.Children.Add(Text($"{timing.Label}: {timing.Ms:0.##} ms"));
        foreach (var section in report.Sections)
        {
            _report.Children.Add(Text(section.Title, 13, FontWeights.SemiBold));
            foreach (var line in section.Lines) _report.Children.Add(Text(line));
        }
        // Ties Save answer to the receipt of the report now shown.
        _feedbackReceipt = receipt;
        // Fills the form with any earlier answer. A null answer clears the selection, which
        // disables Save answer through its handler.
        _answer.SelectedItem = report.Feedback?.Answer;
        _comment.Text = report.Feedback?.Comment ?? "";
        _feedbackNote.Text = "";
    }

    private async Task SaveFeedbackAsync()
    {
        _feedbackNote.Text = "Saving…";
        try
        {
            // Each save uses its own HTTP client, disposed when the save ends, and _lifetime lets
            // a close stop it.
            using var http = PrivateReportClient.NewClient();
            await PlayerFeedbackClient.SaveAsync(_feedbackReceipt!, new(_answer.SelectedItem as string, _comment.Text), http, _lifetime.Token);
            _feedbackNote.Text = "Thank you. Your answer was saved.";
        }
        catch (Exception ex) { _feedbackNote.Text = "Your answer was not saved: " + ex.Message; }
    }

    private async Task CheckDeviceAsync()
    {
        // The flag and the Refresh that follows disable the button for the length of the check.
        // The finally turns it back on even after an error.
        _checking = true;
        Refresh();
        _compatibilityText.Text = "Checking this device. This takes up to 30 seconds…";
        try
        {
            // The check writes its export using the controller's data root and desktop path.
            var export = await CompatibilityRunner.RunAsync(_controller.DataRoot, _controller.DesktopPath, _lifetime.Token);
            _compatibilityText.Text = $"{export.Summary} Saved to {export.Path}.";
        }
        catch (Exception ex) { _compatibilityText.Text = ex.Message; }
        finally { _checking = false; Refresh(); }
    }

    /// <summary>
    /// Byte progress appears only when a positive total is known; bytes not yet reported count as
    /// zero.
    /// </summary>
    private static string Describe(TransferProgress progress) => progress.TotalBytes is > 0 and var total
        ? $"{progress.Message} {RecordingReadiness.Size(progress.BytesSent ?? 0)} of {RecordingReadiness.Size(total)}" : progress.Message;
    /// <summary>
    /// Truncates to whole seconds, and minutes are not wrapped: 125.7 gives "2:05" and 3600 gives
    /// "60:00".
    /// </summary>
    private static string Clock(double seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";
    /// <summary>
    /// Collapsed elements take no space, and Texts and Press treat them as not visible.
    /// </summary>
    private static void Show(UIElement element, bool visible) => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    // The work is kept on the button so the verification modes can run exactly what a click runs.
    private Button Act(string label, Func<Task> work)
    {
        // Tag holds the same delegate the click runs, which Press in the checks calls directly.
        var button = new Button { Content = label, Padding = new(10, 3, 10, 3), Margin = new(0, 0, 8, 0), Tag = work };
        // A click first clears the last note. Any exception from the work is shown in _note
        // instead of leaving the handler.
        button.Click += async (_, _) =>
        {
            _note.Text = "";
            try { await work(); }
            catch (Exception ex) { _note.Text = ex.Message; }
        };
        return button;
    }
    /// <summary>
    /// Wraps synchronous work as a completed task, so every button stores a Func&lt;Task&gt;.
    /// </summary>
    private Button Act(string label, Action work) => Act(label, () => { work(); return Task.CompletedTask; });

    private static TextBlock Text(string text = "", double size = 13, FontWeight? weight = null) =>
        new() { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 2) };
    private static TextBlock Heading(string text) { var heading = Text(text, 15, FontWeights.SemiBold); heading.Margin = new(0, 14, 0, 4); return heading; }
    /// <summary>
    /// Rows are stacks turned horizontal, with vertical spacing between rows.
    /// </summary>
    private static StackPanel Row(params UIElement[] items) { var row = Stack(items); row.Orientation = Orientation.Horizontal; row.Margin = new(0, 4, 0, 4); return row; }
    private static StackPanel Stack(params UIElement[] items)
    {
        var stack = new StackPanel();
        foreach (var item in items) stack.Children.Add(item);
        return stack;
    }
}
