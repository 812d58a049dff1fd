/*
 * Checks that OwnerBoundaryEvidence.Validate accepts the fixture as given, then applies eleven
 * tamperings one at a time, each to a fresh copy, and asserts that Validate rejects every altered
 * copy.
 */
using System.IO;
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class OwnerBoundaryEvidenceTests
{
    internal static void Run(JsonElement fixture, Action<bool, string> assert)
    {
        OwnerBoundaryEvidence.Validate(fixture);
        assert(true, "v4_actual_native_mock_host_validation");
        foreach (Action<System.Text.Json.Nodes.JsonNode> mutate in new Action<System.Text.Json.Nodes.JsonNode>[] {
            (n) => n["gpu_adapter_links"]!["records"]![0]!["adapter_luid"] = "0000000000000000",
            (n) => n["gpu_adapter_links"]!["records"]![0]!["state"] = "rendering",
            (n) => n["gpu_adapter_links"]!["records"]![0]!["adapter_token"] = "adapter-01",
            (n) => n["gpu_adapter_links"]!["records"]![0]!["mapping_qpc"] = true,
            (n) => n["gpu_adapter_links"]!["records"]![0]!["generation_start_qpc"] = 0,
            (n) => n["counter_queries"]!["operation"] = "STOP",
            (n) => n["counter_queries"]!["after_window_announcement"]!["win32_status"] = 5,
            (n) => n["counter_queries"]!["after_window_announcement"]!["events_lost"] = 4294967296,
            (n) => n["counter_queries"]!["after_window_announcement"]!["qpc_before"] = 1,
            (n) => n["counter_queries"]!["before_stop"]!["qpc_before"] = 1,
            (n) => n["counter_queries"]!["extra"] = 0 })
        {
            // Re-parsing from the raw text each time means every mutation starts from the
            // untouched fixture, so a rejection is due to that one change alone.
            var document = System.Text.Json.Nodes.JsonNode.Parse(fixture.GetRawText())!;
            mutate(document);
            // Validate takes a JsonElement, so the edited node tree is serialized and parsed back
            // into a disposable document.
            using var tampered = JsonDocument.Parse(document.ToJsonString());
            bool rejected = false;
            // Only these four exception types count as a rejection; any other exception escapes
            // Run instead of setting the flag.
            try { OwnerBoundaryEvidence.Validate(tampered.RootElement); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
                or FormatException or OverflowException) { rejected = true; }
            assert(rejected, "v4_host_rejects_malformed_boundary_evidence");
        }
    }
}
