/*
 * Checks a GPU retention report JSON object against the observation points it describes and
 * against recorder totals, throwing InvalidDataException at the first mismatch. Validate first
 * requires exact key sets and fixed policy constants, then checks the optional announced window.
 * It then walks the four phases in order, matching each phase's counters to the points tagged with
 * that phase. In-window points are placed into timeline buckets by their offset into the window.
 * Finally, point, drop and bucket totals must equal the array length, the overflow argument and
 * the report's own count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GarnoRel.Recorder.Collection;

internal static class GpuRetentionEvidence
{
    /// <summary>
    /// The report must echo these values exactly; with 960 buckets holding 2 each, at most 1920
    /// in-window points can be retained.
    /// </summary>
    const int MaximumObservations = 2048, PreannouncementRetained = 128, TimelineBuckets = 960, BucketQuota = 2;
    static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("Invalid GPU retention evidence");
    }

    /// <summary>
    /// Passes only for an object whose property names equal the space-separated set, so a missing
    /// key and an extra key both fail.
    /// </summary>
    static void Keys(JsonElement e, string names)
    {
        Require(e.ValueKind is JsonValueKind.Object &&
            e.EnumerateObject().Select(p => p.Name).ToHashSet().SetEquals(names.Split(' ')));
    }

    /// <summary>
    /// created and stopped bound every timestamp, and overflow must equal map_capacity_drops plus
    /// the dropped counts of all phases.
    /// </summary>
    internal static void Validate(JsonElement r, JsonElement points, ulong overflow, long created, long stopped)
    {
        Keys(r, "schema policy capacity preannouncement_capacity bucket_count window preannouncement before_window in_window after_window occupied_buckets map_capacity_drops");
        Require(r.GetProperty("schema").GetString() is "garnorel.recorder.gpu-retention.v1" &&
            r.GetProperty("policy").GetString() is "announced_window_first_last_960" &&
            r.GetProperty("capacity").GetInt32() is MaximumObservations &&
            r.GetProperty("preannouncement_capacity").GetInt32() is PreannouncementRetained &&
            r.GetProperty("bucket_count").GetInt32() is TimelineBuckets);
        var w = r.GetProperty("window");
        // A null window leaves start, end and announced at 0, and it later forces every phase
        // except preannouncement to have seen nothing.
        bool hasWindow = w.ValueKind is not JsonValueKind.Null;
        long start = 0, end = 0, announced = 0;
        if (hasWindow)
        {
            Keys(w, "start_qpc planned_end_qpc frequency announcement_qpc");
            start = w.GetProperty("start_qpc").GetInt64(); end = w.GetProperty("planned_end_qpc").GetInt64(); announced = w.GetProperty("announcement_qpc").GetInt64();
            long frequency = w.GetProperty("frequency").GetInt64();
            // The window may span at most an hour of ticks; for example, frequency 10_000_000
            // allows end - start up to 36_000_000_000. The announcement must lie inside the window
            // and not after stopping.
            Require(start >= created && end > start && frequency is > 0 and <= 1_000_000_000 &&
                end - start <= frequency * 3600 && announced >= start && announced <= end && announced <= stopped);
        }
        // Starting from map_capacity_drops lets drops not attributed to any phase count toward
        // overflow; the checked addition below throws OverflowException instead of wrapping.
        ulong accountedDrops = r.GetProperty("map_capacity_drops").GetUInt64(); int accountedPoints = 0;
        var timeline = new Dictionary<long, List<long>>();
        foreach (string phase in new[] { "preannouncement", "before_window", "in_window", "after_window" })
        {
            var p = r.GetProperty(phase);
            Keys(p, "seen retained dropped first_qpc last_qpc");
            ulong seen = p.GetProperty("seen").GetUInt64();
            ulong retained = p.GetProperty("retained").GetUInt64();
            ulong dropped = p.GetProperty("dropped").GetUInt64();
            // Per-phase retention rules: preannouncement keeps min(seen, 128), so seen 300 gives
            // retained 128 and dropped 172. in_window keeps up to 1920, and at least one point
            // when anything was seen. The other two phases keep nothing.
            Require(retained <= seen && dropped == seen - retained &&
                (phase switch
                {
                    "preannouncement" => retained == Math.Min(seen, PreannouncementRetained),
                    "in_window" => retained <= TimelineBuckets * BucketQuota && (seen == 0 || retained != 0),
                    _ => retained == 0
                }));
            if (!hasWindow && phase is not "preannouncement") Require(seen == 0);
            long first = 0, last = 0;
            if (seen == 0)
            {
                Require(p.GetProperty("first_qpc").ValueKind is JsonValueKind.Null && p.GetProperty("last_qpc").ValueKind is JsonValueKind.Null);
            }
            else
            {
                first = p.GetProperty("first_qpc").GetInt64();
                last = p.GetProperty("last_qpc").GetInt64();
                Require(first >= created && last >= first && last <= stopped);
                // A single observation must have identical first and last timestamps.
                Require(seen != 1 || first == last);
                if (hasWindow)
                {
                    // Orders the phases around the window: preannouncement ends by the
                    // announcement, before_window ends before start, and after_window begins after
                    // end.
                    Require(phase switch
                    {
                        "preannouncement" => last <= announced,
                        "before_window" => last < start,
                        "in_window" => first >= start && last <= end,
                        "after_window" => first > end,
                        _ => false
                    });
                }
            }
            var phasePoints = points.EnumerateArray()
                .Where(e => e.GetProperty("retention_phase").GetString() == phase).ToArray();
            // The points array is rescanned for each phase, so a point with any other
            // retention_phase value is counted by no phase and fails the final length check.
            Require(phasePoints.Length == (long)retained);
            // The retained in-window points must include the exact first and last timestamps, not
            // just lie between them.
            if (phase == "in_window" && seen > 0)
                Require(phasePoints.Min(e => e.GetProperty("qpc").GetInt64()) == first &&
                    phasePoints.Max(e => e.GetProperty("qpc").GetInt64()) == last);
            foreach (var point in phasePoints)
            {
                long qpc = point.GetProperty("qpc").GetInt64();
                Require(qpc >= first && qpc <= last);
                if (phase is "in_window")
                {
                    // For example, with start 1000, end 1960 and qpc 1480, the bucket is
                    // 480*960/960 = 480. A qpc equal to end gives 960, which is clamped to 959.
                    long bucket = Math.Min((qpc - start) * TimelineBuckets / (end - start), TimelineBuckets - 1);
                    if (!timeline.TryGetValue(bucket, out var list)) timeline[bucket] = list = new List<long>();
                    list.Add(qpc);
                    // Each bucket holds at most two points, and they must have distinct
                    // timestamps.
                    Require(list.Count <= BucketQuota && list.Distinct().Count() == list.Count);
                }
            }
            accountedDrops = checked(accountedDrops + dropped);
            accountedPoints += phasePoints.Length;
        }
        // The timeline dictionary only gains a key when a point lands in a new bucket, so its
        // count is the number of occupied buckets.
        Require(accountedPoints == points.GetArrayLength() && accountedPoints <= MaximumObservations && accountedDrops == overflow &&
            timeline.Count == r.GetProperty("occupied_buckets").GetInt32());
    }
}
