/*
 * Tracks one report delivery and limits access to its local files to the Windows identity that
 * started the recorder. DeliveryEntry holds the stored data and builds the reference and receipt
 * link. DeliveryRecovery wraps one entry and decides whether a receipt is still valid or a retry
 * is possible. OriginDeliveryProfile must be bound with the original user's token and folder
 * before AsOwner runs file checks as that user.
 */
using System.IO;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GarnoRel.Recorder.Core;

internal sealed class DeliveryRecovery
{
    internal DeliveryRecovery(DeliveryEntry entry) { Entry = entry; }
    internal DeliveryEntry Entry { get; }
    internal string? RecordingPath => Entry.RecordingPath;
    internal string CompatibilityPath => Entry.CompatibilityPath;

    /// <summary>
    /// A receipt exists only for a confirmed entry that has not expired.
    /// </summary>
    internal TransferReceipt? Receipt => Entry.Confirmed && ExpiresAt > DateTimeOffset.UtcNow
        ? Entry.AsReceipt() : null;

    internal DateTimeOffset ExpiresAt => Entry.ExpiresAt;

    /// <summary>
    /// The expiry test runs first and short-circuits, so expired entries never trigger
    /// impersonation; AsOwner can still throw IOException when binding failed.
    /// </summary>
    internal bool CanRetry => ExpiresAt > DateTimeOffset.UtcNow &&
        OriginDeliveryProfile.AsOwner(() => (RecordingPath is null || File.Exists(RecordingPath)) &&
        File.Exists(CompatibilityPath));
    internal string Reference => Entry.Reference;
    public override string ToString() => Reference;
}

internal sealed record DeliveryEntry(string Key, Guid Id, string Secret, string? RecordingPath,
    string CompatibilityPath, string GameHash, string CheckHash, DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt, bool Confirmed, DateTimeOffset? ConfirmedAt = null)
{
    /// <summary>
    /// Takes the first 12 of the 32 hex digits of the Id, so a Guid starting with "3f9a..." gives
    /// "SFPS-3F9A...".
    /// </summary>
    internal string Reference => "SFPS-" + Id.ToString("N")[..12].ToUpperInvariant();
    /// <summary>
    /// The Secret goes after '#' in the link, as a URL fragment.
    /// </summary>
    internal TransferReceipt AsReceipt() => new(Id.ToString("D"), Reference,
        new Uri(ReportTransferClient.BetaOrigin, $"recorder-beta/results/{Id:D}/#{Secret}"), ExpiresAt);
    public override string ToString() => Reference;
}

internal static class OriginDeliveryProfile
{
    private static SafeAccessTokenHandle? owner;
    private static string? folder;
    private static bool unavailable;
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle original, uint desired, nint attributes,
        int level, int type, out SafeAccessTokenHandle token);

    internal static void Bind(SafeAccessTokenHandle original, string originalLocalAppData)
    {
        using var identity = new WindowsIdentity(original.DangerousGetHandle());
        folder = originalLocalAppData;
        // The folder is stored before this check, so LocalPath uses the original user's folder
        // even when token duplication fails.
        if (identity.User is null || !DuplicateTokenEx(original, 14, 0, 2, 2, out var token))
        {
            unavailable = true;
            return;
        }
        owner = token;
    }

    internal static string LocalPath => Path.Combine(folder ?? Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "GarnoRel", "Recorder", "Delivery");
    internal static T AsOwner<T>(Func<T> work)
    {
        if (unavailable) throw new IOException("Open Recorder as the original Windows user to access this private delivery.");
        // When Bind was never called, the work runs under the current identity without
        // impersonation.
        return owner is null ? work() : WindowsIdentity.RunImpersonated(owner, work);
    }
}
