/*
 * Keeps one DPAPI-protected JSON record per delivery identity in a directory, in a file named by
 * the entry's 64-character uppercase hex key plus ".sfr". ReadFile decrypts the file with
 * UserProtection.Transform, deserializes it and rejects anything that fails Validate. Save
 * validates, encrypts and then replaces the file through a temporary file. GetOrCreate and Confirm
 * do their read-then-write under a per-key named mutex, and when useOriginUser is set every public
 * call runs through OriginDeliveryProfile.AsOwner. Latest scans recently written files for an
 * entry that has not expired.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarnoRel.Recorder.Core;

internal sealed class DeliveryStore
{
    private readonly string directory;
    private readonly bool useOriginUser;
    private readonly TimeProvider? clock;
    /// <summary>
    /// Byte limit for a protected entry file, checked when reading and again after encryption when
    /// saving.
    /// </summary>
    private const int MaxEntry = 65536;
    public DeliveryStore(string directory, bool useOriginUser = false, TimeProvider? clock = null) { this.directory = directory; this.useOriginUser = useOriginUser; this.clock = clock; }
    private DateTimeOffset Now => (clock ?? TimeProvider.System).GetUtcNow();
    internal static DeliveryStore ForCurrentUser() => new DeliveryStore(OriginDeliveryProfile.LocalPath, true, null);
    private T AsOwner<T>(Func<T> work) => !useOriginUser ? work() : OriginDeliveryProfile.AsOwner(work);
    /// <summary>
    /// Accepts exactly 64 digits or uppercase A–F, the output form of Convert.ToHexString over
    /// SHA-256; lowercase and null both fail.
    /// </summary>
    internal static bool IsSha(string? s) => s?.Length == 64 && s.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Thirty-two random bytes encode to 44 base64 characters ending in one '=', so trimming and
    /// URL-safe replacement as in GetOrCreate leaves exactly 43.
    /// </summary>
    private static bool SafeKey(string? s) => s?.Length == 43 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// The IsSha check limits the key to hex characters, so it cannot add separators or leave the
    /// directory.
    /// </summary>
    private string EntryPath(string key) => IsSha(key) ? Path.Combine(directory, key + ".sfr") : throw new InvalidDataException("Invalid local delivery reference.");
    /// <summary>
    /// Hashes the game hash when it is non-empty, otherwise the check hash, giving a key that
    /// passes IsSha.
    /// </summary>
    internal static string Identity(string gameHash, string checkHash) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes($"recorder-public-beta-2\n{(gameHash.Length == 0 ? "check:" + checkHash : "game:" + gameHash)}")));
    private static void Validate(DeliveryEntry e, string key)
    {
        DateTimeOffset started = e.ConfirmedAt ?? e.CreatedAt;
        // Recomputing Identity ties the key to the stored hashes, and the dates must satisfy start
        // ≤ expiry ≤ start + 32 days. For example, an entry created on day 0 and confirmed on day
        // 2 may expire on day 34 but not on day 35.
        if (e.Key != key || e.Id == Guid.Empty || !SafeKey(e.Secret) || !IsSha(e.CheckHash) ||
            (e.RecordingPath is null && e.GameHash != "") || (e.RecordingPath is not null && (!IsSha(e.GameHash) || !Path.IsPathFullyQualified(e.RecordingPath))) ||
            !Path.IsPathFullyQualified(e.CompatibilityPath) || Identity(e.GameHash, e.CheckHash) != key ||
            (!e.Confirmed && e.ConfirmedAt is { }) || started < e.CreatedAt || e.ExpiresAt <= started || e.ExpiresAt - started > TimeSpan.FromDays(32))
            throw new InvalidDataException("The saved delivery information cannot be used.");
    }
    /// <summary>
    /// Returns null when no file exists, and throws for a malformed key or damaged content.
    /// </summary>
    internal DeliveryEntry? Read(string key) => AsOwner(() => ReadFile(key));
    private DeliveryEntry? ReadFile(string key)
    {
        string path = EntryPath(key);
        // A missing file or directory means there is no entry, while other I/O errors propagate.
        FileStream stream; try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
        catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
        using (stream)
        {
            // Rejecting empty or oversized files first keeps the checked int cast and the
            // allocation within MaxEntry.
            long length = stream.Length; if (length <= 0 || length > MaxEntry) throw new InvalidDataException("The saved delivery information is damaged.");
            byte[] protectedBytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(protectedBytes);
            byte[]? bytes = UserProtection.Transform(protectedBytes, false);
            try
            {
                // The decrypted plaintext is zeroed in the finally block whether deserialization
                // or validation succeeds or throws.
                var result = JsonSerializer.Deserialize<DeliveryEntry>(bytes!) ?? throw new InvalidDataException("Invalid saved delivery.");
                Validate(result, key); return result;
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }
    private void Save(DeliveryEntry item)
    {
        // Validating first means an invalid entry is never written.
        Validate(item, item.Key); Directory.CreateDirectory(directory);
        // A unique temporary name beside the target keeps concurrent writers apart and keeps the
        // move within one directory.
        string target = EntryPath(item.Key), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(item);
        try
        {
            byte[] protectedBytes = UserProtection.Transform(bytes, true)!;
            if (protectedBytes.Length > MaxEntry) throw new InvalidDataException("The saved delivery information exceeds its limit.");
            // CreateNew refuses an existing file, and the flush to disk completes before File.Move
            // overwrites the old entry.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(protectedBytes); stream.Flush(true); }
            File.Move(temp, target, true);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// A session-local mutex per key serializes updates to one entry across processes. The wait
    /// gives up after three seconds, and an abandoned mutex counts as acquired.
    /// </summary>
    private T Locked<T>(string key, Func<T> work)
    {
        using var mutex = new Mutex(false, "Local\\GarnoRel-Recorder-Delivery-" + key);
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(3))) throw new IOException("A delivery update is already in progress."); }
        catch (AbandonedMutexException) { }
        try { return work(); } finally { mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Returns the stored entry with true while it is unexpired. Otherwise it saves a fresh,
    /// unconfirmed entry with a new Id, a new Secret and a 30-day expiry over any expired one, and
    /// returns false.
    /// </summary>
    internal (DeliveryEntry Job, bool Existing) GetOrCreate(string? recording, string compatibility, string gameHash, string checkHash)
    {
        var key = Identity(gameHash, checkHash);
        return AsOwner(() => Locked(key, () => {
            var existing = ReadFile(key); var now = Now;
            if (existing is { } && existing.ExpiresAt > now) return (existing, true);
            var created = new DeliveryEntry(key, Guid.NewGuid(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                recording is null ? null : Path.GetFullPath(recording), Path.GetFullPath(compatibility), gameHash, checkHash, now, now.AddDays(30), false, null);
            Save(created); return (created, false);
        }));
    }
    /// <summary>
    /// Re-reading under the lock and comparing Id stops an entry replaced by GetOrCreate from being
    /// confirmed. The expiry, taken from the server or else the current entry, must lie within 32
    /// days from now, and an existing ConfirmedAt is kept.
    /// </summary>
    internal DeliveryEntry Confirm(DeliveryEntry job, DateTimeOffset? expires) => AsOwner(() => Locked(job.Key, () => {
        var current = ReadFile(job.Key) ?? throw new InvalidDataException("This saved attempt has been replaced."); if (current.Id != job.Id) throw new InvalidDataException("This saved attempt has been replaced.");
        var now = Now; var serverExpires = expires ?? current.ExpiresAt; if (serverExpires <= now || serverExpires - now > TimeSpan.FromDays(32)) throw new InvalidDataException("The server returned an invalid retention period.");
        var updated = current with { Confirmed = true, ConfirmedAt = current.ConfirmedAt ?? (current.Confirmed ? current.CreatedAt : now), ExpiresAt = serverExpires };
        Save(updated); return updated; }));
    internal DeliveryRecovery? Latest() => AsOwner(LatestFile);
    /// <summary>
    /// Checks the 100 most recently written files and returns the first unexpired entry. Failing
    /// that, it returns the first readable expired one with its secret and paths blanked.
    /// </summary>
    private DeliveryRecovery? LatestFile()
    {
        if (!Directory.Exists(directory)) return null;
        DeliveryRecovery? fallback = null;
        foreach (var f in new DirectoryInfo(directory).EnumerateFiles("*.sfr").OrderByDescending(f => f.LastWriteTimeUtc).Take(100))
            try
            {
                // File names that are not valid keys make EntryPath throw, and the filtered catch
                // skips them.
                var e = ReadFile(Path.GetFileNameWithoutExtension(f.Name));
                if (e is { } && e.ExpiresAt > Now) return new DeliveryRecovery(e);
                if (e is { } && fallback is null) fallback = new DeliveryRecovery(e with { Secret = "", RecordingPath = null, CompatibilityPath = "", Confirmed = false });
            } catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or JsonException or UnauthorizedAccessException or ArgumentException) { }
        return fallback;
    }
}

/// <summary>
/// Wraps the Windows DPAPI calls in crypt32 for byte arrays up to 65536 bytes of output.
/// </summary>
internal static class UserProtection
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a length, then a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Blob { internal int Length; internal IntPtr Data; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr handle);
    internal static byte[]? Transform(byte[] value, bool protect)
    {
        // Pinning stops the garbage collector from moving the array while native code reads
        // through its address.
        var pin = GCHandle.Alloc(value, GCHandleType.Pinned);
        try
        {
            Blob input = new() { Data = pin.AddrOfPinnedObject(), Length = value.Length }, output;
            bool ok = protect ? CryptProtectData(ref input, null!, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            if (!ok) throw new CryptographicException("Windows could not protect or read this user's private Recorder delivery.");
            try
            {
                if (output.Length is <= 0 or > 65536) throw new InvalidDataException("Invalid protected delivery size.");
                var result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
            }
            finally { if (!protect) { if (output.Length is > 0 and <= 65536) Marshal.Copy(new byte[output.Length], 0, output.Data, output.Length); } LocalFree(output.Data); }
        }
        finally { pin.Free(); }
    }
}
