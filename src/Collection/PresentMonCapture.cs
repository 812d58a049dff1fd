/*
 * Runs an external frame-capture helper against one target process, turns its CSV standard output
 * into validated FrameRecord callbacks, and keeps its standard error in a capped log with local
 * paths replaced. StartAsync checks the session name and the binary, then launches the helper with
 * a time limit. In owner mode it also authenticates an evidence pipe and starts waiting for the
 * helper's final counter receipt. StopAsync runs once: without an owner producer it queries ETW
 * loss and stops the named trace session with a second helper run, and with one it asks over the
 * pipe and awaits the receipt. Both stop paths wait for the process and both reader tasks, and
 * _gate guards the error log, the window announcement and the stop task.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Collection;

public sealed partial class PresentMonCapture : IFrameCapture, IAsyncDisposable
{
    private Process? _process;
    private readonly string _binary;
    private string? _sessionName;
    private Task? _outputTask;
    private Task? _errorTask;
    private readonly StringBuilder _stderr = new();
    private readonly object _gate = new();
    /// <summary>
    /// Set by the output reader when it throws, so HasExited reports true even while the helper
    /// process is still running.
    /// </summary>
    private volatile bool _readFailed;
    /// <summary>
    /// Counts stdout lines dropped for size or failed row checks; Interlocked is used because the
    /// reader task runs alongside callers.
    /// </summary>
    private long _rejected;
    /// <summary>
    /// Created once under _gate by StopAsync; once it is set, AnnounceRecordingWindow also refuses.
    /// </summary>
    private Task? _stopTask;
    private EtwLossSnapshot? _lossSnapshot;
    /// <summary>
    /// Non-null selects owner mode and holds the owner producer's expected hash; exactly one of
    /// OwnerEvidence and LossEvidence is non-null depending on it.
    /// </summary>
    private readonly string? _ownerProducerSha256;
    private readonly bool _windowRetention;
    private readonly bool _adapterEvidence;
    private Task? _windowAnnouncement;
    private OwnerEvidencePipe? _ownerPipe;
    private readonly CancellationTokenSource _ownerCancellation = new();
    /// <summary>
    /// Started after authentication; it completes with the helper's final counter receipt, which
    /// StopOwnedProducerAsync stores in _ownerFinal.
    /// </summary>
    private Task<JsonElement>? _ownerFinalTask;
    private JsonElement? _ownerFinal;
    private object? _ownerBinding;
    private DxgiInventoryProducer.Result _ownerInventory;
    private string? _inventoryProducerSha256;
    private readonly string? _ownerBootScope;

    /// <summary>
    /// status stays "unknown" unless StopOwnedProducerAsync got the final receipt within its wait.
    /// </summary>
    public object? OwnerEvidence => _ownerProducerSha256 is null ? null : new
    {
        schema = "garnorel.recorder.owner-capture.v1",
        status = _ownerFinal.HasValue ? "declared_receipt" : "unknown",
        binding = _ownerBinding,
        final_counters = _ownerFinal,
        producer_sha256 = _ownerProducerSha256,
        boot_scope = _ownerBootScope,
        gpu_inventory = _ownerInventory,
        inventory_producer_sha256 = _inventoryProducerSha256,
        implementation_sha256 = "e13fce6acdb55a808fd8318175a56863e532d95f",
        lost_frames = (long?)null,
        clean_shutdown = (bool?)null,
    };

    public string CaptureVersion => _ownerProducerSha256 is null
        ? "PresentMon/2.6.0 --v2_metrics --qpc_time"
        : $"PresentMon/2.6.0-sfps-owner-lab.{BuildInfo.OwnerEvidenceRevision} --v2_metrics --qpc_time";

    /// <summary>
    /// Produced only without an owner producer; snapshot is filled by StopOwnedAsync, so it is null
    /// before stop.
    /// </summary>
    public object? LossEvidence => _ownerProducerSha256 is null ? new
    {
        schema = "garnorel.recorder.etw-query.v1",
        source = "ControlTraceW_QUERY",
        proof_class = "named_helper_session_snapshot_including_preparation",
        session_name = _sessionName,
        ownership_nonce = "UUID requested for owned helper; CSV header received; native ownership handle not exported",
        snapshot = _lossSnapshot,
        ownership_receipt = (object?)null,
        lost_frames = (long?)null,
        note = "A query snapshot is not STOP acknowledgement, recording-window loss or lost-frame count. A zero cannot establish completeness.",
    } : null;

    public string? Header { get; private set; }
    public long RowsRejected => Interlocked.Read(ref _rejected);
    public bool HasExited => _readFailed || _process?.HasExited == true;
    public int? ExitCode => _process?.HasExited == true ? _process.ExitCode : null;
    public string StandardError { get { lock (_gate) return _stderr.ToString(); } }
    internal int MaximumCaptureSeconds { get; }

    /// <summary>
    /// An explicit binary always selects plain mode, with a null owner hash and both owner flags
    /// false; only with no path does BuildInfo choose between the owner producer and the pinned
    /// helper.
    /// </summary>
    public PresentMonCapture(string? binaryPath = null, int maximumCaptureSeconds = 720)
        : this(
            binaryPath ?? (BuildInfo.OwnerProducerSha256 is null ? DependencyPaths.PresentMonPath : DependencyPaths.OwnerProducerPath),
            maximumCaptureSeconds,
            binaryPath is null ? BuildInfo.OwnerProducerSha256 : null,
            binaryPath is null && BuildInfo.OwnerGpuWindowRetention,
            binaryPath is null && BuildInfo.OwnerAdapterEvidence)
    {
    }

    internal PresentMonCapture(string binary, int maximumCaptureSeconds, string? ownerProducerSha256, bool windowRetention, bool adapterEvidence)
    {
        _binary = binary;
        MaximumCaptureSeconds = maximumCaptureSeconds;
        _ownerProducerSha256 = ownerProducerSha256;
        _windowRetention = windowRetention;
        _adapterEvidence = adapterEvidence;
        // QPC values in the owner receipts compare only within one boot; the boot's start, to the
        // second, names that scope.
        _ownerBootScope = ownerProducerSha256 is null ? null
            : DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    public async Task StartAsync(TargetProcess target, string sessionName, Action<FrameRecord> onFrame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        if (_process is not null) throw new InvalidOperationException("This capture has already started.");
        // \A and \z anchor the whole string, so "GarnoRel-" followed by exactly 32 hex digits
        // passes, while a trailing newline or a hyphenated UUID fails.
        if (!Regex.IsMatch(sessionName, @"\AGarnoRel-[0-9a-fA-F]{32}\z", RegexOptions.CultureInvariant)) throw new ArgumentException("An owned, UUID-named trace session is required.", nameof(sessionName));
        // The binary is checked before launch against the owner producer hash in owner mode,
        // otherwise against the pinned PresentMon hash.
        DependencyPaths.Verify(_binary, _ownerProducerSha256 ?? DependencyPaths.PresentMonSha256);
        // GetProcessById throws if no process has the PID, and TargetDiscovery.IsAlive must also
        // accept the target; either failure refuses the start before the session name is recorded.
        using (var process = System.Diagnostics.Process.GetProcessById(target.Pid))
            if (!TargetDiscovery.IsAlive(target)) throw new InvalidOperationException("The selected game process was replaced. Select it again.");
        _sessionName = sessionName;
        var start = HiddenStart(_binary);
        // --timed with --terminate_after_timed limits the capture to MaximumCaptureSeconds (720 by
        // default), and --terminate_on_proc_exit ends it along with the game.
        foreach (var argument in new[] {
            "--process_id", target.Pid.ToString(CultureInfo.InvariantCulture),
            "--session_name", sessionName,
            "--output_stdout", "--no_console_stats", "--qpc_time", "--v2_metrics",
            "--terminate_on_proc_exit",
            "--timed", MaximumCaptureSeconds.ToString(CultureInfo.InvariantCulture),
            "--terminate_after_timed",
        })
        {
            start.ArgumentList.Add(argument);
        }
        if (_ownerProducerSha256 is not null)
        {
            // Pipe environment values must be copied into start.Environment before Process.Start,
            // because the child only sees its environment at launch.
            _ownerPipe = new OwnerEvidencePipe(sessionName, target.Pid, _windowRetention, _adapterEvidence);
            foreach (var pair in _ownerPipe.EnvironmentValues) start.Environment[pair.Key] = pair.Value;
        }
        _process = Process.Start(start) ?? throw new IOException("The frame capture helper did not start.");
        // Both readers start at once so the redirected pipes are drained while pipe authentication
        // is still pending.
        _outputTask = ReadOutputAsync(_process.StandardOutput, target, onFrame);
        _errorTask = ReadErrorsAsync(_process.StandardError);
        if (_ownerPipe is null) return;
        try
        {
            // Order matters: the helper is bound and authenticated before its binding is exported
            // and before the final-receipt read begins.
            _ownerPipe.BindHelper(_process, _binary, _ownerProducerSha256!);
            await _ownerPipe.AuthenticateAsync(cancellationToken);
            _ownerBinding = _ownerPipe.ExportBinding();
            // The read is given the capture limit plus 30, for example 750 with the default 720;
            // _ownerCancellation ends it early.
            _ownerFinalTask = _ownerPipe.ReadFinalAsync(_ownerCancellation.Token, MaximumCaptureSeconds + 30);
            _ownerInventory = DxgiInventoryProducer.Read();
            var inventoryPath = typeof(DxgiInventoryProducer).Assembly.Location;
            // Location is empty when the assembly has no file on disk, and the inventory hash then
            // stays null.
            if (!string.IsNullOrEmpty(inventoryPath))
            {
                using var inventory = File.OpenRead(inventoryPath);
                _inventoryProducerSha256 = Convert.ToHexString(SHA256.HashData(inventory)).ToLowerInvariant();
            }
        }
        catch (Exception)
        {
            // Any failure in owner setup cancels and disposes the pipe, gives the helper two
            // seconds to exit or kills it, then rethrows; _process stays set, so this instance
            // cannot be started again.
            _ownerCancellation.Cancel();
            _ownerPipe.Dispose();
            try { await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (TimeoutException)
            {
                if (!_process.HasExited) _process.Kill();
                await _process.WaitForExitAsync();
            }
            throw;
        }
    }

    private static ProcessStartInfo HiddenStart(string binary) => new(binary)
    {
        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true, RedirectStandardError = true,
        WorkingDirectory = Path.GetDirectoryName(binary)!,
        StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
    };

    /// <summary>
    /// The first line containing Application and ProcessID becomes the header and fixes the column
    /// indexes and count; every later line must fit it to become a FrameRecord.
    /// </summary>
    private async Task ReadOutputAsync(StreamReader reader, TargetProcess target, Action<FrameRecord> onFrame)
    {
        try
        {
            int qpc = -1, pid = -1, app = -1, columns = 0;
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length == 0) continue;
                // Lines over 16,384 characters are counted as rejected without being parsed.
                if (line.Length > 16_384) { Interlocked.Increment(ref _rejected); continue; }
                // A leading byte-order mark is stripped before splitting so the first column name
                // still matches.
                var fields = SplitCsv(line.TrimStart('\uFEFF'));
                if (qpc < 0)
                {
                    // Before the header, unrelated output is logged and skipped rather than
                    // failing the read.
                    if (!(fields.Contains("Application") && fields.Contains("ProcessID"))) { AppendError("Unexpected capture output before CSV header."); continue; }
                    qpc = fields.IndexOf("CPUStartQPC"); pid = fields.IndexOf("ProcessID"); app = fields.IndexOf("Application"); columns = fields.Count;
                    // A header without CPUStartQPC or SwapChainAddress throws; the catch below
                    // then marks the read as failed and no rows are accepted.
                    if (qpc < 0 || !fields.Contains("SwapChainAddress")) throw new InvalidDataException("The pinned frame capture header lacks the required raw QPC/process/swap-chain fields.");
                    Header = line.TrimStart('\uFEFF');
                    continue;
                }
                // A row is rejected unless it has the header's column count, an unsigned PID equal
                // to the target's, a positive QPC, and an application name equal to the target's,
                // ignoring extension and case. For example, "Game.exe" matches a target named
                // "game". An unclosed quote gives an empty field list and fails the count.
                if (fields.Count != columns ||
                    !int.TryParse(fields[pid], NumberStyles.None, CultureInfo.InvariantCulture, out var rowPid) || rowPid != target.Pid ||
                    !long.TryParse(fields[qpc], NumberStyles.None, CultureInfo.InvariantCulture, out var qpcValue) || qpcValue <= 0 ||
                    !Path.GetFileNameWithoutExtension(fields[app]).Equals(Path.GetFileNameWithoutExtension(target.Name), StringComparison.OrdinalIgnoreCase))
                { Interlocked.Increment(ref _rejected); continue; }
                // The callback runs on the reader task and receives the unmodified line with its
                // parsed QPC.
                onFrame(new FrameRecord(qpcValue, line));
            }
        }
        catch (Exception exception)
        {
            // Any reader exception ends reading; it is logged with its type and message and sets
            // _readFailed.
            AppendError($"Capture reader: {exception.GetType().Name}: {exception.Message}");
            _readFailed = true;
        }
    }

    private async Task ReadErrorsAsync(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line) AppendError(line);
        }
        catch (Exception exception) { AppendError($"Capture error stream: {exception.GetType().Name}"); }
    }

    /// <summary>
    /// Occurrences of the user profile path, then the recorder's base directory, are replaced by
    /// placeholders, ignoring case.
    /// </summary>
    private void AppendError(string line)
    {
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(user)) line = line.Replace(user, "[user]", StringComparison.OrdinalIgnoreCase);
        line = line.Replace(AppContext.BaseDirectory, "[recorder]", StringComparison.OrdinalIgnoreCase);
        // The size is checked before appending, so the log stops growing once it reaches 16,384
        // characters but can pass that by one line; each line is cut to 2,048 characters.
        lock (_gate)
            if (_stderr.Length < 16_384)
                _stderr.AppendLine(line.Length <= 2_048 ? line : line[..2_048]);
    }

    /// <summary>
    /// Acts only with window retention; the announcement is one-shot and must precede stop, and
    /// holding _gate keeps it from racing StopAsync, which sets _stopTask under the same lock.
    /// </summary>
    internal void AnnounceRecordingWindow(long start, long plannedEnd, long frequency)
    {
        if (!_windowRetention) return;
        lock (_gate)
        {
            if (_windowAnnouncement is not null || _stopTask is not null) throw new InvalidOperationException("Window announcement is one-shot before stop");
            _windowAnnouncement = SendWindowAsync(start, plannedEnd, frequency);
        }
    }

    /// <summary>
    /// Failures, including a missing pipe, are logged by type only, so StopOwnedProducerAsync can
    /// await this task without it throwing.
    /// </summary>
    private async Task SendWindowAsync(long start, long plannedEnd, long frequency)
    {
        try
        {
            if (_ownerPipe is null) throw new InvalidOperationException("No owner pipe");
            await _ownerPipe.AnnounceWindowAsync(start, plannedEnd, frequency, _ownerCancellation.Token);
        }
        catch (Exception exception)
        {
            AppendError($"GPU window announcement unavailable: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Concurrent and repeated calls share the single task created under _gate; DisposeAsync stops
    /// through here too.
    /// </summary>
    public Task StopAsync()
    {
        Task task;
        lock (_gate) task = _stopTask ??= StopOwnedAsync();
        return task;
    }

    private async Task StopOwnedAsync()
    {
        var process = _process;
        if (process is null) return;
        if (_ownerProducerSha256 is not null) { await StopOwnedProducerAsync(process); return; }
        // Loss is queried as available only while the helper runs, a header has arrived and
        // reading has not failed; a null Header compares as false.
        var lossAvailable = !process.HasExited && Header?.Length > 0 && !_readFailed;
        _lossSnapshot = await EtwLossQuery.ObserveAsync(_sessionName ?? "", lossAvailable, null, 500);
        // The trace is stopped by a second helper run that names the same session with
        // --terminate_existing_session.
        if (!process.HasExited && _sessionName is not null)
        {
            try
            {
                var stopStart = HiddenStart(_binary);
                stopStart.ArgumentList.Add("--session_name");
                stopStart.ArgumentList.Add(_sessionName);
                stopStart.ArgumentList.Add("--terminate_existing_session");
                using var stop = Process.Start(stopStart);
                if (stop is not null)
                {
                    // Both output streams are read while waiting for exit so the stop helper
                    // cannot block on a full pipe; it is killed after five seconds.
                    var stopOutput = stop.StandardOutput.ReadToEndAsync();
                    var stopError = stop.StandardError.ReadToEndAsync();
                    var stopExited = stop.WaitForExitAsync();
                    if (await Task.WhenAny(stopExited, Task.Delay(5_000)) != stopExited && !stop.HasExited) stop.Kill();
                    await stop.WaitForExitAsync();
                    await stopOutput;
                    var error = await stopError;
                    // Stop-helper stderr is logged only for a nonzero exit code.
                    if (stop.ExitCode != 0 && error.Length > 0) AppendError($"Owned trace stop: {error}");
                }
            }
            catch (Exception exception) { AppendError($"Owned trace stop: {exception.GetType().Name}"); }
            // After its session stops, the main helper gets seven seconds to finish before it is
            // killed.
            var exited = process.WaitForExitAsync();
            if (await Task.WhenAny(exited, Task.Delay(7_000)) != exited && !process.HasExited)
            {
                AppendError("The owned capture helper did not finish after its trace stopped and was terminated; its final buffered frames may be absent.");
                process.Kill();
            }
        }
        // The reader tasks are awaited last, so every remaining row has reached onFrame when
        // StopAsync completes.
        await process.WaitForExitAsync();
        if (_outputTask is not null) await _outputTask;
        if (_errorTask is not null) await _errorTask;
    }

    private async Task StopOwnedProducerAsync(Process process)
    {
        try
        {
            // A pending window announcement finishes before the stop request so the two pipe
            // messages go out in order.
            if (_windowAnnouncement is not null) await _windowAnnouncement;
            // A stop is requested only if the helper is running and has not already delivered its
            // final receipt.
            if (_ownerPipe is not null && !process.HasExited && _ownerFinalTask?.IsCompleted != true)
            {
                try { await _ownerPipe.RequestStopAsync(CancellationToken.None); }
                catch (Exception exception)
                {
                    AppendError($"Owner stop request unavailable: {exception.GetType().Name}");
                }
            }
            if (_ownerFinalTask is not null)
            {
                // If no receipt arrives within 15 seconds, TimeoutException goes to the outer
                // catch, leaving _ownerFinal null and OwnerEvidence status unknown.
                _ownerFinal = await _ownerFinalTask.WaitAsync(TimeSpan.FromSeconds(15));
                if (_ownerFinal.Value.TryGetProperty("shutdown_evidence", out var shutdown) &&
                    OwnerEvidencePipe.ShutdownHasFailure(shutdown))
                    AppendError("Owned helper reported a failed shutdown stage; final ETW counters do not establish output completeness.");
            }
        }
        catch (Exception exception) { AppendError($"Owner evidence unavailable: {exception.GetType().Name}"); }
        finally
        {
            // Whatever happened, pipe reads are cancelled and the pipe disposed before waiting on
            // the process.
            _ownerCancellation.Cancel();
            _ownerPipe?.Dispose();
        }
        // The helper gets seven seconds to exit before it is killed; the last wait ensures it has
        // ended before the readers are awaited.
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(7)); }
        catch (TimeoutException)
        {
            AppendError("Owned helper did not exit; its final counters and buffered frames are not established.");
            if (!process.HasExited) process.Kill();
            await process.WaitForExitAsync();
        }
        if (_ownerFinalTask is not null)
        {
            // If the final read faults or is still pending, a continuation reads its exception so
            // it is not left unobserved.
            try { await _ownerFinalTask.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch (Exception) { _ = _ownerFinalTask.ContinueWith(static task => { _ = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
        }
        if (_outputTask is not null) await _outputTask;
        if (_errorTask is not null) await _errorTask;
    }

    private int _disposed;

    public async ValueTask DisposeAsync()
    {
        // Exchange makes disposal run once, and later StartAsync calls throw
        // ObjectDisposedException.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Stopping first lets the helper and readers finish before the pipe, token source and
        // process are released.
        await StopAsync();
        _ownerCancellation.Cancel();
        _ownerPipe?.Dispose();
        _ownerCancellation.Dispose();
        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Splits one CSV line: a doubled quote inside quotes is a literal quote, and commas inside
    /// quotes do not split. For example, a,"b,""c""",d gives a, b,"c" and d, and an empty line
    /// gives one empty field.
    /// </summary>
    internal static List<string> SplitCsv(string line)
    {
        var result = new List<string>(); var field = new StringBuilder(); var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { result.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        // An unbalanced quote yields an empty list, which ReadOutputAsync rejects because its
        // count cannot match the header.
        if (quoted) return [];
        result.Add(field.ToString());
        return result;
    }
}
