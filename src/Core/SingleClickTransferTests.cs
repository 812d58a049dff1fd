/*
 * Exercises SingleClickTransfer.SendCoreAsync against an in-memory HttpMessageHandler, so no
 * server runs at the loopback address. The test checks that one upload carries both files with a
 * known length, and that a retry reuses the delivery id and key. It also checks that the key
 * appears only in the report fragment, a wrong service or partial receipt is rejected, and a
 * pre-canceled token uploads nothing. Each result goes to the assert callback with a case name.
 */
using System.Net;
using System.Net.Http.Json;

namespace GarnoRel.Recorder.Core;

internal static class SingleClickTransferTests
{
    internal static async Task RunAsync(Action<bool,string> assert,string root)
    {
        var check=Path.Combine(root,"compatibility-synthetic","compatibility.zip");
        var game=Path.Combine(root,"single-click-synthetic-recording.zip");
        // The recording is plain text rather than a real zip; the handler only searches the body
        // for part names.
        await File.WriteAllTextAsync(game,"SYNTHETIC transport fixture; server validation is tested separately.");
        var origin=new Uri("http://127.0.0.1:8046/");

        using var handler=new Handler();
        using var http=new HttpClient(handler);
        var first=await SingleClickTransfer.SendCoreAsync(origin,http,game,check,_=>{},token:CancellationToken.None,allowReview:false);
        // Captured after the first send and compared after the second, because the handler keeps
        // only the latest values.
        var id=handler.Id;var key=handler.Key;
        var second=await SingleClickTransfer.SendCoreAsync(origin,http,game,check,_=>{},token:CancellationToken.None,allowReview:false);
        assert(handler.BothFiles&&handler.KnownLength&&handler.Uploads==2,"single_click_sends_both_files_with_known_length_without_approval");
        assert(id==handler.Id&&key==handler.Key&&first.Id==second.Id,"single_click_retry_reuses_bundle_identity_and_access_key");
        // The fragment stays in the browser and is not sent in HTTP requests, unlike the query.
        assert(first.ReportUri.Fragment=="#"+key&&first.ReportUri.Query==""&&first.ReportUri.Host=="127.0.0.1",
            "single_click_private_result_key_is_only_in_fragment");

        // The true run answers the probe as another service; the false run returns a receipt
        // listing only compatibility.
        foreach(var wrongService in new[]{true,false})
        {
            using var reject=new Handler{WrongService=wrongService,PartialReceipt=!wrongService};
            using var rejectHttp=new HttpClient(reject);
            var rejected=false;
            try{await SingleClickTransfer.SendCoreAsync(origin,rejectHttp,game,check,_=>{},token:CancellationToken.None,allowReview:false);}
            catch(InvalidDataException){rejected=true;}
            // A wrong service must also mean zero uploads, while a partial receipt only has to be
            // rejected.
            assert(rejected&&(!wrongService||reject.Uploads==0),wrongService?"single_click_wrong_service_never_receives_files":"single_click_requires_acknowledgement_of_both_results");
        }

        using var cancelHandler=new Handler();
        using var cancelHttp=new HttpClient(cancelHandler);
        using var cancel=new CancellationTokenSource();
        // The token is canceled before the call starts.
        cancel.Cancel();
        var canceled=false;
        try
        {
            await SingleClickTransfer.SendCoreAsync(origin,cancelHttp,game,check,_=>{},token:cancel.Token,allowReview:false);
        }
        catch(OperationCanceledException)
        {
            canceled=true;
        }
        assert(canceled&&cancelHandler.Uploads==0&&File.Exists(game)&&File.Exists(check),"single_click_cancel_keeps_original_files");
    }

    private sealed class Handler:HttpMessageHandler
    {
        internal int Uploads;
        internal string? Id;
        internal string? Key;
        internal bool BothFiles;
        internal bool KnownLength;
        internal bool WrongService;
        internal bool PartialReceipt;
        protected override async Task<HttpResponseMessage>SendAsync(HttpRequestMessage request,CancellationToken token)
        {
            // Throws before anything is counted or recorded.
            token.ThrowIfCancellationRequested();
            // GET is the service probe, answering with a service name and live_site false.
            if(request.Method==HttpMethod.Get)
                return new HttpResponseMessage(
                    HttpStatusCode.OK)
                {
                    Content=JsonContent.Create(new
                    {
                        service=WrongService?"other":"garnorel-recorder-intake-lab",
                        live_site=false
                    })
                };
            Uploads++;
            // Single() throws if the delivery header is missing or repeated.
            Id=request.Headers.GetValues("X-Recorder-Delivery").Single();
            Key=request.Headers.Authorization?.Parameter;
            // Known length means the content declares a positive Content-Length.
            KnownLength=request.Content?.Headers.ContentLength is > 0;
            var body=await request.Content!.ReadAsStringAsync(token);
            // The multipart body is searched as text for both file names and the intake marker.
            BothFiles=body.Contains("recording.zip")&&body.Contains("compatibility.zip")&&body.Contains("recorder-intake-1");
            return new HttpResponseMessage(
                HttpStatusCode.Created)
            {
                Content=JsonContent.Create(new
                {
                    id=Id,
                    reference="MELNERIX-"+Guid.Parse(Id).ToString("N")[..12].ToUpperInvariant(),
                    report_path="/recorder-lab/results/"+Id+"/",
                    kinds=PartialReceipt?new[]{"compatibility"}:new[]{"gameplay","compatibility"}
                })
            };
        }
    }
}
