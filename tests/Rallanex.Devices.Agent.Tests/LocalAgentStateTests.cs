/*
 * Drives LocalAgentState. RefreshAsync turns discovery plus the profile into a snapshot with one
 * device card per function and an activity log. SubmitPairingCodeAsync, ConfirmDiscovery and
 * Unpair move the pairing stage and save or clear the profile, talking to FakeRallanex through the
 * client. Profiles are saved to the temporary folder set up in Setup.
 */
using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent.Tests;

public class LocalAgentStateTests
{
    [Fact]
    public async Task Discovery_becomes_one_card_per_function()
    {
        // A virtual default printer, one that looks like a till-roll printer, and a network
        // printer that reports an error code.
        DiscoveredPrinter[] printers =
        [
            new("Microsoft Print to PDF", "virtual", IsDefault: true, LooksLikeTillRollPrinter: false, IsVirtual: true),
            new("EPSON TM-T20", "USB pelo spooler", false, true),
            new("HP LaserJet", "rede", false, false, "OUT_OF_PAPER"),
        ];
        var profile = new AgentProfile { TillRollPrinter = "EPSON TM-T20", ScalePort = "COM3", ScaleBrand = "Kern" };
        // The client is null because a refresh needs no server.
        var state = new LocalAgentState(new FakeDiscovery(printers, "COM1", "COM3"), null, profile);

        await state.RefreshAsync();
        var snapshot = state.Current;

        var tillRoll = snapshot.Device(DeviceFunction.TillRoll);
        // The printer named in the profile is found, so it is Working, with its connection from
        // discovery.
        Assert.Equal(("EPSON TM-T20", "USB pelo spooler", DeviceStatus.Working), (tillRoll.DeviceName, tillRoll.Connection, tillRoll.Status));
        // O A4 é só candidato, e a impressora virtual (ainda que padrão) nunca o é.
        var a4 = snapshot.Device(DeviceFunction.A4);
        Assert.Equal(("HP LaserJet", DeviceStatus.Unassigned, "OUT_OF_PAPER"), (a4.DeviceName, a4.Status, a4.ErrorCode));
        var scale = snapshot.Device(DeviceFunction.Scale);
        // A scale with a brand and a port is Idle, and its card shows the brand as the device
        // name.
        Assert.Equal(("Kern", "COM3", DeviceStatus.Idle), (scale.DeviceName, scale.Connection, scale.Status));
        var display = snapshot.Device(DeviceFunction.CustomerDisplay);
        // No display port is set, so every discovered port is listed, joined by " · ".
        Assert.Equal(("COM1 · COM3", DeviceStatus.Unidentified), (display.Connection, display.Status));
        Assert.Contains(snapshot.Activity, entry => entry.Message == "Microsoft Print to PDF, EPSON TM-T20 e HP LaserJet encontradas no spooler");
    }

    [Fact]
    public async Task Missing_hardware_shows_as_missing()
    {
        // The profile names an A4 printer and a display port that discovery does not find.
        var profile = new AgentProfile { A4Printer = "Antiga", DisplayPort = "COM9" };
        var state = new LocalAgentState(new FakeDiscovery([]), null, profile);

        await state.RefreshAsync();
        var snapshot = state.Current;

        Assert.Equal((null, DeviceStatus.Unassigned), (snapshot.Device(DeviceFunction.TillRoll).DeviceName, snapshot.Device(DeviceFunction.TillRoll).Status));
        // The saved name is still shown, with the literal spooler connection.
        Assert.Equal(("Antiga", "pelo spooler"), (snapshot.Device(DeviceFunction.A4).DeviceName, snapshot.Device(DeviceFunction.A4).Connection));
        // A configured port that is missing gives Faulted with PORT_MISSING. The tray shows
        // Unpaired because the profile has no token.
        Assert.Equal((DeviceStatus.Faulted, "PORT_MISSING"), (snapshot.Device(DeviceFunction.CustomerDisplay).Status, snapshot.Device(DeviceFunction.CustomerDisplay).ErrorCode));
        Assert.Equal(DeviceStatus.Unassigned, snapshot.Device(DeviceFunction.Scale).Status);
        Assert.Equal(TrayStatus.Unpaired, snapshot.Tray);
    }

