/*
 * Sends a player's yes, partly or no answer and optional comment for a delivered report, then
 * accepts the result only if the server echoes the same report id and the same feedback. Parse is
 * shared between reading a reply and validating an answer, while SaveAsync adds stricter rules
 * before anything is sent: the report must not have expired, an answer must be chosen, and the
 * comment is capped at 500 characters.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

/// <param name="Answer">yes, partly or no.</param>
/// <param name="Comment">Up to 500 characters.</param>
internal sealed record PlayerAnswer(string? Answer, string Comment)
{
    /// <summary>
    /// Overriding the record's generated ToString keeps the comment text out of any log or
    /// diagnostic that prints the object.
    /// </summary>
    public override string ToString() => "PlayerAnswer";
}

internal static class PlayerFeedbackClient
{
    internal static bool IsChoice(string? answer) => answer is "yes" or "partly" or "no";

    internal static PlayerAnswer? Parse(JsonElement value)
    {
        // Both properties must be present, the comment must be a JSON string of at most 500
        // characters, and any other shape yields null.
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("answer", out JsonElement answer)
            || !value.TryGetProperty("comment", out JsonElement comment)
            || comment.ValueKind != JsonValueKind.String
            || comment.GetString() is not { } text || text.Length > 500)
            return null;
        // A null answer is accepted only with an empty comment, giving the unset answer; a null
        // answer with text, or a string outside the three choices, gives null.
        return answer.ValueKind == JsonValueKind.Null && text.Length == 0 ? new(null, "")
            : answer.ValueKind == JsonValueKind.String && IsChoice(answer.GetString())
                ? new(answer.GetString(), text) : null;
    }

    internal static async Task<PlayerAnswer> SaveAsync(TransferReceipt receipt, PlayerAnswer input,
        HttpClient http, CancellationToken cancel)
    {
        PrivateReportClient.ValidateHandle(receipt, out Guid id, out string key);
        // Expiry is checked locally before any request is built, and it is reported with a
        // NotFound status.
        if (receipt.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new HttpRequestException("Report expired.", null, HttpStatusCode.NotFound);
        // Unlike Parse, saving refuses a null answer, so the unset answer can never be posted.
        if (!IsChoice(input.Answer) || input.Comment.Length > 500)
            throw new ArgumentException("Invalid feedback.");
        using var req = new HttpRequestMessage(HttpMethod.Post,
            new Uri(ReportTransferClient.BetaOrigin, $"recorder-beta/v1/deliveries/{id:D}/feedback/"));
        req.Headers.Authorization = new AuthenticationHeaderValue("RecorderDelivery", key);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Serializing to a byte array gives the content a known length, so Content-Length is set
        // before sending.
        req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string?>
        {
            ["answer"] = input.Answer, ["comment"] = input.Comment
        }));
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        // The 15-second limit is linked to the caller's token, so whichever fires first cancels
        // the send and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var reply = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (reply.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("Feedback was not confirmed.", null, reply.StatusCode);
        // A missing Content-Length passes this check; the bounded read below still caps the body
        // at 8,192 bytes.
        if (reply.Content.Headers.ContentLength > 8_192
            || reply.Content.Headers.ContentType?.MediaType != "application/json")
            throw new InvalidDataException("Unexpected feedback response.");
        await using Stream stream = await reply.Content.ReadAsStreamAsync(timeout.Token);
        using JsonDocument response = JsonDocument.Parse(await ReportTransferClient.ReadBoundedAsync(
            stream, 8_192, timeout.Token), new JsonDocumentOptions { MaxDepth = 6 });
        JsonElement value = response.RootElement;
        // The server's comment is expected with line endings normalized and outer whitespace
        // trimmed, so "a\r\nb " is confirmed as "a\nb".
        if (value.GetProperty("schema").GetString() != "garnorel.recorder.feedback.v1"
            || value.GetProperty("id").GetString() != receipt.Id
            || Parse(value.GetProperty("feedback")) is not { } confirmed
            || confirmed.Answer != input.Answer
            || confirmed.Comment != input.Comment.Replace("\r\n", "\n").Replace('\r', '\n').Trim())
            throw new InvalidDataException("Unconfirmed feedback.");
        // The server's confirmed copy is returned, which can differ from the input comment by that
        // normalization.
        return confirmed;
    }
}
