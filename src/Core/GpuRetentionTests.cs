/*
 * Self-test for GpuRetentionEvidence.Validate that reports each result through the supplied assert
 * callback. One well-formed retention document must pass. Single-field mutations of it must each
 * be rejected. A planned end past the shown bounds is accepted, and a nonzero overflow count with
 * no recorded drops must fail with InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class GpuRetentionTests
{
    internal static void Run(Action<bool, string> assert)
    {
        // The matching point set holds one in-window frame at qpc 10100, the same value the
        // documents give as in_window first and last.
        var points = JsonDocument.Parse("[{\"qpc\":10100,\"retention_phase\":\"in_window\"}]");
        void validate(JsonNode n, ulong overflow = 0)
        {
            // Every call passes the fixed values 9000 and 14000 as the last two arguments, and an
            // overflow count that defaults to zero.
            GpuRetentionEvidence.Validate(JsonSerializer.SerializeToElement(n), points.RootElement, overflow, 9000, 14000);
        }
        try
        {
            // This baseline has one in_window frame seen and retained, one occupied bucket and no
            // drops. The assert after it is reached only if Validate does not throw.
            validate(JsonNode.Parse("""
{"schema":"garnorel.recorder.gpu-retention.v1","policy":"announced_window_first_last_960","capacity":2048,
 "preannouncement_capacity":128,"bucket_count":960,"window":{"start_qpc":10000,"planned_end_qpc":13000,"frequency":1000,"announcement_qpc":10001},
 "preannouncement":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "before_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "in_window":{"seen":1,"retained":1,"dropped":0,"first_qpc":10100,"last_qpc":10100},
 "after_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},"occupied_buckets":1,"map_capacity_drops":0}
""")!);
            assert(true, "gpu_retention_valid_window_contract");
            // Each mutation breaks exactly one thing: a constant, a type (true or false in place
            // of a number), a range, an unknown key, a missing window, or counts and qpc values
            // that disagree with each other or the point set.
            foreach (var mutate in new Action<JsonNode>[]
            {
                n => n["capacity"] = 4096,  n => n["preannouncement_capacity"] = true,
                n => n["bucket_count"] = 961, n => n["occupied_buckets"] = 0, n => n["map_capacity_drops"] = -1,
                n => n["extra"] = 1, n => n["window"]!["start_qpc"] = 8000,  n => n["window"]!["planned_end_qpc"] = 9999,
                n => n["window"]!["frequency"] = 0, n => n["window"]!["frequency"] = 1000000001, n => n["window"]!["announcement_qpc"] = 9999,
                n => n["window"]!["announcement_qpc"] = 14001, n => n["window"]!["planned_end_qpc"] = long.MaxValue, n => n["window"] = null,
                n => n["in_window"]!["seen"] = false, n => n["in_window"]!["retained"] = 0, n => n["in_window"]!["dropped"] = 1,
                n => n["in_window"]!["first_qpc"] = null, n => n["in_window"]!["first_qpc"] = 10099, n => { n["in_window"]!["seen"] = 2; n["in_window"]!["dropped"] = 1; n["in_window"]!["first_qpc"] = 10099; },
                n => n["in_window"]!["last_qpc"] = 14001, n => n["in_window"]!["extra"] = 1
            })
            {
                // The document is re-parsed on every iteration so that mutations never stack.
                var n = JsonNode.Parse("""
{"schema":"garnorel.recorder.gpu-retention.v1","policy":"announced_window_first_last_960","capacity":2048,
 "preannouncement_capacity":128,"bucket_count":960,"window":{"start_qpc":10000,"planned_end_qpc":13000,"frequency":1000,"announcement_qpc":10001},
 "preannouncement":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "before_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "in_window":{"seen":1,"retained":1,"dropped":0,"first_qpc":10100,"last_qpc":10100},
 "after_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},"occupied_buckets":1,"map_capacity_drops":0}
""")!;
                mutate(n!);
                var rejected = false;
                // Only these four exception types count as rejection. Anything else escapes and
                // aborts Run.
                try { validate(n); } catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or OverflowException) { rejected = true; }
                assert(rejected, "gpu_retention_malformed_contract_rejected");
            }
            JsonNode past = JsonNode.Parse("""
{"schema":"garnorel.recorder.gpu-retention.v1","policy":"announced_window_first_last_960","capacity":2048,
 "preannouncement_capacity":128,"bucket_count":960,"window":{"start_qpc":10000,"planned_end_qpc":13000,"frequency":1000,"announcement_qpc":10001},
 "preannouncement":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "before_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "in_window":{"seen":1,"retained":1,"dropped":0,"first_qpc":10100,"last_qpc":10100},
 "after_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},"occupied_buckets":1,"map_capacity_drops":0}
""")!;
            // 20000 lies beyond the 14000 passed to Validate, yet it must still be accepted.
            past["window"]!["planned_end_qpc"] = 20000;
            validate(past);
            assert(true, "gpu_retention_planned_end_may_exceed_actual_stop");
            var overflowRejected = false;
            // With overflow 1 but every dropped count at zero, Validate must throw
            // InvalidDataException specifically. Another exception type escapes instead of setting
            // the flag.
            try { validate(JsonNode.Parse("""
{"schema":"garnorel.recorder.gpu-retention.v1","policy":"announced_window_first_last_960","capacity":2048,
 "preannouncement_capacity":128,"bucket_count":960,"window":{"start_qpc":10000,"planned_end_qpc":13000,"frequency":1000,"announcement_qpc":10001},
 "preannouncement":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "before_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},
 "in_window":{"seen":1,"retained":1,"dropped":0,"first_qpc":10100,"last_qpc":10100},
 "after_window":{"seen":0,"retained":0,"dropped":0,"first_qpc":null,"last_qpc":null},"occupied_buckets":1,"map_capacity_drops":0}
""")!, 1); } catch (InvalidDataException) { overflowRejected = true; }
            assert(overflowRejected, "gpu_retention_overflow_must_balance_explicit_drops");
        }
        finally { points.Dispose(); }
    }
}
