/*
 * Takes a one-time hardware snapshot for the player: the CPU name from the registry, installed and
 * OS-visible memory through kernel32, graphics adapters through DXGI and active displays through
 * the display-configuration API. Scan runs each reader in isolation, so a failure is recorded by
 * exception type in ReaderFailures while the other readers still fill their lists. ReadAdapters
 * walks adapters by index until the not-found code, and ReadDisplays sizes and then queries the
 * active paths. The nested structs mirror the Win32 layouts those calls fill in.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GarnoRel.Recorder.Collection.Native;

public enum AdapterKind { Unknown, Software }
internal enum FactStatus { Ok, Failed }
internal enum FactSource { Native, Registry }

/// <summary>Display is the text shown to the player; Value stays machine-readable in the current culture.</summary>
internal sealed record Fact(string Key, string Value, string? Unit, FactStatus Status, FactSource Source, string Api, string Display);
internal sealed record GpuAdapter(string Description, uint VendorId, uint DeviceId, ulong DedicatedVideoMemoryBytes, ulong SharedSystemMemoryBytes, AdapterKind Kind);
internal sealed record ActiveDisplay(string FriendlyName, uint Width, uint Height, uint RefreshNumerator, uint RefreshDenominator, bool IsPrimary);
/// <summary>
/// ScannedAtUtc is taken before any reader runs, so it marks the start of the scan, not its end.
/// </summary>
internal sealed record MachineScan(IReadOnlyList<Fact> Facts, IReadOnlyList<GpuAdapter> Gpus, IReadOnlyList<ActiveDisplay> Displays, List<string> ReaderFailures, DateTimeOffset ScannedAtUtc);

/// <summary>Reads CPU, memory, graphics adapters and active displays straight from Windows, without WMI.</summary>
internal static class MachineScanner
{
    /// <summary>
    /// QDC_ONLY_ACTIVE_PATHS, the source-mode info type and the get-target-name request type of the
    /// display-configuration API.
    /// </summary>
    private const uint OnlyActivePaths = 2, SourceMode = 1, GetTargetName = 2;
    /// <summary>
    /// ERROR_INSUFFICIENT_BUFFER, which QueryDisplayConfig returns when the topology grew after
    /// sizing.
    /// </summary>
    private const int InsufficientBuffer = 122;

    internal static MachineScan Scan()
    {
        var scannedAt = DateTimeOffset.UtcNow;
        var facts = new List<Fact>(); var gpus = new List<GpuAdapter>(); var displays = new List<ActiveDisplay>(); var failures = new List<string>();
        // A failing reader is logged by exception type and the others still run; what it read
        // before failing stays in its list.
        void Read(string reader, Action read) { try { read(); } catch (Exception exception) { failures.Add(reader + ": " + exception.GetType().Name); } }
        // A missing or blank processor string becomes a Failed fact shown as "Unavailable", not an
        // exception, so it never reaches ReaderFailures.
        Read("CPU name", () =>
        {
            var name = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string)?.Trim();
            facts.Add(string.IsNullOrEmpty(name)
                ? new("cpu.name", "", null, FactStatus.Failed, FactSource.Registry, "ProcessorNameString", "Unavailable")
                : new("cpu.name", name, null, FactStatus.Ok, FactSource.Registry, "ProcessorNameString", name));
        });
        // The call reports KiB, so 16,777,216 KiB becomes 17,179,869,184 bytes; a failed call
        // passes 0, which Memory turns into a Failed fact.
        Read("Installed memory", () => facts.Add(Memory("ram.installed", "GetPhysicallyInstalledSystemMemory", GetPhysicallyInstalledSystemMemory(out var kib) ? kib * 1024 : 0)));
        Read("Visible memory", () =>
        {
            // GlobalMemoryStatusEx requires Length to hold the struct size before the call.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            facts.Add(Memory("ram.visible", "GlobalMemoryStatusEx", GlobalMemoryStatusEx(ref status) ? status.TotalPhys : 0));
        });
        Read("DXGI adapters", () => ReadAdapters(gpus));
        Read("Active displays", () => ReadDisplays(displays));
        return new(facts, gpus, displays, failures, scannedAt);
    }

    /// <summary>
    /// Zero means the API failed. Otherwise bytes are divided by 2^30: 8,000,000,000 bytes is
    /// 7.4506 GiB, giving Value "7.45" and Display "7.5 GiB", with the current culture's decimal
    /// separator.
    /// </summary>
    private static Fact Memory(string key, string api, ulong bytes)
    {
        if (bytes == 0) return new(key, "", "GiB", FactStatus.Failed, FactSource.Native, api, "Unavailable");
        var gib = bytes / 1073741824.0;
        return new(key, gib.ToString("0.##", CultureInfo.CurrentCulture), "GiB", FactStatus.Ok, FactSource.Native, api, gib.ToString("0.#", CultureInfo.CurrentCulture) + " GiB");
    }

    private static void ReadAdapters(List<GpuAdapter> gpus)
    {
        // The Description marshalling is only valid for the 64-bit layout the producer checks.
        if (!DxgiInventoryProducer.LayoutSupported) throw new PlatformNotSupportedException();
        // factory stays 0 until Create succeeds, so the outer finally releases only a handle that
        // was actually handed out.
        IDxgiInventoryApi api = new DxgiInventoryProducer.Native(); nint factory = 0;
        try
        {
            Check(api.Create(out factory));
            for (uint index = 0; ; index++)
            {
                var status = api.Enumerate(factory, index, out var adapter);
                // The not-found HRESULT ends enumeration normally; any other failure throws
                // through Check, and adapters already added stay in the list.
                if (status == DxgiInventoryProducer.NotFound) return;
                try
                {
                    Check(status);
                    Check(api.Describe(adapter, out var description));
                    var kind = AdapterClassification.Classify(description.Flags, description.VendorId, description.DedicatedVideoMemory, out _);
                    gpus.Add(new(description.Name, description.VendorId, description.DeviceId, description.DedicatedVideoMemory, description.SharedSystemMemory, kind));
                }
                finally { if (adapter != 0) api.Release(adapter); }
            }
        }
        finally { if (factory != 0) api.Release(factory); }
        // A negative HRESULT is a failure; zero and positive success codes pass.
        static void Check(int status) { if (status < 0) throw new COMException("DXGI call failed.", status); }
    }

    private static void ReadDisplays(List<ActiveDisplay> displays)
    {
        PathInfo[] paths; ModeInfo[] modes; int status;
        // The topology can change between sizing and querying; the query then asks to be sized again.
        do
        {
            status = GetDisplayConfigBufferSizes(OnlyActivePaths, out var pathCount, out var modeCount);
            if (status != 0) throw new Win32Exception(status);
            // Arrays are sized to the counts reported just now. QueryDisplayConfig then rewrites
            // pathCount to the number it filled, and the resize trims paths to that number.
            paths = new PathInfo[pathCount]; modes = new ModeInfo[modeCount];
            status = QueryDisplayConfig(OnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0);
            Array.Resize(ref paths, (int)pathCount);
        } while (status == InsufficientBuffer);
        if (status != 0) throw new Win32Exception(status);
        foreach (var path in paths)
        {
            // A path whose source-mode index lies outside the mode array, or points at a
            // non-source mode, has no resolution or position to report and is skipped.
            if (path.SourceModeIndex >= modes.Length || modes[path.SourceModeIndex].InfoType != SourceMode) continue;
            var mode = modes[path.SourceModeIndex];
            // The target is named by its adapter LUID and target id; Size must equal the struct
            // size for the request to be accepted.
            var target = new TargetName { Type = GetTargetName, Size = (uint)Marshal.SizeOf<TargetName>(), AdapterLow = path.TargetAdapterLow, AdapterHigh = path.TargetAdapterHigh, Id = path.TargetId };
            // Without a friendly name (often an internal panel) the EDID maker and the connector
            // still tell the player which screen is meant.
            var name = DisplayConfigGetDeviceInfo(ref target) == 0 && !string.IsNullOrWhiteSpace(target.FriendlyName) ? target.FriendlyName
                : $"{DisplayIdentity.DecodePnpId(target.EdidManufactureId) ?? "Display"} ({DisplayIdentity.OutputTechnologyName(path.OutputTechnology)})";
            // Windows places the primary display's top-left corner at the desktop origin.
            displays.Add(new(name, mode.Width, mode.Height, path.RefreshNumerator, path.RefreshDenominator, mode.X == 0 && mode.Y == 0));
        }
    }

    /// <summary>
    /// Reports installed memory in KiB.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths, ref uint modeCount, [Out] ModeInfo[] modes, nint topology);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref TargetName request);

    /// <summary>
    /// MEMORYSTATUSEX; TotalPhys is the physical memory visible to Windows, which can be less than
    /// the installed amount.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatus { public uint Length, MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }

    /// <summary>DISPLAYCONFIG_PATH_INFO, 72 bytes: source info, target info, flags.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo
    {
        /// <summary>
        /// The high halves of the LUIDs are signed, as in the Win32 LUID.
        /// </summary>
        public uint SourceAdapterLow; public int SourceAdapterHigh; public uint SourceId, SourceModeIndex, SourceStatus;
        public uint TargetAdapterLow; public int TargetAdapterHigh; public uint TargetId, TargetModeIndex, OutputTechnology, Rotation, Scaling, RefreshNumerator, RefreshDenominator, ScanLineOrdering;
        public int TargetAvailable; public uint TargetStatus, Flags;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO, 64 bytes; only the source-mode arm of the union is read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct ModeInfo
    {
        /// <summary>
        /// After the 4-byte type, a 4-byte id and an 8-byte adapter LUID, the union starts at 16:
        /// width, height, pixel format at 24, then the position's x and y.
        /// </summary>
        [FieldOffset(0)] public uint InfoType;
        [FieldOffset(16)] public uint Width;
        [FieldOffset(20)] public uint Height;
        [FieldOffset(28)] public int X;
        [FieldOffset(32)] public int Y;
    }

    /// <summary>DISPLAYCONFIG_TARGET_DEVICE_NAME, 420 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TargetName
    {
        /// <summary>
        /// The 20-byte request header (type, size, LUID, id), then flags, output technology, EDID
        /// ids and connector; the 64- and 128-character UTF-16 strings bring the total to 420
        /// bytes.
        /// </summary>
        public uint Type, Size, AdapterLow; public int AdapterHigh; public uint Id, Flags, OutputTechnology;
        public ushort EdidManufactureId, EdidProductCodeId; public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DevicePath;
    }
}
