using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Collection;

/// <summary>
/// A frame source that GamePreparation starts per attempt and either disposes or hands on with the
/// prepared game. PresentMonCapture is the real one.
/// </summary>
internal interface IFrameCapture : IAsyncDisposable
{
    Task StartAsync(TargetProcess target, string sessionName, Action<FrameRecord> onFrame, CancellationToken cancellationToken);
    bool HasExited { get; }
    string StandardError { get; }
}
