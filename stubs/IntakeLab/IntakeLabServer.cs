// Stand-in for the GarnoRel local intake lab, a server this machine cannot have. It serves over
// loopback what the Recorder's clients call: the health check and the one-click delivery of
// SingleClickTransfer's local path, and the browser-approved compatibility transfer of
// ReportTransferClient. It checks the capabilities, sizes and hashes those clients send and keeps
// every file it accepts under its folder. It is not the live site and says so in its health reply.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarnoRel.IntakeLab;

public sealed class IntakeLabServer : IDisposable
{
    private const long CompatibilityMax = 8L * 1024 * 1024, RecordingMax = 256L * 1024 * 1024, FormOverhead = 65536;
    private const string Service = "garnorel-recorder-intake-lab";
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    /// <summary>Each delivery id is bound to the key it first arrived with.</summary>
    private readonly ConcurrentDictionary<Guid, string> _deliveries = new();
    private readonly ConcurrentDictionary<Guid, Transfer> _transfers = new();

    /// <summary>A browser-approved transfer: pending, then approved in the browser, then submitted.</summary>
    private sealed record Transfer(string Secret, string Code, string Sha256, long Size)
    {
        internal volatile string Status = "pending";
    }

    private sealed record Part(string? Name, string? FileName, ReadOnlyMemory<byte> Content);

    private sealed class Refused(int status, string message) : Exception(message)
    {
        internal int Status => status;
    }

