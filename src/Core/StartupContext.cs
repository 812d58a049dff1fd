/*
 * Decides which desktop and data folders the recorder uses, and carries a handover from an
 * unelevated instance to an elevated copy of itself. RestartElevatedAsync starts this executable
 * with the runas verb, passing its own pid, its UTC start ticks, a handover id, the duration and,
 * optionally, an intake origin. In the child, Resolve checks those arguments against the
 * still-running origin process. It then looks up folders with the origin's token and writes a
 * marker file into the data root. The parent computes the same data root for the current user, and
 * deleting that marker is how it learns the handover worked.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GarnoRel.Recorder.Core;

public sealed record StartupContext(
    string DesktopPath,
    string DataRoot,
    bool SetupSensorsRequested,
    bool IsElevatedRelaunch,
    int DurationMinutes = 10)
{
    /// <summary>
    /// Build flags pick the folder name under GarnoRel. PublicBeta wins over IntegrationTest, and
    /// the owner-evidence name (with its revision appended) is used only when OwnerProducerSha256
    /// is set.
    /// </summary>
    internal static string DataDirectoryName =>
        BuildInfo.PublicBeta
            ? "Recorder-Beta"
            : BuildInfo.IntegrationTest
                ? "Recorder-Integration-Test1"
                : BuildInfo.OwnerProducerSha256 is null
                    ? "Recorder-ExplicitStart-Test1"
                    : "Recorder-OwnerEvidence-Test" + BuildInfo.OwnerEvidenceRevision;

    /// <summary>
    /// Reads the current process token, so the answer reflects this process's elevation rather than
    /// just the account it runs under.
    /// </summary>
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    static readonly Guid Desktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    static readonly Guid LocalAppData = new("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(nint handle, uint flags, System.Text.StringBuilder path, ref int size);

    /// <summary>
    /// A zero token asks for the current user's folder, and a real token asks for that token's
    /// user. A failing HRESULT is rethrown as an exception. Once the lookup succeeds, the returned
    /// buffer is freed even when the conversion yields null.
    /// </summary>
    static string KnownFolder(Guid id, nint token)
    {
        var result = SHGetKnownFolderPath(id, 0, token, out nint path);
        if (result != 0) Marshal.ThrowExceptionForHR(result);
        try
        {
            return Marshal.PtrToStringUni(path) ?? throw new IOException("Windows did not return the known folder.");
        }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    /// <summary>
    /// With no arguments, this returns the current user's folders, both flags false and the default
    /// ten minutes; it does not create the data root. Any other input must be the elevated-relaunch
    /// form: 7, 9 or 11 arguments in fixed slots, a handover id of 32 hex digits ("N" format), and
    /// --setup-sensors in slot 6. Anything else throws ArgumentException.
    /// </summary>
    public static StartupContext Resolve(string[] args)
    {
        if (args.Length == 0)
        {
            return new(
                KnownFolder(Desktop, IntPtr.Zero),
                Path.Combine(
                    KnownFolder(LocalAppData, IntPtr.Zero),
                    "GarnoRel",
                    DataDirectoryName),
                false,
                false);
        }
        if ((args.Length != 7 && args.Length != 9 && args.Length != 11) ||
            args[0] != "--origin-pid" || args[2] != "--origin-start" ||
            args[4] != "--handover" ||
            !int.TryParse(args[1], out int originPid) ||
            !long.TryParse(args[3], out long startedUtcTicks) ||
            !Guid.TryParseExact(args[5], "N", out Guid handoverId) ||
            args[6] != "--setup-sensors")
            throw new ArgumentException("Unsupported startup arguments.");
        // Ten minutes applies to the 7-argument form. With 9 or 11 arguments, slots 7 and 8 must
        // be --duration-minutes followed by an integer.
        int requested = 10;
        if (args.Length >= 9)
        {
            if (args[7] != "--duration-minutes" || !int.TryParse(args[8], out requested))
                throw new ArgumentException("Invalid recording duration.");
        }
        // Only the 11-argument form carries an intake origin, in slots 9 and 10.
        Uri? intakeOrigin = args.Length == 11
            ? ParseIntakeOption(args[9], args[10])
            : null;
        // The returned value is discarded; the call is kept for its check of the requested
        // duration before any process is opened.
        _ = RecordingDuration.Seconds(requested);
        using var origin = Process.GetProcessById(originPid);
        using var current = Process.GetCurrentProcess();
        // Matching the start time to the tick ties the pid to the exact process instance that
        // launched us, not a later process reusing the pid. It must also share this session, and
        // this process must be elevated.
        if (origin.StartTime.ToUniversalTime().Ticks != startedUtcTicks ||
            origin.SessionId != current.SessionId ||
            !IsAdministrator)
            throw new UnauthorizedAccessException("The original Recorder session could not be verified.");
        // The buffer holds up to 32768 characters, and the call rewrites size with the written
        // length. The origin's image path and this executable's path are both normalised, then
        // compared ignoring case.
        int size = 32768;
        var image = new System.Text.StringBuilder(size);
        if (!QueryFullProcessImageName(origin.Handle, 0, image, ref size) ||
            !string.Equals(Path.GetFullPath(image.ToString()), Path.GetFullPath(Environment.ProcessPath!), StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Elevation must originate from this Recorder executable.");
        // Opening the origin's token lets the folder lookups below resolve the launching user's
        // profile. This matters when the elevated account differs from that user.
        if (!OpenProcessToken(origin.Handle, 0x000E, out SafeAccessTokenHandle originToken))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (originToken)
        {
            OriginDeliveryProfile.Bind(
                originToken,
                KnownFolder(LocalAppData, originToken.DangerousGetHandle()));
            string desktopPath = KnownFolder(Desktop, originToken.DangerousGetHandle());
            string dataRoot = Path.Combine(
                KnownFolder(LocalAppData, originToken.DangerousGetHandle()),
                "GarnoRel",
                DataDirectoryName);
            // The folder must exist before the marker below can be created in it.
            Directory.CreateDirectory(dataRoot);
            // The intake origin reaches the rest of this process through environment variables,
            // and the lab flag is set together with it.
            if (intakeOrigin is not null)
            {
                Environment.SetEnvironmentVariable(
                    "GARNOREL_RECORDER_INTAKE_ORIGIN",
                    intakeOrigin.AbsoluteUri);
                Environment.SetEnvironmentVariable(
                    "GARNOREL_RECORDER_INTAKE_LAB",
                    "1");
            }
            // CreateNew makes a reused handover id fail instead of silently overwriting. Flushing
            // to disk before the stream closes means the byte is persisted before the parent can
            // delete the file.
            using (var marker = new FileStream(
                Path.Combine(dataRoot, "handover-" + handoverId.ToString("N") + ".ready"),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read))
            {
                marker.WriteByte(1);
                marker.Flush(true);
            }
            // Both flags true mark this run as the elevated sensor setup.
            return new(desktopPath, dataRoot, true, true, requested);
        }
    }

    /// <summary>
    /// Only the option name --intake-origin is accepted. The value must pass
    /// ReportTransferClient.LoopbackOrigin, and a null result there is treated as invalid input.
    /// </summary>
    internal static Uri ParseIntakeOption(string option, string value)
    {
        if (option != "--intake-origin")
            throw new ArgumentException("Invalid local intake origin.");
        return ReportTransferClient.LoopbackOrigin(value)
            ?? throw new ArgumentException("Invalid local intake origin.");
    }

    /// <summary>
    /// Returns true only when an elevated child has written the handover marker and this process
    /// has deleted it. A declined elevation prompt surfaces as Win32Exception and yields false.
    /// </summary>
    public static async Task<bool> RestartElevatedAsync(
        bool setupSensors,
        int durationMinutes = 10)
    {
        _ = RecordingDuration.Seconds(durationMinutes);
        // Resolving with no arguments gives the current user's data root, the same folder the
        // child reaches through this process's token.
        var context = Resolve([]);
        Directory.CreateDirectory(context.DataRoot);
        Guid id = Guid.NewGuid();
        string marker = Path.Combine(context.DataRoot, "handover-" + id.ToString("N") + ".ready");
        using var current = Process.GetCurrentProcess();
        try
        {
            var info = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            };
            info.ArgumentList.Add("--origin-pid");
            info.ArgumentList.Add(Environment.ProcessId.ToString());
            info.ArgumentList.Add("--origin-start");
            // The child compares these ticks with this process's start time to confirm it was
            // launched by this exact instance.
            info.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString());
            info.ArgumentList.Add("--handover");
            info.ArgumentList.Add(id.ToString("N"));
            info.ArgumentList.Add("--setup-sensors");
            info.ArgumentList.Add("--duration-minutes");
            // Invariant culture keeps the number free of culture-specific formatting for the
            // child's integer parse.
            info.ArgumentList.Add(durationMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Public beta builds never forward an intake origin, so their child always gets 9
            // arguments. Other builds send 11 when an origin is set.
            if (!BuildInfo.PublicBeta)
            {
                Uri? intakeOrigin = ReportTransferClient.Origin;
                if (intakeOrigin is not null)
                {
                    info.ArgumentList.Add("--intake-origin");
                    info.ArgumentList.Add(intakeOrigin.AbsoluteUri);
                }
            }
            using var child = Process.Start(info);
            // With shell execute, Process.Start can return null when no new process handle is
            // obtained.
            if (child is null) return false;
            // The parent polls every 100 ms for up to 20 seconds. It succeeds only when the marker
            // appears and it can delete it; while the child still holds the marker open, the
            // delete is tried again at the next poll. If the child exits first or time runs out,
            // the result is false.
            long began = Stopwatch.GetTimestamp();
            while (Stopwatch.GetElapsedTime(began).TotalSeconds < 20)
            {
                if (File.Exists(marker))
                {
                    try
                    {
                        File.Delete(marker);
                        return true;
                    }
                    catch (IOException) { }
                }
                if (child.HasExited) return false;
                await Task.Delay(100);
            }
            return false;
        }
        catch (Win32Exception) { return false; }
    }
}
