/*
 * Drives SingleClickTransfer, DeliveryStore and PrivateReportClient against an in-memory
 * HttpMessageHandler that counts health, POST and GET requests. The same handler can be switched
 * to lose replies, refuse uploads, return wrong identities or schemas, send oversized bodies or
 * force a status code. RunAsync writes scratch zip files, then runs a fixed sequence of scenarios
 * that share one handler and one store, and reports each outcome through the assert callback under
 * a named case. The order matters: later cases reuse the delivery saved by the
 * lost-acknowledgement send, handler flags are set and reset between cases, and the saved state
 * bytes are read early and corrupted only at the end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GarnoRel.Recorder.Core;

// Exercises the native delivery state without rendering UI.
internal static class DurableDeliveryTests
{
    /// <summary>
    /// GetUtcNow always returns the instant given at construction, so a DeliveryStore built with it
    /// records that time. RunAsync uses it to start a delivery three days in the past and, later,
    /// to put the clock five days ahead.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset utcNow) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => utcNow;
    }

    /// <summary>
    /// Returns true only when the action throws T or a type derived from it, and false when the
    /// action completes normally. Any other exception is not caught and escapes the whole test run.
    /// </summary>
    private static async Task<bool> Reject<T>(Func<Task> action) where T : Exception
    {
        try
        {
            await action();
            return false;
        }
        catch (T)
        {
            return true;
        }
    }

    /// <summary>
    /// Its fields are mutable state that RunAsync reads and toggles between calls. The counters let
    /// an assertion prove which requests were, or were not, sent.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        internal int Posts, Gets, Health;
        internal bool Accepted, LoseReply, RefusePost, WrongReceipt;
        internal HttpStatusCode? StatusOverride;
        internal string? Id, Secret;
        internal bool BadIdentity, Overlong, WrongSchema;
        internal string State = "pending";
        internal DateTimeOffset Expires = DateTimeOffset.UtcNow.AddDays(29);
        /// <summary>
        /// Requires Id to be set, which happens on the first POST. For example, an Id of
        /// 0f8fad5b-d9cb-469f-a165-70867728950e gives the reference SFPS-0F8FAD5BD9CB, the first 12
        /// hex digits upper-cased.
        /// </summary>
        private string Ref => "SFPS-" +
            Guid.Parse(Id!).ToString("N")[..12].ToUpperInvariant();
        private static HttpResponseMessage Json(object v, HttpStatusCode code = HttpStatusCode.OK) =>
            new(code) { Content = JsonContent.Create(v) };
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage req, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Anything other than https to garnorel.com with no query or fragment throws a plain
            // Exception. Because it is not an HttpRequestException, Reject<HttpRequestException>
            // cannot mistake it for a simulated network fault.
            if (req.RequestUri?.Scheme != Uri.UriSchemeHttps
                || req.RequestUri.Host != "garnorel.com"
                || req.RequestUri.Query != string.Empty
                || req.RequestUri.Fragment != string.Empty)
                throw new Exception("Unsafe fixture request target.");
            // Health is a pure probe over the same origin and is not the submitted POST.
            if (req.RequestUri.AbsolutePath == "/recorder-beta/health/")
            {
                Health++;
                return Json(new { service = "garnorel-recorder-beta", live_site = true });
            }
            if (req.Method == HttpMethod.Post)
            {
                Posts++;
                // Single throws if the delivery header is missing or repeated.
                var id = req.Headers.GetValues("X-Recorder-Delivery").Single();
                var secret = req.Headers.Authorization?.Parameter;
                // The first POST fixes the delivery id and secret. Any later POST must send the
                // same pair, so a retry that invents a new identity fails here.
                if (req.Headers.Authorization?.Scheme != "RecorderDelivery"
                    || secret?.Length != 43
                    || Id is not null && (id != Id || Secret != secret))
                    throw new Exception("Transport changed identity.");
                Id = id; Secret = secret;
                // The pattern is also true when ContentLength is null, so both an unknown length
                // and an empty body are refused.
                if (req.Content?.Headers.ContentLength is not > 0)
                    throw new Exception("Unknown payload length.");
                // Drains the whole body before deciding the outcome, so the client's progress
                // reporting sees every byte sent.
                await req.Content.CopyToAsync(Stream.Null, token);
                // RefusePost throws before Accepted is set, which models an upload the server
                // never committed. LoseReply throws after Accepted is set, which models a commit
                // whose reply was lost.
                if (RefusePost)
                    throw new HttpRequestException(
                        "Synthetic transfer interrupted before server commit.");
                Accepted = true;
                if (LoseReply) throw new HttpRequestException("Synthetic response lost.");
                // WrongReceipt drops "gameplay" from kinds, giving a receipt that covers only part
                // of the upload.
                return Json(new
                {
                    id,
                    reference = Ref,
                    report_path = "/recorder-beta/results/" + id + "/",
                    status_path = "/recorder-beta/v1/deliveries/" + id + "/report/",
                    expires_at = Expires,
                    kinds = (WrongReceipt ? new[] { "compatibility" }
                        : ["gameplay", "compatibility"])
                }, HttpStatusCode.Created);
            }
            // Counted before validation, so even a rejected status request raises Gets.
            Gets++;
            // A status read must present the same secret and the path built from the id recorded
            // by the POST.
            if (req.Method != HttpMethod.Get
                || req.Headers.Authorization?.Scheme != "RecorderDelivery"
                || req.Headers.Authorization.Parameter != Secret
                || req.RequestUri.AbsolutePath
                    != "/recorder-beta/v1/deliveries/" + Id + "/report/")
                throw new Exception("Incorrect native status capability.");
            // The override is checked before Accepted and returns a response with no body.
            if (StatusOverride is { } overrideStatus) return new(overrideStatus);
            if (!Accepted) return new(HttpStatusCode.NotFound);
            // 262,145 characters is one more than 262,144 (256 × 1024), so the body is just over
            // that size.
            if (Overlong) return new(HttpStatusCode.OK)
            {
                Content = new StringContent(new string('a', 262_145), System.Text.Encoding.UTF8,
                    "application/json")
            };
            // A report body is only built in the "ready" state; every other state sends report as
            // null.
            object? report = State == "ready" ? new
            {
                title = "A late frame", detail = "Synthetic", game = "Synthetic", map = "Example", fps = 60.5,
                frame_count = 7440, lowFps = 52,
                actions = new[] { "Repeat the scene" },
                action_evidence = new[] { "Same camera" },
                timing = new[] { new { label = "Median", ms = 8.0 } },
                sections = new[]
                {
                    new { title = "Coverage", lines = new[] { "Synthetic evidence" } }
                },
                evidence_truncated = true
            } : null;
            var status = Json(new
            {
                schema = WrongSchema ? "other" : "garnorel.recorder.report.v1",
                id = BadIdentity ? Guid.NewGuid().ToString("D") : Id,
                reference = Ref, state = State,
                expires_at = Expires, team_review = true, report
            });
            // Every JSON status reply carries Retry-After of 20 seconds, which the pending case
            // expects to read back as RetryAfter.
            status.Headers.RetryAfter = new RetryConditionHeaderValue(
                TimeSpan.FromSeconds(20));
            return status;
        }
    }

    internal static async Task RunAsync(Action<bool, string> assert, string root)
    {
        // A unique folder under root keeps separate runs apart; it is not removed afterwards.
        var scratch = Path.Combine(root, "delivery-v4-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        var protectedRoot = Path.Combine(scratch, "protected");
        var game = Path.Combine(scratch, "game.zip"); var check = Path.Combine(scratch, "device.zip");
        // 700,001 + 300,101 = 1,000,102, the TotalBytes and final BytesSent expected by the
        // progress case.
        await File.WriteAllBytesAsync(game, new byte[700_001]);
        await File.WriteAllBytesAsync(check, new byte[300_101]);
        var updates = new List<TransferProgress>();
        var store = new DeliveryStore(protectedRoot);
        var t = CancellationToken.None;

        // With LoseReply set, the first consented send commits on the server while the client sees
        // HttpRequestException.
        using var handler = new Handler { LoseReply = true };
        using var http = new HttpClient(handler);
        Task Send(bool consent) => SingleClickTransfer.SendBetaCoreAsync(http, store, game, check,
            updates.Add, t, consent);

        // Declining consent must throw before any request is made, so all three counters stay at
        // zero.
        assert(await Reject<InvalidOperationException>(() => Send(false))
            && handler.Health + handler.Posts + handler.Gets == 0,
            "delivery_v4_consent_before_requests");
        assert(await Reject<HttpRequestException>(() => Send(true))
            && handler.Posts == 1 && handler.Accepted, "delivery_v4_lost_ack_simulated");
        // A new DeliveryStore over the same folder stands for an application restart.
        var resumed = new DeliveryStore(protectedRoot).Latest()
            ?? throw new Exception("No saved delivery.");
        // Single also checks that exactly one .sfr record was written.
        var stateFile = Directory.GetFiles(protectedRoot, "*.sfr").Single();
        byte[] rawState = await File.ReadAllBytesAsync(stateFile);
        // Searches the raw record as both UTF-8 and UTF-16 text for the secret, and as UTF-8 for
        // the game path.
        assert(!System.Text.Encoding.UTF8.GetString(rawState).Contains(handler.Secret!)
            && !System.Text.Encoding.Unicode.GetString(rawState).Contains(handler.Secret!)
            && !System.Text.Encoding.UTF8.GetString(rawState).Contains(game),
            "delivery_v4_disk_receipt_has_no_plaintext_capability_or_path");
        var reported = updates.Where(p => p.BytesSent is not null).ToArray();
        // OrderBy is a stable sort, so SequenceEqual only holds if the reports were already
        // non-decreasing.
        assert(reported.Length >= 3 && reported[0].BytesSent == 0
            && reported[^1].BytesSent == 1000102 && reported.All(p =>
                p.TotalBytes == 1000102)
            && reported.SequenceEqual(reported.OrderBy(p => p.BytesSent)),
            "delivery_v4_monotonic_actual_payload_bytes");
        // The device file is deleted, yet the entry loaded before the restart has no receipt and
        // reports that it cannot retry.
        File.Delete(check);
        assert(resumed.Receipt is null && !resumed.CanRetry,
            "delivery_v4_uncertain_receipt_survives_restart_without_files");
        // The receipt is recovered with a single GET. Posts stays at 1, and a third store instance
        // then sees the confirmed receipt.
        var receipt = await SingleClickTransfer.ResumeCoreAsync(http,
            new DeliveryStore(protectedRoot), resumed, updates.Add, t, true);
        assert(handler.Posts == 1 && handler.Gets == 1
            && receipt.Id == handler.Id
            && new DeliveryStore(protectedRoot).Latest()?.Receipt?.Id == receipt.Id,
            "delivery_v4_restored_after_lost_ack_without_duplicate_upload");
        assert(!receipt.ToString().Contains(handler.Secret!),
            "delivery_v4_diagnostic_strings_redact_private_link");
        var pendingStatus = await PrivateReportClient.GetAsync(receipt, http, t);
        assert(pendingStatus.State == "pending" && pendingStatus.RetryAfter.TotalSeconds == 20
            && pendingStatus.Report is null, "delivery_v4_honors_pending_and_retry_interval");
        handler.State = "ready";
        var ready = await PrivateReportClient.GetAsync(receipt, http, t);
        assert(ready.Report is { Title: "A late frame", FrameCount: 7440,
                   EvidenceTruncated: true } && ready.Report.Timing[0].Ms == 8
               && ready.Report.Sections[0].Lines.Length == 1,
            "delivery_v4_reads_native_sections_without_browser");
        foreach (var state in new[] { "failed", "compatibility_only" })
        {
            handler.State = state;
            var status = await PrivateReportClient.GetAsync(receipt, http, t);
            assert(status.State == state, $"delivery_v4_handles_{state}");
        }

        // Each fault flag is cleared before the next is set, so one fault never hides the case
        // that follows.
        handler.BadIdentity = true;
        assert(await Reject<InvalidDataException>(
            () => PrivateReportClient.GetAsync(receipt, http, t)),
            "delivery_v4_rejects_wrong_response_identity");
        handler.BadIdentity = false;
        handler.WrongSchema = true;
        assert(await Reject<InvalidDataException>(
            () => PrivateReportClient.GetAsync(receipt, http, t)),
            "delivery_v4_rejects_wrong_schema");
        handler.WrongSchema = false;
        handler.Overlong = true;
        assert(await Reject<InvalidDataException>(
            () => PrivateReportClient.GetAsync(receipt, http, t)),
            "delivery_v4_bounded_private_response");
        handler.Overlong = false;
        // Both 429 and 502 surface as HttpRequestException and never cause a second upload.
        handler.StatusOverride = HttpStatusCode.TooManyRequests;
        assert(await Reject<HttpRequestException>(() => SingleClickTransfer.ResumeCoreAsync(
            http, store, resumed,
            updates.Add, t, true)) && handler.Posts == 1,
            "delivery_v4_rate_limit_never_triggers_new_post");
        handler.StatusOverride = HttpStatusCode.BadGateway;
        assert(await Reject<HttpRequestException>(() => SingleClickTransfer.ResumeCoreAsync(
            http, store, resumed,
            updates.Add, t, true)) && handler.Posts == 1,
            "delivery_v4_server_error_never_triggers_new_post");
        // The same 404 reads as "unavailable" through GetAsync but makes ResumeCoreAsync throw.
        // StatusOverride stays NotFound for the rest of this handler's use.
        handler.StatusOverride = HttpStatusCode.NotFound;
        assert((await PrivateReportClient.GetAsync(receipt, http, t)).State == "unavailable"
            && await Reject<InvalidDataException>(() => SingleClickTransfer.ResumeCoreAsync(
                http, store, resumed,
                updates.Add, t, true)) && handler.Posts == 1,
            "delivery_v4_confirmed_unavailable_never_reposts");
        int statusRequests = handler.Gets;
        // Only the report host changes. An unchanged Gets count shows the request was refused
        // before it was sent, so the secret never left the client.
        assert(await Reject<InvalidDataException>(() => PrivateReportClient.GetAsync(
            receipt with { ReportUri = new Uri("https://example.com/private") }, http, t))
            && handler.Gets == statusRequests,
            "delivery_v4_rejects_cross_origin_before_auth");

        using var cts = new CancellationTokenSource();
        // The token is already cancelled, so resuming must throw OperationCanceledException before
        // any POST.
        cts.Cancel();
        assert(await Reject<OperationCanceledException>(() => SingleClickTransfer.ResumeCoreAsync(
            http, store, resumed, updates.Add, cts.Token, true))
            && handler.Posts == 1, "delivery_v4_cancel_never_posts");

        // Smaller files start a second scenario with its own handler and store.
        await File.WriteAllBytesAsync(check, new byte[123]);
        await File.WriteAllBytesAsync(game, new byte[321]);
        var start = DateTimeOffset.UtcNow.AddDays(-3);
        var fresh = new DeliveryStore(Path.Combine(scratch, "uncertain"),
            clock: new FixedTime(start));
        using var retryHandler = new Handler
        {
            RefusePost = true, Expires = DateTimeOffset.UtcNow.AddDays(30)
        };
        using var retryHttp = new HttpClient(retryHandler);
        // The refused POST leaves the server with nothing Accepted, so this delivery's outcome is
        // uncertain.
        assert(await Reject<HttpRequestException>(() =>
            SingleClickTransfer.SendBetaCoreAsync(retryHttp, fresh, game, check,
                _ => { }, t, true)), "delivery_v4_uncertain_precommit");
        var pending = fresh.Latest()!;
        // Changing the device file must block any replay. A check-only call returns null while
        // Posts stays at 1.
        await File.AppendAllTextAsync(check, "different");
        assert(await SingleClickTransfer.CheckExistingCoreAsync(retryHttp, fresh, pending, t)
            is null && retryHandler.Posts == 1, "delivery_v4_explicit_check_is_get_only");
        assert(await Reject<InvalidDataException>(() =>
            SingleClickTransfer.ResumeCoreAsync(retryHttp, fresh, pending,
                _ => { }, t, true)) && retryHandler.Posts == 1,
            "delivery_v4_changed_files_never_replayed");
        // Writing 123 zero bytes again restores the original content. The retry then posts with
        // the same identity, otherwise the handler's identity check would throw.
        await File.WriteAllBytesAsync(check, new byte[123]);
        retryHandler.RefusePost = false;
        var retried = await SingleClickTransfer.ResumeCoreAsync(retryHttp,
            new DeliveryStore(Path.Combine(scratch, "uncertain")), pending, _ => { }, t, true);
        assert(retryHandler.Posts == 2 && retryHandler.Id == retried.Id,
            "delivery_v4_uncommitted_attempt_replays_original_bytes_same_key");
        var reopened = new DeliveryStore(Path.Combine(scratch, "uncertain"));
        var delayed = reopened.Latest() ?? throw new Exception("Missing confirmed retry.");
        // CreatedAt keeps the fixed clock's start, while ConfirmedAt is written by a store without
        // that clock and lies more than two days later.
        var confirmedAt = delayed.Entry.ConfirmedAt;
        assert(delayed.Entry.CreatedAt == start && confirmedAt > start.AddDays(2)
            && delayed.Receipt?.Id == retried.Id
            && delayed.Receipt.ExpiresAt == retryHandler.Expires
            && (await PrivateReportClient.GetAsync(delayed.Receipt, retryHttp, t)).State == "pending"
            && retryHandler.Posts == 2,
            "delivery_v4_three_day_offline_retry_survives_restart_with_full_server_retention");
        // Confirm runs synchronously inside the lambda, so its exception reaches Reject. The
        // stored 30-day expiry must survive the rejected 33-day one.
        assert(await Reject<InvalidDataException>(() => Task.FromResult(
                reopened.Confirm(delayed.Entry, DateTimeOffset.UtcNow.AddDays(33))))
            && new DeliveryStore(Path.Combine(scratch, "uncertain")).Latest()?.Receipt?.ExpiresAt
                == retryHandler.Expires,
            "delivery_v4_excessive_server_expiry_rejected_without_losing_receipt");
        // An expiry 35 days out is only 30 days past this store's clock, yet it is still refused
        // and ConfirmedAt stays unchanged. The bound comes from the first confirmation, not from
        // the clock.
        var later = new DeliveryStore(Path.Combine(scratch, "uncertain"),
            clock: new FixedTime(DateTimeOffset.UtcNow.AddDays(5)));
        assert(await Reject<InvalidDataException>(() => Task.FromResult(
                later.Confirm(delayed.Entry, DateTimeOffset.UtcNow.AddDays(35))))
            && reopened.Latest()?.Entry.ConfirmedAt == confirmedAt,
            "delivery_v4_later_checks_cannot_extend_initial_confirmation_bound");

        var partialStore = new DeliveryStore(Path.Combine(scratch, "partial"));
        // A receipt without "gameplay" must fail confirmation, and no receipt may be saved.
        using var partialHandler = new Handler { WrongReceipt = true };
        using var partialHttp = new HttpClient(partialHandler);
        assert(await Reject<InvalidDataException>(() =>
                SingleClickTransfer.SendBetaCoreAsync(partialHttp, partialStore, game, check,
                    _ => { }, t, true))
            && partialStore.Latest()?.Receipt is null,
            "delivery_v4_partial_receipt_not_confirmed");
        // A "compatibility_only" status also cannot confirm this entry through the check-only
        // path.
        partialHandler.State = "compatibility_only";
        assert(await Reject<InvalidDataException>(() =>
                SingleClickTransfer.CheckExistingCoreAsync(partialHttp, partialStore,
                    partialStore.Latest()!, t))
            && partialStore.Latest()?.Receipt is null,
            "delivery_v4_status_recovery_rejects_missing_game");
        var oversized = Path.Combine(scratch, "oversize.zip");
        // SetLength creates a file one byte over the limit without writing its content. Posts
        // staying at 2 shows size is checked before any transport.
        using (var oversize = File.Create(oversized))
            oversize.SetLength(SingleClickTransfer.BetaGameplayMaxBytes + 1);
        assert(await Reject<InvalidDataException>(() =>
                SingleClickTransfer.SendBetaCoreAsync(retryHttp, fresh, oversized, check,
                    _ => { }, t, true))
            && retryHandler.Posts == 2,
            "delivery_v4_size_checked_before_transport");

        // Flips one bit in the middle of the copy read earlier. The store must then return nothing
        // while leaving the file in place.
        var corrupted = (byte[])rawState.Clone();
        corrupted[corrupted.Length / 2] ^= 1;
        await File.WriteAllBytesAsync(stateFile, corrupted);
        assert(store.Latest() is null && File.Exists(stateFile),
            "delivery_v4_corrupt_dpapi_record_is_ignored_not_overwritten");
        // An empty .sfr file with a newer write time must not replace the older valid receipt, and
        // it must be left empty.
        var empty = Path.Combine(scratch, "uncertain", new string('0', 64) + ".sfr");
        File.WriteAllBytes(empty, []);
        File.SetLastWriteTimeUtc(empty, DateTime.UtcNow.AddMinutes(1));
        assert(new DeliveryStore(Path.Combine(scratch, "uncertain")).Latest()?.Receipt?.Id
                == retried.Id && new FileInfo(empty).Length == 0,
            "delivery_v4_newer_empty_entry_does_not_hide_older_valid_receipt");
    }
}
