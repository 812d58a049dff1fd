/*
 * Lists graphics adapters through a factory object, using either the supplied IDxgiInventoryApi or
 * the Native caller that goes through COM function tables. Read creates the factory, then
 * enumerates adapters by index and describes each one. It turns each adapter's identity fields
 * into DxgiIdentityMetadata and keeps them with the adapter's flags. Every exit goes through
 * Finish, which records the start and end timestamps and the adapters gathered so far, so a failed
 * read still returns a partial list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarnoRel.Recorder.Collection;
internal static class DxgiInventoryProducer
{
    internal const int NotFound = unchecked((int)0x887A0002);
    /// <summary>
    /// Read runs only when the process is 64-bit and Description marshals to exactly the size and
    /// LuidLow offset checked here, because the native calls write straight into that struct.
    /// </summary>
    internal static bool LayoutSupported => IntPtr.Size == 8 && Marshal.SizeOf<Description>() == 312 &&
        Marshal.OffsetOf<Description>(nameof(Description.LuidLow)).ToInt32() == 296;
    internal static Result Read(IDxgiInventoryApi? supplied = null)
    {
        var before = Stopwatch.GetTimestamp(); var items = new List<Item>(); IntPtr factory = IntPtr.Zero;
        // This check comes before the api is created, so an unsupported layout never touches the
        // native library; the result has a null status and no adapters.
        if (!LayoutSupported) return Finish("unsupported_layout", null);
        var api = supplied ?? new Native();
        try
        {
            int status = api.Create(out factory); if (status < 0 || factory == IntPtr.Zero) return Finish("failed", status);
            // Index 64 is probed only to detect overflow: a successful enumeration there returns
            // capacity_exceeded, so at most 64 adapters (indexes 0 to 63) are collected.
            for (uint index = 0; index <= 64u; index++)
            {
                IntPtr adapter = IntPtr.Zero;
                try
                {
                    status = api.Enumerate(factory, index, out adapter);
                    // NotFound is the normal end of enumeration and is reported with status 0. For
                    // example, two adapters followed by NotFound at index 2 give
                    // observed_inventory with two items.
                    if (status == NotFound) return Finish("observed_inventory", 0);
                    if (status < 0 || adapter == IntPtr.Zero) return Finish("partial_or_failed", status);
                    if (index == 64u) return Finish("capacity_exceeded");
                    status = api.Describe(adapter, out Description description); if (status < 0) return Finish("partial_or_failed", status);
                    var identity = DxgiIdentityMetadata.FromDescription(description.LuidHigh, description.LuidLow, description.VendorId, description.DeviceId, description.SubsysId, description.Revision, "inventory");
                    // A LUID that was already seen aborts the whole read instead of skipping the
                    // repeat, and the items gathered before it stay in the result.
                    if (items.Any(item => item.Identity.AdapterLuid == identity.AdapterLuid)) return Finish("duplicate_identity");
                    items.Add(new Item(identity, description.Flags));
                }
                finally { if (adapter != IntPtr.Zero) api.Release(adapter); }
            }
            return Finish("capacity_exceeded");
        }
        catch (Exception exception) when (exception is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        { return Finish("failed", exception.HResult); }
        finally { if (factory != IntPtr.Zero) api.Release(factory); }
        // The spread copies items into a new array, and the end timestamp is taken at the moment
        // of exit.
        Result Finish(string state, int? status = null) => new(state, status, before, Stopwatch.GetTimestamp(), [.. items]);
    }
    internal sealed record Item(DxgiIdentityMetadata Identity, uint Flags);
    internal sealed record Result(string State, int? Hresult, long QpcBefore, long QpcAfter, Item[] Adapters);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Description
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
        public uint VendorId, DeviceId, SubsysId, Revision; public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow; public int LuidHigh; public uint Flags;
    }
    internal sealed class Native : IDxgiInventoryApi
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int Enum(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int Desc(IntPtr self, out Description description);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint Drop(IntPtr self);
        [DllImport("dxgi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int CreateDXGIFactory1(in Guid iid, out IntPtr factory);
        /// <summary>
        /// Reads the object's first pointer (its function table), then the entry at index times
        /// pointer size, wrapped as a delegate. For example, index 12 on 64-bit is byte offset 96.
        /// </summary>
        private static T Slot<T>(IntPtr instance, int index) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), index * IntPtr.Size));
        public int Create(out IntPtr factory) => CreateDXGIFactory1(new Guid("770aae78-f26f-4dba-a829-253c83d1b387"), out factory);
        public int Enumerate(IntPtr factory, uint index, out IntPtr adapter) => Slot<Enum>(factory, 12)(factory, index, out adapter);
        public int Describe(IntPtr adapter, out Description description) => Slot<Desc>(adapter, 10)(adapter, out description);
        public void Release(IntPtr instance) => Slot<Drop>(instance, 2)(instance);
    }
}
