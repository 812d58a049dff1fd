/*
 * Picks the process to record next: with a preferred process it returns the candidate matching its
 * pid, start time and name, or else a replacement chosen from the candidates; without one it
 * returns the only recognized game.
 */
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class NextRecordingTarget
{
    internal static TargetProcess? Find(IReadOnlyList<TargetProcess> candidates,
        TargetProcess? preferred)
    {
        if (preferred is not null)
            return candidates.FirstOrDefault(c => c.Pid == preferred.Pid
                && c.StartedUtc == preferred.StartedUtc
                && c.Name.Equals(preferred.Name, StringComparison.OrdinalIgnoreCase))
                ?? TargetDiscovery.SelectReplacement(preferred, candidates);
        TargetProcess[] recognized = [.. candidates.Where(TargetDiscovery.IsKnownGame)];
        // Zero or several recognized games give null, so nothing is chosen when the choice is
        // ambiguous.
        return recognized.Length == 1 ? recognized[0] : null;
    }
}
