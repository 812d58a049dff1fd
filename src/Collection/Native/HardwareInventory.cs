/*
 * Classifies DXGI adapters and turns raw display values into readable text: the EDID manufacturer
 * ID, the output technology code and the rational refresh rate. Each helper is a pure function
 * with no shared state.
 */
namespace GarnoRel.Recorder.Collection.Native;

public static class AdapterClassification
{
    // Windows SDK constants are authoritative: DXGI_ADAPTER_FLAG_SOFTWARE and PCI vendor 0x1414.
    public const uint FlagSoftware = 0x00000002;
    public const uint VendorMicrosoft = 0x1414;

    /// <summary>
    /// Returns Software only: the software flag is tested first, then the vendor ID. Every other
    /// adapter is Unknown, whatever its memory size. The out string records which rule decided.
    /// </summary>
    public static AdapterKind Classify(uint flags, uint vendorId, ulong dedicatedVideoMemoryBytes, out string basis)
    {
        if ((flags & FlagSoftware) != 0) { basis = "DXGI reports the DXGI_ADAPTER_FLAG_SOFTWARE flag."; return AdapterKind.Software; }
        if (vendorId == VendorMicrosoft) { basis = "Vendor ID 0x1414 (Microsoft Basic Render Driver)."; return AdapterKind.Software; }
        basis = "DXGI does not distinguish integrated from discrete graphics here. Memory capacity alone cannot establish the adapter type.";
        return AdapterKind.Unknown;
    }
}

public static class DisplayIdentity
{
    public static string? DecodePnpId(ushort raw)
    {
        if (raw == 0) { return null; }
        // EDID stores the manufacturer ID big-endian, so the bytes are swapped before the three
        // 5-bit letters are read. For example, raw 0x2104 becomes 0x0421, which gives letters
        // 1,1,1, or "AAA".
        var swapped = (ushort)((raw >> 8) | (raw << 8));
        char L(int shift) => (char)('A' + ((swapped >> shift) & 0x1F) - 1);
        var value = new string([L(10), L(5), L(0)]);
        // Any 5-bit value outside 1–26 gives a non-letter, so the whole ID is rejected as null.
        return value.All(char.IsAsciiLetterUpper) ? value : null;
    }
    /// <summary>
    /// Codes not listed fall back to a hex label, e.g. 19 gives "Unknown (0x13)".
    /// </summary>
    public static string OutputTechnologyName(uint t) => t switch {
        0xFFFFFFFF => "Other", 0 => "VGA (HD15)", 1 => "S-Video", 2 => "Composite", 3 => "Component", 4 => "DVI", 5 => "HDMI", 6 => "LVDS", 8 => "D Jpn", 9 => "SDI", 10 => "DisplayPort (external)", 11 => "DisplayPort (embedded)", 12 => "UDI (external)", 13 => "UDI (embedded)", 14 => "SDTV dongle", 15 => "Miracast", 16 => "Indirect wired", 17 => "Indirect virtual", 18 => "DisplayPort over USB", 0x80000000 => "Internal", _ => $"Unknown (0x{t:X})" };

    /// <summary>
    /// For example, 60000/1001 gives about 59.94 Hz. A zero denominator yields null instead of
    /// infinity or NaN.
    /// </summary>
    public static double? RefreshHz(ulong numerator, ulong denominator) => denominator == 0 ? null : numerator / (double)denominator;
}
