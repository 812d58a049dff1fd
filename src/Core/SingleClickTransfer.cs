/*
 * Uploads a compatibility ZIP and an optional recording ZIP to a report service and returns a
 * receipt, along one of two paths. SendAsync builds the HTTP client, and SendCoreAsync takes the
 * beta path only when BuildInfo.PublicBeta is set and the origin equals the beta origin; otherwise
 * it takes a loopback-only preview path. The beta path requires review consent, hashes both files,
 * records the attempt in a DeliveryStore, and then either resumes that attempt or posts the files
 * after a health check. Resuming first asks the server whether the delivery already arrived, and
 * it re-posts only when the stored hashes still match. The preview path keeps its ids and secrets
 * in an in-process dictionary, and both paths run under a five-minute deadline linked to the
 * caller's token.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarnoRel.Recorder.Core;

internal static class SingleClickTransfer
{
    /// <summary>
    /// Beta size caps in bytes: 32 MiB for the recording and 8 MiB for the compatibility ZIP. Open
    /// rejects any file above its cap and any file of zero length.
    /// </summary>
    internal const long BetaGameplayMaxBytes = 32L * 1024 * 1024;
    internal const long CompatibilityMaxBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Credentials for the preview path, one pair per key built from origin, both hashes and the
    /// consent flag. Resending identical files in the same process therefore reuses the same id and
    /// secret, and nothing in this class removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (Guid Id, string Secret)> Jobs = new();

    /// <summary>
    /// Returns the latest saved attempt for the current user, or null when the configured origin is
    /// not the beta origin, so non-beta callers never reach the store.
    /// </summary>
    internal static DeliveryRecovery? RestoreLatest()
    {
        return ReportTransferClient.Origin != ReportTransferClient.BetaOrigin
            ? null
            : DeliveryStore.ForCurrentUser().Latest();
    }

    /// <summary>
    /// Guards the public report, check and resume entry points by throwing, so a non-beta origin
    /// never reaches the store or the report endpoints.
    /// </summary>
    private static void RequireBeta()
    {
        if (ReportTransferClient.Origin != ReportTransferClient.BetaOrigin)
            throw new InvalidOperationException("Native report access is available only in Recorder Beta.");
    }

    internal static async Task<PrivateReportStatus> CheckReportAsync(
        TransferReceipt receipt, CancellationToken token)
    {
        RequireBeta();
        using var http = PrivateReportClient.NewClient();
        return await PrivateReportClient.GetAsync(receipt, http, token);
    }

    internal static async Task<TransferReceipt?> CheckExistingAsync(
        DeliveryRecovery recovery, CancellationToken token)
    {
        RequireBeta();
        using var http = PrivateReportClient.NewClient();
        return await CheckExistingCoreAsync(
            http, DeliveryStore.ForCurrentUser(), recovery, token);
    }

    /// <summary>
    /// Returns the confirmed receipt, or null when the server reports "unavailable". Any other
    /// state must match the attempt's shape: an attempt without a recording must come back as
    /// "compatibility_only", and one with a recording must come back as anything else. A mismatch
    /// throws instead of confirming; on success the entry is confirmed with the server's expiry.
    /// </summary>
    internal static async Task<TransferReceipt?> CheckExistingCoreAsync(
        HttpClient http, DeliveryStore store, DeliveryRecovery recovery, CancellationToken token)
    {
        // Throws for a replaced or expired entry before any network call is made.
        var job = Current(store, recovery);
        var status = await PrivateReportClient.GetAsync(
            job.AsReceipt(), http, token);
        if (status.State != "unavailable"
            && (job.RecordingPath is null)
                != (status.State == "compatibility_only"))
            throw new InvalidDataException("The server did not confirm the expected recording and compatibility bundle.");
        return status.State == "unavailable"
            ? null
            : store.Confirm(job, status.ExpiresAt).AsReceipt();
    }

    internal static async Task<TransferReceipt> ResumeAsync(
        DeliveryRecovery recovery,
        Action<TransferProgress> progress,
        CancellationToken token,
        bool allowReview)
    {
        RequireBeta();
        using var http = PrivateReportClient.NewClient();
        return await ResumeCoreAsync(
            http,
            DeliveryStore.ForCurrentUser(),
            recovery,
            progress,
            token,
            allowReview);
    }

    /// <summary>
    /// Reloads the entry by key and accepts it only if its Id still equals the snapshot's Id and
    /// its expiry is still in the future. A missing entry fails the Id comparison, so the expiry is
    /// never read on null.
    /// </summary>
    private static DeliveryEntry Current(DeliveryStore store, DeliveryRecovery recovery)
    {
        var job = store.Read(recovery.Entry.Key);
        if (job?.Id != recovery.Entry.Id || job.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("This saved attempt has expired or was replaced.");
        return job;
    }

    /// <summary>
    /// Produces uppercase hex SHA-256 of the whole stream and then rewinds it, because the same
    /// stream is read again later as upload content.
    /// </summary>
    private static async Task<string> Hash(FileStream file, CancellationToken token)
    {
        var value = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
        file.Position = 0;
        return value;
    }

    /// <summary>
    /// Applies the same size and emptiness checks as Open, but runs them inside
    /// OriginDeliveryProfile.AsOwner.
    /// </summary>
    private static FileStream OpenOriginal(string path, long maximum) =>
        OriginDeliveryProfile.AsOwner(() => Open(path, maximum));

    /// <summary>
    /// Both beta send and resume call this first, before any file or network work.
    /// </summary>
    private static void Consent(bool allowReview)
    {
        if (!allowReview)
            throw new InvalidOperationException(
                "Allow the GarnoRel team to review your files before sending.");
    }

    /// <summary>
    /// Order: consent, cancellation check, five-minute deadline, then open and hash. GetOrCreate
    /// returns the entry for these paths and hashes, plus whether it already existed. An existing
    /// entry goes through ResumeCoreAsync, so the server is asked about it before anything is
    /// uploaded again; a new entry is posted directly.
    /// </summary>
    internal static async Task<TransferReceipt> SendBetaCoreAsync(
        HttpClient http,
        DeliveryStore store,
        string? recording,
        string compatibility,
        Action<TransferProgress> progress,
        CancellationToken cancellation,
        bool allowReview)
    {
        Consent(allowReview);
        cancellation.ThrowIfCancellationRequested();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var token = timeout.Token;
        await using var check = OpenOriginal(compatibility, CompatibilityMaxBytes);
        await using var game = recording is null ? null : OpenOriginal(recording, BetaGameplayMaxBytes);
        var checkHash = await Hash(check, token);
        // An empty string marks an absent recording, which matches the GameHash comparison made
        // during resume.
        var gameHash = game is null ? "" : await Hash(game, token);
        var (job, existing) = store.GetOrCreate(recording, compatibility, gameHash, checkHash);
        // On resume, the stored paths are reopened while these streams are still open. Open grants
        // FileShare.Read, so the second read-only open is allowed.
        return existing
            ? await ResumeCoreAsync(http, store, new DeliveryRecovery(job), progress, token, allowReview)
            : await PostOriginals(http, store, job, check, game, progress, token);
    }

    /// <summary>
    /// If the server already has the delivery, its receipt is returned. If it does not, and the
    /// entry was confirmed earlier, this throws instead of uploading twice. Otherwise the stored
    /// files are reopened and re-posted only if both hashes still equal the saved ones.
    /// </summary>
    internal static async Task<TransferReceipt> ResumeCoreAsync(
        HttpClient http,
        DeliveryStore store,
        DeliveryRecovery recovery,
        Action<TransferProgress> progress,
        CancellationToken cancellation,
        bool allowReview)
    {
        Consent(allowReview);
        cancellation.ThrowIfCancellationRequested();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var token = timeout.Token;
        // Current runs here and again inside CheckExistingCoreAsync, and both checks must pass.
        var job = Current(store, recovery);
        progress(new("Checking whether this recording was already received…"));
        var existing = await CheckExistingCoreAsync(http, store, recovery, token);
        if (existing is not null) return existing;
        if (job.Confirmed)
            throw new InvalidDataException("This previously received report is no longer accessible. The recording was not sent again.");
        await using var check = OpenOriginal(job.CompatibilityPath, CompatibilityMaxBytes);
        await using var game = job.RecordingPath is null
            ? null
            : OpenOriginal(job.RecordingPath, BetaGameplayMaxBytes);
        // Example: an attempt saved without a recording has GameHash "" and a null game stream, so
        // the second test compares "" with "" and passes. The recording is not hashed at all when
        // the compatibility hash already differs.
        if (await Hash(check, token) != job.CheckHash
            || (game is null ? "" : await Hash(game, token)) != job.GameHash)
            throw new InvalidDataException("The files have changed since this attempt. Nothing was resent.");
        return await PostOriginals(http, store, job, check, game, progress, token);
    }

    /// <summary>
    /// Streams a file as request content in 64 KiB chunks and reports each chunk's byte count
    /// through advanced. Because TryComputeLength returns file.Length, the size is known before
    /// sending.
    /// </summary>
    private sealed class ProgressFileContent(
        FileStream file,
        Action<int> advanced,
        CancellationToken deadline) : HttpContent
    {
        protected override bool TryComputeLength(out long length)
        {
            length = file.Length;
            return true;
        }

        /// <summary>
        /// This overload has no token, so it relies on the deadline captured at construction.
        /// </summary>
        protected override Task SerializeToStreamAsync(
            Stream stream, TransportContext? context) =>
            Copy(stream, deadline);

        protected override Task SerializeToStreamAsync(
            Stream stream,
            TransportContext? context,
            CancellationToken token) =>
            Copy(stream, token);

        /// <summary>
        /// Copies exactly file.Length bytes from the current position, and either the caller's
        /// token or the deadline cancels the copy. A zero-byte read before that count is reached
        /// means the file shrank, and it throws rather than sending a short body. Example: with
        /// 100,000 bytes left, it reads 65,536 and then 34,464.
        /// </summary>
        private async Task Copy(Stream dest, CancellationToken cancel)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancel, deadline);
            var token = linked.Token;
            var buffer = new byte[65536];
            for (var remaining = file.Length; remaining > 0;)
            {
                var read = await file.ReadAsync(
                    buffer.AsMemory(0, (int)Math.Min(remaining, buffer.Length)),
                    token);
                if (read == 0) throw new EndOfStreamException("The original ZIP changed during the send.");
                await dest.WriteAsync(buffer.AsMemory(0, read), token);
                remaining -= read;
                advanced(read);
            }
        }
    }

    /// <summary>
    /// A health check must report the expected service name and live_site true, or nothing is
    /// uploaded. The upload authenticates with the entry's secret and hyphenated id. The reply must
    /// echo the id, the reference, the report path, the status path if present, and exactly the
    /// submitted kinds before the store confirms the entry.
    /// </summary>
    private static async Task<TransferReceipt> PostOriginals(
        HttpClient http,
        DeliveryStore store,
        DeliveryEntry job,
        FileStream check,
        FileStream? game,
        Action<TransferProgress> progress,
        CancellationToken token)
    {
        var origin = ReportTransferClient.BetaOrigin;
        using (var healthRequest = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(origin, "recorder-beta/health/")))
        using (var health = await ReportTransferClient.RequestAsync(
            http, healthRequest, token, 30))
        {
            if (health.RootElement.GetProperty("service").GetString()
                    != "garnorel-recorder-beta"
                || health.RootElement.GetProperty("live_site").ValueKind
                    != JsonValueKind.True)
                throw new InvalidDataException(
                    "The expected Recorder service is unavailable. Nothing was uploaded.");
        }
        using var reqUpload = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(origin, "recorder-beta/deliveries/"));
        reqUpload.Headers.Authorization = new("RecorderDelivery", job.Secret);
        reqUpload.Headers.Add("X-Recorder-Delivery", job.Id.ToString("D"));
        using var body = new MultipartFormDataContent
        {
            { new StringContent("recorder-public-beta-2"), "consent_version" },
            { new StringContent("yes"), "team_review" }
        };
        // Counters shared by the closures below. A last of -1 forces the first call to report.
        long total = (game?.Length ?? 0) + check.Length, sent = 0, last = -1;
        void Progress()
        {
            // Reports only on the first call, at completion, or once at least 262,144 bytes have
            // passed since the last report. Example: starting from last = 0 with 65,536-byte
            // chunks, the fourth chunk reaches 262,144, reports, and sets last to 262,144.
            if (last >= 0 && sent != total && sent - last < 262144) return;
            last = sent;
            progress(new(sent == total
                ? "Files sent. Waiting for confirmation…"
                : "Sending your files to GarnoRel…", null, sent, total));
        }
        void Add(FileStream f, string name)
        {
            var c = new ProgressFileContent(f, n =>
            {
                // The checked addition throws on overflow instead of wrapping the running total.
                sent = checked(sent + n);
                Progress();
            }, token)
            {
                Headers = { ContentType = new("application/zip") }
            };
            body.Add(c, "files", name);
        }
        // Reports 0 of total before any content is serialized.
        Progress();
        if (game is not null) Add(game, "recording.zip");
        Add(check, "compatibility.zip");
        reqUpload.Content = body;
        using var doc = await ReportTransferClient.RequestAsync(
            http, reqUpload, token, 180);
        var result = doc.RootElement;
        var id = job.Id.ToString("D");
        var reportPath = "/recorder-beta/results/" + id + "/";
        if (result.GetProperty("id").GetString() != id
            || result.GetProperty("reference").GetString() != job.Reference
            || result.GetProperty("report_path").GetString() != reportPath
            || (result.TryGetProperty("status_path", out var status)
                && status.GetString()
                    != "/recorder-beta/v1/deliveries/" + id + "/report/"))
            throw new InvalidDataException("The receipt does not match this delivery.");
        // The kinds are sorted ordinally before the comparison, so their order in the reply does
        // not matter, but any duplicate, extra or missing kind fails. Example:
        // ["gameplay","compatibility"] sorts to the expected pair when a recording was sent.
        if (!result.GetProperty("kinds")
                .EnumerateArray()
                .Select(e => e.GetString())
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToArray()
                .SequenceEqual(game is null
                    ? new[] { "compatibility" }
                    : new[] { "compatibility", "gameplay" }))
            throw new InvalidDataException("The receipt did not confirm the submitted files. Check this attempt again.");
        // Expiry is optional. When "expires_at" is present it is parsed by
        // PrivateReportClient.Expiry, and a time already past throws before the entry is
        // confirmed.
        DateTimeOffset? expires = result.TryGetProperty("expires_at", out _)
            ? PrivateReportClient.Expiry(result)
            : null;
        if (expires is { } value && value <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("The report has expired.");
        return store.Confirm(job, expires).AsReceipt();
    }

    /// <summary>
    /// Requires a configured origin. It uses a handler with no redirects, cookies or proxy, and an
    /// infinite client timeout, because the deadlines come from the linked tokens. allowReview
    /// defaults to false, so beta sends stop at Consent unless the caller passes true.
    /// </summary>
    internal static async Task<TransferReceipt> SendAsync(string? recording, string compatibility,
        Action<TransferProgress> progress, CancellationToken token, bool allowReview = false)
    {
        var origin = ReportTransferClient.Origin ??
            throw new InvalidOperationException("The local intake preview is unavailable.");
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        return await SendCoreAsync(origin, http, recording, compatibility, progress, token, allowReview);
    }

    internal static Task<TransferReceipt> SendCoreAsync(Uri origin, HttpClient http,
        string? recording, string compatibility, Action<TransferProgress> progress, CancellationToken token,
        bool allowReview = false)
    {
        return BuildInfo.PublicBeta && origin == ReportTransferClient.BetaOrigin
            ? SendBetaCoreAsync(
                http,
                DeliveryStore.ForCurrentUser(),
                recording,
                compatibility,
                progress,
                token,
                allowReview)
            : SendLocalCoreAsync(origin, http, recording, compatibility, progress, token, allowReview);
    }

    /// <summary>
    /// Accepts only origins that LoopbackOrigin recognizes, and the health check must name the lab
    /// service with live_site false. This path never calls Consent, and its recording cap is 256
    /// MiB. The receipt must carry the cached id, a reference derived from it, and the matching
    /// report path.
    /// </summary>
    private static async Task<TransferReceipt> SendLocalCoreAsync(Uri origin, HttpClient http,
        string? recording, string compatibility, Action<TransferProgress> progress, CancellationToken token,
        bool allowReview)
    {
        if (ReportTransferClient.LoopbackOrigin(origin.AbsoluteUri) is null)
            throw new InvalidOperationException("Only the local intake preview is enabled.");
        using var deadlineSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadlineSource.CancelAfter(TimeSpan.FromMinutes(5));
        token = deadlineSource.Token;
        using (var healthRequest = new HttpRequestMessage(HttpMethod.Get,
            new Uri(origin, "recorder-lab/health/")))
        using (var health = await ReportTransferClient.RequestAsync(http, healthRequest, token, 30))
        {
            // GetBoolean throws if live_site is not a JSON boolean.
            if (health.RootElement.GetProperty("service").GetString() != "garnorel-recorder-intake-lab"
                || health.RootElement.GetProperty("live_site").GetBoolean())
                throw new InvalidDataException("This address is not the isolated Recorder preview.");
        }
        await using var check = Open(compatibility, CompatibilityMaxBytes);
        await using var game = recording is null ? null : Open(recording, 256L * 1024 * 1024);
        var checkHash = Convert.ToHexString(await SHA256.HashDataAsync(check, token));
        check.Position = 0;
        var gameHash = game is null ? "" : Convert.ToHexString(await SHA256.HashDataAsync(game, token));
        if (game is not null) game.Position = 0;
        // The secret is 32 random bytes in unpadded base64url: 44 base64 characters, with the
        // single '=' trimmed, leaves 43. The key appends allowReview as "True" or "False".
        var job = Jobs.GetOrAdd(origin.AbsoluteUri + checkHash + gameHash + allowReview,
            _ => (Guid.NewGuid(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_')));
        progress(new("Sending your recording and compatibility result to GarnoRel…"));
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(origin, "api/recorder/v1/deliveries/"));
        request.Headers.Authorization = new("RecorderDelivery", job.Secret);
        request.Headers.Add("X-Recorder-Delivery", job.Id.ToString("D"));
        using var body = new MultipartFormDataContent
        {
            { new StringContent("recorder-intake-1"), "consent_version" }
        };
        // StreamContent reads from the stream's current position, which is why both streams were
        // rewound after hashing.
        static void Add(Stream file, string name, MultipartFormDataContent body)
        {
            var content = new StreamContent(file, 65536);
            content.Headers.ContentType = new("application/zip");
            body.Add(content, "files", name);
        }
        if (game is not null) Add(game, "recording.zip", body);
        Add(check, "compatibility.zip", body);
        request.Content = body;
        using var doc = await ReportTransferClient.RequestAsync(http, request, token, 180);
        var root = doc.RootElement;
        var id = root.GetProperty("id").GetString() ?? "";
        var reference = root.GetProperty("reference").GetString() ?? "";
        var reportPath = "/recorder-lab/results/";
        if (id != job.Id.ToString("D")
            || reference != "MELNERIX-" + job.Id.ToString("N")[..12].ToUpperInvariant()
            || root.GetProperty("report_path").GetString() != reportPath + id + "/")
            throw new InvalidDataException("The local preview returned an invalid receipt.");
        var kinds = root.GetProperty("kinds").EnumerateArray().Select(e => e.GetString()).ToArray();
        // Unlike the beta path, extra or duplicate kinds are accepted here as long as the required
        // ones are present.
        if (!kinds.Contains("compatibility") || (game is not null && !kinds.Contains("gameplay")))
            throw new InvalidDataException("The preview did not acknowledge both results. Retry from Recorder.");
        // The secret travels in the URI fragment of the returned report link.
        return new(id, reference, new Uri(origin, reportPath + id + "/#" + job.Secret));
    }

    /// <summary>
    /// Opens for asynchronous reading with FileShare.Read and a 64 KiB buffer. It returns the
    /// stream only when the length is between 1 and maximum inclusive; otherwise it disposes the
    /// handle before throwing, so a rejected file is not left open.
    /// </summary>
    private static FileStream Open(string path, long maximum)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        if (stream.Length is > 0 and var length && length <= maximum) return stream;
        stream.Dispose();
        throw new InvalidDataException("The Recorder ZIP exceeds the upload size limit or is empty.");
    }
}
