/*
 * Recovers interrupted recordings and sends one compatibility report to a local lab through a
 * browser approval. RecoverAsync walks the session folders, trims unfinished CSVs with RepairCsv
 * and ParseLine, rewrites the manifest from the surviving rows, and then exports each folder.
 * SendAsync builds a locked-down HttpClient and hands it to SendCoreAsync, which checks the ZIP,
 * registers its hash, waits while the user approves in the browser, and then uploads the file.
 * RequestAsync and ReadBoundedAsync cap every response and report body so that a large or
 * never-ending stream cannot grow memory without limit.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarnoRel.Recorder.Core
{
    /// <summary>
    /// Duration limits for a recording: whole minutes from 1 to 60, kept as seconds.
    /// </summary>
    internal static class RecordingDuration
    {
        internal const int DefaultSeconds = 600;
        internal const int MinimumMinutes = 1;
        internal const int MaximumMinutes = 60;

        /// <summary>
        /// Maps minutes to seconds after a range check, so the result is always 60 to 3600; for
        /// example, 10 minutes gives 600, the same as DefaultSeconds.
        /// </summary>
        internal static int Seconds(int minutes)
        {
            if (minutes < MinimumMinutes || minutes > MaximumMinutes)
            {
                throw new ArgumentOutOfRangeException(nameof(minutes), "Choose 1 to 60 minutes.");
            }
            return checked(minutes * 60);
        }

        /// <summary>
        /// Accepts only whole minutes inside the range: 120 passes, but 90 fails because 90 % 60 is
        /// 30. NaN and infinity are rejected before any of the comparisons.
        /// </summary>
        internal static bool IsValidSeconds(double seconds)
        {
            return double.IsFinite(seconds) && seconds >= 60d && seconds <= 3600d && seconds % 60d == 0d;
        }

        internal static void ValidateSeconds(double seconds)
        {
            if (!IsValidSeconds(seconds))
            {
                throw new ArgumentOutOfRangeException(nameof(seconds), "The requested interval must be 1 to 60 whole minutes.");
            }
        }
    }

    /// <summary>
    /// Brings sessions that were never exported back to a state that can be exported.
    /// </summary>
    public static class Recovery
    {
        /// <summary>
        /// Saves every recording under dataRoot/sessions that has no exported.json yet, and returns
        /// how many were saved. One that never finished is first cut back to its complete rows
        /// inside the requested duration, and its manifest takes its end, duration and counts from
        /// those rows.
        /// </summary>
        internal static async Task<int> RecoverAsync(string dataRoot, string destination)
        {
            // With no sessions folder there is nothing to recover, so the count is zero.
            string sessions = Path.Combine(dataRoot, "sessions");
            if (!Directory.Exists(sessions))
            {
                return 0;
            }

            int recovered = 0;
            foreach (string directory in Directory.GetDirectories(sessions))
            {
                string manifestPath = Path.Combine(directory, "session.json");
                // A folder without session.json was left before the writer committed anything.
                if (File.Exists(Path.Combine(directory, "exported.json")) || !File.Exists(manifestPath))
                {
                    continue;
                }

                // Recording timing and the requested duration both come from the manifest, so the
                // repair below depends on it deserializing fully.
                SessionManifest manifest = JsonSerializer.Deserialize<SessionManifest>(await File.ReadAllTextAsync(manifestPath), RecorderJson.Options);
                // FinishAsync replaces the crash_recovery reason, so a finished recording whose
                // export failed keeps its manifest and is only exported.
                if (manifest.EndReason == "crash_recovery")
                {
                    ClockMetadata timing = manifest.Timing;
                    double limit = manifest.RequestedDurationSeconds;
                    // The frames file keys its rows on a different timestamp column than the
                    // sensors and events files do.
                    var frames = RepairCsv(Path.Combine(directory, "frames.csv"), "CPUStartQPC", timing, limit);
                    var sensors = RepairCsv(Path.Combine(directory, "sensors.csv"), "timestamp_qpc", timing, limit);
                    var events = RepairCsv(Path.Combine(directory, "events.csv"), "timestamp_qpc", timing, limit);
                    // The end is the latest kept timestamp across all three files. Each file
                    // reports RecordingStartQpc when it is missing or keeps no rows, so the end
                    // never falls before the start. Event rows move the end but are not counted in
                    // the manifest.
                    long end = Math.Max(frames.LastQpc, Math.Max(sensors.LastQpc, events.LastQpc));
                    timing.RecordingEndQpc = end;
                    manifest.EndedUtc = timing.Utc(end);
                    manifest.DurationSeconds = timing.Elapsed(end);
                    manifest.FrameCount = frames.Rows;
                    manifest.SensorSampleCount = sensors.Rows;
                    // The manifest is rewritten before the export, so a crash during the export
                    // still leaves repaired counts on disk.
                    SessionWriter.WriteJsonAtomic(manifestPath, manifest);
                }

                await SessionWriter.ExportAsync(directory, manifest, destination);
                // Only folders that reach the export are counted; skipped folders add nothing.
                recovered++;
            }
            return recovered;
        }

        /// <summary>
        /// Streams a CSV into a ".repair" sibling and keeps only the rows that are intact and
        /// inside the recording window. It returns the kept row count and the largest kept
        /// timestamp.
        /// </summary>
        private static (long Rows, long LastQpc) RepairCsv(string path, string timeColumn, ClockMetadata timing, double requestedSeconds)
        {
            if (!File.Exists(path))
            {
                // A missing file counts as zero rows, and its last timestamp is the recording
                // start.
                return (0L, timing.RecordingStartQpc);
            }

            string repairedPath = path + ".repair";
            long rows = 0L;
            long lastQpc = timing.RecordingStartQpc;

            using (var reader = new StreamReader(path))
            using (var writer = new StreamWriter(repairedPath, false, new UTF8Encoding(false)))
            {
                string header = reader.ReadLine();
                if (header == null)
                {
                    // An empty file has no header to find the time column by, so the repair stops
                    // here rather than guess.
                    throw new InvalidDataException("Missing CSV header.");
                }
                // The header is copied unchanged so the repaired file keeps the same column
                // layout.
                writer.WriteLine(header);

                string[] columns = ParseLine(header);
                int timeIndex = Array.IndexOf(columns, timeColumn);
                if (timeIndex < 0)
                {
                    throw new InvalidDataException("Missing QPC timestamp.");
                }

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = ParseLine(line);
                    // A row is kept only if its field count matches the header, its timestamp is
                    // plain digits (NumberStyles.None rejects signs and spaces), it is not before
                    // the start, and its elapsed time does not exceed the requested seconds. A
                    // torn last line or an unclosed quote fails the count check and is dropped.
                    if (fields.Length == columns.Length
                        && long.TryParse(fields[timeIndex], NumberStyles.None, CultureInfo.InvariantCulture, out long qpc)
                        && qpc >= timing.RecordingStartQpc
                        && !(timing.Elapsed(qpc) > requestedSeconds))
                    {
                        writer.WriteLine(line);
                        rows++;
                        // Rows may arrive out of order, so the maximum is tracked rather than the
                        // last row's value.
                        lastQpc = Math.Max(lastQpc, qpc);
                    }
                }
            }

            // The untouched original is kept once as ".interrupted". On a later run the first copy
            // is left in place and not overwritten.
            if (!File.Exists(path + ".interrupted"))
            {
                File.Copy(path, path + ".interrupted", false);
            }
            // The repaired file replaces the original only after both streams have been closed by
            // the using blocks.
            File.Move(repairedPath, path, true);
            return (rows, lastQpc);
        }

        /// <summary>
        /// Splits one CSV line on commas outside quotes, with a doubled quote inside quotes read as
        /// one literal quote. For example, a,"b,""c""" gives two fields: a and b,"c".
        /// </summary>
        internal static string[] ParseLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (ch == ',' && !quoted)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            if (quoted)
            {
                // An unclosed quote returns an empty array, which never matches a header's field
                // count, so the caller drops the line.
                return Array.Empty<string>();
            }

            // The last field is added after the loop, so an empty line gives one empty field and a
            // trailing comma gives an empty last field.
            fields.Add(current.ToString());
            return fields.ToArray();
        }
    }

    internal sealed record TransferReceipt(string Id, string Reference, Uri ReportUri, DateTimeOffset? ExpiresAt = null)
    {
        /// <summary>
        /// Displaying a receipt shows only its reference.
        /// </summary>
        public override string ToString()
        {
            return Reference;
        }
    }

    internal sealed record TransferProgress(string Message, string Code = null, long? BytesSent = null, long? TotalBytes = null);

    internal sealed class ReportTransferClient
    {
        internal static readonly Uri BetaOrigin = new Uri("https://garnorel.com/");

        /// <summary>
        /// Chooses the intake server. Public beta builds use the fixed beta origin. Otherwise the
        /// lab environment switch takes an origin from the environment, which must pass
        /// LoopbackOrigin or the result is null. Without the switch, only versions that contain
        /// "intake-lab" get the fixed local port, and all others get null, which disables sending.
        /// </summary>
        internal static Uri Origin
        {
            get
            {
                if (BuildInfo.PublicBeta)
                {
                    return BetaOrigin;
                }
                if (Environment.GetEnvironmentVariable("GARNOREL_RECORDER_INTAKE_LAB") == "1")
                {
                    return LoopbackOrigin(Environment.GetEnvironmentVariable("GARNOREL_RECORDER_INTAKE_ORIGIN"));
                }
                if (!BuildInfo.Version.Contains("intake-lab", StringComparison.Ordinal))
                {
                    return null;
                }
                return new Uri("http://127.0.0.1:8046/");
            }
        }

        /// <summary>
        /// Accepts only a bare http loopback root, with no user info, path, query or fragment;
        /// anything else returns null.
        /// </summary>
        internal static Uri LoopbackOrigin(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                || uri.Scheme != "http"
                || !uri.IsLoopback
                || !string.IsNullOrEmpty(uri.UserInfo)
                || uri.AbsolutePath != "/"
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                return null;
            }
            return uri;
        }

        internal static void OpenBrowser(Uri uri)
        {
            // UseShellExecute hands the address to the operating system's default handler instead
            // of starting it as a program.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        internal static async Task<TransferReceipt> SendAsync(string path, Action<TransferProgress> progress, CancellationToken cancellation)
        {
            Uri origin = Origin ?? throw new InvalidOperationException("Recorder intake is disabled. This preview only connects to an explicitly configured local lab.");
            // Redirects, cookies and proxies are turned off, so every request goes only to the
            // checked origin.
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
            // The client's own timeout is turned off because SendCoreAsync sets a 10 minute limit
            // for the whole send and RequestAsync sets one for each request.
            using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            return await SendCoreAsync(origin, http, path, progress, uri =>
            {
                OpenBrowser(uri);
                return Task.CompletedTask;
            }, cancellation);
        }

        internal static async Task<TransferReceipt> SendCoreAsync(Uri origin, HttpClient http, string path, Action<TransferProgress> progress, Func<Uri, Task> openBrowser, CancellationToken cancellation)
        {
            // The origin is checked again here because tests and other callers can pass any origin
            // and client.
            if (LoopbackOrigin(origin.AbsoluteUri) == null)
            {
                throw new InvalidOperationException("Only a local Recorder lab origin is enabled in this preview.");
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
            // From here on every wait, including polling, uses the linked token, which the caller
            // or the 10 minute deadline can cancel.
            cancellation = deadline.Token;

            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            long length = file.Length;
            // An empty file, or one over the compatibility maximum, is refused before it is parsed
            // as a ZIP.
            if (length <= 0L || length > SingleClickTransfer.CompatibilityMaxBytes)
            {
                throw new InvalidDataException("Choose a compatibility ZIP no larger than 8 MiB.");
            }

            // The archive is opened with leaveOpen set, so the same file stream can still be
            // hashed and uploaded after the checks.
            using (var zip = new ZipArchive(file, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry entry = null;
                // A valid report holds exactly two entries, README.txt and compatibility.json. The
                // 4194304 limit is 4 MiB.
                if (zip.Entries.Count == 2 && zip.GetEntry("README.txt") != null)
                {
                    entry = zip.GetEntry("compatibility.json");
                }
                if (entry == null || entry.Length > 4194304L)
                {
                    throw new InvalidDataException("This is not a supported compatibility report.");
                }

                using Stream stream = entry.Open();
                using JsonDocument report = JsonDocument.Parse(await ReadBoundedAsync(stream, 4194304, cancellation));
                if (report.RootElement.GetProperty("report_type").GetString() != "garnorel_compatibility")
                {
                    throw new InvalidDataException("Choose a compatibility report, not a gameplay recording.");
                }
            }

            // The position is reset before hashing, after the ZIP reads, and again afterward so
            // the upload starts from byte zero.
            file.Position = 0L;
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation)).ToLowerInvariant();
            file.Position = 0L;

            progress(new TransferProgress("Preparing a one-report browser approval. Your file stays local until you approve."));

            using var create = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "api/recorder/v1/transfers/"))
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new { report_type = "compatibility", sha256 = hash, size = file.Length }),
                    Encoding.UTF8,
                    "application/json")
            };
            using JsonDocument pair = await RequestAsync(http, create, cancellation, 30);
            // A missing string becomes empty, and the checks below then reject it.
            string id = pair.RootElement.GetProperty("transfer_id").GetString() ?? "";
            string secret = pair.RootElement.GetProperty("secret").GetString() ?? "";
            string code = pair.RootElement.GetProperty("code").GetString() ?? "";
            string verificationPath = pair.RootElement.GetProperty("verification_path").GetString() ?? "";

            // The transfer id must be a hyphenated GUID, the secret 43 letters, digits,
            // underscores or hyphens, and the code ten capitals or digits 2 to 9. The verification
            // path must match the expected path for that code exactly, so the browser cannot be
            // sent anywhere else.
            if (!Guid.TryParseExact(id, "D", out _)
                || !Regex.IsMatch(secret, "^[A-Za-z0-9_-]{43}$")
                || !Regex.IsMatch(code, "^[A-Z2-9]{10}$")
                || verificationPath != "/recorder-lab/connect/?code=" + code)
            {
                throw new InvalidDataException("The lab returned an invalid approval response.");
            }

            progress(new TransferProgress("Approve code " + code + " in your browser to share this compatibility report. You can cancel this send.", code));
            await openBrowser(new Uri(origin, verificationPath));

            string root = "api/recorder/v1/transfers/" + id + "/";
            // Polls every two seconds. "submitted" returns the receipt it already holds without
            // uploading, "approved" moves on to the upload, "pending" waits again, and any other
            // state stops the send.
            while (true)
            {
                using HttpRequestMessage poll = Authorized(HttpMethod.Get, new Uri(origin, root + "status/"), secret);
                using JsonDocument state = await RequestAsync(http, poll, cancellation, 30);
                string status = state.RootElement.GetProperty("status").GetString() ?? "";
                if (status == "submitted")
                {
                    return Receipt(origin, state.RootElement.GetProperty("receipt"));
                }
                if (status == "approved")
                {
                    break;
                }
                if (status != "pending")
                {
                    throw new InvalidDataException("The transfer returned an unknown state.");
                }
                await Task.Delay(2000, cancellation);
            }

            progress(new TransferProgress("Sending the approved compatibility report to the local Recorder lab…", code));

            using HttpRequestMessage upload = Authorized(HttpMethod.Post, new Uri(origin, root + "upload/"), secret);
            // The ZIP goes up as one multipart field named "file", streamed from the open handle
            // rather than loaded into memory.
            var form = new MultipartFormDataContent();
            var content = new StreamContent(file, 65536);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(content, "file", "compatibility.zip");
            upload.Content = form;

            using JsonDocument result = await RequestAsync(http, upload, cancellation, 90);
            return Receipt(origin, result.RootElement);
        }

        /// <summary>
        /// Builds a receipt only from a GUID id and a reference of the expected fixed form; the
        /// report address is derived from the origin and that id.
        /// </summary>
        private static TransferReceipt Receipt(Uri origin, JsonElement value)
        {
            string id = value.GetProperty("id").GetString() ?? "";
            string reference = value.GetProperty("reference").GetString() ?? "";
            if (!Guid.TryParseExact(id, "D", out _) || !Regex.IsMatch(reference, "^MELNERIX-[0-9A-F]{12}$"))
            {
                throw new InvalidDataException("The lab returned an invalid receipt.");
            }
            return new TransferReceipt(id, reference, new Uri(origin, "recorder-lab/reports/" + id + "/"));
        }

        /// <summary>
        /// Each call after pairing carries the transfer secret under the custom RecorderTransfer
        /// scheme.
        /// </summary>
        private static HttpRequestMessage Authorized(HttpMethod method, Uri uri, string secret)
        {
            return new HttpRequestMessage(method, uri)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("RecorderTransfer", secret) }
            };
        }

        /// <summary>
        /// Sends one request with its own deadline, linked to the caller's token, and returns the
        /// parsed JSON body.
        /// </summary>
        internal static async Task<JsonDocument> RequestAsync(HttpClient http, HttpRequestMessage request, CancellationToken token, int seconds = 30)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(seconds));

            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A declared length over 64 KiB is refused before the body is read. When no length is
            // declared, the comparison is false and the bounded read enforces the same cap.
            if (response.Content.Headers.ContentLength > 65536L)
            {
                throw new InvalidDataException("The lab response exceeded its limit.");
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            byte[] body = await ReadBoundedAsync(stream, 65536, deadline.Token);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read before the status check, so error replies are capped the same
                // way. The thrown exception carries the status code.
                throw new HttpRequestException($"Report send stopped (HTTP {(int)response.StatusCode}). Your local ZIP is safe; retry from Recorder.", null, response.StatusCode);
            }
            return JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
        }

        /// <summary>
        /// Copies a stream into memory and throws as soon as the total would pass the maximum. A
        /// total of exactly the maximum is allowed: four 16384 byte reads reach 65536 and pass,
        /// while one more byte would throw.
        /// </summary>
        internal static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximum, CancellationToken token)
        {
            using var output = new MemoryStream();
            var buffer = new byte[16384];
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                if (output.Length + read > maximum)
                {
                    throw new InvalidDataException("Report data exceeded its bounded size.");
                }
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }
}
