namespace GarnoRel.Recorder.Collection;

/// <summary>
/// The four DXGI calls the inventory makes, so a test can stand in for the factory and adapters.
/// Each int is an HRESULT; every handle handed out is later given to Release.
/// </summary>
internal interface IDxgiInventoryApi
{
    int Create(out nint factory);
    int Enumerate(nint factory, uint index, out nint adapter);
    int Describe(nint adapter, out DxgiInventoryProducer.Description description);
    void Release(nint instance);
}

/// <summary>
/// Identifies an adapter by LUID and PCI IDs only; the adapter name is deliberately left out.
/// </summary>
internal sealed record DxgiIdentityMetadata(string AdapterLuid, uint VendorId, uint DeviceId, uint SubsysId, uint Revision, string Source)
{
    // The high part is reinterpreted, not widened, so -1 keeps its bits as ffffffff.
    internal static DxgiIdentityMetadata FromDescription(int luidHigh, uint luidLow, uint vendorId, uint deviceId, uint subsysId, uint revision, string source) =>
        new($"{unchecked((uint)luidHigh):x8}{luidLow:x8}", vendorId, deviceId, subsysId, revision, source);
}
