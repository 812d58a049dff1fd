/*
 * Records one session into its own directory as three CSV files (frames, sensors, events) plus
 * JSON files for the manifest, the device snapshot and diagnostics. Frame, Sensors and Event check
 * each row against the recording window under a shared lock, then queue the formatted CSV line
 * into a bounded channel. A single background pump drains that channel into the matching CSV
 * writer and flushes about once a second. FinishAsync stops intake, waits for the pump to drain,
 * derives the end reason and state, and writes diagnostics.json before session.json. ExportAsync
 * zips the six files, copies the zip beside the destination under a temporary name, and then
 * renames it.
 */
using LibreHardwareMonitor.Hardware;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace GarnoRel.Recorder.Core;

/// <summary>Owns the durable transaction for one separate recording.</summary>
public sealed class SessionWriter : IAsyncDisposable
{
    /// <summary>
    /// Column order must match the value array built in Sensors.
    /// </summary>
    public const string SensorHeader = "timestamp_qpc,elapsed_seconds,sensor_id,hardware_id,name,type,unit,value,status,source";
    /// <summary>
    /// Matches the four values Event joins.
    /// </summary>
    public const string EventHeader = "timestamp_qpc,elapsed_seconds,event,value";
    /// <summary>
    /// Holds at most 32,768 pending lines and has one reader, the pump. Producers use TryWrite,
    /// which returns false when the queue is full instead of waiting, so a full queue becomes an
    /// overflow count.
    /// </summary>
    private readonly Channel<(string Kind,string Line)> _queue = Channel.CreateBounded<(string,string)>(new BoundedChannelOptions(32_768) { SingleReader=true,SingleWriter=false,FullMode=BoundedChannelFullMode.Wait });
    /// <summary>
    /// _gate serializes window checks, queue order, _valueFailures and the manifest's end fields.
    /// </summary>
    private readonly StreamWriter _frames,_sensors,_events;private readonly Task _pump;private readonly object _gate=new();
    /// <summary>
    /// _accepting is 1 while open and 0 after FinishAsync or DisposeAsync. _endQpc starts at
    /// long.MaxValue, so only the requested duration limits the window until EndWindow is called.
    /// </summary>
    private int _accepting=1;private long _frameCount,_sensorSamples,_overflow; private long _endQpc=long.MaxValue;private Exception? _failure;
    /// <summary>
    /// Counts by failure text, and only for rows that were actually queued.
    /// </summary>
    private readonly Dictionary<string,long> _valueFailures=new();
    public string WorkingDirectory { get; }public SessionManifest Manifest { get; }
    public long FrameCount=>Interlocked.Read(in _frameCount);public long SensorSampleCount=>Interlocked.Read(in _sensorSamples);
    public long OverflowCount=>Interlocked.Read(in _overflow);
    /// <summary>
    /// The dictionary is copied under the lock, so the report stays fixed while writers keep
    /// counting.
    /// </summary>
    internal object ValueValidationReport{get{lock(_gate)return new {policy=SensorValuePolicy.Version,accepted_scope="accepted_recording_sensor_rows",rejected_rows=_valueFailures.Values.Sum(),failures=new Dictionary<string,long>(_valueFailures)};}}
    /// <summary>
    /// Set by the pump when a write fails; from then on Enqueue rejects every line.
    /// </summary>
    public Exception? Failure=>_failure;

