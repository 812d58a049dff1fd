/*
 * Waits for a target game to be running, in front and producing frames steadily before a recording
 * may begin, retrying for up to 90 seconds. Each pass re-resolves the process from its identity,
 * starts a fresh frame capture and polls its health every delay tick. When health holds for 15
 * seconds, ownership of the running capture passes to the caller inside PreparedGame. Otherwise
 * the capture is disposed and the loop tries again.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

// Resolve the game by process identity at every poll: relaunches are replacements.
internal sealed record PreparedGame(TargetProcess Target, IFrameCapture Capture, int Attempts);

internal sealed class GamePreparation
{
    private readonly Func<TargetProcess, TargetProcess?> _resolve;
    private readonly Func<TargetProcess, bool> _alive;
    private readonly Func<int> _foreground;
    private readonly Func<IFrameCapture> _create;
    private readonly Func<double> _now;
    private readonly Func<CancellationToken, Task> _delay;

    /// <summary>
    /// Every dependency can be injected, so the waiting logic can run against fake processes,
    /// clocks and captures. Left null, each falls back to the live implementation.
    /// </summary>
    internal GamePreparation(Func<TargetProcess, TargetProcess?>? resolve = null,
        Func<TargetProcess, bool>? alive = null, Func<int>? foreground = null,
        Func<IFrameCapture>? create = null, Func<double>? now = null,
        Func<CancellationToken, Task>? delay = null)
    {
        _resolve = resolve ?? TargetDiscovery.Resolve; _alive = alive ?? TargetDiscovery.IsAlive;
        _foreground = foreground ?? (() => TargetDiscovery.ForegroundPid);
        // The default clock returns seconds, so the 90, 15 and 2 below are all seconds.
        _create = create ?? (() => new PresentMonCapture(null, 720)); _now = now ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        _delay = delay ?? ((t) => Task.Delay(100, t));
    }

    internal async Task<PreparedGame> WaitAsync(TargetProcess identity, Action<FrameRecord> onFrame,
        Action<string> status, CancellationToken token)
    {
        // One deadline covers every attempt; relaunches do not extend it.
        var deadline = _now() + 90;
        var attempts = 0;
        while (_now() < deadline)
        {
            token.ThrowIfCancellationRequested();
            var target = _resolve(identity);
            // With the default 100 ms delay, an unresolved target is retried about every half
            // second.
            if (target is null) { status("Waiting for your game to finish starting or restart. The recording timer has not started."); for (var i = 0; i < 5 && _now() < deadline; i++) await _delay(token); continue; }
            // The transferred flag records whether the returned PreparedGame now owns the capture;
            // while it is false, the finally block disposes it.
            var capture = _create(); var transferred = false;
            try
            {
                attempts++;
                // The capture callback runs off this loop, hence the Interlocked and Volatile
                // access to these two values.
                long frames = 0; var lastFrame = double.NegativeInfinity; var stableSince = double.NaN;
                try
                {
                    // If starting fails while the game has died, continue runs the finally
                    // (disposing this capture) and re-resolves. Any other start failure
                    // propagates.
                    await capture.StartAsync(target, "GarnoRel-" + Guid.NewGuid().ToString("N"), frame =>
                    { Interlocked.Increment(ref frames); Volatile.Write(ref lastFrame, _now()); onFrame(frame); }, token);
                }
                catch when (!token.IsCancellationRequested && !_alive(target)) { continue; }
                status($"Waiting for {target.Name} to stay in front and supply frames for 15 seconds. Start attempt {attempts}; timer not started.");
                while (_now() < deadline)
                {
                    token.ThrowIfCancellationRequested();
                    if (!_alive(target)) break;
                    // After one extra delay, a capture exit is blamed on a dying game if possible;
                    // otherwise it is fatal.
                    if (capture.HasExited) { await _delay(token); if (!_alive(target)) break; throw new InvalidOperationException("Frame capture stopped during preparation. " + capture.StandardError); }
                    var now = _now();
                    // Healthy means at least three frames so far, one within the last 2 seconds,
                    // and the target in the foreground.
                    var healthy = Interlocked.Read(ref frames) >= 3 && now - Volatile.Read(ref lastFrame) <= 2 && _foreground() == target.Pid;
                    // Any unhealthy poll restarts the window. For example, health first seen at
                    // t=20 sets stableSince=20, and the first healthy poll at t≥35 returns.
                    if (!healthy) stableSince = double.NaN;
                    else if (double.IsNaN(stableSince)) stableSince = now; else if (now - stableSince >= 15 && _alive(target)) { transferred = true; return new(target, capture, attempts); }
                    await _delay(token);
                }
            }
            finally { if (!transferred) await capture.DisposeAsync(); }
        }
        throw new TimeoutException("The game did not stabilize within 90 seconds. Let it finish loading, then choose Record Again. No recording was started.");
    }
}
