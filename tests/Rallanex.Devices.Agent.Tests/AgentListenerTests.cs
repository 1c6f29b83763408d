/*
 * Starts a real AgentListener on the fixed protocol address, over a runtime built on FakeDevices.
 * An HttpClient then drives it the way the till page would. Because every test binds the same
 * address, the assembly runs its tests one at a time.
 */
using System.Net;
using System.Net.Http.Json;
using Rallanex.Devices.Hardware;
using Rallanex.Devices.Protocol;

namespace Rallanex.Devices.Agent.Tests;

public class AgentListenerTests
{
    private readonly FakeDevices devices = new();
    /// <summary>
    /// The test class gets a new instance for each test, so session headers added to this client
    /// never reach another test.
    /// </summary>
    private readonly HttpClient http = new() { BaseAddress = new Uri(AgentProtocol.BaseAddress) };

    /// <summary>
    /// A profile that Hello reports as paired, with a till-roll printer, scale port and display
    /// port set.
    /// </summary>
    private static AgentProfile Paired() => new()
    {
        AgentToken = "tok", StationName = "Caixa 1", TillRollPrinter = "EPSON", ScalePort = "COM3", DisplayPort = "COM4",
    };

    /// <summary>
    /// Reads the JSON body whatever the status, so a 401 or 403 body can still be read as a
    /// CommandResponse. A null body sends no content.
    /// </summary>
    private async Task<T> Answer<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        var response = await http.SendAsync(request);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    [Fact]
    public async Task The_till_opens_a_session_and_runs_every_command()
    {
        await using var listener = new AgentListener(devices.Runtime(Paired()));
        await listener.StartAsync();
        devices.Reading = new ScaleReading(0.5m, true, DateTime.UtcNow);

        var hello = await Answer<HelloResponse>(HttpMethod.Get, "/hello");
        // Session is false here because no header has been sent yet.
        Assert.Equal((1, true, "Caixa 1", false), (hello.Protocol, hello.Paired, hello.StationName, hello.Session));
        Assert.Equal(new AgentCapabilities(true, 80, true, false, true, true), hello.Capabilities);

        var session = await Answer<SessionResponse>(HttpMethod.Post, "/session", new SessionRequest("http://caixa.local"));
        // Every later request from this client carries the token.
        http.DefaultRequestHeaders.Add("X-Agent-Session", session.Session);
        Assert.True((await Answer<HelloResponse>(HttpMethod.Get, "/hello")).Session);

        var print = new PrintRequest("tillroll", "pdf", Convert.ToBase64String([1, 2]), 2, "Venda 1", OpenDrawer: true);
        Assert.True((await Answer<CommandResponse>(HttpMethod.Post, "/print", print)).Ok);
        Assert.True((await Answer<CommandResponse>(HttpMethod.Post, "/drawer")).Ok);
        Assert.Equal(new WeightResponse(true, 0.5m, true), await Answer<WeightResponse>(HttpMethod.Get, "/weight"));
        Assert.True((await Answer<CommandResponse>(HttpMethod.Post, "/display", new DisplayRequest("Pão", "1,20"))).Ok);

        // The same raw bytes are sent twice: once for OpenDrawer after the till-roll print, and
        // once for /drawer. The print line shows 2 copies of 2 bytes.
        Assert.Equal(["print EPSON TillRoll 2 2", "raw EPSON 1B700019FA", "raw EPSON 1B700019FA", "display Pão/1,20"], devices.Done);
    }

    [Fact]
    public async Task Commands_need_a_session_and_a_body_that_parses()
    {
        await using var listener = new AgentListener(devices.Runtime(Paired()));
        await listener.StartAsync();

        // Refused with 401 before any body is read.
        var refused = await http.PostAsync("/drawer", null);
        Assert.Equal((HttpStatusCode.Unauthorized, false), (refused.StatusCode, (await refused.Content.ReadFromJsonAsync<CommandResponse>())!.Ok));

        var session = await Answer<SessionResponse>(HttpMethod.Post, "/session", new SessionRequest("x"));
        http.DefaultRequestHeaders.Add("X-Agent-Session", session.Session);
        // Broken JSON and a print body missing required members both give 400. No device is
        // called, so Done stays empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/display", new StringContent("{ não é json"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/print", new StringContent("""{"function":"tillroll"}"""))).StatusCode);
        Assert.Empty(devices.Done);
    }

    [Fact]
    public async Task An_unpaired_machine_opens_no_session_and_answers_the_preflight()
    {
        await using var listener = new AgentListener(devices.Runtime(new AgentProfile()));
        await listener.StartAsync();

        // The refusal comes with a 403, which Answer ignores while it reads the error code.
        Assert.Equal("NOT_PAIRED", (await Answer<CommandResponse>(HttpMethod.Post, "/session", new SessionRequest("x"))).Error);

        // A preflight needs no session, and the caller's origin is echoed back.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/print");
        preflight.Headers.Add("Origin", "https://caixa.example");
        var response = await http.SendAsync(preflight);
        Assert.Equal("https://caixa.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("X-Agent-Session", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }
}
