/*
 * Turns the chosen game process and a startup device snapshot into readiness text for the recorder
 * screen. GamePortrait maps a process name to a display title and an optional art key, and loads
 * that art from application resources. RecordingReadiness.Describe builds one row per hardware
 * part from the device inventory, the optional Windows details JSON, hardware descriptors and
 * sensor readings; its nested Have helper reports which sensor types returned a finite "ok" value.
 * Size and SizeAdvice format byte counts and project a run's size from the previous recording.
 * RecordingReadinessTests checks hybrid-GPU rows through a caller-supplied check callback.
 */
using System.Text.Json;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

internal static class GamePortrait
{
    /// <summary>
    /// Strips a trailing ".exe" in any case, then matches the lowercased name, so "R5Apex.exe"
    /// becomes "r5apex" and maps to Apex Legends; an unknown name comes back stripped but in its
    /// original casing, with null art.
    /// </summary>
    internal static (string Title, string? Art) Identify(TargetProcess? target)
    {
        if (target is null) return ("Choose a running game", null);
        var raw = target.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? target.Name[..^4] : target.Name;
        return raw.ToLowerInvariant() switch
        {
            "cs2" => ("Counter-Strike 2", "counter-strike-2"),
            "valorant-win64-shipping" => ("VALORANT", "valorant"),
            "fortniteclient-win64-shipping" => ("Fortnite", "fortnite"),
            "r5apex" => ("Apex Legends", "apex-legends"),
            "overwatch" => ("Overwatch", "overwatch"),
            "rainbowsix" or "rainbowsix_dx11" => ("Rainbow Six Siege", "rainbow-six-siege"),
            "cyberpunk2077" => ("Cyberpunk 2077", "cyberpunk-2077"),
            "gta5_enhanced" => ("Grand Theft Auto V Enhanced", "grand-theft-auto-v-enhanced"),
            "gta5" => ("Grand Theft Auto V", null),
            "rdr2" => ("Red Dead Redemption 2", "red-dead-redemption-2"),
            "eldenring" => ("Elden Ring", "elden-ring"),
            "blackmythwukong" or "b1-win64-shipping" => ("Black Myth: Wukong", "black-myth-wukong"),
            "dota2" => ("Dota 2", "dota-2"),
            "tslgame" => ("PUBG: Battlegrounds", "pubg-battlegrounds"),
            "hogwartslegacy" => ("Hogwarts Legacy", "hogwarts-legacy"),
            "bg3" or "bg3_dx11" => ("Baldur’s Gate 3", "baldurs-gate-3"),
            _ => (raw, null),
        };
    }

    /// <summary>
    /// OnLoad caching makes EndInit read the resource at once, so a missing or bad file fails
    /// inside this try rather than later; Freeze lets the image be used from other threads. Only
    /// IOException, NotSupportedException and FormatException turn into null; other exceptions
    /// propagate.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapImage? ImageFor(string? art)
    {
        if (art is null) return null;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 960;
            image.UriSource = new Uri($"pack://application:,,,/Assets/GameArt/{art}.jpg");
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or FormatException)
        {
            return null;
        }
    }
}

internal static class RecordingReadiness
{
    internal sealed record Row(string Part, string Description);