    /// <summary>
    /// CreateNew on the CSVs makes a second writer for the same SessionId throw, before any JSON is
    /// written, instead of appending to or replacing an existing recording.
    /// </summary>
    public SessionWriter(string dataRoot,SessionManifest manifest,DeviceSnapshot device,string frameHeader)
    {
        // The duration is validated before any directory or file is created.
        RecordingDuration.ValidateSeconds(manifest.RequestedDurationSeconds);
        Manifest=manifest;WorkingDirectory=Path.Combine(dataRoot,"sessions",manifest.SessionId.ToString("D"));
        Directory.CreateDirectory(WorkingDirectory);
        _frames=Open("frames.csv");_sensors=Open("sensors.csv");_events=Open("events.csv");
        // The device and empty diagnostics are durable before collection begins.
        WriteJsonAtomic(Path.Combine(WorkingDirectory,"session.json"),manifest);
        WriteJsonAtomic(Path.Combine(WorkingDirectory,"system.json"),device);
        WriteJsonAtomic(Path.Combine(WorkingDirectory,"diagnostics.json"),new{errors=Array.Empty<CollectionError>(),sensors=Array.Empty<SensorCapability>(),availability=new{},resolution=new{source="unknown",value=(int?)null}});
        // Headers are written and flushed before the pump starts, so each CSV begins with its
        // header ahead of any queued row.
        _frames.WriteLine(frameHeader);_sensors.WriteLine(SensorHeader);_events.WriteLine(EventHeader);
        _frames.Flush();_sensors.Flush();_events.Flush();
        _pump=Task.Run(PumpAsync);
    }
    /// <summary>
    /// UTF8Encoding(false) writes no BOM, so each file starts directly with its header.
    /// FileShare.Read lets other readers open the files during recording.
    /// </summary>
    private StreamWriter Open(string name)=>new(new FileStream(Path.Combine(WorkingDirectory,name),FileMode.CreateNew,FileAccess.Write,FileShare.Read,65536,FileOptions.SequentialScan),new UTF8Encoding(false),65536);
    public static string Cell(object? value)
    {
        // Formattable values use the invariant culture, so 1.5 is written as "1.5" on any machine.
        // A null value becomes an empty cell.
        var text=value as IFormattable is {} formattable?formattable.ToString(null,System.Globalization.CultureInfo.InvariantCulture):value?.ToString()??"";
        // A value containing a comma, quote, CR or LF is quoted with inner quotes doubled, so
        // a"b,c becomes "a""b,c".
        return text.IndexOfAny([',','"','\r','\n'])<0?text:"\""+text.Replace("\"","\"\"")+"\"";
    }
    private bool Enqueue(string kind,string line)
    {
        if(_failure is not null||Volatile.Read(ref _accepting)==0)return false;
        // A false result when the channel is full is counted as overflow, and FinishAsync turns
        // any overflow into capture_failed.
        if(_queue.Writer.TryWrite((kind,line)))return true;
        Interlocked.Increment(ref _overflow);
        return false;
    }
    public void Frame(FrameRecord frame)
    {
        lock(_gate)
        {
            // Accepts start ≤ qpc ≤ min(_endQpc, start + duration × Frequency). With start
            // 1,000,000, a 10 MHz frequency and 60 s, the bound is 601,000,000. RawCsv is queued
            // as given, so the caller must supply a line that already matches frameHeader.
            if(frame.Qpc<Manifest.Timing.RecordingStartQpc||frame.Qpc>Math.Min(_endQpc,Manifest.Timing.RecordingStartQpc+Manifest.RequestedDurationSeconds*Stopwatch.Frequency)||Volatile.Read(ref _accepting)==0)return;
            // Only frames actually queued are counted.
            if(Enqueue("frame",frame.RawCsv))Interlocked.Increment(ref _frameCount);
        }
    }
    public void Sensors(IReadOnlyList<SensorReading> readings)
    {
        foreach(var input in readings)
        {
            // The lock is taken per reading, so other producers can interleave within one batch.
            lock(_gate)
            {
                // A sample retrieved just before the deadline may complete its
                // WMI/PDH/LHM query after the deadline. It belongs outside the
                // immutable recording window and is never written.
                if(input.TimestampQpc<Manifest.Timing.RecordingStartQpc||input.TimestampQpc>Math.Min(_endQpc,Manifest.Timing.RecordingStartQpc+Manifest.RequestedDurationSeconds*Stopwatch.Frequency))continue;
                // Normalize may set ValidationFailure, but the row is still written.
                var reading=SensorValuePolicy.Normalize(input);
                var line=string.Join(",",new object?[]{reading.TimestampQpc,Manifest.Timing.Elapsed(reading.TimestampQpc),reading.SensorId,reading.HardwareId,reading.Name,reading.Type,reading.Unit,reading.Value,reading.Status,reading.Source}.Select(Cell));
                if(Enqueue("sensor",line))
                {
                    Interlocked.Increment(ref _sensorSamples);
                    // A failure is tallied only when its row was queued, which keeps the report
                    // matched to the written rows.
                    if(reading.ValidationFailure is {} failure)_valueFailures[failure]=_valueFailures.GetValueOrDefault(failure)+1;
                }
            }
        }
    }
    public void Event(string kind,string value,long? timestamp=null)
    {
        // The default timestamp is taken before waiting for the lock.
        var qpc=timestamp??Stopwatch.GetTimestamp();
        lock(_gate)
        {
            if(qpc<Manifest.Timing.RecordingStartQpc||qpc>Math.Min(_endQpc,Manifest.Timing.RecordingStartQpc+Manifest.RequestedDurationSeconds*Stopwatch.Frequency))return;
            // Events keep no counter, so an event lost to overflow is seen only in OverflowCount.
            Enqueue("event",string.Join(",",new object?[]{qpc,Manifest.Timing.Elapsed(qpc),kind,value}.Select(Cell)));
        }
    }
    /// <summary>
    /// Narrows the upper bound for later checks only. Because of the Math.Min, a value beyond the
    /// requested end has no effect.
    /// </summary>
    public void EndWindow(long endQpc){lock(_gate)_endQpc=endQpc;}
    private async Task PumpAsync()
    {
        try
        {
            long flushed=Stopwatch.GetTimestamp();
            await foreach(var item in _queue.Reader.ReadAllAsync())
            {
                // Any kind other than "frame" or "sensor" goes to events.csv.
                await (item.Kind=="frame"?_frames:item.Kind=="sensor"?_sensors:_events).WriteLineAsync(item.Line);
                // The one-second check runs only when an item arrives, so an idle queue stays
                // unflushed until the next item or the end.
                if(Stopwatch.GetElapsedTime(flushed).TotalSeconds>=1){await FlushAsync();flushed=Stopwatch.GetTimestamp();}
            }
            // Reached once the channel is completed and drained.
            await FlushAsync();
        }
        catch(Exception ex){_failure=ex;_queue.Writer.TryComplete(ex);}
        finally{_frames.Dispose();_sensors.Dispose();_events.Dispose();}
    }
    private async Task FlushAsync()
    {await _frames.FlushAsync();await _sensors.FlushAsync();await _events.FlushAsync();}
    public async Task FinishAsync(long endQpc,string reason,object diagnostics)
    {
        // Under the lock, so no producer is between its window check and its enqueue. Every check
        // made afterwards fails on _accepting.
        lock(_gate){Manifest.Timing.RecordingEndQpc=endQpc;Manifest.EndedUtc=Manifest.Timing.Utc(endQpc);Manifest.DurationSeconds=Manifest.Timing.Elapsed(endQpc);Volatile.Write(ref _accepting,0);_queue.Writer.TryComplete();}
        // After this, every queued line is written and the writers are disposed, so the counts are
        // final.
        await _pump;
        Manifest.FrameCount=FrameCount;Manifest.SensorSampleCount=SensorSampleCount;
        // A write failure takes precedence over overflow, and overflow over the caller's reason.
        Manifest.EndReason=_failure is not null?"write_failed":OverflowCount>0?"capture_failed":reason;
        // Complete only for "duration_elapsed" with at least one frame and the full requested
        // duration. For example, 59.9 s of a requested 60 s is incomplete.
        Manifest.CollectionComplete=Manifest.EndReason=="duration_elapsed"&&Manifest.DurationSeconds>=Manifest.RequestedDurationSeconds&&FrameCount>0;
        Manifest.State=Manifest.EndReason is "write_failed" or "capture_failed"?"failed":Manifest.CollectionComplete?"saved":"incomplete";
        // Replaces the placeholder diagnostics written by the constructor.
        WriteJsonAtomic(Path.Combine(WorkingDirectory,"diagnostics.json"),diagnostics);
        // session.json is the final durable commit record; never publish it before diagnostics.
        WriteJsonAtomic(Path.Combine(WorkingDirectory,"session.json"),Manifest);
    }
    public Task<string> ExportAsync(string desktopPath)=>ExportAsync(WorkingDirectory,Manifest,desktopPath);
    /// <summary>
    /// Static so that crash recovery exports a recording left behind by an earlier process.
    /// </summary>
    internal static async Task<string> ExportAsync(string workingDirectory,SessionManifest manifest,string desktopPath)
    {
        Directory.CreateDirectory(desktopPath);
        // Built from the start time formatted yyyy-MM-dd_HH-mm-ss and the session id as 32 hex
        // digits without hyphens.
        var name=$"GarnoRel_{manifest.StartedUtc:yyyy-MM-dd_HH-mm-ss}_{manifest.SessionId:N}.zip";
        var destination=Path.Combine(desktopPath,name);
        // A random hidden name, so a half-copied archive never carries the final name.
        var destinationPending=Path.Combine(desktopPath,".GarnoRel-"+Guid.NewGuid().ToString("N")+".partial");
        var pending=Path.Combine(workingDirectory,"export.tmp");
        // The fixed list of six files is zipped on the thread pool. CreateEntryFromFile throws if
        // any of them is missing, and the archive is disposed before its stream, so the zip is
        // finished before the copy begins.
        await Task.Run(()=>{using(var file=new FileStream(pending,FileMode.Create,FileAccess.Write,FileShare.None)){using var zip=new ZipArchive(file,ZipArchiveMode.Create);foreach(var entry in new[]{"session.json","system.json","sensors.csv","frames.csv","diagnostics.json","events.csv"})zip.CreateEntryFromFile(Path.Combine(workingDirectory,entry),entry,CompressionLevel.Fastest);}});
        try
        {
            // Flush(true) forces the copy to disk before the rename.
            using(var source=File.OpenRead(pending))using(var destinationStream=new FileStream(destinationPending,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {await source.CopyToAsync(destinationStream);await destinationStream.FlushAsync();destinationStream.Flush(true);}
            // An existing archive with the same name makes the move throw, and the partial file is
            // deleted before rethrowing.
            File.Move(destinationPending,destination,false);
        }
        catch{if(File.Exists(destinationPending))File.Delete(destinationPending);throw;}
        // The temporary zip is deleted only after a successful move.
        File.Delete(pending);
        // Written last, recording where and when (UTC) the export went.
        WriteJsonAtomic(Path.Combine(workingDirectory,"exported.json"),new{destination,timestamp=DateTimeOffset.UtcNow});
        return destination;
    }
    public static void WriteJsonAtomic(string path,object value)
    {
        // The final name cannot be reached until a complete, flushed file exists.
        var pending=path+".tmp";
        // FileMode.Create overwrites any .tmp left by an earlier attempt.
        using(var stream=new FileStream(pending,FileMode.Create,FileAccess.Write,FileShare.None))
        {
            JsonSerializer.Serialize(stream,value,RecorderJson.Options);
            stream.Flush(true);
        }
        // The overwrite flag lets this replace the earlier session.json and diagnostics.json.
        File.Move(pending,path,true);
    }
    /// <summary>
    /// Stops intake without updating the manifest or JSON. After FinishAsync, TryComplete has no
    /// effect and awaiting the finished pump returns at once.
    /// </summary>
    public async ValueTask DisposeAsync(){Volatile.Write(ref _accepting,0);_queue.Writer.TryComplete();await _pump;}
}
