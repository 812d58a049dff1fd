/*
 * Each test instance starts an IntakeLabServer on a free loopback port, storing its files under
 * its own temporary root. Dispose stops the server and deletes the root. One test runs the whole
 * ReportTransferSmoke after pointing the recorder's intake environment variables at the lab. The
 * other calls ReportTransferClient.SendCoreAsync directly, using a callback that stands in for the
 * browser. Both compare the uploaded files byte for byte with the local ones.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GarnoRel.IntakeLab;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Tests;

// The Recorder's own transfer clients over real loopback HTTP against the intake lab stand-in.
public sealed class ReportTransferSmokeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garnorel-transfer-").FullName;
    private readonly IntakeLabServer _lab;

    public ReportTransferSmokeTests()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped only so the lab can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _lab = new IntakeLabServer(port, Path.Combine(_root, "lab"));
    }

    public void Dispose()
    {
        // The lab is disposed before its directory is deleted.
        _lab.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task TransferSmokeDeliversSyntheticRecordingAndReport()
    {
        // ReportTransferClient.Origin reads these on every call; they are put back so no other
        // test sees an intake.
        string[] names = ["GARNOREL_RECORDER_INTAKE_LAB", "GARNOREL_RECORDER_INTAKE_ORIGIN"];
        // The previous values are kept so the finally block can restore them. Setting a variable
        // to null removes it.
        var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        Environment.SetEnvironmentVariable(names[0], "1");
        Environment.SetEnvironmentVariable(names[1], _lab.Origin.AbsoluteUri);
        object result;
        try { result = await ReportTransferSmoke.RunAsync(Path.Combine(_root, "out")); }
        finally { for (int i = 0; i < 2; i++) Environment.SetEnvironmentVariable(names[i], saved[i]); }

        // The result is an untyped object, so it is serialized and parsed again to read its
        // properties by name.
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(result, RecorderJson.Options));
        var value = json.RootElement;
        string id = value.GetProperty("id").GetString()!;
        Assert.True(value.GetProperty("ok").GetBoolean());
        Assert.False(value.GetProperty("game_captured").GetBoolean());
        // The reference is the prefix plus the first 12 hex digits of the id's "N" form, in upper
        // case.
        Assert.Equal("MELNERIX-" + Guid.Parse(id).ToString("N")[..12].ToUpperInvariant(), value.GetProperty("reference").GetString());
        var kept = Path.Combine(_root, "lab", "deliveries", id);
        // The lab's recording.zip must match, byte for byte, the one package the smoke wrote under
        // out/packages.
        Assert.Equal(File.ReadAllBytes(Directory.GetFiles(Path.Combine(_root, "out", "packages")).Single()),
            File.ReadAllBytes(Path.Combine(kept, "recording.zip")));
        Assert.True(File.Exists(Path.Combine(kept, "compatibility.zip")));
    }

    [Fact]
    public async Task BrowserApprovedCompatibilityTransferUploadsAnnouncedReport()
    {
        var report = new CompatibilityBuilder().Build(new("cpu", "gpu", "ram", new { }, DateTimeOffset.UtcNow), [],
            new("oem", "model", "board", "windows", "x64", "synthetic"), false, false, 5, true);
        string zip = CompatibilityCheck.Save(_root, report).Path;
        using var http = new HttpClient();
        // Collects the status of each approval page the client opens. The progress callback passed
        // alongside ignores its argument.
        var pages = new List<HttpStatusCode>();
        // Stands in for the player's browser: opening the approval page approves the transfer.
        var receipt = await ReportTransferClient.SendCoreAsync(_lab.Origin, http, zip, _ => { },
            async page => pages.Add((await http.GetAsync(page)).StatusCode), CancellationToken.None);

        // Exactly one approval page is expected, and it must answer 200 OK.
        Assert.Equal([HttpStatusCode.OK], pages);
        Assert.Equal(new Uri(_lab.Origin, $"recorder-lab/reports/{receipt.Id}/"), receipt.ReportUri);
        // The lab keeps the approved upload under transfers/{id}, and it must equal the saved zip
        // byte for byte.
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(_root, "lab", "transfers", receipt.Id, "compatibility.zip")));
    }
}
