using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace GarnoRel.Recorder.Collection;

/// <summary>
/// The recorder's end of the private channel to the owner-lab capture helper. Only the bound helper
/// process, running the pinned image, may arm it; it then carries the one window announcement, one
/// stop request and the helper's final counters, which are accepted only when bound to this
/// capture.
/// </summary>
internal sealed class OwnerEvidencePipe : IDisposable
{
    private const string Schema = "garnorel.recorder.owner-ipc.v1";
    private const int MaximumFrame = 1_048_576;
    private readonly string _session;
    private readonly int _targetPid;
    private readonly bool _windowRetention, _adapterEvidence;
    private readonly NamedPipeServerStream _server;
    private readonly object _gate = new();
    private Process? _helper;
    private string? _imagePath, _imageSha256;
    private volatile bool _authenticated;
    private bool _windowAnnounced;
    private Task? _stop;

    internal Guid Nonce { get; } = Guid.NewGuid();
    internal Guid Owner { get; } = Guid.NewGuid();
    internal string PipeName => "GarnoRel-Evidence-" + Nonce.ToString("N");
    internal string? VerifiedImageSha256 { get; private set; }

    internal IReadOnlyDictionary<string, string> EnvironmentValues => new Dictionary<string, string>
    {
        ["GARNOREL_EVIDENCE_NONCE"] = Nonce.ToString("N"),
        ["GARNOREL_EVIDENCE_OWNER"] = Owner.ToString("N"),
        ["GARNOREL_EVIDENCE_PARENT_PID"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
    };

    internal OwnerEvidencePipe(string sessionName, int targetPid, bool gpuWindowRetention, bool adapterEvidence = false)
    {
        _session = sessionName;
        _targetPid = targetPid;
        _windowRetention = gpuWindowRetention;
        _adapterEvidence = adapterEvidence;
        // The pipe exists before the helper starts, so the helper never finds the name free.
        // CurrentUserOnly gives it an ACL holding only the current user's SID; a single, first
        // instance keeps any other process from owning the name or taking a second connection.
        _server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance);
    }

    internal void BindHelper(Process process, string imagePath, string sha256)
    {
        _helper = process;
        _imagePath = Path.GetFullPath(imagePath);
        _imageSha256 = sha256;
    }

