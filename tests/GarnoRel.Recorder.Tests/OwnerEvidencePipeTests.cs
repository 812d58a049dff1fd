/*
 * Drives OwnerEvidencePipe's static frame, parse and shutdown checks with in-memory streams, then
 * checks final frames on instances bound to the current process. Each negative case applies one
 * mutation to a template that otherwise passes, so the exception can only come from that change.
 * Shutdown builds and validates the shutdown template. Final builds a full final frame from a
 * pipe's Owner and Nonce and this process's id, which matches the process given to BindHelper.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarnoRel.Recorder.Collection;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Tests;

// The owner-evidence channel rules that need no Windows peer identity: framing, parsing and the
// validation of the helper's shutdown report and final frame.
public sealed class OwnerEvidencePipeTests
{
    [Fact]
    public async Task FramesCarryALittleEndianLengthOfAtMostOneMiBUnderOneDeadline()
    {
        var stream = new MemoryStream();
        await OwnerEvidencePipe.WriteFrameAsync(stream, "{}"u8.ToArray(), default);
        // The prefix is the body length as 4 little-endian bytes (2, 0, 0, 0), followed by the
        // body bytes unchanged.
        Assert.Equal(new byte[] { 2, 0, 0, 0, (byte)'{', (byte)'}' }, stream.ToArray());
        stream.Position = 0;
        Assert.Equal("{}"u8.ToArray(), await OwnerEvidencePipe.ReadFrameAsync(stream, default));

        stream = new MemoryStream();
        // A body of exactly 1,048,576 bytes is the largest that round-trips; one byte more is
        // refused on write.
        await OwnerEvidencePipe.WriteFrameAsync(stream, new byte[1_048_576], default);
        stream.Position = 0;
        Assert.Equal(1_048_576, (await OwnerEvidencePipe.ReadFrameAsync(stream, default)).Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => OwnerEvidencePipe.WriteFrameAsync(new MemoryStream(), new byte[1_048_577], default));
        // No body follows the oversized prefix, so only a length check made before reading the
        // body gives InvalidDataException rather than EndOfStreamException.
        await Assert.ThrowsAsync<InvalidDataException>(() => OwnerEvidencePipe.ReadFrameAsync(new MemoryStream([1, 0, 16, 0]), default));
        // The prefix announces 5 bytes but only 1 follows, so the read runs out of data.
        await Assert.ThrowsAsync<EndOfStreamException>(() => OwnerEvidencePipe.ReadFrameAsync(new MemoryStream([5, 0, 0, 0, 1]), default));
        // Each read makes progress, yet the 50 ms deadline covers the whole 120 ms prefix.
        using var deadline = new CancellationTokenSource(50);
        // ThrowsAny is used because the cancelled delay inside SlowStream may surface as a
        // subclass of OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => OwnerEvidencePipe.ReadFrameAsync(new SlowStream(), deadline.Token));
    }

    [Fact]
    public void ParseRejectsDuplicateKeysAtAnyDepthAndMalformedJson()
    {
        using (var document = OwnerEvidencePipe.Parse("{\"a\":{\"b\":1}}"u8.ToArray()))
            Assert.Equal(1, document.RootElement.GetProperty("a").GetProperty("b").GetInt32());
        // The texts are a top-level duplicate key, a nested duplicate whose values are identical,
        // truncated JSON and an empty body. Each must give InvalidDataException. Dispose only
        // releases a document if Parse returned one.
        foreach (var text in new[] { "{\"a\":1,\"a\":2}", "{\"a\":{\"b\":1,\"b\":1}}", "{\"a\":", "" })
            Assert.Throws<InvalidDataException>(() => OwnerEvidencePipe.Parse(Encoding.UTF8.GetBytes(text)).Dispose());
    }

    [Fact]
    public void ShutdownReportIsCompleteInStageOrderAndFailedStagesAreReported()
    {
        // The untouched template reports no failure.
        Assert.False(OwnerEvidencePipe.ShutdownHasFailure(Shutdown(_ => { })));
        // A stage that ran and failed, or one never reached, is a valid report of a failure.
        foreach (Action<JsonNode> failed in new Action<JsonNode>[] {
            n => n["stdout_flush_result"] = -1, n => n["stdout_close_result"] = -1, n => n["process_trace_status"] = 5,
            n => { n["output_joined"] = false; n["stdout_flush_result"] = null; n["stdout_close_result"] = null; } })
            Assert.True(OwnerEvidencePipe.ShutdownHasFailure(Shutdown(failed)));
        // Each of these makes the report itself invalid, so validation throws rather than
        // reporting a failure. The cases are: close result missing while output was joined,
        // consumer not joined, output_joined not a boolean, output joined after no final output
        // pass, an extra key, another schema, and a negative trace status. Compare the last failed
        // case, where the flush and close results are null but output_joined is false.
        foreach (Action<JsonNode> broken in new Action<JsonNode>[] {
            n => n["stdout_close_result"] = null, n => n["consumer_joined"] = false, n => n["output_joined"] = "yes",
            n => { n["final_output_pass"] = false; n["output_joined"] = true; }, n => n["extra"] = 0,
            n => n["schema"] = "garnorel.recorder.shutdown.v2", n => n["process_trace_status"] = -1 })
            Assert.Throws<InvalidDataException>(() => Shutdown(broken));
    }

    [Fact]
    public void FinalFrameIsAcceptedOnlyWhenBoundToThisCaptureAndTarget()
    {
        using var process = Process.GetCurrentProcess();
        // 42 is the target process id that Final also puts in the receipt and the candidate; false
        // makes this a capture without window retention.
        using var pipe = new OwnerEvidencePipe(Session, 42, false);
        pipe.BindHelper(process, process.MainModule!.FileName, "not checked here");
        // The untouched frame validates and returns its root, whose receipt is read back.
        Assert.Equal(0, pipe.ValidateFinal(Final(pipe, _ => { })).GetProperty("receipt").GetProperty("events_lost").GetInt64());
        // Each mutation changes one field that ties the frame to this pipe, this process, the
        // session, the receipt or the target. The value 4294967296 for events_lost is 2^32, one
        // past the largest 32-bit unsigned value.
        foreach (Action<JsonNode> mutate in new Action<JsonNode>[] {
            n => n["nonce"] = Guid.NewGuid(), n => n["owner"] = Guid.NewGuid(), n => n["pid"] = 1, n => n["command"] = "hello",
            n => n["session_id"] = "GarnoRel-ffffffffffffffffffffffffffffffff", n => n["receipt"]!["request_nonce"] = Guid.NewGuid().ToString(),
            n => n["receipt"]!["win32_status"] = 5, n => n["receipt"]!["qpc_before"] = 8999, n => n["receipt"]!["operation"] = "QUERY",
            n => n["receipt"]!["events_lost"] = 4294967296, n => n["receipt"] = null,
            n => n["observation"]!["candidates"]![0]!["target_process_id"] = 43,
            n => n["observation"]!["candidates"]![0]!["adapter_luid"] = "0000000000000001",
            n => n["shutdown_evidence"]!["stdout_close_result"] = null })
            Assert.Throws<InvalidDataException>(() => pipe.ValidateFinal(Final(pipe, mutate)));
        // A window-retention capture must receive the helper's retention evidence.
        using var retaining = new OwnerEvidencePipe(Session, 42, true);
        retaining.BindHelper(process, process.MainModule!.FileName, "not checked here");
        Assert.Throws<InvalidDataException>(() => retaining.ValidateFinal(Final(retaining, _ => { })));
    }

    /// <summary>
    /// The session id has the form GarnoRel- followed by 32 lowercase hex digits; the session_id
    /// mutation uses another id of the same shape.
    /// </summary>
    private const string Session = "GarnoRel-0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Parses the template, applies the mutation and validates the result, which throws on an
    /// invalid report. It returns the element so callers can test ShutdownHasFailure on it or embed
    /// it in a final frame.
    /// </summary>
    private static JsonElement Shutdown(Action<JsonNode> mutate)
    {
        var node = JsonNode.Parse("""{"schema":"garnorel.recorder.shutdown.v1","process_trace_status":0,"consumer_joined":true,"final_output_pass":true,"output_joined":true,"stdout_write_error":0,"stdout_flush_result":0,"stdout_close_result":0}""")!;
        mutate(node);
        var element = JsonSerializer.SerializeToElement(node);
        OwnerEvidencePipe.ValidateShutdown(element);
        return element;
    }

    /// <summary>
    /// The receipt comes from OwnerFinalStop with a fixed native stop result and a clock that
    /// always returns 14000, so every field is predictable. The frame is serialized with
    /// RecorderJson.Options, mutated as a node and returned as UTF-8 bytes, the form a frame body
    /// carries.
    /// </summary>
    private static byte[] Final(OwnerEvidencePipe pipe, Action<JsonNode> mutate)
    {
        var receipt = OwnerFinalStop.FromCreatedHandle(0, 42, Session, pipe.Owner, pipe.Nonce, 9000, "owner-stop")
            .StopOnce(_ => new NativeFinalStop(0, 14000, 14001, 0, 2, 3, false, false), () => 14000);
        var node = JsonSerializer.SerializeToNode(new
        {
            schema = "garnorel.recorder.owner-ipc.v1", command = "final", nonce = pipe.Nonce, owner = pipe.Owner, pid = Environment.ProcessId, session_id = Session, receipt,
            observation = new { provenance = "present_submission_context_only", candidates = new[] { new { record_id = 10100, target_process_id = 42, adapter_luid = (string?)null } } },
            shutdown_evidence = Shutdown(_ => { }),
        }, RecorderJson.Options)!;
        mutate(node);
        return Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    /// <summary>
    /// Each read waits 30 ms, honouring the token, and then yields one byte of value 1.
    /// </summary>
    private sealed class SlowStream : MemoryStream
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        { await Task.Delay(30, cancellationToken); buffer.Span[0] = 1; return 1; }
    }
}
