using System.Runtime.Versioning;
using System.Text.Json.Serialization;

namespace GarnoRel.Recorder.Core;

// PID alone is reusable. The relaunch identity is process plus birth time.
public sealed record TargetProcess(int Pid, string Name, DateTimeOffset StartedUtc)
{
    /// <summary>
    /// This is not serialized to JSON and stays empty unless set at creation.
    /// </summary>
    [JsonIgnore] public string ExecutablePath { get; init; } = "";
    public override string ToString() => $"{Name} (PID {Pid})";
}
