/*
 * Loads the system ADL library, creates a context with a managed allocation callback, lists the
 * adapters, and on demand starts a PMLog session for each adapter whose shared memory block is
 * then sampled by every Read. The constructor resolves all entry points, creates the context,
 * fills Adapters and sets Status and Reason; Read returns data only when Status is "ok".
 * Per-adapter Session objects hold the device handle, the started flag and the logging address,
 * and a failed session is torn down and retried once five seconds have passed. Dispose releases
 * the sessions, then the context, then every buffer the allocator handed out, then the library.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GarnoRel.Recorder.Collection;

/// <summary>
/// Outcome of one Read. When Status is not "ok", the timestamp and rate are zero and Values is
/// empty, except in the duplicate-sensor "failed" case, which keeps the sample's timestamp and
/// rate.
/// </summary>
internal sealed record AmdMetricFrame(
    string Status,
    ulong DriverTimestamp,
    uint SampleRate,
    IReadOnlyDictionary<int, uint> Values);

internal sealed class AmdAdlNative : IAmdMetrics
{
    /// <summary>
    /// Sizes the sensor arrays in SupportInfo and StartInput, and half of LogData.Values, which
    /// holds id/value pairs.
    /// </summary>
    internal const int MaxSensors = 256;
    internal const int MaxAdapters = 250;
    nint _library;
    nint _context;
    readonly Allocate _allocate;
    /// <summary>
    /// Running total of bytes handed to ADL through _allocate; it is guarded by the lock on
    /// _allocations and reset only in Dispose.
    /// </summary>
    long _allocatedBytes;
    /// <summary>
    /// Every buffer returned by the allocator callback; these are freed only in Dispose, not per
    /// call.
    /// </summary>
    readonly List<nint> _allocations = [];
    Destroy? _destroy;
    Support? _support;
    DeviceCreate? _deviceCreate;
    DeviceDestroy? _deviceDestroy;
    Start? _start;
    Stop? _stop;
    readonly List<AmdAdapter> _adapters = [];
    public IReadOnlyList<AmdAdapter> Adapters => _adapters;
    /// <summary>
    /// Keyed by the adapter index passed to Read; an entry is created on first use.
    /// </summary>
    readonly Dictionary<int, Session> _sessions = [];

    public string Status { get; private set; } = "unsupported";
    public string Reason { get; private set; } =
        "AMD System32 ADL library is unavailable; an AMD display driver exposing PMLog is required.";

    internal AmdAdlNative()
    {
        // Allocator given to Create. It returns 0 for requests of zero or less or over 16 MiB, and
        // once 1024 buffers or 64 MiB in total are outstanding. For example, with 60 MiB
        // outstanding, a 5 MiB request returns 0. Any exception from AllocHGlobal is caught and
        // also yields 0.
        _allocate = bytes =>
        {
            if (bytes <= 0 || bytes > 16 * 1024 * 1024) return 0;
            try
            {
                lock (_allocations)
                {
                    if (_allocations.Count >= 1024 ||
                        _allocatedBytes + bytes > 64L * 1024 * 1024)
                        return 0;
                    var p = Marshal.AllocHGlobal(bytes);
                    _allocations.Add(p);
                    _allocatedBytes += bytes;
                    return p;
                }
            }
            catch
            {
                return 0;
            }
        };
        try
        {
            // Loads only from the system directory; if loading fails, Status stays "unsupported"
            // with the default Reason.
            if (!NativeLibrary.TryLoad(
                    Path.Combine(Environment.SystemDirectory, "atiadlxx.dll"),
                    out _library)) return;
            var create = Get<Create>("ADL2_Main_Control_Create");
            _destroy = Get<Destroy>("ADL2_Main_Control_Destroy");
            var count = Get<Count>("ADL2_Adapter_NumberOfAdapters_Get");
            var info = Get<Info>("ADL2_Adapter_AdapterInfo_Get");
            _support = Get<Support>("ADL2_Adapter_PMLog_Support_Get");
            _deviceCreate = Get<DeviceCreate>("ADL2_Device_PMLog_Device_Create");
            _deviceDestroy = Get<DeviceDestroy>("ADL2_Device_PMLog_Device_Destroy");
            _start = Get<Start>("ADL2_Adapter_PMLog_Start");
            _stop = Get<Stop>("ADL2_Adapter_PMLog_Stop");
            // All nine exports are required; if any one is absent, Status stays "unsupported".
            if (create is null || _destroy is null || count is null || info is null ||
                _support is null || _deviceCreate is null || _deviceDestroy is null ||
                _start is null || _stop is null)
            { Reason = "The installed AMD driver does not expose all required owned PMLog entry points."; return; }
            // A zero return code with a zero context still counts as failure and maps through
            // ResultStatus(-1) to "failed".
            var rc = create(_allocate, 1, out _context);
            if (rc != 0 || _context == 0) { Status = ResultStatus(rc == 0 ? -1 : rc); Reason = "AMD ADL context creation returned " + rc; return; }
            rc = count(_context, out var number);
            if (rc != 0 || number is < 0 or > MaxAdapters)
            { Status = ResultStatus(rc == 0 ? -1 : rc); Reason = "AMD adapter enumeration failed or exceeded its bound."; return; }
            var size = Marshal.SizeOf<AdapterInfo>();
            if (number > 0)
            {
                // The checked multiply throws on overflow, which the outer catch turns into
                // "failed".
                var raw = Marshal.AllocHGlobal(checked(number * size));
                try
                {
                    // Zeroes the whole buffer, then writes the struct size into the leading Size
                    // field of every entry before the driver fills it.
                    Marshal.Copy(new byte[number * size], 0, raw, number * size);
                    for (var i = 0; i < number; i++) Marshal.WriteInt32(raw, i * size, size);
                    rc = info(_context, raw, number * size);
                    if (rc != 0) { Status = ResultStatus(rc); Reason = "AMD adapter information returned " + rc; return; }
                    for (var i = 0; i < number; i++)
                    {
                        var data = Marshal.PtrToStructure<AdapterInfo>(raw + i * size);
                        // Keeps entries whose Vendor is 1002 or 0x1002, whose Exist is 1, and
                        // whose index, bus and device are not negative; null name and PnP strings
                        // become empty.
                        if (data.Vendor is 1002 or 0x1002 && data.Exist == 1 &&
                            data.Index >= 0 && data.Bus >= 0 && data.Device >= 0)
                            _adapters.Add(new AmdAdapter(data.Index, (data.Name ?? "").Trim(),
                                (data.Pnp ?? "").Trim(), data.Bus, data.Device, data.Function));
                    }
                }
                finally { Marshal.FreeHGlobal(raw); }
            }
            // Reached even when no adapter passes the filter, so Status can be "ok" with an empty
            // Adapters list.
            Status = "ok";
            Reason = "Experimental AMD PMLog last-period flags. Each sensor needs explicit support and a fresh, coherent driver sample. Physical AMD validation is pending.";
        }
        catch (Exception exception)
        {
            Status = "failed";
            Reason = "AMD ADL setup failed: " + exception.GetType().Name;
        }
    }

    /// <summary>
    /// Returns null when the export is absent, which the constructor checks for all nine delegates.
    /// </summary>
    T? Get<T>(string name) where T : Delegate =>
        NativeLibrary.TryGetExport(_library, name, out var p)
            ? Marshal.GetDelegateForFunctionPointer<T>(p) : null;
    /// <summary>
    /// 0 maps to "ok", -23 to "permission_denied", and -22, -25, -8 or -10 to "unsupported";
    /// anything else, such as -1, maps to "failed".
    /// </summary>
    internal static string ResultStatus(int result) => result == 0 ? "ok" :
        result == -23 ? "permission_denied" :
        result is -22 or -25 or -8 or -10 ? "unsupported" : "failed";

    public AmdMetricFrame Read(int adapter)
    {
        if (Status != "ok") return new AmdMetricFrame(Status, 0, 0, new Dictionary<int,uint>());
        if (!_sessions.TryGetValue(adapter, out var session))
            _sessions[adapter] = session = new Session();
        // A session that did not reach "ok" is released and replaced once its five-second
        // RetryAfter has passed, so the setup block below runs again. This includes the no-sensor
        // case, which leaves Status at its default.
        if (session.Attempted && session.Status != "ok" && Stopwatch.GetTimestamp() >= session.RetryAfter)
        {
            ReleaseSession(adapter, session);
            _sessions[adapter] = session = new Session();
        }
        if (!session.Attempted)
        {
            session.Attempted = true;
            session.RetryAfter = Stopwatch.GetTimestamp() + 5 * Stopwatch.Frequency;
            SupportInfo supported = new()
                { Sensors = new ushort[MaxSensors], Reserved = new int[16] };
            var rc = _support!(_context, adapter, ref supported);
            if (rc != 0) { session.Status = ResultStatus(rc); return new AmdMetricFrame(session.Status, 0, 0, new Dictionary<int,uint>()); }
            // The support list ends at the first zero id; only the GPU and CPU sensor ids defined
            // by AmdLimitSource are kept.
            foreach (var sensorId in supported.Sensors.TakeWhile(id => id != 0))
                if (sensorId is AmdLimitSource.GpuSensor or AmdLimitSource.CpuSensor) session.Supported.Add(sensorId);
            if (session.Supported.Count == 0)
                return new AmdMetricFrame("unsupported", 0, 0, new Dictionary<int,uint>());
            // A zero device handle with a zero return code is mapped to "failed" through
            // ResultStatus(-1).
            rc = _deviceCreate!(_context, adapter, out session.Device);
            if (rc != 0 || session.Device == 0)
            { session.Status = ResultStatus(rc == 0 ? -1 : rc); return new AmdMetricFrame(session.Status, 0, 0, new Dictionary<int,uint>()); }
            StartInput input = new() { Sensors = new ushort[MaxSensors], SampleRate = 1000, Reserved = new int[15] };
            var count = 0;
            // Sensors are requested in ascending id order; unused slots stay zero.
            foreach (var sensorId in session.Supported.Order()) input.Sensors[count++] = (ushort)sensorId;
            StartOutput output = new() { Reserved = new int[14] };
            rc = _start!(_context, adapter, ref input, ref output, session.Device);
            // Started is recorded apart from the address check, so ReleaseSession still stops a
            // session that started but returned a zero address.
            session.Started = rc == 0;
            session.Address = (nint)output.LoggingAddress;
            session.Status = rc != 0 ? ResultStatus(rc) :
                session.Address == 0 ? "failed" : "ok";
        }
        if (session.Status != "ok") return new AmdMetricFrame(session.Status, 0, 0, new Dictionary<int,uint>());
        // Offset 8 is LastUpdated, which sits after the two uint fields. It is read before and
        // after copying the whole block. A zero value means no sample yet, and a mismatch means
        // the block changed during the copy; either case returns "stale".
        var first = (ulong)Marshal.ReadInt64(session.Address, 8);
        var data = Marshal.PtrToStructure<LogData>(session.Address);
        var after = (ulong)Marshal.ReadInt64(session.Address, 8);
        if (first == 0 || first != data.LastUpdated || first != after)
            return new AmdMetricFrame("stale", 0, 0, new Dictionary<int,uint>());
        var values = new Dictionary<int, uint>();
        // Walks id/value pairs until a zero id or 256 pairs. Ids outside Supported are skipped,
        // and a supported id seen twice yields "failed". For example, pairs (G,5),(X,7),(0,…) give
        // {G:5} when only G is supported.
        for (var pair = 0; pair < MaxSensors * 2 && data.Values[pair] != 0; pair += 2)
        {
            // The checked cast throws for ids above int.MaxValue, and Read does not catch this.
            var sensorId = checked((int)data.Values[pair]);
            if (session.Supported.Contains(sensorId) && !values.TryAdd(sensorId, data.Values[pair + 1]))
                return new AmdMetricFrame("failed", data.LastUpdated, data.SampleRate,
                    new Dictionary<int, uint>());
        }
        return new AmdMetricFrame("ok", data.LastUpdated, data.SampleRate, values);
    }

    /// <summary>
    /// Setup state for one adapter, reused across Reads until a retry or Dispose releases it.
    /// </summary>
    sealed class Session
    {
        internal uint Device;
        internal bool Started;
        internal bool Attempted;
        internal HashSet<int> Supported = [];
        internal nint Address;
        internal string Status = "unsupported";
        /// <summary>
        /// A Stopwatch tick value, set to five seconds after the setup attempt began.
        /// </summary>
        internal long RetryAfter;
    }

    /// <summary>
    /// Sessions are released first because stop and destroy pass _context, which is zeroed next.
    /// GC.KeepAlive keeps the allocator delegate reachable up to this point.
    /// </summary>
    public void Dispose()
    {
        foreach (var (adapter, session) in _sessions) ReleaseSession(adapter, session);
        _sessions.Clear();
        if (_context != 0) { try { _destroy?.Invoke(_context); } catch { } _context = 0; }
        lock (_allocations)
        {
            foreach (var p in _allocations) Marshal.FreeHGlobal(p);
            _allocations.Clear(); _allocatedBytes = 0;
        }
        if (_library != 0) { NativeLibrary.Free(_library); _library = 0; }
        GC.KeepAlive(_allocate);
    }

    /// <summary>
    /// Native errors are swallowed. Stop runs only if the session started and destroy only for a
    /// non-zero device, and both flags are cleared, so a second call does nothing.
    /// </summary>
    void ReleaseSession(int adapter, Session session)
    {
        if (session.Started) { try { _stop?.Invoke(_context, adapter, session.Device); } catch { } session.Started = false; }
        if (session.Device != 0) { try { _deviceDestroy?.Invoke(_context, session.Device); } catch { } session.Device = 0; }
        session.Address = 0;
    }

    /// <summary>
    /// ANSI fixed 256-character strings; the driver reads Size, which the constructor sets to
    /// Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct AdapterInfo
    {
        public int Size; public int Index;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? Udid;
        public int Bus; public int Device; public int Function; public int Vendor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? Display;
        public int Present; public int Exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? DriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? DriverPathExt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? Pnp;
        public int OsDisplayIndex;
    }
    /// <summary>
    /// The allocator uses StdCall, while the exported functions are declared Cdecl.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate nint Allocate(int bytes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Create(Allocate allocate, int connected, out nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Destroy(nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Count(nint context, out int count);
    /// <summary>
    /// Values holds id/value pairs; LastUpdated at offset 8 is what Read compares around the copy.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LogData
    {
        public uint Version; public uint SampleRate; public ulong LastUpdated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxSensors * 2)] public uint[] Values;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public uint[] Reserved;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Start(nint context, int adapter, ref StartInput input, ref StartOutput output, uint device);
    internal struct StartInput
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxSensors)] public ushort[] Sensors;
        public uint SampleRate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] public int[] Reserved;
    }
    internal struct StartOutput
    {
        public ulong LoggingAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)] public int[] Reserved;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Stop(nint context, int adapter, uint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Support(nint context, int adapter, ref SupportInfo info);
    /// <summary>
    /// Filled by the support call; the id list is read until its first zero.
    /// </summary>
    internal struct SupportInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxSensors)] public ushort[] Sensors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public int[] Reserved;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Info(nint context, nint info, int bytes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int DeviceCreate(nint context, int adapter, out uint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int DeviceDestroy(nint context, uint device);
}
