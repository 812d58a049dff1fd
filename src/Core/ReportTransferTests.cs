namespace GarnoRel.Recorder.Core;

/// <summary>
/// The transfer suites of --self-test: the local one-click path, the durable beta delivery and
/// player feedback, all against fake handlers.
/// </summary>
internal static class ReportTransferTests
{
    internal static async Task RunAsync(Action<bool, string> assert, string root)
    {
        // SingleClickTransferTests sends the compatibility.zip that CompatibilityTests has just
        // written under this root.
        await SingleClickTransferTests.RunAsync(assert, root);
        await DurableDeliveryTests.RunAsync(assert, root);
        await PlayerFeedbackTests.RunAsync(assert);
    }
}