    public IntakeLabServer(int port, string folder)
    {
        Origin = new Uri($"http://127.0.0.1:{port}/");
        _folder = folder;
        _listener.Prefixes.Add(Origin.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public Uri Origin { get; }

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Closing the listener ends the wait with an exception, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        object body;
        try
        {
            (status, body) = (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                ("GET", "/recorder-lab/health/") => (200, new { service = Service, live_site = false }),
                ("POST", "/api/recorder/v1/deliveries/") => await DeliverAsync(request),
                ("POST", "/api/recorder/v1/transfers/") => await CreateTransferAsync(request),
                ("GET", "/recorder-lab/connect/") => Approve(request.QueryString["code"]),
                (var method, var path) => await TransferStepAsync(request, method, path)
            };
        }
        catch (Refused refused) { (status, body) = (refused.Status, new { error = refused.Message }); }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            (status, body) = (400, new { error = "Malformed request." });
        }
        catch (Exception error) { (status, body) = (500, new { error = error.GetType().Name }); }
        try
        {
            var response = context.Response;
            response.StatusCode = status;
            // Text is the approval page a browser shows; everything else is JSON for the Recorder.
            response.ContentType = body is string ? "text/html; charset=utf-8" : "application/json";
            byte[] bytes = body is string page ? Encoding.UTF8.GetBytes(page) : JsonSerializer.SerializeToUtf8Bytes(body);
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch (Exception error) when (error is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    private async Task<(int, object)> DeliverAsync(HttpListenerRequest request)
    {
        if (request.Headers.GetValues("X-Recorder-Delivery") is not [var header]
            || !Guid.TryParseExact(header, "D", out var id) || id == Guid.Empty)
            throw new Refused(400, "One X-Recorder-Delivery id is required.");
        string secret = Credential(request, "RecorderDelivery");
        // A retry of the same delivery must present the key the first attempt fixed.
        if (_deliveries.GetOrAdd(id, secret) != secret)
            throw new Refused(403, "This delivery belongs to another key.");
        var parts = await ReadFormAsync(request, CompatibilityMax + RecordingMax + FormOverhead);
        if (!parts.Any(p => p.FileName is null && p.Name == "consent_version" && Encoding.UTF8.GetString(p.Content.Span) == "recorder-intake-1"))
            throw new Refused(400, "The intake consent is missing.");
        var files = parts.Where(p => p.FileName is not null).ToArray();
        var kinds = new List<string>();
        foreach (var file in files)
        {
            (string kind, long maximum) = file.FileName switch
            {
                "recording.zip" => ("gameplay", RecordingMax),
                "compatibility.zip" => ("compatibility", CompatibilityMax),
                _ => throw new Refused(400, "Only recording.zip and compatibility.zip are accepted.")
            };
            if (file.Name != "files" || kinds.Contains(kind))
                throw new Refused(400, "Each file is sent once in the files field.");
            if (file.Content.Length == 0 || file.Content.Length > maximum)
                throw new Refused(413, file.FileName + " is empty or over its size limit.");
            kinds.Add(kind);
        }
        if (!kinds.Contains("compatibility"))
            throw new Refused(400, "A compatibility report is required.");
        string directory = Directory.CreateDirectory(Path.Combine(_folder, "deliveries", id.ToString("D"))).FullName;
        // A retry replaces what an earlier attempt of the same delivery left.
        foreach (var file in files)
            await File.WriteAllBytesAsync(Path.Combine(directory, file.FileName!), file.Content);
        return (201, new
        {
            id = id.ToString("D"),
            reference = Reference(id),
            report_path = $"/recorder-lab/results/{id:D}/",
            kinds
        });
    }

    private async Task<(int, object)> CreateTransferAsync(HttpListenerRequest request)
    {
        using var announced = JsonDocument.Parse(await ReadBodyAsync(request, 4096));
        var value = announced.RootElement;
        string sha256 = value.GetProperty("sha256").GetString() ?? "";
        long size = value.GetProperty("size").GetInt64();
        if (value.GetProperty("report_type").GetString() != "compatibility"
            || !Regex.IsMatch(sha256, "^[0-9a-f]{64}$") || size is <= 0 or > CompatibilityMax)
            throw new Refused(400, "Announce one compatibility report with its sha256 and size up to 8 MiB.");
        var id = Guid.NewGuid();
        // The code avoids letters and digits that read alike, within the Recorder's [A-Z2-9] check.
        string code = new(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10));
        string secret = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _transfers[id] = new Transfer(secret, code, sha256, size);
        return (201, new
        {
            transfer_id = id.ToString("D"),
            secret,
            code,
            verification_path = "/recorder-lab/connect/?code=" + code
        });
    }

    /// <summary>The page the Recorder opens in the player's browser; visiting it approves the transfer.</summary>
    private (int, object) Approve(string? code)
    {
        var transfer = _transfers.Values.FirstOrDefault(t => code is not null && t.Code == code);
        if (transfer is null) return (404, "<!doctype html><title>GarnoRel</title><p>This approval code is unknown or has expired.</p>");
        if (transfer.Status == "pending") transfer.Status = "approved";
        return (200, $"<!doctype html><title>GarnoRel</title><p>Code {code} is approved. Return to GarnoRel Recorder to finish sending your compatibility report.</p>");
    }

    private async Task<(int, object)> TransferStepAsync(HttpListenerRequest request, string method, string path)
    {
        var match = Regex.Match(path, "^/api/recorder/v1/transfers/([0-9a-f-]{36})/(status|upload)/$");
        if (!match.Success || !Guid.TryParseExact(match.Groups[1].Value, "D", out var id)
            || !_transfers.TryGetValue(id, out var transfer))
            throw new Refused(404, "Not found.");
        if (Credential(request, "RecorderTransfer") != transfer.Secret)
            throw new Refused(403, "This transfer belongs to another key.");
        if ((method, match.Groups[2].Value) == ("GET", "status"))
            return (200, new { status = transfer.Status, receipt = transfer.Status == "submitted" ? Receipt(id) : null });
        if ((method, match.Groups[2].Value) != ("POST", "upload"))
            throw new Refused(405, "Method not allowed.");
        if (transfer.Status != "approved")
            throw new Refused(409, "This transfer is not waiting for an upload.");
        var files = (await ReadFormAsync(request, CompatibilityMax + FormOverhead)).Where(p => p.FileName is not null).ToArray();
        if (files is not [{ Name: "file" } file])
            throw new Refused(400, "Send the one approved report in the file field.");
        // The upload must be exactly the bytes announced before approval.
        if (file.Content.Length != transfer.Size
            || Convert.ToHexStringLower(SHA256.HashData(file.Content.Span)) != transfer.Sha256)
            throw new Refused(422, "The upload does not match the announced size and sha256.");
        string directory = Directory.CreateDirectory(Path.Combine(_folder, "transfers", id.ToString("D"))).FullName;
        await File.WriteAllBytesAsync(Path.Combine(directory, "compatibility.zip"), file.Content);
        transfer.Status = "submitted";
        return (201, Receipt(id));
    }

    private static object Receipt(Guid id) => new { id = id.ToString("D"), reference = Reference(id) };

    private static string Reference(Guid id) => "MELNERIX-" + id.ToString("N")[..12].ToUpperInvariant();

    /// <summary>The key of an "Authorization: SCHEME KEY" header: 43 URL-safe characters, as the Recorder makes them.</summary>
    private static string Credential(HttpListenerRequest request, string scheme) =>
        AuthenticationHeaderValue.TryParse(request.Headers["Authorization"], out var value)
            && value.Scheme == scheme && value.Parameter is { } key && Regex.IsMatch(key, "^[A-Za-z0-9_-]{43}$")
            ? key : throw new Refused(401, scheme + " authorisation is required.");

    private static async Task<byte[]> ReadBodyAsync(HttpListenerRequest request, long maximum)
    {
        // Both Recorder clients declare their length, so a body without one is refused.
        if (request.ContentLength64 <= 0) throw new Refused(411, "A request length is required.");
        if (request.ContentLength64 > maximum) throw new Refused(413, "The request is over its size limit.");
        var body = new byte[request.ContentLength64];
        await request.InputStream.ReadExactlyAsync(body);
        return body;
    }

    /// <summary>Splits a multipart/form-data body into its parts.</summary>
    private static async Task<List<Part>> ReadFormAsync(HttpListenerRequest request, long maximum)
    {
        var type = MediaTypeHeaderValue.Parse(request.ContentType ?? "");
        string boundary = type.Parameters.FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"') ?? "";
        if (type.MediaType != "multipart/form-data" || boundary.Length == 0)
            throw new Refused(415, "multipart/form-data is required.");
        var body = (await ReadBodyAsync(request, maximum)).AsMemory();
        byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        var parts = new List<Part>();
        // The first delimiter has no line break before it; each later one does.
        int at = body.Span.IndexOf(delimiter.AsSpan(2));
        if (at < 0) throw new Refused(400, "Malformed form.");
        at += delimiter.Length - 2;
        while (!body.Span[at..].StartsWith("--"u8))
        {
            int headersEnd = body.Span[at..].IndexOf("\r\n\r\n"u8);
            int end = headersEnd < 0 ? -1 : body.Span[(at + headersEnd + 4)..].IndexOf(delimiter);
            if (end < 0) throw new Refused(400, "Malformed form.");
            var headers = Encoding.UTF8.GetString(body.Span.Slice(at, headersEnd)).Split("\r\n");
            var disposition = headers.Select(h => h.Split(':', 2)).FirstOrDefault(h => h.Length == 2
                && h[0].Trim().Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase));
            var form = disposition is null ? null : ContentDispositionHeaderValue.Parse(disposition[1].Trim());
            at += headersEnd + 4;
            parts.Add(new(form?.Name?.Trim('"'), (form?.FileNameStar ?? form?.FileName)?.Trim('"'), body.Slice(at, end)));
            at += end + delimiter.Length;
        }
        return parts;
    }
}
