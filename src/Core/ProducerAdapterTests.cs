/*
 * Self-checks for the recorder's producer side, reporting each outcome through a caller-supplied
 * assert callback that takes a pass flag and a label. RunAsync covers four areas: shutdown-record
 * validation, DXGI adapter inventory against an in-memory fake, owner IPC framing limits, and a
 * full hello, arm, stop and final exchange over a real local named pipe in which the current
 * process plays the helper. The fakes inject handles, failures and slow reads, so release counts
 * and exception types can be checked exactly. The last step writes the successful final message,
 * the exported binding and the two-adapter inventory to a JSON file under the given root.
 */
namespace GarnoRel.Recorder.Core;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;
using GarnoRel.Recorder.Collection;

internal static class ProducerAdapterTests
{
    internal static async Task RunAsync(Action<bool, string> assert, string root)
    {
        GpuRetentionTests.Run(assert);
        // The baseline record has every stdout result at zero and every join flag true; later
        // steps change one field and restore it, so each check starts from this state.
        var shutdown = new Dictionary<string, object?> { ["schema"] = "garnorel.recorder.shutdown.v1", ["process_trace_status"] = 0, ["consumer_joined"] = true, ["final_output_pass"] = true, ["output_joined"] = true, ["stdout_write_error"] = 0, ["stdout_flush_result"] = 0, ["stdout_close_result"] = 0 }; ValidateShutdown(ref shutdown);
        assert(true, "shutdown_v2_observed_success_contract");
        // A result of -1 still passes validation, but the serialized record must then report a
        // failure; the field is reset to 0 before the next iteration.
        foreach (string field in new[] { "stdout_flush_result", "stdout_close_result" }) { shutdown[field] = -1; ValidateShutdown(ref shutdown); assert(OwnerEvidencePipe.ShutdownHasFailure(JsonSerializer.SerializeToElement(shutdown)), "shutdown_v2_preserves_failure_" + field); shutdown[field] = 0; }
        // A null close result must throw InvalidDataException; reaching assert(false) means
        // validation accepted it.
        shutdown["stdout_close_result"] = null; try { ValidateShutdown(ref shutdown); assert(false, "shutdown_v2_partial_close_rejected"); } catch (InvalidDataException) { assert(true, "shutdown_v2_partial_close_rejected"); }
        // The close result is restored first, so consumer_joined being false is the only cause of
        // the rejection.
        shutdown["stdout_close_result"] = 0; shutdown["consumer_joined"] = false; try { ValidateShutdown(ref shutdown); assert(false, "shutdown_v2_close_before_join_rejected"); } catch (InvalidDataException) { assert(true, "shutdown_v2_close_before_join_rejected"); }

        assert(DxgiInventoryProducer.LayoutSupported, "dxgi_native_desc1_x64_layout_312_luid_offset_296");
        var dxgi = new FakeDxgi();
        var inventory = DxgiInventoryProducer.Read(dxgi);
        // The fake returns LuidHigh -1 and LuidLow equal to the handle, and the first handle is
        // index 0 + 10 = 10, giving ffffffff0000000a. Three releases are the factory plus two
        // adapters.
        assert(inventory.State == "observed_inventory" && inventory.Adapters.Length == 2 && dxgi.Released.Count == 3
               && inventory.Adapters[0].Identity.AdapterLuid == "ffffffff0000000a",
            "dxgi_mock_enumeration_preserves_luid_and_releases_every_interface");
        // FailDescription 0 makes the first Describe fail; the two expected releases are the
        // factory and the one adapter enumerated so far.
        dxgi = new FakeDxgi { FailDescription = 0 }; var failed = DxgiInventoryProducer.Read(dxgi);
        assert(failed.State == "partial_or_failed" && failed.Adapters.Length == 0 && dxgi.Released.Count == 2, "dxgi_description_failure_not_empty_success_releases_interfaces");
        // With 65 adapters the inventory keeps 64, yet 66 releases are expected: the factory plus
        // all 65 enumerated adapters.
        dxgi = new FakeDxgi { Count = 65 }; var overflow = DxgiInventoryProducer.Read(dxgi);
        assert(overflow.State == "capacity_exceeded" && overflow.Adapters.Length == 64 && dxgi.Released.Count == 66, "dxgi_inventory_capacity_explicit_and_no_handle_leak");

        try { using var _ = OwnerEvidencePipe.Parse(Encoding.UTF8.GetBytes("{\"a\":1,\"a\":2}")); assert(false, "duplicate IPC JSON accepted"); }
        catch (InvalidDataException) { assert(true, "owner_ipc_rejects_duplicate_json"); }
        // 1_048_577 is one byte over 1,048,576. The stream holds only the four-byte prefix, so the
        // rejection must come from the length value itself, not from reading a body.
        var oversized = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(oversized, 1_048_577);
        try { await OwnerEvidencePipe.ReadFrameAsync(new MemoryStream(oversized), default); assert(false, "oversized frame accepted"); }
        catch (InvalidDataException) { assert(true, "owner_ipc_rejects_length_before_allocation"); }
        // The prefix announces 5 bytes but only one follows, so the read must end in
        // EndOfStreamException.
        try { await OwnerEvidencePipe.ReadFrameAsync(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 }), default); assert(false, "partial frame accepted"); }
        catch (EndOfStreamException) { assert(true, "owner_ipc_rejects_truncated_frame"); }
        using var timeout = new CancellationTokenSource(50);
        // Each SlowPrefix read takes 30 ms and yields one byte, so the 50 ms token fires during
        // the second read; the test passes only if the deadline spans the whole frame rather than
        // restarting after each byte.
        try { await OwnerEvidencePipe.ReadFrameAsync(new SlowPrefix(), timeout.Token); assert(false, "slow prefix ignored deadline"); }
        catch (OperationCanceledException) { assert(true, "owner_ipc_partial_progress_does_not_reset_total_cancellation"); }
        using var process = Process.GetCurrentProcess();
        var image = process.MainModule!.FileName;
        // Lowercase hex SHA-256 of the running executable, later compared with the digest the pipe
        // reports as verified.
        var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(image))).ToLowerInvariant();
        var session = "GarnoRel-0123456789abcdef0123456789abcdef";
        JsonElement successful = default;
        object? binding = null;
        // success runs first, so successful and binding are filled before the artifact is written;
        // each later scenario alters one value of the exchange.
        foreach (var scenario in new[] { "success", "wrong_nonce", "stale_counter", "wrong_target", "fake_luid" })
        {
            // A fresh pipe per scenario; 42 matches the target_process_id of valid candidates and
            // the value passed to the receipt.
            using var pipe = new OwnerEvidencePipe(session, 42, false);
            pipe.BindHelper(process, image, digest);
            using var client = new NamedPipeClientStream(".", pipe.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            using var deadline = new CancellationTokenSource(5000);
            // Authentication is started before the client connects so the server side is already
            // waiting; it is awaited only after the hello frame is written.
            var authenticate = pipe.AuthenticateAsync(deadline.Token);
            await client.ConnectAsync(2000, deadline.Token);
            var hello = new { schema = "garnorel.recorder.owner-ipc.v1", command = "hello", nonce = scenario == "wrong_nonce" ? Guid.NewGuid() : pipe.Nonce, owner = pipe.Owner, pid = Environment.ProcessId, session_id = session };
            await OwnerEvidencePipe.WriteFrameAsync(client, JsonSerializer.SerializeToUtf8Bytes(hello), deadline.Token);
            if (scenario == "wrong_nonce")
            {
                // No arm frame follows a rejected hello, so the loop moves to the next scenario.
                try { await authenticate; assert(false, "wrong nonce accepted"); } catch (InvalidDataException) { assert(true, "owner_ipc_wrong_nonce_never_arms"); }
                continue;
            }
            await authenticate;
            var observedArm = await OwnerEvidencePipe.ReadFrameAsync(client, deadline.Token);
            // The comparison is on exact text, so property order and spacing of the arm command
            // are fixed.
            assert(Encoding.UTF8.GetString(observedArm) == "{\"schema\":\"garnorel.recorder.owner-ipc.v1\",\"command\":\"arm\",\"nonce\":\"" + pipe.Nonce + "\"}", "owner_ipc_native_command_encoding_" + scenario);
            // Stop is requested twice before the client reads a single stop frame.
            await pipe.RequestStopAsync(deadline.Token);
            await pipe.RequestStopAsync(deadline.Token);
            var observedStop = await OwnerEvidencePipe.ReadFrameAsync(client, deadline.Token);
            using (var command = OwnerEvidencePipe.Parse(observedStop)) assert(command.RootElement.GetProperty("command").GetString() == "stop", "owner_ipc_stop_command_" + scenario);
            // The receipt comes from a fixed native stop result and a clock value of 14000;
            // stale_counter then changes only Win32Status to 5.
            var receipt = OwnerFinalStop.FromCreatedHandle(0, 42, session, pipe.Owner, pipe.Nonce, 9000, "owner-stop").StopOnce(_ => new NativeFinalStop(0, 14000, 14001, 0, 2, 3, false, false), () => 14000);
            if (scenario == "stale_counter") receipt = receipt with { Win32Status = 5 };
            var final = new { schema = "garnorel.recorder.owner-ipc.v1", command = "final", nonce = pipe.Nonce, owner = pipe.Owner, pid = Environment.ProcessId, session_id = session, receipt, observation = new { provenance = "present_submission_context_only", status = "unknown", decision_shape_token = 0, flag0_mask = 0, candidates = new[] { new { record_id = 10100, target_process_id = scenario == "wrong_target" ? 43 : 42, native_context_handle = "0x1", device_context_id = "context-1", native_adapter_id = "adapter-1", adapter_luid = scenario == "fake_luid" ? "0000000000000001" : null } } } };
            // As with authentication, the read is started before the client writes, so the frame
            // has a waiting reader.
            var receiving = pipe.ReadFinalAsync(deadline.Token, 15);
            await OwnerEvidencePipe.WriteFrameAsync(client, JsonSerializer.SerializeToUtf8Bytes(final, RecorderJson.Options), deadline.Token);
            if (scenario == "success")
            {
                successful = await receiving;
                binding = pipe.ExportBinding();
                // Success also requires the image digest recorded by the pipe to equal the hash
                // computed above.
                assert(successful.GetProperty("receipt").GetProperty("events_lost").GetInt64() == 0 && pipe.VerifiedImageSha256 == digest,
                    "owner_ipc_kernel_peer_pid_nonce_image_binding_and_final_receipt_roundtrip");
            }
            else
            {
                try { await receiving; assert(false, "invalid final accepted"); } catch (InvalidDataException) { assert(true, "owner_ipc_rejects_" + scenario); }
            }
        }
        // The inventory written here is the first two-adapter read, not the failure or overflow
        // cases.
        SessionWriter.WriteJsonAtomic(Path.Combine(root, "producer-wire.synthetic.json"),
            new { closed_loop = true, pid = 0, target_pid = 0, authenticity = "real private local pipe with same-process synthetic helper", exact_first_context = successful, private_binding = binding, inventory });
    }

    /// <summary>
    /// Serializing the dictionary lets the validator see the same JSON shape as a real record, with
    /// null entries becoming JSON null.
    /// </summary>
    private static void ValidateShutdown(ref Dictionary<string, object?> value) => OwnerEvidencePipe.ValidateShutdown(JsonSerializer.SerializeToElement(value));
    private sealed class FakeDxgi : IDxgiInventoryApi
    {
        /// <summary>
        /// The default FailDescription of -1 never equals the call counter, so every Describe
        /// succeeds unless a test sets it.
        /// </summary>
        internal int Count = 2, Described, FailDescription = -1;
        internal readonly List<nint> Released = [];
        public int Create(out nint factory) { factory = 1; return 0; }
        /// <summary>
        /// Handles are index + 10; once index reaches Count, NotFound is returned and the adapter
        /// is 0.
        /// </summary>
        public int Enumerate(nint factory, uint index, out nint adapter)
        { adapter = index < Count ? (nint)(index + 10) : 0; return index < Count ? 0 : DxgiInventoryProducer.NotFound; }
        public int Describe(nint adapter, out DxgiInventoryProducer.Description description)
        {
            description = new() { LuidHigh = -1, LuidLow = (uint)adapter.ToInt64(), VendorId = 0x10DE, DeviceId = 0x1234, Name = "not exported" };
            // The counter is compared before it is incremented, so FailDescription 0 fails the
            // first call; the description is filled even on failure.
            return Described++ == FailDescription ? unchecked((int)0x80004005) : 0;
        }
        /// <summary>
        /// Each released handle is recorded so the tests can count releases.
        /// </summary>
        public void Release(nint instance) => Released.Add(instance);
    }
    private sealed class SlowPrefix : MemoryStream
    {
        /// <summary>
        /// Each call waits 30 ms while honouring the token, then writes one byte of value 1 and
        /// reports one byte read.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        { await Task.Delay(30, cancellationToken); buffer.Span[0] = 1; return 1; }
    }
}

/// <summary>
/// Bundles delegates for device preparation, candidate listing, elevation, liveness and running a
/// session, plus optional startup readings, hardware and sample time.
/// </summary>
internal sealed record RecorderTestEnvironment(
    Func<Task<DeviceSnapshot>> Prepare,
    Func<IReadOnlyList<TargetProcess>> Candidates,
    Func<bool> Elevated,
    Func<TargetProcess, bool> Alive,
    Func<TargetProcess, int, CancellationToken, Task> RunSession,
    IReadOnlyList<SensorReading>? StartupReadings = null,
    IReadOnlyList<HardwareDescriptor>? StartupHardware = null,
    DateTimeOffset? StartupSampleTime = null);
