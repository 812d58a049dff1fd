/*
 * Exercises OwnerFinalStop and DxgiIdentityMetadata. FromCreatedHandle either returns a
 * receipt-less instance or null, and StopOnce runs a caller-supplied native stop delegate at most
 * once and caches the resulting receipt. The tests feed synthetic NativeFinalStop values and clock
 * callbacks, then assert which fields survive success, failure, malformed input and a thrown
 * exception, and how the receipt serializes.
 */
using System.IO;
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class OwnerFinalStopTests
{
    /// <summary>
    /// Builds a successful stop receipt and an adapter identity from fixed inputs in one anonymous
    /// object.
    /// </summary>
    internal static object RoundtripFixture()
    {
        var receipt = OwnerFinalStop.FromCreatedHandle(0, 42, "GarnoRel-0123456789abcdef0123456789abcdef", Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222"), 9000, "owner-stop")!
            .StopOnce(_ => new NativeFinalStop(0, 14000, 14001, 0, 2, uint.MaxValue, true, false), () => 14000)!;
        return new { received = true, final_stop = receipt, adapter = DxgiIdentityMetadata.FromDescription(-1, 0x89ABCDEF, 0x10DE, 0x1234, 0, 1, "inventory") };
    }

    internal static void Run(Action<bool, string> assert)
    {
        string name = "GarnoRel-0123456789abcdef0123456789abcdef";
        var owner = Guid.Parse("11111111-1111-1111-1111-111111111111");
        var nonce = Guid.Parse("22222222-2222-2222-2222-222222222222");
        var adapter = DxgiIdentityMetadata.FromDescription(-1, 0x89ABCDEF, 0x10DE, 0x1234, 0, 1, "inventory");
        // A high part of -1 and a low part of 0x89ABCDEF must come out as "ffffffff89abcdef", with
        // 0x10DE and 0x1234 read back as 4318 and 4660.
        assert(adapter.AdapterLuid == "ffffffff89abcdef" && adapter.VendorId == 4318u
            && adapter.DeviceId == 4660u, "dxgi_luid_preserves_signed_high_part_bits_without_name_identity");
        // A nonzero first argument (183 here) must produce no instance at all, so no stop can be
        // issued against it.
        assert(OwnerFinalStop.FromCreatedHandle(183, 42, name, owner, nonce, 100, "owner-stop") is null,
            "final_stop_collision_or_failed_creation_never_acquires_existing_session");
        // Each of a zero handle, the name "NT Kernel Logger" or an empty owner Guid, on its own,
        // must also yield null.
        assert(OwnerFinalStop.FromCreatedHandle(0, 0, name, owner, nonce, 100, "owner-stop") is null
            && OwnerFinalStop.FromCreatedHandle(0, 42, "NT Kernel Logger", owner, nonce, 100, "owner-stop") is null
            && OwnerFinalStop.FromCreatedHandle(0, 42, name, Guid.Empty, nonce, 100, "owner-stop") is null,
            "final_stop_requires_created_handle_and_bound_owner_identity");
        int calls = 0;
        ulong seen = 0;
        // A local factory is used because StopOnce caches per instance, so each later scenario
        // needs a fresh instance.
        OwnerFinalStop final() => OwnerFinalStop.FromCreatedHandle(0, 42, name, owner, nonce, 100, "owner-stop")!;
        var once = final();
        var first = once.StopOnce(handle => { calls++; seen = handle; return new NativeFinalStop(0, 200, 210, 0, 2, uint.MaxValue, true, false); }, () => 200)!;
        // This delegate throws if invoked; the call passing and returning the same object proves
        // the cached receipt is reused and the clock value 220 is ignored.
        var second = once.StopOnce(_ => throw new Exception("must not retry"), () => 220)!;
        assert(calls == 1 && seen == 42 && ReferenceEquals(first, second), "final_stop_handle_only_exactly_once_cached_receipt");
        assert(first.Win32Status == 0 && first.EventsLost == 0 && first.LogBuffersLost == 2
            && first.RealtimeBuffersLost == uint.MaxValue && first.ConsumerDrained
            && !first.OutputClosed, "final_stop_success_preserves_three_unsigned_counters_and_separate_drain_ack");
        assert(first.OwnerInstance == owner.ToString() && first.RequestNonce == nonce.ToString()
            && first.CreationQpc == 100 && first.Operation == "STOP" && first.OwnershipBasis == "created_handle",
            "final_stop_receipt_binds_owner_nonce_creation_operation");
        // For each nonzero status the native counters 9, 8 and 7 and both true flags must be
        // dropped, keeping only the status.
        foreach (uint status in new uint[] { 5, 4201, 234 })
        {
            var failed = final().StopOnce(_ => new NativeFinalStop(status, 200, 210, 9, 8, 7, true, true), () => 200)!;
            assert(failed.Win32Status == status && failed.EventsLost is null
                && failed.LogBuffersLost is null && failed.RealtimeBuffersLost is null
                && !failed.ConsumerDrained && !failed.OutputClosed,
                $"final_stop_failure_discards_stale_statistics_{status}");
        }
        // A null events-lost value with status 0 is expected to blank the status too.
        var nullCounter = final().StopOnce(_ => new NativeFinalStop(0, 200, 210, null, 0, 0, true, true), () => 200)!;
        // Here the second time value (189) is below the first (190), and the receipt must likewise
        // report an unknown status.
        var skew = final().StopOnce(_ => new NativeFinalStop(0, 190, 189, 0, 0, 0, true, true), () => 200)!;
        assert(nullCounter.Win32Status is null && nullCounter.EventsLost is null
            && skew.Win32Status is null && skew.EventsLost is null,
            "final_stop_malformed_success_or_clock_is_unknown");
        // The first delegate throws IOException; StopOnce must still return a receipt, and the
        // second call must not run its delegate, leaving calls at 1.
        calls = 0;
        var boundary = final();
        var thrown = boundary.StopOnce(_ => { calls++; throw new IOException(); }, () => 200)!;
        boundary.StopOnce(handle => { calls++; seen = handle; return new NativeFinalStop(0, 200, 210, 0, 2, uint.MaxValue, true, false); }, () => 220);
        assert(calls == 1 && thrown.Win32Status is null && thrown.EventsLost is null,
            "final_stop_exception_no_retry_or_invented_counter");

        // Serializing with RecorderJson.Options must give snake_case names and keep an events_lost
        // of 0 instead of omitting it.
        var wire = JsonSerializer.SerializeToElement(first, RecorderJson.Options);
        assert(wire.GetProperty("schema").GetString() == "garnorel.recorder.owner-final-stop.v1"
            && wire.GetProperty("events_lost").GetInt64() == 0
            && wire.GetProperty("request_nonce").GetString() == nonce.ToString(),
            "final_stop_wire_contract_snake_case_preserves_zero");
    }
}
