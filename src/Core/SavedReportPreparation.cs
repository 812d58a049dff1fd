namespace GarnoRel.Recorder.Core;

/// <summary>
/// Prepares the compatibility report for one saved recording in the background, so that a send
/// can wait for it, reuse it, or retry it after a failure without starting a second helper.
/// </summary>
internal sealed class SavedReportPreparation
{
    private readonly Func<CancellationToken, Task<CompatibilityExport>> _prepare;
    private readonly object _gate = new();
    private string? _recording;
    private Task<CompatibilityExport>? _task;
    private CancellationTokenSource? _cancellation;

    internal SavedReportPreparation(Func<CancellationToken, Task<CompatibilityExport>> prepare) => _prepare = prepare;

    internal event Action? Changed;

    internal bool IsPreparing { get { lock (_gate) return _task is { IsCompleted: false }; } }

    /// <summary>
    /// A run already made for this recording is kept, even a failed one: only an explicit
    /// GetAsync retries. A newer recording replaces the run of the older one.
    /// </summary>
    internal void Start(string recordingPath)
    {
        lock (_gate) if (_task == null || _recording != recordingPath) Run(recordingPath);
    }

    /// <summary>
    /// The token ends only this caller's wait; the helper keeps its own token so that another
    /// waiter, or a later retry of the send, still gets the same report.
    /// </summary>
    internal async Task<CompatibilityExport> GetAsync(string recordingPath, CancellationToken token)
    {
        Task<CompatibilityExport> task;
        lock (_gate)
        {
            if (_task != null && _recording != recordingPath)
                throw new InvalidOperationException("The compatibility report belongs to another recording.");
            // A failed or cancelled run is retried here, and so is a finished one whose file has
            // since gone, so the path handed back always names an existing report.
            if (_task == null || _task.IsFaulted || _task.IsCanceled || (_task.IsCompletedSuccessfully && !File.Exists(_task.Result.Path)))
                Run(recordingPath);
            task = _task!;
        }
        return await task.WaitAsync(token);
    }

    /// <summary>
    /// Cancels the helper and waits until it has stopped, so no child process outlives a new
    /// recording or shutdown.
    /// </summary>
    internal async Task ResetAsync()
    {
        Task? task; CancellationTokenSource? cancellation;
        lock (_gate) { task = _task; cancellation = _cancellation; _task = null; _cancellation = null; _recording = null; }
        if (task == null || cancellation == null) return;
        cancellation.Cancel();
        // The helper's own failure or cancellation no longer matters once its report is dropped.
        try { await task; } catch { }
        cancellation.Dispose();
        Changed?.Invoke();
    }

    private void Run(string recordingPath)
    {
        // A replaced run is only cancelled here; Start cannot wait for it.
        _cancellation?.Cancel();
        var cancellation = _cancellation = new CancellationTokenSource();
        _recording = recordingPath;
        // The helper starts on the thread pool so its synchronous part runs outside the lock and
        // off the caller's thread. Changed follows completion, when IsPreparing already reads false.
        _task = Task.Run(() => _prepare(cancellation.Token));
        _task.ContinueWith(_ => Changed?.Invoke(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        Changed?.Invoke();
    }
}
