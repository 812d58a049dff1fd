/*
 * Finds running processes that may be the game to record and follows a chosen one across restarts.
 * GetCandidates lists processes in this session that have a main window or a known-game name. It
 * skips an exclusion set, this process, and names starting with PresentMon or GarnoRel. A target
 * is identified by pid, name with .exe, and UTC start time. IsAlive checks all three, and Resolve
 * falls back to a single newer process with the same name and executable path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarnoRel.Recorder.Core;

public static class TargetDiscovery
{
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint handle, out uint pid);

    public static int ForegroundPid
    {
        get
        {
            // The pid is unsigned in the API and is cast to int for the rest of the code.
            GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
            return (int)pid;
        }
    }

    /// <summary>
    /// Entries are process names without extension and match ignoring case; Excluded below follows
    /// the same rule.
    /// </summary>
    static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "cs2","VALORANT-Win64-Shipping","FortniteClient-Win64-Shipping","r5apex","Overwatch",
        "RocketLeague","RainbowSix","RainbowSix_DX11","Cyberpunk2077","GTA5","GTA5_Enhanced","RDR2",
        "eldenring","BlackMythWukong","b1-Win64-Shipping","dota2","League of Legends","TslGame","cod",
        "ForzaHorizon5","DOOMEternal","HogwartsLegacy","witcher3","starfield","bg3","bg3_dx11","ACValhalla"
    };

    static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome","msedge","firefox","brave","opera","iexplore","browser","dwm","explorer","ApplicationFrameHost",
        "SearchHost","StartMenuExperienceHost","ShellExperienceHost","steam","steamwebhelper","EpicGamesLauncher","EpicWebHelper",
        "Battle.net","Discord","Code","devenv","Taskmgr","WindowsTerminal","powershell","pwsh","cmd","conhost",
        "GarnoRel-Recorder","GarnoRel.Desktop","SystemSettings","TextInputHost","SnippingTool"
    };

    /// <summary>
    /// The extension is stripped so a target named with .exe still matches its bare entry.
    /// </summary>
    public static bool IsKnownGame(TargetProcess target) => Known.Contains(Path.GetFileNameWithoutExtension(target.Name));

    public static IReadOnlyList<TargetProcess> GetCandidates()
    {
        var result = new List<TargetProcess>();
        using var owner = Process.GetCurrentProcess();
        int session = owner.SessionId;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var name = process.ProcessName;
                    // A process without a main window is kept only when its name is in the
                    // known-games set.
                    if (process.Id == Environment.ProcessId || Excluded.Contains(name) ||
                        name.StartsWith("PresentMon", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("GarnoRel", StringComparison.OrdinalIgnoreCase) ||
                        (process.MainWindowHandle == nint.Zero && !Known.Contains(name)) ||
                        process.SessionId != session) continue;
                    // Name gains .exe here, the form that IsAlive and SameGame compare against.
                    // Processes whose properties can't be read, for example after exiting, are
                    // skipped by the catch below.
                    result.Add(new(process.Id, name + ".exe", process.StartTime.ToUniversalTime())
                    {
                        ExecutablePath = ReadPath(process),
                    });
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
            }
        }
        // Sorting descending on the bool puts known games first; the rest are ordered by name,
        // ignoring case.
        return result
            .OrderByDescending(IsKnownGame)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Gives null when the main module can't be read, so the candidate is still listed but can
    /// never satisfy SameGame.
    /// </summary>
    static string? ReadPath(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// An identity without an executable path never matches anything. The candidate must have
    /// started no earlier than the identity, and name and path must both match ignoring case.
    /// </summary>
    internal static bool SameGame(TargetProcess identity, TargetProcess candidate) =>
        !string.IsNullOrWhiteSpace(identity.ExecutablePath) &&
        candidate.StartedUtc >= identity.StartedUtc &&
        string.Equals(identity.Name, candidate.Name, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(identity.ExecutablePath, candidate.ExecutablePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// While the recorded process is alive it is returned unchanged; only after it is gone is a
    /// full rescan done.
    /// </summary>
    internal static TargetProcess? Resolve(TargetProcess identity)
    {
        if (IsAlive(identity)) return identity;
        return SelectReplacement(identity, GetCandidates());
    }

    internal static TargetProcess? SelectReplacement(
        TargetProcess identity,
        IReadOnlyList<TargetProcess> candidates)
    {
        // For example, two relaunched copies of the same executable give two matches and therefore
        // null.
        TargetProcess[] replacements = candidates
            .Where(candidate => SameGame(identity, candidate))
            .ToArray();
        // Exactly one matching continuation is accepted.
        return replacements.Length == 1 ? replacements[0] : null;
    }

    /// <summary>
    /// Any exception, such as the pid no longer existing, counts as not alive. The start-time check
    /// rejects an unrelated process that has reused the pid.
    /// </summary>
    public static bool IsAlive(TargetProcess target)
    {
        try
        {
            using var process = Process.GetProcessById(target.Pid);
            return !process.HasExited &&
                   process.StartTime.ToUniversalTime() == target.StartedUtc.UtcDateTime &&
                   string.Equals(process.ProcessName + ".exe", target.Name, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
