/*
 * Reads the lost-event counters of a named ETW trace session and returns them with Stopwatch
 * timestamps and a state string. ObserveAsync checks the session name, runs the query on the
 * thread pool and gives up after a timeout. Query builds the properties buffer, calls
 * ControlTraceW and passes the counters to Decode.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GarnoRel.Recorder.Collection;
internal sealed record EtwLossSnapshot(string State, uint? Win32Status, long QpcBefore, long QpcAfter, long? EventsLost, long? LogBuffersLost, long? RealtimeBuffersLost);
internal static class EtwLossQuery
{
    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong handle, string name, IntPtr properties, uint code);
    /// <summary>
    /// Query runs only when the process is 64-bit and both structs marshal to the sizes the buffer
    /// offsets are computed from.
    /// </summary>
    internal static bool LayoutSupported => IntPtr.Size == 8 && Marshal.SizeOf<Wnode>() == 48 && Marshal.SizeOf<Properties>() == 120;
    /// <summary>
    /// Counters are kept only for status 0. Any other status is recorded with null counters, so
    /// status 5, for example, gives query_failed with no counts.
    /// </summary>
    internal static EtwLossSnapshot Decode(uint status, long before, long after, uint events, uint log, uint realtime) =>
        new(status == 0 ? "observed_snapshot" : "query_failed", status, before, after, status == 0 ? events : null, status == 0 ? log : null, status == 0 ? realtime : null);
    internal static async Task<EtwLossSnapshot> ObserveAsync(string name, bool helperReady, Func<string, EtwLossSnapshot>? query = null, int timeoutMs = 500)
    {
        long before = Stopwatch.GetTimestamp();
        // The name must be GarnoRel- followed by exactly 32 hex digits. If it is not, or the
        // helper is not ready, no query runs and both timestamps are equal.
        if (!helperReady || !Regex.IsMatch(name, @"\AGarnoRel-[0-9a-fA-F]{32}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return new("not_attempted", null, before, before, null, null, null);
        var pending = Task.Run(() => { try { return (query ?? Query)(name); } catch { return new EtwLossSnapshot("query_exception", null, before, Stopwatch.GetTimestamp(), null, null, null); } });
        // On timeout the query task is left running and its later result is not used.
        return await Task.WhenAny(pending, Task.Delay(timeoutMs)) == pending ? await pending
            : new("query_timeout", null, before, Stopwatch.GetTimestamp(), null, null, null);
    }
    private struct Wnode { public uint BufferSize, ProviderId; public ulong HistoricalContext; public long TimeStamp; public Guid Guid; public uint ClientContext, Flags; }
    private struct Properties { public Wnode Wnode; public uint BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer, EnableFlags, AgeLimit, NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealTimeBuffersLost; public nint LoggerThreadId; public uint LogFileNameOffset, LoggerNameOffset; }
    private static EtwLossSnapshot Query(string name)
    {
        long before = Stopwatch.GetTimestamp(); if (!LayoutSupported) return new("unsupported_layout", null, before, Stopwatch.GetTimestamp(), null, null, null);
        // Two 2048-byte areas follow the struct for the logger and log file names. That makes 120
        // + 4096 = 4216 bytes, with the names at offsets 120 and 2168.
        int size = Marshal.SizeOf<Properties>(), total = size + 2 * 2048; IntPtr pointer = Marshal.AllocHGlobal(total);
        try
        {
            // StructureToPtr writes only the struct, so the whole buffer is zeroed first to leave
            // the name areas blank.
            Marshal.Copy(new byte[total], 0, pointer, total);
            Marshal.StructureToPtr(new Properties { Wnode = new Wnode { BufferSize = (uint)total }, LoggerNameOffset = (uint)size, LogFileNameOffset = (uint)(size + 2048) }, pointer, false);
            uint status = ControlTraceW(0, name, pointer, 0); long after = Stopwatch.GetTimestamp();
            // The buffer is read back whatever the status, and Decode discards the counts on
            // failure.
            Properties value = Marshal.PtrToStructure<Properties>(pointer);
            return Decode(status, before, after, value.EventsLost, value.LogBuffersLost, value.RealTimeBuffersLost);
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }
}
