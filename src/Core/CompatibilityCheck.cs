/*
 * Runs a local sensor compatibility check and packages the result as a ZIP. CompatibilityRunner
 * starts the current executable as a child process with "--compatibility" and a fresh folder, and
 * gives it 30 seconds. In the check, CompatibilityCheck.RunAsync reads system facts, then polls
 * the sensor collector five times, passing each poll to one CompatibilityBuilder through Observe.
 * After polling, Build turns the accumulated state into a report and Save writes
 * compatibility.zip. The runner then checks the result.json it expects in that folder and copies
 * the ZIP to the desktop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarnoRel.Recorder.Core;

/// <summary>
/// Holds per-sensor state across Observe calls. Build reads the poll count and sensor statistics,
/// so it only gives meaningful verdicts after all polls have been observed.
/// </summary>
sealed class CompatibilityBuilder {
    /// <summary>
    /// Caps distinct sensor IDs. Readings for a new ID past this cap only increment _omitted, while
    /// sensors already known keep updating.
    /// </summary>
    internal const int MaximumSensors=2048;
    readonly Dictionary<string,CompatibilitySensor> _sensors=new(); readonly List<string> _errors=[]; int _polls,_omitted;
    /// <summary>
    /// Null becomes empty and longer text keeps its first limit characters; for example, a
    /// 300-character name with the default limit keeps 256.
    /// </summary>
    static string Text(string value,int limit=256)=>(value??"").Length<=limit?value??"":value[..limit];
    /// <summary>
    /// Keeps only the first 16 error codes, and later ones are dropped without notice.
    /// </summary>
    internal void Error(string code){if(_errors.Count<16)_errors.Add(Text(code));}
    /// <summary>
    /// Each call counts as one poll, even with no readings. When a sensor ID has several
    /// capabilities, the Reason of the last one wins.
    /// </summary>
    internal void Observe(IReadOnlyList<SensorReading> readings,IReadOnlyList<SensorCapability> capabilities){_polls++;var reasons=capabilities.GroupBy(c=>c.SensorId).ToDictionary(g=>g.Key,g=>g.Last().Reason);
        // The first reading of an ID fixes its identity fields; every later reading is compared
        // against these stored values.
        foreach(var reading in readings){var read=SensorValuePolicy.Normalize(reading);if(!_sensors.TryGetValue(read.SensorId,out var sensor)){if(_sensors.Count>=MaximumSensors){_omitted++;continue;}sensor=_sensors[read.SensorId]=new(){SensorId=Text(read.SensorId,1024),HardwareId=Text(read.HardwareId),Name=Text(read.Name),Type=Text(read.Type),Unit=Text(read.Unit),Source=Text(read.Source)};}
            // Later checks override earlier ones. An unknown status becomes failed, a non-positive
            // or non-advancing timestamp becomes stale, and an identity change becomes failed even
            // over stale. An ok reading without a finite value, or a flag value other than 0 or 1,
            // also becomes failed. Example: LastQpc 100 and a new "ok" reading at 100 gives stale.
            var status=read.Status is "ok" or "unsupported" or "permission_denied" or "driver_missing" or "failed" or "stale"?read.Status:"failed";if(read.TimestampQpc<=0||read.TimestampQpc<=sensor.LastQpc)status="stale";if(read.HardwareId!=sensor.HardwareId||read.Type!=sensor.Type||read.Unit!=sensor.Unit||read.Source!=sensor.Source)status="failed";if(status=="ok"&&(read.Value is not {} raw||!double.IsFinite(raw)))status="failed";if(status=="ok"&&IsCurrentFlag(sensor)&&read.Value is not (0d or 1d))status="failed";
            // LastQpc only moves forward, so a stale reading cannot rewind it. The reason comes
            // from the validation failure description if present, then the capability reason, then
            // a default text chosen by status.
            sensor.LastQpc=Math.Max(sensor.LastQpc,read.TimestampQpc);sensor.LastStatus=status;sensor.LastValue=status=="ok"?read.Value:null;sensor.Reason=Text(read.ValidationFailure is {} invalidBecause?SensorValuePolicy.Describe(invalidBecause):reasons.GetValueOrDefault(read.SensorId,status=="ok"?"Finite reading received.":"No successful current reading."),768);sensor.Statuses[status]=sensor.Statuses.GetValueOrDefault(status)+1;
            // Minimum and maximum cover only ok readings. ActiveFlagSamples counts ok flag
            // readings equal to 1.
            if(status=="ok"&&read.Value is {} value){sensor.ValidSamples++;sensor.Minimum=sensor.Minimum is {} min?Math.Min(min,value):value;sensor.Maximum=sensor.Maximum is {} max?Math.Max(max,value):value;if(IsCurrentFlag(sensor)&&value==1)sensor.ActiveFlagSamples++;}
        }
    }
    /// <summary>
    /// A flag sensor is a ratio-unit factor sensor whose ID ends in one of three current-flag
    /// suffixes.
    /// </summary>
    static bool IsCurrentFlag(CompatibilitySensor sensor)=>sensor.Type=="factor"&&sensor.Unit=="ratio"&&(sensor.SensorId.EndsWith("/thermal_current")||sensor.SensorId.EndsWith("/power_current")||sensor.SensorId.EndsWith("/package_thermal_current"));
    /// <summary>
    /// thermal_current covers both thermal suffixes, including the package one. measured_power
    /// rejects names containing "configured" or "limit" in any case, and any other feature matches
    /// on the sensor Type.
    /// </summary>
    static bool Matches(CompatibilitySensor sensor,string feature)=>feature switch{
        "thermal_current"=>IsCurrentFlag(sensor)&&!sensor.SensorId.EndsWith("/power_current"),
        "power_current"=>IsCurrentFlag(sensor)&&sensor.SensorId.EndsWith("/power_current"),
        "measured_power"=>sensor.Type=="power"&&!sensor.Name.Contains("configured",StringComparison.OrdinalIgnoreCase)&&!sensor.Name.Contains("limit",StringComparison.OrdinalIgnoreCase),
        _=>sensor.Type==feature,
    };
    internal CompatibilityDocument Build(DeviceSnapshot device,HardwareDescriptor[] hardware,PlatformFacts platform,bool elevated,bool pawnioMissing,double seconds,bool synthetic=false,object? collectorDiagnostics=null,string? driverStatus=null){
        List<CompatibilityFeature> features=[];
        // Groups are CPU and GPU hardware IDs plus cpu/ and gpu/ hardware IDs seen on sensors.
        // cpu/0 and memory/0 are always appended, so they get rows even with no sensors unless the
        // 128-group cap cuts them off.
        foreach(string group in hardware.Where(h=>h.Type is "Cpu" or "GpuNvidia" or "GpuAmd" or "GpuIntel").Select(h=>h.HardwareId).Concat(_sensors.Values.Select(s=>s.HardwareId).Where(h=>h.StartsWith("cpu/")||h.StartsWith("gpu/"))).Append("cpu/0").Append("memory/0").Distinct().Take(128)){
            // Memory groups check only data and load, while CPU and GPU groups check seven
            // signals.
            string[] wanted=group.StartsWith("memory/")?["data","load"]:["temperature","load","clock","measured_power","fan","thermal_current","power_current"];
            // A sensor counts only with at least two valid samples; flag signals also need their
            // range inside 0..1. The group is intermittent if a sensor with some valid samples
            // ended non-ok or missed polls; for example, 4 valid samples over 5 polls. With no
            // matching sensors, MissingStatuses is not_exposed_or_not_implemented; otherwise it
            // lists the sorted non-ok statuses ever seen.
            foreach(string feature in wanted){var matches=_sensors.Values.Where(s=>s.HardwareId==group&&Matches(s,feature)).ToArray();int ok=matches.Count(s=>s.ValidSamples>=2&&(feature is not("thermal_current"or"power_current")||s.Minimum is>=0&&s.Maximum is<=1));bool intermittent=ok>0&&matches.Any(s=>s.ValidSamples>0&&(s.LastStatus!="ok"||s.ValidSamples<_polls));features.Add(new(group,feature,ok==0?"not_observed":intermittent?"intermittent_readings":"readings_received",ok,matches.Length==0?["not_exposed_or_not_implemented"]:[..matches.SelectMany(s=>s.Statuses.Keys).Where(s=>s!="ok").Distinct().OrderBy(s=>s)]));}
        }
        // Counts signal groups with at least one repeated reading, and fan sensors with at least
        // two valid samples.
        int featuresWithOk=features.Count(f=>f.SensorsWithReadings>0);string summary=$"{featuresWithOk}/{features.Count} signal groups returned repeated readings; {_sensors.Values.Count(s=>s.Type=="fan"&&s.ValidSamples>=2)} fan sensors returned readings. This is a local sensor check, not a gaming or full-device certification.";
        // An explicit driverStatus wins; otherwise the status is driver_missing or not_checked.
        // The hardware list is truncated to 128 entries, with hardwareListTruncated recording the
        // cut, and sensors are sorted by ID for a stable order.
        return new CompatibilityDocument("garnorel_compatibility","1.0",new SessionManifest().AppVersion,BuildInfo.Commit,synthetic,DateTimeOffset.UtcNow,seconds,elevated,driverStatus??(pawnioMissing?"driver_missing":"not_checked"),new{cpu=Text(device.Cpu,512),gpu=Text(device.Gpu,1024),ram=Text(device.Ram)},platform,hardware.Take(128).Select(h=>new HardwareDescriptor(Text(h.HardwareId),Text(h.Name),Text(h.Type),Text(h.Source))).ToArray(),collectorDiagnostics??new{status="not_provided"},[new("LibreHardwareMonitor/0.9.6","conditional","Actual exposed CPU/GPU/board readings; coverage varies by hardware and permission."),new("Intel architectural flags","conditional","One Intel package, supported CPUID features, installed PawnIO and administrator permission."),new("Intel configured RAPL limits","model_scoped","Initial Alder/Raptor models only. Configured watts are not measured power or event causes."),new("NVIDIA NVML flags","conditional","Installed system NVML; supported reason mask and one unambiguous GPU name match."),new("ASUS DSTS fan adapter","model_scoped","Only G634JZR is enabled; other models are untested, not declared universally unsupported."),new("AMD ADL sampled-limit flags","experimental","AMD display driver PMLog sensors 35 (GPU) and 45 (CPU when exposed by one provider and one identified AMD CPU package). Explicit support, exact adapter index/PNP/name mapping and advancing driver timestamp required. Last metrics-period flags, not instantaneous or sticky history. Ryzen with no exposing AMD display adapter remains unavailable; physical AMD validation pending.")],features.ToArray(),_sensors.Values.OrderBy(s=>s.SensorId).ToArray(),_polls,_omitted,_errors.ToArray(),summary,new{osSourceLoopAvailable=true,etwRequired=false,driverInstallPerformed=false,uploadPerformed=false,fullDeviceCheckImplemented=false,hardwareListTruncated=hardware.Length>128,certificationStatus="not_established",self_check_policy="Zero is a value only after a successful read. Missing/error/stale values are null. Other devices and game compatibility require physical testing."});
    }
}

static class CompatibilityCheck {
    /// <summary>
    /// Each BIOS value falls back to "unknown" when absent or not a string and is cut to 256
    /// characters. If the registry key is missing, the status is "unavailable"; any exception
    /// returns all-unknown facts.
    /// </summary>
    internal static PlatformFacts Platform(){try{using var bios=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");string Read(string key){var text=bios?.GetValue(key) as string??"unknown";return text.Length>256?text[..256]:text;}return new(Read("SystemManufacturer"),Read("SystemProductName"),Read("BaseBoardProduct"),Environment.OSVersion.VersionString,Environment.Is64BitProcess?"x64":"other",bios is null?"unavailable":"ok");}catch{return new("unknown","unknown","unknown",Environment.OSVersion.VersionString,Environment.Is64BitProcess?"x64":"other","unavailable");}}
    /// <summary>
    /// A failure reading system facts is recorded as an error code, and placeholder device data
    /// lets the check continue.
    /// </summary>
    internal static async Task<CompatibilityExport> RunAsync(string root){long began=Stopwatch.GetTimestamp();CompatibilityBuilder builder=new();DeviceSnapshot device;try{device=await Task.Run(GarnoRel.Recorder.Collection.SystemCollector.Read);}catch(Exception error){builder.Error("system_facts_failed:"+error.GetType().Name);device=new("unavailable","unavailable","unavailable",new{status="failed"},DateTimeOffset.UtcNow);}
        // If Open fails, no polls run and only sensor_open_failed is recorded. A failing poll is
        // recorded and the loop goes on. The delay runs only between polls, so five polls wait
        // about four seconds in total.
        using var sensors=new GarnoRel.Recorder.Collection.SensorCollector();try{await Task.Run(sensors.Open);for(int poll=0;poll<5;poll++){try{var readings=await Task.Run(sensors.Sample);builder.Observe(readings,sensors.Capabilities);}catch(Exception error){builder.Error("sensor_poll_failed:"+error.GetType().Name);}if(poll<4)await Task.Delay(1000);}}catch(Exception error){builder.Error("sensor_open_failed:"+error.GetType().Name);}
        // Build runs even after failures, so the report still carries the error codes, and seconds
        // measures the whole check from its start.
        var report=builder.Build(device,sensors.HardwareCatalog,Platform(),sensors.IsElevated,sensors.DriverMissing,Stopwatch.GetElapsedTime(began).TotalSeconds,collectorDiagnostics:sensors.SourceDiagnostics,driverStatus:sensors.DriverStatus);return Save(root,report);
    }
    /// <summary>
    /// Oversized JSON over 4 MiB throws before any file is created. FileMode.CreateNew makes Save
    /// throw if compatibility.zip already exists in root.
    /// </summary>
    internal static CompatibilityExport Save(string root,CompatibilityDocument report){Directory.CreateDirectory(root);var json=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(report,RecorderJson.Options);if(json.Length>4_194_304)throw new System.IO.InvalidDataException("Compatibility report exceeded its bounded size.");var zip=Path.Combine(root,"compatibility.zip");using(var output=new FileStream(zip,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var archive=new System.IO.Compression.ZipArchive(output,System.IO.Compression.ZipArchiveMode.Create)){using(var file=archive.CreateEntry("compatibility.json",System.IO.Compression.CompressionLevel.Fastest).Open())file.Write(json);using(var readme=new StreamWriter(archive.CreateEntry("README.txt",System.IO.Compression.CompressionLevel.Fastest).Open(),new System.Text.UTF8Encoding(false))){readme.WriteLine(report.IsSynthetic?"SYNTHETIC compatibility fixture - no hardware check":"GarnoRel Recorder - compatibility check (not a gameplay recording)");readme.WriteLine(report.Summary);readme.WriteLine("No game/ETW trace, driver install, settings change or upload is performed by this check.");readme.WriteLine("Repeated successful readings are observations on this machine, not certification of other devices.");readme.WriteLine("Missing values and unimplemented/model-scoped sources remain explicitly marked. Full CPU readings may require the existing sensor setup and administrator permission.");readme.WriteLine("Share this ZIP manually for compatibility review. It is not a Recorder session upload.");
            // The README is written as UTF-8 without a byte-order mark and explains each
            // observation and status value used in the JSON.
            readme.WriteLine();readme.WriteLine("HOW TO READ THIS REPORT");readme.WriteLine("readings_received = at least two successful readings; intermittent_readings = some samples were missing; not_observed = no repeated usable readings.");readme.WriteLine("permission_denied = access was denied; driver_missing = the required interface is absent; unsupported = the source did not expose it; failed = a read/validation failed; stale = no fresh sample.");readme.WriteLine("A missing throttling flag does not mean there is no throttling. A received flag does not establish the cause of a frame spike.");readme.WriteLine("AMD ADL support is experimental. Flags cover the last driver metrics sampling period. AMD CPU flags require sensor 45 from one unambiguous display-driver provider; not every Ryzen configuration exposes it.");
            // One line is written per signal group, in the same order as report.Features.
            readme.WriteLine();readme.WriteLine("SIGNAL GROUPS");foreach(var feature in report.Features)readme.WriteLine($"{feature.HardwareId} / {feature.Signal}: {feature.Observation}; sensors with repeated readings: {feature.SensorsWithReadings}; missing states: {string.Join(", ",feature.MissingStatuses)}");readme.WriteLine();readme.WriteLine("UNAVAILABLE SENSOR EXAMPLES (up to 32; full details in compatibility.json)");
            // Only sensors whose last status was not ok are listed, up to 32 of them.
            foreach(var sensor in report.Sensors.Where(s=>s.LastStatus!="ok").Take(32))readme.WriteLine($"{sensor.HardwareId} / {sensor.Name}: {sensor.LastStatus}. {sensor.Reason}");}}return new(zip,report.Summary);
    }
}
static class CompatibilityRunner {
    /// <summary>
    /// Each run gets its own GUID folder, which is passed to the child process. The 30-second
    /// deadline is linked to lifetime. On cancellation the child is killed and awaited, then the
    /// original cancellation is rethrown if lifetime fired; otherwise a TimeoutException reports
    /// the deadline.
    /// </summary>
    internal static async Task<CompatibilityExport> RunAsync(string dataRoot,string desktop,CancellationToken lifetime){string root=Path.Combine(dataRoot,"compatibility-checks",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=AppContext.BaseDirectory};start.ArgumentList.Add("--compatibility");start.ArgumentList.Add(root);using var process=Process.Start(start)??throw new IOException("The compatibility check could not start.");using var deadline=CancellationTokenSource.CreateLinkedTokenSource(lifetime);deadline.CancelAfter(TimeSpan.FromSeconds(30));try{await process.WaitForExitAsync(deadline.Token);}catch(OperationCanceledException){if(!process.HasExited)process.Kill();await process.WaitForExitAsync();if(lifetime.IsCancellationRequested)throw;throw new TimeoutException("The device check took longer than 30 seconds and was stopped. Recording settings were preserved.");}
        // result.json must exist, be at most 64 KiB, report ok true with exit code zero, and match
        // this build's mode and commit with synthetic false. The reported path must resolve
        // exactly to root's compatibility.zip, compared case-insensitively, and stay within the
        // size limit. The copy goes to a .partial file, is flushed to disk, then moved without
        // overwrite; on any failure the partial file is deleted and the error rethrown.
        string localResult=Path.Combine(root,"result.json");if(!File.Exists(localResult)||new FileInfo(localResult).Length>65_536)throw new InvalidDataException("The compatibility check did not return a bounded result.");string text=await File.ReadAllTextAsync(localResult,lifetime);using var outer=System.Text.Json.JsonDocument.Parse(text);if(process.ExitCode!=0||outer.RootElement.TryGetProperty("ok",out var success)is false||success.ValueKind!=System.Text.Json.JsonValueKind.True)throw new InvalidOperationException("The compatibility check could not finish. You can retry without changing your recording settings.");if(outer.RootElement.GetProperty("mode").GetString()!="local_sensor_compatibility_report"||outer.RootElement.GetProperty("commit").GetString()!=BuildInfo.Commit||outer.RootElement.GetProperty("synthetic").ValueKind!=System.Text.Json.JsonValueKind.False)throw new InvalidDataException("The compatibility result did not match this Recorder build.");string source=outer.RootElement.GetProperty("path").GetString()??"";string summary=outer.RootElement.GetProperty("summary").GetString()??"Compatibility report saved.";if(summary.Length>2048)throw new InvalidDataException("The check summary exceeded its limit.");if(!Path.GetFullPath(source).Equals(Path.Combine(Path.GetFullPath(root),"compatibility.zip"),StringComparison.OrdinalIgnoreCase)||!File.Exists(source)||new FileInfo(source).Length>SingleClickTransfer.CompatibilityMaxBytes)throw new InvalidDataException("The check returned an invalid report location or size.");Directory.CreateDirectory(desktop);string destination=Path.Combine(desktop,$"GarnoRel_Compatibility_{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}_{Guid.NewGuid():N}.zip");string pending=destination+".partial";try{await using(var input=File.OpenRead(source))await using(var output=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await input.CopyToAsync(output,lifetime);await output.FlushAsync(lifetime);output.Flush(true);}File.Move(pending,destination,false);}catch{if(File.Exists(pending))File.Delete(pending);throw;}return new(destination,summary);}
}
