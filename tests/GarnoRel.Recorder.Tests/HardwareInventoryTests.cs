/*
 * Runs DxgiInventoryProducer.Read against a fake IDxgiInventoryApi that counts releases, and
 * checks the readiness text RecordingReadiness builds from a hand-made MachineScan passed through
 * SystemCollector. The fake returns handle index + 10 for each index below its count and NotFound
 * from there on, so each expected release count is the adapters enumerated plus the factory.
 */
using GarnoRel.Recorder.Collection;
using GarnoRel.Recorder.Collection.Native;
using GarnoRel.Recorder.UI;

namespace GarnoRel.Recorder.Tests;

public sealed class HardwareInventoryTests
{
    [Fact]
    public void DxgiReadStopsAtEndOfListAndReleasesEveryHandle()
    {
        var dxgi = new FakeDxgi(2);
        var result = DxgiInventoryProducer.Read(dxgi);
        Assert.Equal(("observed_inventory", 0), (result.State, result.Hresult));
        // LuidHigh -1 keeps its bits; LuidLow is the fake adapter handle (index + 10).
        Assert.Equal(["ffffffff0000000a", "ffffffff0000000b"], result.Adapters.Select(a => a.Identity.AdapterLuid));
        // Two adapters plus the factory make 3; the NotFound call at index 2 hands back handle 0
        // and adds no release.
        Assert.Equal(3, dxgi.Released);
    }

    [Fact]
    public void DxgiFailingDescriptionKeepsEarlierAdaptersAndReportsFailure()
    {
        // Describe succeeds on call 0 and fails on call 1, the one equal to failAt, so only the
        // first adapter is kept.
        var dxgi = new FakeDxgi(3, failAt: 1);
        var result = DxgiInventoryProducer.Read(dxgi);
        Assert.Equal(("partial_or_failed", unchecked((int)0x80004005)), (result.State, result.Hresult));
        Assert.Single(result.Adapters);
        // Both enumerated adapters and the factory are released; the third is never enumerated.
        Assert.Equal(3, dxgi.Released);
    }

    [Fact]
    public void DxgiMoreThan64AdaptersKeeps64AndReleasesTheExtraOne()
    {
        // Read keeps 64 adapters, enumerates and releases a 65th to detect the overflow, and
        // releases the factory, so the count is 64 + 1 + 1 = 66.
        var dxgi = new FakeDxgi(70);
        var result = DxgiInventoryProducer.Read(dxgi);
        Assert.Equal("capacity_exceeded", result.State);
        Assert.Equal(64, result.Adapters.Length);
        Assert.Equal(66, dxgi.Released);
    }

    [Fact]
    public void ReadinessNamesTheDisplaysAndAdaptersSystemCollectorReports()
    {
        var scan = new MachineScan([],
            [new("NVIDIA GeForce RTX 4070", 0x10DE, 0x2786, 12UL << 30, 0, AdapterKind.Unknown), new("Microsoft Basic Render Driver", 0x1414, 0x8C, 0, 0, AdapterKind.Software)],
            [new("DELL U2720Q", 3840, 2160, 59950, 1000, true), new("LEN T24", 1920, 1080, 60, 1, false)], [], DateTimeOffset.UtcNow);
        var rows = RecordingReadiness.Describe(SystemCollector.Read(scan), []);
        // The Display row lists each display's name and width × height, in scan order and
        // separated by commas.
        Assert.StartsWith("DELL U2720Q 3840 × 2160, LEN T24 1920 × 1080.", rows.Single(r => r.Part == "Display").Description);
        // The adapter has no sensors, so Windows' own inventory gives it a row; the software one has none.
        Assert.StartsWith("NVIDIA GeForce RTX 4070 · Detected by Windows.", Assert.Single(rows, r => r.Part == "GPU").Description);
    }

    /// <summary>
    /// Create always succeeds with factory handle 1. Describe fails only on the call whose count
    /// equals failAt, so the default -1 never fails. Release counts every call, the factory's
    /// included.
    /// </summary>
    private sealed class FakeDxgi(int count, int failAt = -1) : IDxgiInventoryApi
    {
        internal int Released;
        private int _described;
        public int Create(out nint factory) { factory = 1; return 0; }
        public int Enumerate(nint factory, uint index, out nint adapter)
        { adapter = index < count ? (nint)(index + 10) : 0; return index < count ? 0 : DxgiInventoryProducer.NotFound; }
        public int Describe(nint adapter, out DxgiInventoryProducer.Description description)
        {
            // LuidLow is the handle itself, so index 0 gives handle 10, which shows as 0a at the
            // end of the first expected LUID.
            description = new() { LuidHigh = -1, LuidLow = (uint)adapter, VendorId = 0x10DE, Name = "" };
            return _described++ == failAt ? unchecked((int)0x80004005) : 0;
        }
        public void Release(nint instance) => Released++;
    }
}
