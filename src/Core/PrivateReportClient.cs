/*
 * Fetches the private report named by a transfer receipt and checks each part of the exchange.
 * ValidateHandle checks that the receipt's id, reference and link agree with each other and takes
 * the access key from the link fragment. GetAsync sends that key as the Authorization credential,
 * limits the reply's size and depth, checks that the JSON repeats the receipt's identity, and
 * turns it into a status with a poll delay. ParseReport and the small readers throw
 * InvalidDataException for any field of the wrong kind or over its limit.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarnoRel.Recorder.Core;

internal static class PrivateReportClient
{
    /// <summary>
    /// Redirects, cookies and proxies are off, and the client has no overall timeout, so each
    /// GetAsync call sets its own 20-second limit.
    /// </summary>
    internal static HttpClient NewClient() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false
    }) { Timeout = Timeout.InfiniteTimeSpan };

    internal static void ValidateHandle(TransferReceipt receipt, out Guid id, out string key)
    {
        key = "";
        var uri = receipt.ReportUri;
        // The id must round-trip in lowercase "D" form and be non-empty. The reference must be
        // "SFPS-" plus the first 12 hex digits of the id in upper case: id "a1b2c3d4-e5f6-…" gives
        // "SFPS-A1B2C3D4E5F6". The fragment must be "#" plus exactly 43 letters, digits, '-' or
        // '_'.
        if (!Guid.TryParseExact(receipt.Id, "D", out id) || id.ToString("D") != receipt.Id || id == Guid.Empty ||
            receipt.Reference != "SFPS-" + id.ToString("N")[..12].ToUpperInvariant() ||
            !uri.IsAbsoluteUri || uri.GetLeftPart(UriPartial.Authority) != ReportTransferClient.BetaOrigin.GetLeftPart(UriPartial.Authority) ||
            uri.AbsolutePath != $"/recorder-beta/results/{id:D}/" || uri.Query != "" || uri.UserInfo != "" || uri.Fragment.Length != 44 ||
            !uri.Fragment[1..].All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            throw new InvalidDataException("Invalid private Recorder report link.");
        // The key is the fragment without its leading '#'.
        key = uri.Fragment[1..];
    }

    internal static async Task<PrivateReportStatus> GetAsync(TransferReceipt receipt, HttpClient http, CancellationToken cancellation)
    {
        ValidateHandle(receipt, out var id, out var key);
        // A receipt that has already expired returns without any network call.
        if (receipt.ExpiresAt is { } localExpiry && localExpiry <= DateTimeOffset.UtcNow)
            return new("unavailable", TimeSpan.Zero, localExpiry);
        // The request ends when the caller cancels or after 20 seconds, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        cts.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ReportTransferClient.BetaOrigin, $"recorder-beta/v1/deliveries/{id:D}/report/"));
        request.Headers.Authorization = new("RecorderDelivery", key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ResponseHeadersRead lets the status and headers be checked before the body is read.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        // A 404 means the report is gone, which is reported as a status and not thrown.
        if (response.StatusCode == HttpStatusCode.NotFound) return new("unavailable", TimeSpan.Zero);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Could not check this report (HTTP {(int)response.StatusCode}).", null, response.StatusCode);
        // Content-Length is checked only when the server sends it; the body is then read through
        // ReadBoundedAsync with the same 262,144 limit.
        if (response.Content.Headers.ContentLength is > 262_144 || !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The report response was not valid bounded JSON.");
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        var payload = await ReportTransferClient.ReadBoundedAsync(stream, 262_144, cts.Token).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 12 });
        var v = doc.RootElement;
        // The reply must repeat this receipt's id and reference and have team_review set to the
        // JSON literal true, so a reply for another delivery is rejected.
        if (Str(v, "schema", 80) != "garnorel.recorder.report.v1" || Str(v, "id", 40) != receipt.Id ||
            Str(v, "reference", 32) != receipt.Reference || !v.TryGetProperty("team_review", out var team) || team.ValueKind != JsonValueKind.True)
            throw new InvalidDataException("The response does not match this private delivery.");
        var expiry = Expiry(v);
        if (expiry <= DateTimeOffset.UtcNow) return new("unavailable", TimeSpan.Zero, expiry);
        var state = Str(v, "state", 40);
        // "report" must be present: an object when the state is "ready", and null in every other
        // state.
        if (state is not ("pending" or "ready" or "failed" or "compatibility_only") ||
            !v.TryGetProperty("report", out var report) || (state == "ready" ? report.ValueKind != JsonValueKind.Object : report.ValueKind != JsonValueKind.Null))
            throw new InvalidDataException("Unknown or inconsistent report state.");
        // Retry-After is used as a delta, or as a date minus now, and defaults to 15 s. Only
        // "pending" keeps a delay, clamped to 15–86,400 s: a delta of 5 s becomes 15 s, and a date
        // two days away (172,800 s) becomes 86,400 s.
        var delay = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date?.Subtract(DateTimeOffset.UtcNow) ?? TimeSpan.FromSeconds(15);
        return new(state, state == "pending" ? TimeSpan.FromSeconds(Math.Clamp(delay.TotalSeconds, 15, 86_400)) : TimeSpan.Zero,
            expiry, state == "ready" ? ParseReport(report) : null);
    }

    internal static DateTimeOffset Expiry(JsonElement val)
    {
        var value = Str(val, "expires_at", 64);
        // Because && binds tighter than ||, the value must end in 'Z' or a "+hh:mm"/"-hh:mm"
        // offset, must parse, and must be no more than 32 days ahead.
        if (!value.EndsWith('Z') && !Regex.IsMatch(value, @"[+\-]\d\d:\d\d$") ||
            !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
            date > DateTimeOffset.UtcNow.AddDays(32)) throw new InvalidDataException("Invalid report expiry.");
        return date;
    }

    /// <summary>
    /// "game" may be missing or null. Every timing entry needs a non-null "ms".
    /// "evidence_truncated" counts as false when missing but must be a boolean when present.
    /// </summary>
    private static NativeReport ParseReport(JsonElement v) => new(
        Str(v, "title", 1024), Str(v, "detail", 16_384),
        v.TryGetProperty("game", out var game) && game.ValueKind != JsonValueKind.Null ? Str(v, "game", 1024) : null,
        Num(v, "duration_seconds"), Count(v, "frame_count"), Count(v, "sensor_sample_count"),
        Strings(v, "actions", 128), Strings(v, "action_evidence", 128),
        Array(v, "timing", 64).Select(t => new NativeTiming(Str(t, "label", 1024), Num(t, "ms") is { } ms ? ms : throw Invalid())).ToArray(),
        Array(v, "sections", 64).Select(s => new NativeSection(Str(s, "title", 1024), Strings(s, "lines", 64))).ToArray(),
        v.TryGetProperty("evidence_truncated", out var truncated) && (truncated.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? truncated.ValueKind == JsonValueKind.True : throw Invalid()))
    { Feedback = v.TryGetProperty("player_feedback", out var feedback) ? PlayerFeedbackClient.Parse(feedback) : null };
    private static InvalidDataException Invalid() => new("Invalid or oversized private report field.");
    /// <summary>
    /// The element must be a JSON string no longer than max characters.
    /// </summary>
    private static string Text(JsonElement e, int max) => e.ValueKind == JsonValueKind.String && e.GetString() is { } s && s.Length <= max ? s : throw Invalid();
    private static string Str(JsonElement v, string name, int max) => v.TryGetProperty(name, out var e) ? Text(e, max) : throw Invalid();
    /// <summary>
    /// The property must exist and be an array with at most max elements.
    /// </summary>
    private static JsonElement.ArrayEnumerator Array(JsonElement v, string key, int max) => v.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() <= max ? e.EnumerateArray() : throw Invalid();
    /// <summary>
    /// Each element must be a string of at most 4,096 characters.
    /// </summary>
    private static string[] Strings(JsonElement v, string key, int max) => Array(v, key, max).Select(x => Text(x, 4096)).ToArray();
    private static double? Num(JsonElement v, string key)
    {
        // A missing or null value gives null; any other value must be a finite number of zero or
        // more.
        if (!v.TryGetProperty(key, out var e) || e.ValueKind == JsonValueKind.Null) return null;
        return e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) && double.IsFinite(d) && d >= 0 ? d : throw Invalid();
    }
    private static long? Count(JsonElement v, string key)
    {
        if (!v.TryGetProperty(key, out var e) || e.ValueKind == JsonValueKind.Null) return null;
        // TryGetInt64 rejects fractions and values outside Int64, so 2.5 throws, as does any
        // negative count.
        return e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) && n >= 0 ? n : throw Invalid();
    }
}
