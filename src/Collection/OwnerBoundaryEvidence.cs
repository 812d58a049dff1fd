/*
 * Checks a parsed recorder JSON document and throws InvalidDataException with a short reason at
 * the first rule it breaks. It reads the receipt's QPC bounds, checks each adapter link record
 * against them, then checks the counter query section, and last compares the announcement query
 * with the GPU retention window. Require, Keys and Time carry every check. A missing property or a
 * value of the wrong kind makes the JsonElement accessors throw their own exceptions instead.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace GarnoRel.Recorder.Collection;
internal static class OwnerBoundaryEvidence
{
    private static void Require(bool value, string reason)
    {
        if (!value) throw new InvalidDataException(reason);
    }

    /// <summary>
    /// The object must have exactly these names, no more and no fewer; the list is split on single
    /// spaces, and the hash set treats a repeated JSON name as one.
    /// </summary>
    private static void Keys(JsonElement e, string names)
    {
        Require(
            e.ValueKind == JsonValueKind.Object
                && e.EnumerateObject().Select(x => x.Name).ToHashSet()
                    .SetEquals(names.Split(' ')),
            "Boundary fields");
    }

    /// <summary>
    /// Both bounds are inclusive: with min 100 and max 200, a value of 200 passes and 201 fails.
    /// </summary>
    private static long Time(JsonElement e, string key, long min, long max)
    {
        long value = e.GetProperty(key).GetInt64();
        Require(value >= min && value <= max, "Boundary time");
        return value;
    }

    internal static void Validate(JsonElement root)
    {
        var receipt = root.GetProperty("receipt");
        long creation = receipt.GetProperty("creation_qpc").GetInt64();
        long before = receipt.GetProperty("qpc_before").GetInt64();
        long after = receipt.GetProperty("qpc_after").GetInt64();
        var links = root.GetProperty("gpu_adapter_links");
        Keys(links, "schema role source seen dropped invalid records");
        Require(
            links.GetProperty("schema").GetString() ==
                "garnorel.recorder.adapter-links.v1" &&
                links.GetProperty("role").GetString() ==
                    "submission_context_adapter_only" &&
                links.GetProperty("source").GetString() ==
                    "DxgKrnl/DpiReportAdapter/110/1", "Adapter link contract");
        // Each counter only has to parse as an unsigned 64-bit integer; the values are not used
        // further.
        foreach (string key in new[] { "seen", "dropped", "invalid" })
            links.GetProperty(key).GetUInt64();
        var records = links.GetProperty("records");
        Require(
            records.ValueKind == JsonValueKind.Array && records.GetArrayLength() <= 128,
            "Adapter record bound");
        var tokens = new HashSet<string>();
        foreach (var record in records.EnumerateArray())
        {
            Keys(
                record,
                "adapter_token generation_start_qpc last_event_qpc mapping_qpc end_qpc state adapter_luid");
            // A null token becomes an empty string, which fails the pattern below.
            string token = record.GetProperty("adapter_token").GetString() ?? "";
            // Accepts tokens such as adapter-7, with no leading zero and up to 20 digits; Add
            // returns false on a repeated token, so duplicates fail.
            Require(
                Regex.IsMatch(token, "\\Aadapter-[1-9][0-9]{0,19}\\z") && tokens.Add(token),
                "Adapter token");
            // The times form a chain: creation <= start <= last <= end <= receipt qpc_after, with
            // end optional.
            long start = Time(record, "generation_start_qpc", creation, after);
            long last = Time(record, "last_event_qpc", start, after);
            var end = record.GetProperty("end_qpc");
            if (end.ValueKind != JsonValueKind.Null)
                Time(record, "end_qpc", last, after);
            // A non-string state makes GetString throw; a null state fails the pattern test below.
            string state = record.GetProperty("state").GetString()!;
            Require(
                state is "mapped" or "unmapped" or "uncertain", "Adapter state");
            if (state == "mapped")
            {
                // The mapping time must fall between this record's start and its last event.
                Time(record, "mapping_qpc", start, last);
                // The LUID must be exactly 16 lowercase hex digits.
                string luid = record.GetProperty("adapter_luid").GetString() ?? "";
                Require(
                    Regex.IsMatch(luid, "\\A[0-9a-f]{16}\\z") && luid != "0000000000000000",
                    "Adapter LUID");
            }
            else
            {
                // Both unmapped and uncertain records must leave the mapping time and the LUID
                // null.
                Require(
                    record.GetProperty("mapping_qpc").ValueKind == JsonValueKind.Null &&
                        record.GetProperty("adapter_luid").ValueKind == JsonValueKind.Null,
                    "Uncertain mapping");
            }
        }
        var queries = root.GetProperty("counter_queries");
        Keys(queries, "schema operation ownership_basis scope after_window_announcement before_stop");
        Require(
            queries.GetProperty("schema").GetString() ==
                "garnorel.recorder.counter-queries.v1" &&
                queries.GetProperty("operation").GetString() == "QUERY" &&
                queries.GetProperty("ownership_basis").GetString() == "created_handle" &&
                queries.GetProperty("scope").GetString() ==
                    "session_observation_intervals_not_recording_loss", "QUERY contract");
        var announcementElement = queries.GetProperty("after_window_announcement");
        var stopElement = queries.GetProperty("before_stop");
        foreach (var q in new[] { announcementElement, stopElement })
        {
            if (q.ValueKind == JsonValueKind.Null) continue;
            Keys(
                q,
                "win32_status qpc_before qpc_after events_lost log_buffers_lost realtime_buffers_lost");
            // Query intervals are bounded by the receipt's qpc_before rather than qpc_after, and
            // each interval's end must not precede its start.
            long qb = Time(q, "qpc_before", creation, before);
            Time(q, "qpc_after", qb, before);
            uint status = q.GetProperty("win32_status").GetUInt32();
            foreach (string name in new[] { "events_lost", "log_buffers_lost", "realtime_buffers_lost" })
            {
                // A zero status means the query succeeded and each counter must be a uint; any
                // other status requires all three counters to be null.
                if (status == 0) q.GetProperty(name).GetUInt32();
                else
                    Require(
                        q.GetProperty(name).ValueKind == JsonValueKind.Null,
                        "Failed QUERY stale counter");
            }
        }
        if (announcementElement.ValueKind != JsonValueKind.Null)
        {
            // An announcement query requires a non-null retention window and must start at or
            // after its announcement time.
            var window = root.GetProperty("gpu_retention").GetProperty("window");
            Require(
                window.ValueKind != JsonValueKind.Null &&
                    announcementElement.GetProperty("qpc_before").GetInt64() >=
                        window.GetProperty("announcement_qpc").GetInt64(),
                "QUERY announcement order");
            // The stop query may not start before the announcement query ends: if the announcement
            // query ends at 520, a stop query starting at 520 passes and one starting at 519
            // fails.
            if (stopElement.ValueKind != JsonValueKind.Null)
            {
                long stopStart = stopElement.GetProperty("qpc_before").GetInt64();
                long announcementEnd = announcementElement
                    .GetProperty("qpc_after")
                    .GetInt64();
                Require(stopStart >= announcementEnd, "QUERY intervals overlap");
            }
        }
    }
}