    /// <summary>
    /// Rows come out in a fixed order: CPU, GPU, Memory, Display, Storage, Cooling, Frame timing.
    /// The local functions capture rows, readings, hardware and info, so they only work inside this
    /// call.
    /// </summary>
    internal static IReadOnlyList<Row> Describe(
        DeviceSnapshot device,
        IReadOnlyList<SensorReading> readings,
        IReadOnlyList<HardwareDescriptor>? hardware = null)
    {
        var rows = new List<Row>();
        // When the serialized details hold a "windows" property, that nested element replaces info
        // for both the display lookup and the GPU adapter lookup.
        var info = JsonSerializer.SerializeToElement(device.Details);
        if (info.ValueKind == JsonValueKind.Object && info.TryGetProperty("windows", out var nested)) info = nested;
        Group("cpu", device.Cpu);
        Group("gpu", device.Gpu);
        rows.Add(new("Memory", device.Ram + " · " + Have("memory",
            ("data", "memory use"), ("load", "load"))));
        var display = "No active display information was returned.";
        if (info.ValueKind == JsonValueKind.Object &&
            info.TryGetProperty("displays", out var displays) &&
            displays.ValueKind == JsonValueKind.Array)
        {
            var values = new List<string>();
            foreach (var item in displays.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var name = item.TryGetProperty("name", out var nameElement) &&
                           nameElement.ValueKind == JsonValueKind.String
                    ? nameElement.GetString() ?? ""
                    : "";
                // A display is listed only when width and height are both positive 32-bit
                // integers; a missing or non-string name becomes "Display", e.g.
                // {width:2560,height:1440} gives "Display 2560 × 1440".
                if (item.TryGetProperty("width", out var width) &&
                    width.ValueKind == JsonValueKind.Number && width.TryGetInt32(out var w) && w > 0 &&
                    item.TryGetProperty("height", out var height) &&
                    height.ValueKind == JsonValueKind.Number && height.TryGetInt32(out var h) && h > 0)
                    values.Add((name.Length == 0 ? "Display" : name) + $" {w} × {h}");
            }
            if (values.Count > 0)
                display = string.Join(", ", values) + ". Display resolution does not establish the game's render resolution.";
        }
        rows.Add(new("Display", display));
        rows.Add(new("Storage", "Drive performance is not sampled by Recorder."));
        // A fan reading of zero still counts when its status is "ok", which is why the row warns
        // that a stopped fan can report zero.
        var fans = readings.Where(s => s.Type == "fan" && s.Status == "ok" &&
            s.Value is { } v && double.IsFinite(v)).ToArray();
        rows.Add(new("Cooling", fans.Length == 0
            ? "No fan-speed reading at startup. Cooling cannot be assessed from fan speed here."
            : $"{fans.Length} fan-speed channel{(fans.Length == 1 ? "" : "s")} returned a reading. A stopped fan can report zero."));
        rows.Add(new("Frame timing", "Needs gameplay. Select the game, click Record, then play the scene where the slowdown happens."));
        return rows;

        // A reading matches when its HardwareId equals the prefix, or, for a prefix with no slash,
        // starts with prefix + "/", so "gpu" covers "gpu/0" but "gpu/0" matches only itself. A
        // label counts as read if any match is "ok" with a finite value.
        string Have(string prefix, params (string Type, string Label)[] checks)
        {
            var have = new List<string>();
            var missing = new List<string>();
            foreach (var (type, label) in checks)
            {
                var matches = readings.Where(s =>
                    (s.HardwareId.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                     (!prefix.Contains('/') &&
                      s.HardwareId.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))) &&
                    s.Type == type).ToArray();
                if (matches.Any(s => s.Status == "ok" && s.Value is { } v && double.IsFinite(v)))
                {
                    have.Add(label);
                    continue;
                }
                // A reason is shown only when every match shares one known status; no matches or
                // mixed statuses leave the bare label.
                var statuses = matches.Select(s => s.Status).Distinct().ToArray();
                var reason = statuses.Length == 1 ? statuses[0] switch
                {
                    "driver_missing" => "driver unavailable",
                    "permission_denied" => "access denied",
                    "failed" => "read failed",
                    _ => null,
                } : null;
                missing.Add(reason is null ? label : label + " (" + reason + ")");
            }
            // For example, load read and temperature failing gives "Read at startup: load. No
            // startup reading: temperature (read failed)."; with no checks the result is an empty
            // string.
            return (have.Count == 0 ? "" : "Read at startup: " + string.Join(", ", have) + ". ") +
                   (missing.Count == 0 ? "" : "No startup reading: " + string.Join(", ", missing) + ".");
        }

