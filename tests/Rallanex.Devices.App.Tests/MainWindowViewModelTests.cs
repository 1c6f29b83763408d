/*
 * Checks the page flow of MainWindowViewModel on a real Avalonia dispatcher without a window.
 * Every test body is queued to one dedicated thread that owns Dispatcher.UIThread. Pump and Wait
 * run dispatcher jobs on that thread until a condition holds or a task ends. A private
 * FakeRallanex decides pairing by the code and holds the accepted code until Gate is released.
 * Start gives each test a new profile folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using Rallanex.Devices.Agent;
using Rallanex.Devices.App.ViewModels;
using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.App.Tests;

public class MainWindowViewModelTests
{
    [Fact]
    public void A_code_goes_from_the_welcome_page_through_discovery_to_the_main_page() => OnUiThread(() =>
    {
        using var server = new FakeRallanex();
        var (shell, _) = Start(server);
        Assert.Equal(AppPage.Welcome, shell.CurrentPage);

        shell.StartPairingCommand.Execute(null);
        shell.PairingCode = "11111";
        // Five digits leave the code incomplete, and the page does not change.
        Assert.Equal((AppPage.PairingCode, false), (shell.CurrentPage, shell.IsPairingCodeComplete));

        shell.PairingCode = "111111";
        // Not awaited yet: the server holds its reply, so the waiting title can be checked while
        // the request is still pending.
        var submit = shell.SubmitPairingCodeCommand.ExecuteAsync(null);
        Pump(() => shell.IsAwaitingServer);
        Assert.Equal((AppPage.PairingCode, "O código está a ser confirmado"), (shell.CurrentPage, shell.PairingCodeTitle));

        // Releasing Gate lets the server answer 200. Wait then pumps until the submission
        // completes.
        server.Gate.SetResult();
        Wait(submit);
        // The station name comes from terminalName in the server's reply.
        Assert.Equal((AppPage.Discovery, "Caixa 1"), (shell.CurrentPage, shell.StationName));

        shell.ConfirmDiscoveryCommand.Execute(null);
        // The page switch arrives through the dispatcher, so the test pumps until it shows.
        Pump(() => shell.IsMainPage);
        Assert.True(AgentProfile.Load().IsPaired);
    });

    [Theory]
    [InlineData("410410", "O código já não serve", false)]
    [InlineData("409409", "Este estabelecimento já está noutra máquina", true)]
    [InlineData("404404", "O emparelhamento não foi aceite", false)]
    public void A_refused_code_shows_the_failure_of_its_cause(string code, string title, bool warns) => OnUiThread(() =>
    {
        using var server = new FakeRallanex();
        var (shell, _) = Start(server);

        shell.StartPairingCommand.Execute(null);
        shell.PairingCode = code;
        Wait(shell.SubmitPairingCodeCommand.ExecuteAsync(null));

        Assert.Equal((AppPage.PairingFailure, title, warns), (shell.CurrentPage, shell.PairingFailureTitle, shell.HasPairingFailureWarning));
        Assert.False(AgentProfile.Load().IsPaired);

        // Retrying clears the typed code and returns to the code page.
        shell.RetryPairingCommand.Execute(null);
        Pump(() => shell.IsPairingCodePage);
        Assert.Equal(string.Empty, shell.PairingCode);
    });

    [Fact]
    public void Printer_and_scale_choices_are_saved_in_the_profile() => OnUiThread(() =>
    {
        using var server = new FakeRallanex();
        var (shell, local) = Start(server);
        // A refresh first, so the settings pages have printers and ports to choose from.
        Wait(local.RefreshAsync());

        shell.ConfigureDeviceCommand.Execute(DeviceFunction.TillRoll);
        // The printer that looks like a till-roll printer is preselected, even though the other
        // printer is the default.
        Assert.Equal(("EPSON TM-T20", AppPage.PrinterSettings), (shell.SelectedPrinter?.Name, shell.CurrentPage));
        shell.DrawerOpensByTillRollPrinter = false;
        Wait(shell.SavePrinterSettingsCommand.ExecuteAsync(null));

        // Switches the page to the A4 function before choosing its printer.
        shell.SelectPrinterFunctionCommand.Execute("a4");
        shell.SelectedPrinter = shell.AvailablePrinters.Single(choice => choice.Name == "HP LaserJet");
        Wait(shell.SavePrinterSettingsCommand.ExecuteAsync(null));

        shell.ConfigureDeviceCommand.Execute(DeviceFunction.Scale);
        Assert.Equal(("COM3", AppPage.ScaleSettings), (shell.SelectedSerialPort, shell.CurrentPage));
        shell.SelectedBaudRate = 4800;
        shell.SelectedScaleBrand = "Dibal";
        Wait(shell.SaveScaleSettingsCommand.ExecuteAsync(null));

        var saved = AgentProfile.Load();
        Assert.Equal(("EPSON TM-T20", false, "HP LaserJet"), (saved.TillRollPrinter, saved.DrawerOpensByTillRollPrinter, saved.A4Printer));
        Assert.Equal(("COM3", 4800, "Dibal"), (saved.ScalePort, saved.ScaleBaudRate, saved.ScaleBrand));
        // After the save, the till-roll card shows the working status text.
        Assert.Equal("A funcionar", shell.TillRollCard?.StatusText);
    });

    /// <summary>Um perfil limpo numa pasta nova, e a janela sobre o estado local.</summary>
    private static (MainWindowViewModel, LocalAgentState) Start(FakeRallanex server)
    {
        // Set before AgentProfile.Load, so each test starts unpaired in a folder of its own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("app-tests-").FullName);
        var local = new LocalAgentState(new FakeDiscovery(), new RallanexClient(server.Address), AgentProfile.Load());
        // The same state object fills both constructor arguments.
        return (new MainWindowViewModel(local, local), local);
    }

    // O Dispatcher.UIThread pertence à primeira thread que lhe toca: os testes correm todos nesta.
    private static readonly BlockingCollection<Action> UiJobs = StartUiThread();

    /// <summary>
    /// The thread touches Dispatcher.UIThread before any job, so it becomes the dispatcher's owner.
    /// It then runs queued jobs for the rest of the process. IsBackground keeps it from holding the
    /// process open.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var jobs = new BlockingCollection<Action>();
        new Thread(() =>
        {
            _ = Dispatcher.UIThread;
            foreach (var job in jobs.GetConsumingEnumerable())
            {
                job();
            }
        }) { IsBackground = true }.Start();
        return jobs;
    }

    private static void OnUiThread(Action test)
    {
        // Carries the test's result or exception back to the waiting thread.
        var done = new TaskCompletionSource();
        UiJobs.Add(() =>
        {
            try { test(); done.SetResult(); }
            catch (Exception error) { done.SetException(error); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    private static void Pump(Func<bool> until)
    {
        // Gives up after 10 seconds without throwing, so the next assertion fails instead of the
        // run hanging. It sleeps 5 ms between rounds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!until() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }

    private static void Wait(Task task)
    {
        // GetResult rethrows the task's exception. The last RunJobs applies updates posted when
        // the task completed.
        Pump(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
        Dispatcher.UIThread.RunJobs();
    }

    private sealed class FakeDiscovery : IDeviceDiscovery
    {
        public Task<IReadOnlyList<DiscoveredPrinter>> FindPrintersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<DiscoveredPrinter>>([new("EPSON TM-T20", "USB", false, true), new("HP LaserJet", "rede", true, false)]);

        public Task<IReadOnlyList<DiscoveredSerialPort>> FindSerialPortsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<DiscoveredSerialPort>>([new("COM3", null)]);
    }

    /// <summary>O emparelhamento do Rallanex em loopback: 111111 é aceite (depois de Gate), os outros códigos recusam com o estado dos três primeiros dígitos.</summary>
    private sealed class FakeRallanex : IDisposable
    {
        private readonly HttpListener listener = new();

        public FakeRallanex()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            _ = ServeAsync();
        }

        public string Address { get; }

        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult on the UI thread from running the
        /// server's reply inline on that thread.
        /// </summary>
        public TaskCompletionSource Gate { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private async Task ServeAsync()
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
                var code = request.RootElement.GetProperty("code").GetString()!;
                var (status, body) = code == "111111"
                    ? (200, """{"agentToken":"tok","terminalId":"7d3c7a52-54c1-4a40-9f0f-2b6f0f6a3e11","terminalCode":"T1","terminalName":"Caixa 1","establishmentName":"Loja Centro","companyName":"Empresa Lda"}""")
                    : (int.Parse(code[..3]), $$"""{"code":"PAIR-{{code[..3]}}","message":"recusado"}""");
                if (status == 200)
                {
                    // Only the accepted code waits here. A test that submits it must call
                    // Gate.SetResult, or the request never gets its reply.
                    await Gate.Task;
                }

                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
