/*
 * Builds a one-shot stop receipt for a native handle, and checks the SHA-256 hashes of bundled
 * executables before they are used. An OwnerFinalStop comes only from FromCreatedHandle, which
 * validates its inputs. StopOnce then runs the caller's stop callback at most once under a lock
 * and caches the receipt it builds. DependencyPaths resolves files under the app's vendor folder
 * and throws when a file's hash does not match.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace GarnoRel.Recorder.Collection;

internal sealed record NativeFinalStop(uint? Status, long Before, long After, uint? EventsLost, uint? LogBuffersLost, uint? RealtimeBuffersLost, bool ConsumerDrained, bool OutputClosed);
internal sealed record OwnerFinalStopReceipt(string Schema, string SessionName, string OwnerInstance, string RequestNonce, long CreationQpc, string Operation, string OwnershipBasis, uint? Win32Status, long QpcBefore, long QpcAfter, long? EventsLost, long? LogBuffersLost, long? RealtimeBuffersLost, bool ConsumerDrained, bool OutputClosed, string SourceId);
internal sealed class OwnerFinalStop {
    private readonly ulong _handle; private readonly string _name, _owner, _nonce, _source; private readonly long _created; private OwnerFinalStopReceipt _receipt; private bool _invoked; private readonly object _gate=new();
    private OwnerFinalStop(ulong handle,string name,Guid owner,Guid nonce,long created,string source){_handle=handle;_name=name;_owner=owner.ToString();_nonce=nonce.ToString();_created=created;_source=source;}
    internal static OwnerFinalStop FromCreatedHandle(uint creationStatus,ulong handle,string name,Guid owner,Guid nonce,long createdQpc,string sourceId){
        // Bad input returns null rather than throwing. The name must be "GarnoRel-" plus 32
        // lowercase hex characters, and sourceId must be 1 to 128 characters from the listed set.
        if(creationStatus!=0||handle==0||handle==ulong.MaxValue||createdQpc<=0||owner==Guid.Empty||nonce==Guid.Empty||!System.Text.RegularExpressions.Regex.IsMatch(name,@"\AGarnoRel-[0-9a-f]{32}\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant)||!System.Text.RegularExpressions.Regex.IsMatch(sourceId,@"\A[a-zA-Z0-9_.:/-]{1,128}\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant))return null;
        return new OwnerFinalStop(handle,name,owner,nonce,createdQpc,sourceId);
    }
    internal OwnerFinalStopReceipt StopOnce(Func<ulong,NativeFinalStop> stopCreatedHandle,Func<long> clock){
        // Later calls get the cached receipt, and concurrent callers wait on the lock.
        lock(_gate){ if(_receipt!=null)return _receipt;
            // The lock is reentrant, so a callback that calls StopOnce again on the same thread
            // reaches this check and fails instead of stopping twice.
            if(_invoked)throw new InvalidOperationException("Reentrant STOP is forbidden.");
            long before=clock();
            if(before<_created)throw new InvalidOperationException("Invalid QPC before STOP.");
            // A failure in clock leaves _invoked false, so a retry is still possible.
            _invoked=true; NativeFinalStop result;
            // A null result or a thrown exception becomes a failed result with zero duration at
            // before.
            try{result=stopCreatedHandle(_handle)??new(null,before,before,null,null,null,false,false);}
            catch{result=new(null,before,before,null,null,null,false,false);}
            // With before=100, a result of 105/110 is kept. A result Before of 90 makes both times
            // fall back to 100.
            bool timing=result.Before>=before&&result.After>=result.Before;
            bool explicitOk=timing&&result.Status is 0u&&result.EventsLost is uint&&result.LogBuffersLost is uint&&result.RealtimeBuffersLost is uint;
            // Status 0 without valid timing and all three counters is reported as null, not
            // success. A nonzero status is passed through.
            uint? status=explicitOk?0u:result.Status is 0u?null:result.Status;
            // Counters and the drained and closed flags are reported only when explicitOk holds.
            _receipt=new("garnorel.recorder.owner-final-stop.v1",_name,_owner,_nonce,_created,"STOP","created_handle",status,timing?result.Before:before,timing?result.After:before,explicitOk?result.EventsLost!.Value:null,explicitOk?result.LogBuffersLost!.Value:null,explicitOk?result.RealtimeBuffersLost!.Value:null,explicitOk&&result.ConsumerDrained,explicitOk&&result.OutputClosed,_source);
            return _receipt;
        }
    }
}
public static class DependencyPaths {
    public const string PresentMonSha256 = "b2a706bc6ad475749e3b7e3409263aa1e6906d45bdcf993f6dbc0f660188f1af";
    public const string PawnInstallerSha256 = "1f519a22e47187f70a1379a48ca604981c4fcf694f4e65b734aaa74a9fba3032";
    public static string PresentMonPath => Path.Combine(AppContext.BaseDirectory, "vendor", "PresentMon-2.6.0-x64.exe");
    internal static string OwnerProducerPath => Path.Combine(AppContext.BaseDirectory, "vendor", "PresentMon-2.6.0-owner-lab.exe");
    public static string PawnInstallerPath => Path.Combine(AppContext.BaseDirectory, "vendor", "PawnIO_setup.exe");
    /// <summary>
    /// When BuildInfo.OwnerProducerSha256 is set, the owner-lab file is checked against that hash
    /// instead.
    /// </summary>
    public static void VerifyPresentMon() => Verify(GarnoRel.Recorder.Core.BuildInfo.OwnerProducerSha256 is null ? PresentMonPath : OwnerProducerPath, GarnoRel.Recorder.Core.BuildInfo.OwnerProducerSha256 ?? PresentMonSha256);
    public static void VerifyPawnInstaller() => Verify(PawnInstallerPath, PawnInstallerSha256);
    internal static void Verify(string file, string expected) {
        using var stream = File.OpenRead(file);
        // ToHexString returns uppercase, so the comparison ignores case.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A recording dependency failed integrity verification. Download a fresh Recorder package.");
    }
}