    internal async Task AuthenticateAsync(CancellationToken token = default)
    {
        var helper = _helper ?? throw new InvalidOperationException("No helper is bound to the owner pipe.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A helper that never connects or never says hello must not hold up preparation.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await _server.WaitForConnectionAsync(deadline.Token);
            // The kernel names the connected process; knowing the pipe name is not enough.
            if (!GetNamedPipeClientProcessId(_server.SafePipeHandle, out var peer) || peer != (uint)helper.Id)
                throw new InvalidDataException("The owner pipe peer is not the bound helper.");
            var image = helper.MainModule?.FileName;
            if (image is null || !Path.GetFullPath(image).Equals(_imagePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The owner pipe peer runs another image.");
            string digest;
            using (var file = File.OpenRead(image))
                digest = Convert.ToHexString(await SHA256.HashDataAsync(file, deadline.Token)).ToLowerInvariant();
            if (!digest.Equals(_imageSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The owner pipe peer image failed integrity verification.");
            using (var hello = Parse(await ReadFrameAsync(_server, deadline.Token)))
                Checked(() => Bound(hello.RootElement, "hello"));
            VerifiedImageSha256 = digest;
            await Send("arm", deadline.Token);
            _authenticated = true;
        }
        // Only the deadline ran out: the helper never completed the handshake, which is a failure,
        // not a cancellation by the player.
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The capture helper did not complete the owner pipe handshake within 10 seconds.");
        }
    }

    internal async Task AnnounceWindowAsync(long start, long plannedEnd, long frequency, CancellationToken token = default)
    {
        lock (_gate)
        {
            // The helper retains GPU points around a single announced window.
            if (!_authenticated || _windowAnnounced || _stop is not null) throw new InvalidOperationException("Window announcement is one-shot, after arming and before stop.");
            _windowAnnounced = true;
        }
        await WriteFrameAsync(_server, JsonSerializer.SerializeToUtf8Bytes(new { schema = Schema, command = "window", nonce = Nonce, start_qpc = start, planned_end_qpc = plannedEnd, frequency }), token);
    }

    internal async Task RequestStopAsync(CancellationToken token = default)
    {
        Task stop;
        lock (_gate)
        {
            if (!_authenticated) throw new InvalidOperationException("The owner pipe is not armed.");
            // Every caller awaits the one stop frame, so repeated requests never send a second.
            stop = _stop ??= Send("stop", token);
        }
        await stop.WaitAsync(token);
    }

    internal async Task<JsonElement> ReadFinalAsync(CancellationToken token, int seconds = 30)
    {
        if (!_authenticated) throw new InvalidOperationException("The owner pipe is not armed.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(seconds));
        return ValidateFinal(await ReadFrameAsync(_server, deadline.Token));
    }

    /// <summary>
    /// Ties the receipt in the saved evidence (owner_instance, request_nonce) to the verified helper.
    /// </summary>
    internal object ExportBinding() => new
    {
        schema = "garnorel.recorder.owner-binding.v1",
        transport = "current_user_named_pipe",
        peer_identity = "kernel_client_process_id_and_image_sha256",
        helper_pid = _helper?.Id,
        helper_sha256 = VerifiedImageSha256,
        target_pid = _targetPid,
        session_id = _session,
        owner = Owner,
        nonce = Nonce,
        gpu_window_retention = _windowRetention,
        adapter_evidence = _adapterEvidence,
    };

    internal JsonElement ValidateFinal(byte[] frame)
    {
        using var document = Parse(frame);
        var root = document.RootElement;
        Checked(() =>
        {
            Bound(root, "final");
            var receipt = root.GetProperty("receipt");
            Require(receipt.GetProperty("schema").GetString() == "garnorel.recorder.owner-final-stop.v1"
                && receipt.GetProperty("session_name").GetString() == _session
                && MatchesGuid(receipt.GetProperty("owner_instance"), Owner) && MatchesGuid(receipt.GetProperty("request_nonce"), Nonce)
                && receipt.GetProperty("operation").GetString() == "STOP"
                && receipt.GetProperty("ownership_basis").GetString() == "created_handle"
                && Regex.IsMatch(receipt.GetProperty("source_id").GetString() ?? "", @"\A[a-zA-Z0-9_.:/-]{1,128}\z", RegexOptions.CultureInvariant),
                "The final receipt is not bound to this capture.");
            long created = receipt.GetProperty("creation_qpc").GetInt64(), before = receipt.GetProperty("qpc_before").GetInt64();
            Require(created > 0 && before >= created && receipt.GetProperty("qpc_after").GetInt64() >= before, "The final receipt clock runs backwards.");
            // As OwnerFinalStop writes it: counters and acknowledgements exist only beside a zero
            // status, so a failed or unknown stop carrying them is stale.
            var status = receipt.GetProperty("win32_status");
            var stopped = status.ValueKind != JsonValueKind.Null && status.GetUInt32() == 0;
            foreach (var name in new[] { "events_lost", "log_buffers_lost", "realtime_buffers_lost" })
                if (stopped) receipt.GetProperty(name).GetUInt32();
                else Require(receipt.GetProperty(name).ValueKind == JsonValueKind.Null, "The final receipt carries stale counters.");
            Require(stopped || !(receipt.GetProperty("consumer_drained").GetBoolean() | receipt.GetProperty("output_closed").GetBoolean()),
                "The final receipt carries stale acknowledgements.");
            if (root.TryGetProperty("observation", out var observation))
                foreach (var candidate in observation.GetProperty("candidates").EnumerateArray())
                    // Adapter identity comes from the recorder's own DXGI inventory, never from the
                    // helper.
                    Require(candidate.GetProperty("target_process_id").GetInt32() == _targetPid
                        && (!candidate.TryGetProperty("adapter_luid", out var luid) || luid.ValueKind == JsonValueKind.Null),
                        "The final observation is not bound to the target.");
            if (root.TryGetProperty("shutdown_evidence", out var shutdown)) ValidateShutdown(shutdown);
            if (_windowRetention || root.TryGetProperty("gpu_retention", out _))
            {
                var context = root.GetProperty("gpu_context_evidence");
                GpuRetentionEvidence.Validate(root.GetProperty("gpu_retention"), context.GetProperty("points"), context.GetProperty("overflow").GetUInt64(), created, before);
            }
            if (_adapterEvidence || root.TryGetProperty("gpu_adapter_links", out _)) OwnerBoundaryEvidence.Validate(root);
        });
        return root.Clone();
    }

    internal static JsonDocument Parse(byte[] bytes)
    {
        // With duplicate keys, this check and a later reader could each see a different value.
        try { return JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowDuplicateProperties = false }); }
        catch (JsonException exception) { throw new InvalidDataException("The owner frame is not valid JSON.", exception); }
    }

    /// <summary>
    /// One token bounds prefix and body together, so a peer that trickles bytes cannot stretch its
    /// deadline.
    /// </summary>
    internal static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        // Checked before the body buffer exists, so a hostile prefix allocates nothing.
        if (length > MaximumFrame) throw new InvalidDataException("The owner frame exceeds 1 MiB.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return body;
    }

    internal static async Task WriteFrameAsync(Stream stream, byte[] bytes, CancellationToken token)
    {
        if (bytes.Length > MaximumFrame) throw new InvalidDataException("The owner frame exceeds 1 MiB.");
        var frame = new byte[4 + bytes.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)bytes.Length);
        bytes.CopyTo(frame, 4);
        // One write keeps prefix and body together on the pipe.
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// The shutdown.v1 report of the helper's stages. Throws InvalidDataException when it is
    /// incomplete or out of order; a stage that ran and failed is valid and shows in
    /// ShutdownHasFailure.
    /// </summary>
    internal static void ValidateShutdown(JsonElement shutdown) => Checked(() =>
    {
        Require(shutdown.ValueKind == JsonValueKind.Object
            && shutdown.EnumerateObject().Select(p => p.Name).ToHashSet().SetEquals("schema process_trace_status consumer_joined final_output_pass output_joined stdout_write_error stdout_flush_result stdout_close_result".Split(' '))
            && shutdown.GetProperty("schema").GetString() == "garnorel.recorder.shutdown.v1", "Shutdown contract");
        shutdown.GetProperty("process_trace_status").GetUInt32();
        shutdown.GetProperty("stdout_write_error").GetInt32();
        bool consumer = shutdown.GetProperty("consumer_joined").GetBoolean(), pass = shutdown.GetProperty("final_output_pass").GetBoolean(), output = shutdown.GetProperty("output_joined").GetBoolean();
        // The final output pass follows the consumer join, and the output join follows that pass.
        Require((consumer || !pass) && (pass || !output), "Shutdown stage order");
        foreach (var name in new[] { "stdout_flush_result", "stdout_close_result" })
            // stdout is flushed and closed once the output writer has joined, so a result exists
            // exactly then.
            if (output) shutdown.GetProperty(name).GetInt32();
            else Require(shutdown.GetProperty(name).ValueKind == JsonValueKind.Null, "Shutdown stage order");
    });

    internal static bool ShutdownHasFailure(JsonElement shutdown) =>
        shutdown.GetProperty("process_trace_status").GetUInt32() != 0 || shutdown.GetProperty("stdout_write_error").GetInt32() != 0
        || new[] { "consumer_joined", "final_output_pass", "output_joined" }.Any(name => !shutdown.GetProperty(name).GetBoolean())
        || new[] { "stdout_flush_result", "stdout_close_result" }.Any(name => shutdown.GetProperty(name) is not { ValueKind: JsonValueKind.Number } result || result.GetInt32() != 0);

    public void Dispose() => _server.Dispose();

    private Task Send(string command, CancellationToken token) =>
        WriteFrameAsync(_server, JsonSerializer.SerializeToUtf8Bytes(new { schema = Schema, command, nonce = Nonce }), token);

    private void Bound(JsonElement frame, string command) =>
        Require(frame.GetProperty("schema").GetString() == Schema && frame.GetProperty("command").GetString() == command
            && MatchesGuid(frame.GetProperty("nonce"), Nonce) && MatchesGuid(frame.GetProperty("owner"), Owner)
            && frame.GetProperty("pid").GetInt32() == _helper?.Id && frame.GetProperty("session_id").GetString() == _session,
            "The owner frame is not bound to this capture.");

    private static bool MatchesGuid(JsonElement value, Guid expected) => Guid.TryParse(value.GetString(), out var parsed) && parsed == expected;

    private static void Require(bool condition, string reason)
    {
        if (!condition) throw new InvalidDataException(reason);
    }

    /// <summary>
    /// A missing or mistyped field surfaces from System.Text.Json as one of these; callers see every
    /// contract breach as InvalidDataException.
    /// </summary>
    private static void Checked(Action validate)
    {
        try { validate(); }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException or OverflowException)
        { throw new InvalidDataException("The owner frame breaks its contract.", exception); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
