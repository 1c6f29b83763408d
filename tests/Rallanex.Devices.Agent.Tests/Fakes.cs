/*
 * Test doubles shared by the agent tests. FakeDevices fills all four device roles and writes each
 * call as one line in Done. FakeDiscovery returns fixed printers and ports. FakeRallanex is a
 * loopback HTTP server whose replies come from a function the test can set. The assembly runs its
 * tests one at a time.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Rallanex.Devices.Agent;
using Rallanex.Devices.Hardware;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rallanex.Devices.Agent.Tests;

/// <summary>
/// The module initializer runs before any test code. Every test in the run shares the one folder it
/// creates.
/// </summary>
static class Setup
{
    /// <summary>O perfil grava em $XDG_CONFIG_HOME: cada corrida numa pasta sua.</summary>
    [ModuleInitializer]
    internal static void ScratchProfileFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("perfil").FullName);
}

/// <summary>
/// Each port name becomes a serial port with a null second field.
/// </summary>
sealed class FakeDiscovery(IReadOnlyList<DiscoveredPrinter> printers, params string[] ports) : IDeviceDiscovery
{
    public Task<IReadOnlyList<DiscoveredPrinter>> FindPrintersAsync(CancellationToken cancellationToken = default) => Task.FromResult(printers);

    public Task<IReadOnlyList<DiscoveredSerialPort>> FindSerialPortsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<DiscoveredSerialPort>>([.. ports.Select(port => new DiscoveredSerialPort(port, null))]);
}

sealed class FakeDevices : IDocumentPrinter, IRawPrinter, IScale, ICustomerDisplay
{
    /// <summary>
    /// Defaults to Ok. A test can swap it to make every print fail with a code.
    /// </summary>
    public PrintResult PrintAnswer = PrintResult.Ok();
    /// <summary>
    /// Null makes the scale return no reading.
    /// </summary>
    public ScaleReading? Reading;
    public readonly List<string> Done = [];

    public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        // Line format: printer, function, copies, content length in bytes.
        Done.Add($"print {job.PrinterName} {job.Function} {job.Copies} {job.Content.Length}");
        return Task.FromResult(PrintAnswer);
    }

    public Task<PrintResult> SendAsync(string printerName, ReadOnlyMemory<byte> bytes, string jobName, CancellationToken cancellationToken = default)
    {
        // Raw bytes are logged as uppercase hex, and every send succeeds.
        Done.Add($"raw {printerName} {Convert.ToHexString(bytes.Span)}");
        return Task.FromResult(PrintResult.Ok());
    }

    public Task<ScaleReading?> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Reading);

    /// <summary>
    /// Always returns an empty list, whatever the duration.
    /// </summary>
    public Task<IReadOnlyList<string>> ListenAsync(TimeSpan duration, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<string>>([]);

    public Task ShowAsync(string firstLine, string secondLine, CancellationToken cancellationToken = default)
    {
        Done.Add($"display {firstLine}/{secondLine}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The same object is passed for all four device roles, so every call lands in one Done list in
    /// call order.
    /// </summary>
    public AgentRuntime Runtime(AgentProfile profile) => new(profile, this, this, this, this);
}

/// <summary>Um servidor em loopback que responde como o contrato do RallanexClient diz.</summary>
sealed class FakeRallanex : IDisposable
{
    private readonly HttpListener http = new();
    /// <summary>
    /// Raw request bodies, in arrival order, added from the server task.
    /// </summary>
    public readonly List<string> Bodies = [];
    /// <summary>
    /// The key is the path plus the device-token header, for example "/api/v1/devices/heartbeat
    /// tok", or just the path when there is no header. The default reply is 404.
    /// </summary>
    public Func<string, (int Status, string Json)> Answer = _ => (404, """{"code":"PAIR-404","message":"?"}""");

    public FakeRallanex()
    {
        // Uma porta livre, pedida ao sistema: um número ao acaso podia estar ocupado.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        // Stopping the probe frees the port, so HttpListener can bind it.
        probe.Stop();
        http.Prefixes.Add(Address);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Trimmed so that a request without a token header gives the bare path.
                var path = $"{context.Request.Url!.AbsolutePath} {context.Request.Headers["X-Device-Token"]}".TrimEnd();
                Bodies.Add(body);
                var (status, json) = Answer(path);
                context.Response.StatusCode = status;
                // No content type is set. The client reads the body as it comes.
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                context.Response.Close();
            }
        });
    }

    public string Address { get; }

    public void Dispose() => http.Close();
}
