/*
 * Builds the dashboard's view model: a list of cards, one per processor, graphics adapter and
 * memory, each holding display tiles picked from one sensor snapshot. WindowsGpus supplies the
 * adapter names that Cards compares against graphics hardware, so adapters with no sensor device
 * still get a card. Cards runs its local helpers over the shared readings: Add makes one card per
 * hardware entry, Tile picks the best reading for each metric, and Memory reads the filtered
 * memory readings. Missing data becomes placeholder tiles or cards with an explanatory note.
 */
using System.Globalization;
using System.Text.Json;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.UI;

internal static class SensorDashboard
{
    internal static string[] WindowsGpus(DeviceSnapshot device)
    {
        // Live adapter names win and are copied into a new array. Otherwise the names come from
        // the serialized Details object, read from a nested "windows" object if there is one.
        var live = device.DisplayAdapterNames;
        if (live is not null) return [.. live];
        var details = JsonSerializer.SerializeToElement(device.Details);
        if (details.ValueKind == JsonValueKind.Object
            && details.TryGetProperty("windows", out var windows)) details = windows;
        // Any missing or wrongly typed level gives an empty list. Array entries without a string
        // "name", or with a blank one, are skipped.
        if (details.ValueKind != JsonValueKind.Object
            || !details.TryGetProperty("gpus", out var gpus)
            || gpus.ValueKind != JsonValueKind.Array) return [];
        return [.. gpus.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object
                && x.TryGetProperty("name", out var name)
                && name.ValueKind == JsonValueKind.String)
            .Select(x => x.GetProperty("name").GetString())
            .Where(x => !string.IsNullOrWhiteSpace(x))];
    }

    internal static IReadOnlyList<Card> Cards(
        DeviceSnapshot device,
        IReadOnlyList<string> adapters,
        IReadOnlyList<HardwareDescriptor> hardware,
        SensorSnapshot snapshot)
    {
        var cards = new List<Card>();
        var readings = snapshot.Readings;
        var cpus = hardware.Where(h => h.HardwareId.StartsWith("cpu/", StringComparison.Ordinal)).ToArray();
        foreach (var h in cpus) Add("PROCESSOR", h.HardwareId, h.Name);
        // A processor card is shown even with no matched sensor hardware, using the device's own
        // CPU text.
        if (cpus.Length == 0) cards.Add(new Card("PROCESSOR", device.Cpu, "No sensor device matched to this processor.", []));
        var unmatched = adapters.ToList();
        foreach (var h in hardware.Where(h => h.HardwareId.StartsWith("gpu/", StringComparison.Ordinal)))
        {
            Add("GRAPHICS", h.HardwareId, h.Name);
            // Only the first case-insensitive match is removed, so two adapters with the same name
            // both need a graphics device before neither is left over.
            int index = unmatched.FindIndex(n => n.Equals(h.Name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) unmatched.RemoveAt(index);
        }
        foreach (var name in unmatched) cards.Add(new Card("GRAPHICS", name, "Windows lists this adapter. No sensor device matched its name.", []));
        // This fallback appears only when there are no sensor devices and no leftover adapter
        // names.
        if (!cards.Any(c => c.Type == "GRAPHICS")) cards.Add(new Card("GRAPHICS", device.Gpu, "No matched graphics sensor device.", []));
        // Memory tiles use only OK readings from GlobalMemoryStatusEx on memory/0 for which
        // SensorValuePolicy.Failure returns null.
        var memory = readings.Where(r => r.Source == "GlobalMemoryStatusEx" && r.HardwareId == "memory/0" && r.Status == "ok" && r.Value is { } value && SensorValuePolicy.Failure(r.Type, value) is null).ToArray();
        string memoryNote = device.MemoryCapacitySource switch { "ram.installed" => device.Ram + " installed", "ram.visible" => device.Ram + " visible to Windows", _ => "Capacity unavailable" };
        cards.Add(new Card("MEMORY", memoryNote, "", [
            Memory("memory/0/data/physical_used", "In use", " GiB", "0.0"),
            Memory("memory/0/load/physical_load", "Load", "%", "0.#")]));
        return cards;

        Tile Tile(string hardwareId, string kind, string unit, string label, string[] preferred)
        {
            // Readings must match device, kind and unit. Only names in the preferred list can fill
            // the tile.
            var matches = readings.Where(r => r.HardwareId == hardwareId && r.Type == kind && r.Unit == unit).ToArray();
            bool IsPreferred(string name) => preferred.Contains(name, StringComparer.OrdinalIgnoreCase);
            var preferredMatches = matches.Where(r => IsPreferred(r.Name)).ToArray();
            // Earlier entries in the preferred list win, then name and sensor id break ties. For
            // example, an OK "Core Max" and "CPU Package" give "CPU Package" (index 0).
            var reading = preferredMatches.Where(r => r.Status == "ok" && r.Value is { } value && SensorValuePolicy.Failure(kind, value) is null)
                .OrderBy(r => Array.FindIndex(preferred, n => n.Equals(r.Name, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : int.MaxValue)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.SensorId, StringComparer.Ordinal)
                .FirstOrDefault();
            // When nothing usable is found, the fallback text is chosen in this order: access
            // denied, missing driver, then for load only a note that just non-overall readings
            // exist.
            if (reading is null) return new Tile(label, "—", preferredMatches.Any(r => r.Status == "permission_denied") ? "Access denied"
                : preferredMatches.Any(r => r.Status == "driver_missing") ? "Driver unavailable"
                : kind == "load" && matches.Any(r => r.Status == "ok" && !IsPreferred(r.Name)) ? "No overall reading" : "No reading");
            // A value of 45.25 W is shown as "45.3 W". GiB always keeps one decimal.
            string suffix = unit == "C" ? " °C" : unit == "%" ? "%" : " " + unit;
            // Some reading names change the tile label so the user can tell which sensor was used.
            // The raw name goes in Channel.
            string name = reading.Name.ToLowerInvariant() switch { "gpu 3d" => "3D load", "gpu core power" => "Core power", "gpu hot spot" => "Hot spot", "gpu junction" => "Junction", "core max" => "Hottest core", "core average" => "Core average", _ => label };
            return new Tile(name, reading.Value!.Value.ToString(unit == "GiB" ? "0.0" : "0.#", CultureInfo.CurrentCulture) + suffix, reading.Name);
        }
        void Add(string type, string id, string name)
        {
            var metrics = type == "PROCESSOR"
                ? new[] { Tile(id, "temperature", "C", "Temperature", ["CPU Package", "Core (Tctl/Tdie)", "Core (Tdie)", "CPU (Tctl/Tdie)", "Core Max", "Core Average"]),
                    Tile(id, "load", "%", "Load", ["CPU Total"]), Tile(id, "power", "W", "Power", ["CPU Package", "Package", "Package Power"]) }
                : new[] { Tile(id, "temperature", "C", "Temperature", ["GPU Core", "GPU Temperature", "Edge", "GPU Hot Spot", "GPU Junction"]),
                    Tile(id, "load", "%", "Load", ["GPU Core", "GPU 3D"]), Tile(id, "power", "W", "Power", ["GPU Total Board Power", "GPU Package", "GPU Package Power", "GPU Power", "GPU Core Power"]) };
            cards.Add(new Card(type, name, "", metrics));
        }
        Tile Memory(string id, string label, string suffix, string format)
        {
            var item = memory.FirstOrDefault(m => m.SensorId == id);
            // Memory tiles look up an exact sensor id and use the caller's format and suffix, not
            // Tile's rules.
            return item is null ? new Tile(label, "—", "No reading") : new Tile(label, item.Value!.Value.ToString(format, CultureInfo.CurrentCulture) + suffix, "Physical memory");
        }
    }

    internal sealed record Tile(string Label, string Value, string Channel);
    internal sealed record Card(string Type, string Name, string Note, IReadOnlyList<Tile> Metrics);
}