    [Fact]
    public async Task A_good_code_pairs_and_saves_the_profile()
    {
        // Answers every path with a successful pairing.
        using var server = new FakeRallanex
        {
            Answer = _ => (200, """{"agentToken":"tok","terminalId":"7d3c7a52-54c1-4a40-9f0f-2b6f0f6a3e11","terminalCode":"T1","terminalName":"Caixa 1","establishmentName":"Loja Centro","companyName":"Empresa Lda"}"""),
        };
        using var client = new RallanexClient(server.Address);
        var state = new LocalAgentState(new FakeDiscovery([]), client, AgentProfile.Load());
        var stages = new List<PairingStage>();
        // Records the stage of every snapshot, so the first entry is the state before the server
        // replied.
        state.Changed += (_, snapshot) => stages.Add(snapshot.Pairing.Stage);

        await state.SubmitPairingCodeAsync("123456");

        Assert.Equal(PairingStage.AwaitingServer, stages[0]);
        // A successful claim stops at ConfirmingDiscovery, but the profile is already saved.
        Assert.Equal(PairingStage.ConfirmingDiscovery, state.Current.Pairing.Stage);
        Assert.Equal("Caixa 1", state.Current.Station?.Name);
        // The request body sends the code under a camelCase property.
        Assert.Contains("\"code\":\"123456\"", server.Bodies[0]);
        var saved = AgentProfile.Load();
        Assert.Equal(("tok", "Caixa 1", "Loja Centro", "Empresa Lda"), (saved.AgentToken, saved.StationName, saved.EstablishmentName, saved.CompanyName));

        state.ConfirmDiscovery();
        Assert.Equal(PairingStage.Paired, state.Current.Pairing.Stage);

        // Unpair clears the saved profile as well as the station in the snapshot.
        state.Unpair();
        Assert.False(AgentProfile.Load().IsPaired);
        Assert.Equal((PairingStage.Unpaired, null), (state.Current.Pairing.Stage, state.Current.Station));
    }

    /// <summary>
    /// The error is the code from the JSON body. A 502 with no body gives "HTTP-" plus the status.
    /// The row with status 0 points the client at a port the fake server does not hold, which gives
    /// NET-000.
    /// </summary>
    [Theory]
    [InlineData(410, """{"code":"PAIR-410","message":"expirado"}""", "PAIR-410")]
    [InlineData(502, "", "HTTP-502")]
    [InlineData(0, "", "NET-000")]
    public async Task A_refused_code_fails_with_the_server_code(int status, string json, string expected)
    {
        using var server = new FakeRallanex { Answer = _ => (status, json) };
        using var client = new RallanexClient(status == 0 ? "http://127.0.0.1:1" : server.Address);
        var state = new LocalAgentState(new FakeDiscovery([]), client, new AgentProfile());

        await state.SubmitPairingCodeAsync("000000");

        // The failed state keeps the submitted code along with the error.
        Assert.Equal(new PairingState(PairingStage.Failed, "000000", expected), state.Current.Pairing);
    }

    [Theory]
    [InlineData(200, """{"paired":true}""", HeartbeatOutcome.Alive)]
    [InlineData(200, """{"paired":false}""", HeartbeatOutcome.NoLongerPaired)]
    [InlineData(500, "", HeartbeatOutcome.Unreachable)]
    public async Task Heartbeat_reads_the_server_answer(int status, string json, HeartbeatOutcome expected)
    {
        using var server = new FakeRallanex();
        // Only the heartbeat path with token "tok" in the header gets the row's answer. Anything
        // else is a 404, so a missing header shows up as Unreachable.
        server.Answer = path => path == "/api/v1/devices/heartbeat tok" ? (status, json) : (404, "");
        using var client = new RallanexClient(server.Address);
        var runtime = new FakeDevices().Runtime(new AgentProfile { TillRollPrinter = "EPSON" });

        Assert.Equal(expected, await client.HeartbeatAsync("tok", runtime.ReportedFunctions(), "1.0", "Linux"));
        // The body lists the till-roll printer from the profile, with the function name in lower
        // case.
        Assert.Contains("\"functions\":[{\"function\":\"tillroll\",\"device\":\"EPSON\"", server.Bodies[0]);
    }
}
