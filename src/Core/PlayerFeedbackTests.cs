/*
 * Drives PlayerFeedbackClient.SaveAsync against a fake HTTP handler that checks the exact request
 * and returns a canned confirmation. The handler's call counter shows whether a request went out:
 * a good draft is sent and confirmed, a reply naming another report is rejected after sending, and
 * invalid or expired drafts are rejected with no extra call.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class PlayerFeedbackTests
{
    internal static async Task RunAsync(Action<bool, string> assert)
    {
        Guid id = Guid.NewGuid();
        // The same 43-character key is placed in the result link fragment and is what Handler
        // expects in the Authorization header.
        string key = new('x', 43);
        var receipt = new TransferReceipt(id.ToString("D"), "SFPS-" + id.ToString("N")[..12].ToUpperInvariant(),
            new Uri($"{ReportTransferClient.BetaOrigin}recorder-beta/results/{id:D}/#{key}"), DateTimeOffset.UtcNow.AddDays(1));
        using var handler = new Handler(id.ToString("D"), key);
        using var client = new HttpClient(handler);
        var draft = new PlayerAnswer("partly", "Synthetic 🎮");
        var saved = await PlayerFeedbackClient.SaveAsync(receipt, draft, client, CancellationToken.None);
        // Record value equality compares the confirmed answer and comment with the draft.
        assert(saved == draft && handler.Calls == 1, "player_feedback_sends_only_choice_comment_with_report_capability");
        // Relies on the overridden ToString, which prints only the type name.
        assert(!draft.ToString().Contains("Synthetic"), "player_feedback_text_redacted_from_diagnostics");
        handler.WrongId = true;
        bool rejected = false;
        try { await PlayerFeedbackClient.SaveAsync(receipt, draft, client, CancellationToken.None); }
        catch (InvalidDataException) { rejected = true; }
        // Calls reaching 2 shows this draft was sent, so the rejection came from checking the
        // reply.
        assert(rejected && handler.Calls == 2, "player_feedback_rejects_unrelated_receipt_reply");
        // The unset answer passes Parse but must still be refused by SaveAsync, as must an unknown
        // choice and a 501-character comment.
        foreach (PlayerAnswer invalid in new[] { new PlayerAnswer(null, ""), new PlayerAnswer("other", ""),
            new PlayerAnswer("no", new string('x', 501)) })
        {
            rejected = false;
            try { await PlayerFeedbackClient.SaveAsync(receipt, invalid, client, CancellationToken.None); }
            catch (ArgumentException) { rejected = true; }
            // Calls staying at 2 proves none of these drafts reached the handler.
            assert(rejected && handler.Calls == 2, $"player_feedback_invalid_draft_not_sent_{invalid.Answer ?? "unset"}");
        }
        // A receipt that expired a day ago must fail with NotFound before sending, again leaving
        // Calls at 2.
        var expired = receipt with { ExpiresAt = DateTimeOffset.UtcNow.AddDays(-1) };
        rejected = false;
        try { await PlayerFeedbackClient.SaveAsync(expired, draft, client, CancellationToken.None); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { rejected = true; }
        assert(rejected && handler.Calls == 2, "player_feedback_expired_draft_never_sent");
    }

    /// <summary>
    /// Any mismatch in method, URL, authorization, content type or body throws a plain Exception,
    /// which RunAsync does not catch, so the whole run fails.
    /// </summary>
    private sealed class Handler(string id, string key) : HttpMessageHandler
    {
        internal int Calls;
        internal bool WrongId;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancel)
        {
            Calls++;
            if (request.Method != HttpMethod.Post
                || request.RequestUri?.ToString() != $"{ReportTransferClient.BetaOrigin}recorder-beta/v1/deliveries/{id}/feedback/"
                || request.Headers.Authorization is not { Scheme: "RecorderDelivery", Parameter: var parameter }
                || parameter != key || request.Content?.Headers.ContentType?.MediaType != "application/json")
                throw new Exception("Incorrect feedback request.");
            // The body length must be declared up front and equal the number of bytes actually
            // read.
            if (request.Content.Headers.ContentLength is not > 0 || request.Content.Headers.ContentLength
                != (await request.Content.ReadAsByteArrayAsync(cancel)).Length)
                throw new Exception("Feedback JSON must declare its UTF-8 byte length before transport.");
            var body = await request.Content.ReadFromJsonAsync<Dictionary<string, string?>>(cancel);
            // Only the two expected keys and values are accepted, including the non-ASCII comment.
            if (body?.Count != 2 || body["answer"] != "partly"
                || body["comment"] != "Synthetic 🎮")
                throw new Exception("Unexpected feedback payload.");
            // JsonContent sets the application/json type that SaveAsync requires; WrongId swaps in
            // a fresh Guid so the echoed id no longer matches.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new
                {
                    schema = "garnorel.recorder.feedback.v1",
                    id = WrongId ? Guid.NewGuid().ToString("D") : id,
                    feedback = new { answer = "partly", comment = "Synthetic 🎮" }
                })
            };
        }
    }
}
