/*
 * Reads GPU and CPU throttling and power-limit state from native interfaces and turns it into
 * SensorReading values, each carrying a status string. NvidiaLimitSource loads NVML, resolves its
 * entry points as delegates and records device handles. On each Sample it maps reason bitmasks
 * through fixed masks, but only for GPUs whose name matches exactly one device. IntelLimitSource
 * decides from CPUID which status fields apply and lists logical processors per group; Sample pins
 * the thread through NativeAffinity around each register read. Both return null-valued readings
 * carrying the setup status when setup did not reach ok.
 */
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using GarnoRel.Recorder.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace GarnoRel.Recorder.Collection;

// Native reason flags only expose reasons supported by this driver/GPU. No limit is inferred.
internal sealed class NvidiaLimitSource : IDisposable
{
    /// <summary>
    /// Holds 0 while nothing is loaded; Dispose frees the handle and resets it to 0.
    /// </summary>
    private nint _library;
    /// <summary>
    /// Each delegate stays null when its export is missing. The reason-bitmask queries try the
    /// ClocksEvent export names first and fall back to the ThrottleReasons names.
    /// </summary>
    private NoArgs? _shutdown; private Bits? _current, _supported; private UIntQuery? _powerLimit;
    /// <summary>
    /// U is always the empty string here; H is the handle that later bitmask and power-limit
    /// queries use.
    /// </summary>
    private readonly List<(string U, string Name, nint H)> _devices = [];
    /// <summary>
    /// Stays unsupported unless init fails (Status of its code), enumeration completes (ok) or
    /// setup throws (failed). Sample stamps it on every reading while it is not ok.
    /// </summary>
    private string _status = "unsupported";
    internal const string Source = "NVIDIA NVML/clock-event-reasons";
    internal string Reason { get; private set; } = "NVIDIA's system NVML library is unavailable.";
    internal object[] LastQueries { get; private set; } = [];
    internal NvidiaLimitSource()
    {
        try
        {
            // Loads only from the system directory; on failure the constructor returns with the
            // default reason and status.
            if (!NativeLibrary.TryLoad(Path.Combine(Environment.SystemDirectory, "nvml.dll"), out _library)) return;
            if (Get<NoArgs>("nvmlInit_v2") is not { } init) { Reason = "NVML initialization entry point is unavailable."; return; }
            int rc = init(); if (rc != 0) { _status = Status(rc); Reason = $"NVML initialization returned {rc}"; return; }
            _shutdown = Get<NoArgs>("nvmlShutdown"); _current = Get<Bits>("nvmlDeviceGetCurrentClocksEventReasons") ?? Get<Bits>("nvmlDeviceGetCurrentClocksThrottleReasons");
            _supported = Get<Bits>("nvmlDeviceGetSupportedClocksEventReasons") ?? Get<Bits>("nvmlDeviceGetSupportedClocksThrottleReasons");
            _powerLimit = Get<UIntQuery>("nvmlDeviceGetEnforcedPowerLimit");
            var count = Get<Count>("nvmlDeviceGetCount_v2"); var handle = Get<Handle>("nvmlDeviceGetHandleByIndex_v2"); var name = Get<Name>("nvmlDeviceGetName");
            // A missing export, a failed count or more than 32 devices leaves status unsupported
            // even though NVML was initialized; _shutdown is already set, so Dispose still calls
            // it.
            if (count is null || handle is null || name is null || count(out uint n) != 0 || n > 32) return;
            // Devices whose handle or name query fails are skipped; names are read into a
            // 256-character buffer.
            for (uint i = 0; i < n; i++) if (handle(i, out nint h) == 0) { var sb = new StringBuilder(256); if (name(h, sb, 256) == 0) _devices.Add(("", sb.ToString(), h)); }
            _status = "ok"; Reason = "NVML current reasons; only supported, explicit thermal and software power-cap bits qualify.";
        }
        catch (Exception ex) { _status = "failed"; Reason = "NVML setup failed: " + ex.GetType().Name; }
    }
    private T? Get<T>(string name) where T : Delegate => NativeLibrary.TryGetExport(_library, name, out nint p) ? Marshal.GetDelegateForFunctionPointer<T>(p) : null;
    /// <summary>
    /// Maps 0 to ok, 3 or 13 to unsupported, 4 to permission_denied, and any other code to failed.
    /// </summary>
    internal static string Status(int rc) => rc == 0 ? "ok" : rc is 3 or 13 ? "unsupported" : rc == 4 ? "permission_denied" : "failed";
    /// <summary>
    /// Returns null unless every bit of mask is supported, and otherwise 1 if any masked bit is
    /// currently set. For example, mask 0x60 with supported 0x60 and current 0x20 gives 1, while
    /// supported 0x20 gives null.
    /// </summary>
    internal static double? Decode(ulong supported, ulong current, ulong mask) => (supported & mask) == mask ? (current & mask) != 0 ? 1 : 0 : null;
    /// <summary>
    /// Requires exactly one case-insensitive match in each list, so two GPUs sharing a name both
    /// fail.
    /// </summary>
    internal static bool UniqueNameMatch(string name, IReadOnlyList<string> libraryNames, IReadOnlyList<string> driverNames)
        => libraryNames.Count(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) == 1 && driverNames.Count(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) == 1;
    internal IReadOnlyList<SensorReading> Sample(IReadOnlyList<(string Hardware,string Name)> hardware)
    {
        var result = new List<SensorReading>(); var queries = new List<object>();
        foreach (var gpu in hardware)
        {
            var matches = _devices.Where(d => d.Name.Equals(gpu.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // matches[0] is only read when unique is true, which guarantees a single matching
            // device.
            bool unique = UniqueNameMatch(gpu.Name, hardware.Select(d => d.Name).ToArray(), _devices.Select(d => d.Name).ToArray());
            string q = _status; ulong s = 0, c = 0; int? brc = null;
            // The current-reasons query runs only if the supported query returns 0, so brc and q
            // reflect whichever call returned last.
            if (q == "ok") if (!unique || _supported is null || _current is null) q = "unsupported"; else { int rc = _supported(matches[0].H, out s); if (rc == 0) rc = _current(matches[0].H, out c); q = Status(rc); brc = rc; }
            // Kept as diagnostics in LastQueries; the current bitmask is shown only when both
            // queries succeeded.
            queries.Add(new { Hardware = gpu.Hardware, NameUnique = unique, BitmaskRc = brc, Status = q, SupportedMask = "0x" + s.ToString("x"), CurrentValue = q == "ok" ? "0x" + c.ToString("x") : null });
            // R emits one reading per mask. When the bitmask queries succeeded but the mask is not
            // fully supported, the state becomes unsupported with a null value.
            void R(string id,string n,ulong mask,string? kind=null,string? unit=null)
            {
                double? v = q == "ok" ? Decode(s,c,mask) : null; string state = q != "ok" ? q : v is null ? "unsupported" : "ok";
                result.Add(new SensorReading(Stopwatch.GetTimestamp(), gpu.Hardware + "/nvml/" + id, gpu.Hardware, n, kind ?? "factor", unit ?? "ratio", v, state, Source));
            }
            R("thermal_current","GPU thermal throttling current (SW or HW thermal slowdown)",0x60);
            R("power_current","GPU power limit current (software power cap)",0x04);
            R("hw_slowdown","GPU hardware slowdown (cause ambiguous)",0x08);
            R("power_brake","GPU external power brake current",0x80);
            // Gated on _status rather than q, so the power limit is still queried when the bitmask
            // calls failed. The value arrives in milliwatts, e.g. 250000 becomes 250 W.
            if (unique && _status=="ok" && _powerLimit is not null)
            {
                int plrc = _powerLimit(matches[0].H, out uint mw); string plState = Status(plrc);
                result.Add(new SensorReading(Stopwatch.GetTimestamp(), gpu.Hardware + "/nvml/enforced_limit_watts", gpu.Hardware, "GPU configured enforced power limit", "power", "W", plState == "ok" ? mw / 1000.0 : null, plState, Source));
            }
        }
        // Replaced on every Sample, so it only describes the most recent call.
        LastQueries = queries.ToArray(); return result;
    }
    /// <summary>
    /// Shutdown exceptions are swallowed so the library is still freed. Clearing the shutdown
    /// delegate and zeroing the handle stop a second Dispose from calling into or freeing it again.
    /// </summary>
    public void Dispose() { try { _shutdown?.Invoke(); } catch { } _shutdown = null; if (_library != 0) { NativeLibrary.Free(_library); _library = 0; } }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NoArgs();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Bits(nint h,out ulong b);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int UIntQuery(nint h,out uint v);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Count(out uint c);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Handle(uint i,out nint h);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Name(nint h,StringBuilder n,uint l);
}

/// <summary>
/// Pin sets the calling thread's group affinity and returns the previous one for Restore, or null
/// when the call fails; Restore ignores its own result.
/// </summary>
internal static class NativeAffinity
{
    [DllImport("kernel32.dll")] private static extern nint GetCurrentThread();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadGroupAffinity(nint t, ref Affinity a, out Affinity prev);

    /// <summary>
    /// Mask followed by Group and three reserved ushorts, laid out as the Win32 GROUP_AFFINITY
    /// structure that SetThreadGroupAffinity takes.
    /// </summary>
    internal struct Affinity { internal nuint Mask; internal ushort Group, R0, R1, R2; }
    internal static Affinity? Pin(GroupAffinity affinity)
    {
        var requested = new Affinity { Group = affinity.Group, Mask = (nuint)affinity.Mask };
        bool ok = SetThreadGroupAffinity(GetCurrentThread(), ref requested, out var previous);
        return ok ? previous : null;
    }
    internal static void Restore(Affinity previous) { SetThreadGroupAffinity(GetCurrentThread(), ref previous, out _); }
}

// Reads architectural Intel thermal/power status MSRs through the LHM PawnIO Intel-MSR module,
// gated by CPU vendor, family/model and CPUID checks.
internal sealed class IntelLimitSource : IDisposable
{
    /// <summary>
    /// _dts, _package and _power come from CPUID leaf 6 EAX bits 0, 6 and 4, and _rapl from a
    /// family/model list. _threads holds one single-processor affinity per active logical
    /// processor, capped at 64 per group.
    /// </summary>
    private IntelMsr? _msr; private readonly string _hardware; private readonly bool _dts, _package, _power, _rapl; private readonly List<GroupAffinity> _threads = []; private string _status = "unsupported"; internal const string Source = "Intel architectural MSR/PawnIO/LHM-0.9.6";
    internal string Reason { get; private set; } = "Requires one supported Intel CPU package and CPUID thermal capabilities.";
    [DllImport("kernel32.dll")] private static extern ushort GetActiveProcessorGroupCount();
    [DllImport("kernel32.dll")] private static extern uint GetActiveProcessorCount(ushort group);
    internal IntelLimitSource(string hardware,bool permitted,string unavailable)
    {
        _hardware=hardware;
        // The caller's unavailable string becomes the status, and the reason text depends only on
        // whether it equals "unsupported".
        if(!permitted){_status=unavailable;Reason=unavailable=="unsupported"?"Native Intel flags require one identified Intel CPU package; this hardware topology was not enabled.":"CPU status access requires readable PawnIO service state and administrator permission.";return;}
        // Without x86 CPUID support, the source stays unsupported with the default reason.
        if(!System.Runtime.Intrinsics.X86.X86Base.IsSupported)return;
        var leaf0=System.Runtime.Intrinsics.X86.X86Base.CpuId(0,0);
        // Compares leaf 0 registers to fixed vendor values and requires a maximum leaf of at least
        // 6, so the leaf 6 query below is valid.
        if(leaf0.Ecx!=0x6c65746e||leaf0.Edx!=0x49656e69||leaf0.Ebx!=0x756e6547||leaf0.Eax<6){Reason="The architectural Intel flag adapter does not apply to this CPU vendor/features. AMD uses a separate experimental display-driver PMLog adapter where exposed.";return;}
        uint th=(uint)System.Runtime.Intrinsics.X86.X86Base.CpuId(6,0).Eax;_dts=(th&1)!=0;_package=(th&(1<<6))!=0;_power=(th&(1<<4))!=0;
        // For EAX 0x000B06F1, fam = 6 and model = 0xB0 | 0xF = 0xBF, which is in the _rapl list.
        uint fm=(uint)System.Runtime.Intrinsics.X86.X86Base.CpuId(1,0).Eax;uint fam=(fm>>8)&0xf,model=((fm>>12)&0xf0)|((fm>>4)&0xf);
        _rapl=fam==6&&model is 0x97 or 0x9a or 0xb7 or 0xba or 0xbf;
        // With neither thermal flag, no MSR module is opened and status stays unsupported.
        if(!_dts&&!_package)return;
        try
        {
            _msr=new IntelMsr();
            uint groups=GetActiveProcessorGroupCount();
            for(ushort g=0;g<groups;g++)
                for(int i=0;i<Math.Min(64,(int)GetActiveProcessorCount(g));i++)
                    _threads.Add(GroupAffinity.Single(g,i));
            _status="ok";Reason="Architectural current status is sampled; sticky history is separate and is never reset.";
        }
        catch(Exception ex){_status="failed";Reason="IntelMSR module could not open: "+ex.GetType().Name;}
    }
    /// <summary>
    /// Returns the chosen bit as 0.0 or 1.0.
    /// </summary>
    internal static double Bit(ulong value,int index)=>((value>>index)&1)==0?0:1;
    /// <summary>
    /// Takes the 15-bit field at bit 0 or bit 32 and divides it by 2 to the power of the unit
    /// register's low 4 bits. For example, a field of 0x118 (280) with units 3 gives 280 / 8 = 35
    /// W.
    /// </summary>
    internal static double RaplWatts(ulong limits,ulong units,bool second)=>((limits>>(second?32:0))&0x7fff)/Math.Pow(2,units&0xf);
    internal IReadOnlyList<SensorReading> Sample()
    {
        var result=new List<SensorReading>();
        void Add(string id,string name,double? value,string status,string kind="factor",string unit="ratio")=>
            result.Add(new SensorReading(Stopwatch.GetTimestamp(),_hardware+"/intel/"+id,_hardware,name,kind,unit,status=="ok"?value:null,status,Source));
        // On failed setup, only these two readings are produced, each with a null value and the
        // setup status.
        if(_status!="ok"||_msr==null)
        {
            Add("thermal_current","CPU thermal throttling current",null,_status,"factor","ratio");
            Add("power_current","CPU power limit current",null,_status,"factor","ratio");
            return result;
        }
        if(_dts&&_threads.Count>0)
        {
            // Reads on every listed processor and reports 1 if any successful read has bit 0 set.
            // A single failed read marks the reading failed, and Add then nulls the value.
            bool all=true;double anyCore=0;
            foreach(var th in _threads)
            {
                bool ok=ReadOn(0x19c,th,out uint low);
                all&=ok; if(ok)anyCore=Math.Max(anyCore,Bit(low,0));
            }
            Add("thermal_current","CPU any-core thermal throttling current",anyCore,all?"ok":"failed");
        }
        else Add("thermal_current","CPU any-core thermal throttling current",null,"unsupported");
        uint package=0;
        // The package register is read only on the first listed processor. If that read fails,
        // package stays 0 and every dependent reading gets status failed and a null value.
        bool packageOk=_package&&_threads.Count>0&&ReadOn(0x1b1,_threads[0],out package);
        string packageStatus=!_package?"unsupported":packageOk?"ok":"failed";
        Add("package_thermal_current","CPU package thermal throttling current",Bit(package,0),packageStatus);
        Add("thermal_history","CPU package thermal status history since reset or clear",Bit(package,1),packageStatus);
        // The power bits additionally require the _power CPUID flag; otherwise they report
        // unsupported.
        Add("power_current","CPU package power limit current",Bit(package,10),_power?packageStatus:"unsupported");
        Add("power_history","CPU package power history since reset or clear",Bit(package,11),_power?packageStatus:"unsupported");
        if(_rapl&&_threads.Count>0)
        {
            // Both register reads run while pinned to the first listed processor. A failed pin or
            // read yields failed watt readings only, and the enabled readings are then omitted.
            var previous=NativeAffinity.Pin(_threads[0]);
            try
            {
                ulong units=0,limits=0;
                if(previous is null||!_msr.ReadMsr(0x606,ref units)||!_msr.ReadMsr(0x610,ref limits)){Add("pl1_watts","CPU configured PL1 power limit",null,"failed","power","W");Add("pl2_watts","CPU configured PL2 power limit",null,"failed","power","W");}
                else
                {
                    Add("pl1_enabled","CPU configured PL1 enabled",Bit(limits,15),"ok");Add("pl2_enabled","CPU configured PL2 enabled",Bit(limits,47),"ok");
                    Add("pl1_watts","CPU configured PL1 power limit",RaplWatts(limits,units,false),"ok","power","W");Add("pl2_watts","CPU configured PL2 power limit",RaplWatts(limits,units,true),"ok","power","W");
                }
            }
            finally{if(previous!=null)NativeAffinity.Restore(previous.Value);}
        }
        return result;
    }
    private bool ReadOn(uint register,GroupAffinity affinity,out uint low)
    {
        // Pinning makes the read execute on the target processor, and the previous affinity is
        // restored in finally. If pinning fails, the method returns false without reading; the
        // high half is discarded.
        low=0;var previous=NativeAffinity.Pin(affinity);if(previous==null)return false;
        uint high=0;
        bool ok;try{ok=_msr!.ReadMsr(register,ref low,ref high);}finally{NativeAffinity.Restore(previous.Value);}
        return ok;
    }
    /// <summary>
    /// Close exceptions are swallowed, and nulling _msr makes a second Dispose a no-op.
    /// </summary>
    public void Dispose(){try{_msr?.Close();}catch{}_msr=null;}
}