        void Group(string group, string inventory)
        {
            // Descriptors are selected by the "cpu/" or "gpu/" id prefix; a null hardware list
            // behaves like an empty one.
            var parts = (hardware ?? [])
                .Where(h => h.HardwareId.StartsWith(group + "/", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (group == "gpu" && info.ValueKind == JsonValueKind.Object &&
                info.TryGetProperty("gpus", out var adapters) && adapters.ValueKind == JsonValueKind.Array)
            {
                // Each descriptor removes at most one Windows adapter with the same name, compared
                // case-insensitively, so two identical adapters with one descriptor still leave
                // one inventory-only row.
                var unmatched = SensorDashboard.WindowsGpus(device).ToList();
                foreach (var part in parts)
                {
                    Add(part.HardwareId, part.Name);
                    var index = unmatched.FindIndex(
                        n => n.Equals(part.Name, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0) unmatched.RemoveAt(index);
                }
                foreach (var name in unmatched)
                {
                    // Windows identifies the adapter. It is unsafe to give this exact
                    // inventory entry a reading that sensor-to-GPU matching left unmatched.
                    rows.Add(new("GPU", name + " · Detected by Windows. No startup sensor readings could be matched to this adapter."));
                }
                // Reported readings remain visible if a telemetry node is outside the
                // enumerated GPU paths. Only Windows inventory is labeled as inventory.
                if (parts.Length > 0 || unmatched.Count > 0) return;
            }
            // Without descriptors the single row uses the bare group as prefix, so readings on any
            // "cpu/..." or "gpu/..." id are counted toward it.
            if (parts.Length == 0)
            {
                Add(group, inventory);
                return;
            }
            foreach (var part in parts) Add(part.HardwareId, part.Name);

            // The Part label is the uppercased group, "CPU" or "GPU", and each row checks
            // temperature, clock, load and power.
            void Add(string id, string name) => rows.Add(new(group.ToUpperInvariant(),
                name + " · " + Have(id, ("temperature", "temperature"), ("clock", "clock"),
                    ("load", "load"), ("power", "power"))));
        }
    }

    /// <summary>
    /// Uses 1024-based units with current-culture formatting; 1536 gives "1.5 KiB" and 3145728
    /// gives "3.0 MiB".
    /// </summary>
    internal static string Size(long b) => b < 1024 ? $"{b:N0} B" : b < 1024 * 1024 ? $"{b / 1024.0:N1} KiB" : $"{b / 1048576.0:N1} MiB";
    /// <summary>
    /// Scales the previous recording linearly by duration: 12 MiB over 60 s projects 60 MiB for a
    /// 300 s run, which triggers the beta upload warning above 32. Without a positive last size and
    /// at least one second of last duration, only generic advice is given, plus a long-run warning
    /// for beta runs of 1200 s or more.
    /// </summary>
    internal static string SizeAdvice(int seconds, bool beta, long? lastBytes, double lastSeconds)
    {
        var limits = beta ? "Sharing limits: 32 MiB for the recording and 8 MiB for device compatibility. " : "The recording is saved on your Desktop. ";
        if (lastBytes is > 0 && lastSeconds >= 1)
        {
            var estimate = lastBytes.Value / 1048576.0 * seconds / lastSeconds;
            return limits +
                $"At the previous recording’s size per minute, this run would be about {estimate:N1} MiB. " +
                (beta && estimate > 32 ? "This estimate exceeds the recording upload limit. Choose a shorter run if you plan to share it. " : "") +
                "A different game, frame rate or sensor count changes that estimate.";
        }
        return limits + (beta && seconds >= 1200 ? "A long run can exceed the sharing limit. " : "") + "Size depends on frame rate, sensors and compression. Start with a short run to measure your ZIP.";
    }
}

internal static class RecordingReadinessTests
{
    /// <summary>
    /// For an Intel and an AMD hybrid pair, Windows lists both adapters but only the integrated one
    /// has a descriptor and an "ok" load reading of 0, so exactly two GPU rows are expected: the
    /// integrated one with load read and the discrete one as inventory only.
    /// </summary>
    internal static void Run(Action<bool, string> check)
    {
        foreach (var (cpu, igpu, dgpu) in new[]
        {
            (
                "Intel Core",
                "Intel Graphics",
                "NVIDIA GeForce RTX Laptop GPU"
            ),
            (
                "AMD Ryzen",
                "AMD Radeon Graphics",
                "AMD Radeon RX Laptop GPU"
            ),
        })
        {
            var deviceSnapshot = new DeviceSnapshot(
                cpu,
                igpu + ", " + dgpu,
                "16 GiB",
                new
                {
                    windows = new { gpus = new[] { new { name = dgpu }, new { name = igpu } } },
                },
                DateTimeOffset.UtcNow);
            // The descriptor names the integrated adapter, which Windows lists second, so the
            // expected result depends on matching by name rather than list position.
            var hardware = new[] { new HardwareDescriptor("gpu/0", igpu, "Gpu", "fixture") };
            var readings = new[] { new SensorReading(10, "gpu/0/load", "gpu/0", "GPU load", "load", "%", 0, "ok", "fixture") };
            var rows = RecordingReadiness.Describe(deviceSnapshot, readings, hardware);
            check(rows.Count(r => r.Part == "GPU") == 2 &&
                  rows.Any(r => r.Description.StartsWith(igpu + " · Read at startup: load.", StringComparison.Ordinal)) &&
                  rows.Any(r => r.Description.StartsWith(dgpu + " · Detected by Windows.", StringComparison.Ordinal)),
                "readiness_hybrid_windows_inventory_retained_without_inventing_readings_" + cpu);
        }
    }
}
