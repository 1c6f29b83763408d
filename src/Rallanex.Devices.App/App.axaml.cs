using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using Rallanex.Devices.Agent;
using Rallanex.Devices.App.ViewModels;
using Rallanex.Devices.App.Views;
using Rallanex.Devices.Hardware;
using Rallanex.Devices.Hardware.Serial;
using Rallanex.Devices.Hardware.Windows;
using Rallanex.Devices.Protocol;
using Velopack;

namespace Rallanex.Devices.App;

/// <summary>
/// Host do agente: o programa vive na bandeja e a janela aparece quando interessa.
/// </summary>
public class App : Avalonia.Application
{
    /// <summary>Intervalo entre heartbeats.</summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    /// <summary>De quanto em quanto tempo se pergunta se há versão nova.</summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);

    /// <summary>As definições da balança que o perfil guarda.</summary>
    private SerialScaleSettings? ScaleSettings()
    {
        string? port = profile!.ScalePort;
        return port is null ? null : new(port, profile.ScaleBaudRate, profile.ScaleBrand);
    }

    /// <summary>As definições do visor que o perfil guarda.</summary>
    private SerialDisplaySettings? DisplaySettings()
    {
        string? port = profile!.DisplayPort;
        return port is null ? null
            : new(port, profile.DisplayBaudRate, profile.DisplayProtocol, profile.DisplayColumns);
    }

    private void OnAgentActivity(object? sender, AgentActivity activity)
        => local!.Record(activity.Source, activity.Message, activity.IsError);

    private void OnAgentFailed(object? sender, string what)
    {
        // Regista sempre: quem usa a impressora não está a olhar para o computador.
        local!.ReportFailure(what);

        // A janela de aviso abre na thread da interface.
        Dispatcher.UIThread.Post(() => ShowFailureToast(what));
    }

    private readonly CancellationTokenSource agentLifetime = new();

    private LocalAgentState? local;
    private AgentProfile? profile;
    private RallanexClient? rallanex;
    private AgentRuntime? runtime;
    private AgentListener? listener;
    private MainWindowViewModel? shell;
    private TrayIcon? tray;
    private MainWindow? window;
    private FailureToastWindow? toast;

    /// <inheritdoc />
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        // Se isto fosse ClassicDesktop, fechar a última janela terminaria o processo,
        // e o terminal deixava de o ser mal se fechava o painel. ShutdownMode.OnExplicitShutdown
        // é o que pede um programa que vive na bandeja.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { } desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            IDeviceDiscovery discovery = new WindowsDeviceDiscovery();

            // A morada do estabelecimento chega na linha de comando, de onde também a
            // põe o instalador (--rallanex). Guarda-se no perfil para o agente ficar preso
            // a ela e não a um deploy.
            profile = AgentProfile.Load();
            // The profile is saved only when the argument differs from what it already holds.
            // Starting again with the same argument therefore writes nothing, and starting with no
            // argument keeps the address saved earlier.
            if (Value(desktop.Args, "--rallanex") is { } rallanexAddress && rallanexAddress != profile.RallanexAddress)
            {
                profile.RallanexAddress = rallanexAddress;
                profile.Save();
            }
            // O canal de actualizações segue o mesmo caminho: o instalador grava uma
            // pasta de rede na instalação, o agente guarda-a e passa a perguntar lá.
            if (Value(desktop.Args, "--updates") is { } updateFeed && updateFeed != profile.UpdateFeed)
            {
                profile.UpdateFeed = updateFeed;
                profile.Save();
            }
            // Built from the profile after any command-line override has been saved, so the client
            // uses the address that was just stored.
            rallanex = new(profile.RallanexAddressOrDefault);

            // The local state needs the client and profile in place. That is why it is built after
            // the two argument checks.
            local = new(discovery, rallanex, profile);

            shell = new(local, local);
            shell.CloseRequested += (_, _) => HideWindow();
            OpenRequestedPage(shell, desktop.Args);

            window = new MainWindow { DataContext = shell };
            // Cancelling the close keeps the window object alive so ShowWindow can show it again.
            // Shutdown only happens through "Sair" in the tray menu, because of
            // OnExplicitShutdown.
            window.Closing += (_, closing) =>
            {
                // O programa vive na bandeja: fechar o painel esconde-o.
                closing.Cancel = true;
                HideWindow();
            };
            desktop.MainWindow = window;

            BuildTray(desktop);

            // Changed may be raised off the UI thread. UpdateTray re-posts itself to the
            // dispatcher in that case.
            local.Changed += (_, _) => UpdateTray();
            // Called once directly so the icon reflects the state from the start, before any
            // Changed event has fired.
            UpdateTray();

            // A primeira leitura do hardware sai do arranque: o painel mostra “a
            // procurar…” enquanto corre. Bloqueá-lo aqui fazia o programa demorar a
            // abrir em máquinas onde um periférico não respondia.
            local.RefreshAsync(default);

            // O agente arranca depois do estado local.
            _ = StartAgentAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Liga o agente ao estabelecimento e abre o pedido de saída à escuta:
    /// para uma máquina já emparelhada é verificar a ligação, para uma por
    /// atribuir é recuperar o trabalho que o emparelhamento deixou pendente.
    /// </summary>
    private async Task StartAgentAsync()
    {
        if (local is null || profile is null || rallanex is null)
        {
            return;
        }

        // The settings are passed as method groups, not values, so each read sees the profile's
        // current port, baud rate and model. A null port means that device is not configured.
        SerialScale scale = new(ScaleSettings);
        SerialCustomerDisplay display = new(DisplaySettings);

        runtime = new(
            profile,
            new WindowsDocumentPrinter(),
            new WindowsRawPrinter(),
            scale,
            display);
        // A actividade escreve-se no registo, para se poder confirmar depois que
        // a máquina ouviu o pedido.
        runtime.Activity += OnAgentActivity;
        runtime.Failed += OnAgentFailed;

        if (shell is not null)
        {
            shell.Runtime = runtime;
        }

        // Um pedido de emparelhamento que chegou na própria linha de comando.
        if (CommandLineValue("--pair") is { } code && !profile.IsPaired)
        {
            await local.SubmitPairingCodeAsync(code);
        }

        try
        {
            // If the port fails to open, the catch only records it. Integration, updates and the
            // heartbeat still start, so the machine keeps reporting without the local listener.
            listener = new(runtime);
            await listener.StartAsync();
            local.Record(ActivitySource.Application,
                $"à escuta em {AgentProtocol.BaseAddress}");
        }
        catch (Exception error)
        {
            // Sem a porta o agente não ouve pedidos locais; fica o registo.
            local.Record(ActivitySource.Application,
                $"a porta 47811 não abriu · {error.GetType().Name}",
                isError: true);
        }

        EnsureIntegration();
        // Not awaited: this loop runs alongside the heartbeat. Its exceptions from the check and
        // download are caught inside it.
        CheckForUpdatesAsync();
        // Awaited last, so StartAgentAsync only finishes when the heartbeat loop ends at quit.
        await HeartbeatLoopAsync();
    }

    /// <summary>
    /// Heartbeat para o Rallanex. Se o Rallanex já não reconhece esta máquina,
    /// ela deixa de estar emparelhada.
    /// </summary>
    private async Task HeartbeatLoopAsync()
    {
        while (!agentLifetime.IsCancellationRequested)
        {
            // The token is re-read on every pass. An unpaired machine keeps looping without
            // sending anything, and starts sending as soon as pairing stores a token.
            string? token = profile?.AgentToken;
            if (token is not null && runtime is not null && rallanex is not null)
            {
                HeartbeatOutcome outcome = await rallanex.HeartbeatAsync(token, runtime.ReportedFunctions(),
                    runtime.AgentVersion, RuntimeInformation.OSDescription, agentLifetime.Token);
                // Only an explicit revocation unpairs the machine. Any other outcome leaves the
                // pairing as it is and tries again after HeartbeatInterval.
                if (outcome == HeartbeatOutcome.NoLongerPaired)
                {
                    local?.Record(ActivitySource.Rallanex,
                        "o Garnelia desligou esta máquina do terminal", isError: true);
                    local?.Unpair();
                }
            }

            try
            {
                // Cancelling agentLifetime from "Sair" throws here and ends the loop. Otherwise
                // the wait is one minute between heartbeats.
                await Task.Delay(HeartbeatInterval, agentLifetime.Token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Mantém o início automático com a sessão, que é o que faz o computador
    /// alcançável sem ninguém a abrir o programa.
    /// </summary>
    private void EnsureIntegration()
    {
        if (!WindowsIntegration.IsAutostartEnabled())
        {
            // The outcome is recorded only when autostart was off. Once it is enabled, later
            // starts record nothing.
            bool enabled = WindowsIntegration.EnableAutostart();
            local?.Record(
                ActivitySource.Application,
                enabled
                    ? "passa a arrancar com a sessão"
                    : "não se conseguiu pôr a arrancar com a sessão",
                isError: !enabled);
        }
    }

    /// <summary>
    /// Verifica se há versão nova e, havendo, descarrega-a;
    /// o Velopack aplica a actualização no arranque seguinte.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // Vai pelo canal de actualizações guardado no perfil.
        string? feed = profile?.UpdateFeed;
        if (feed is null)
        {
            // Sem canal configurado a máquina não se actualiza por este caminho.
            local?.Record(ActivitySource.Application, "sem canal de actualizações configurado");
            return;
        }

        // O manager é criado com o canal tal como ficou guardado no perfil.
        UpdateManager manager = new(feed);

        // IsInstalled is false when the program is not running from a Velopack install, for
        // example when run straight from a build. In that case the method stops before any network
        // check.
        if (!manager.IsInstalled)
        {
            // Fora de uma instalação do Velopack não há actualização por este caminho.
            local?.Record(ActivitySource.Application,
                "instalado pelo pacote do sistema · a versão nova entra instalando o pacote seguinte");
            return;
        }

        // Primeira verificação logo, para se ver o resultado sem esperar pelo dia
        // seguinte · as seguintes de 24 em 24 horas.
        while (!agentLifetime.IsCancellationRequested)
        {
            try
            {
                UpdateInfo? update = await manager.CheckForUpdatesAsync();
                if (update is not null)
                {
                    local?.Record(ActivitySource.Application,
                        $"versão {update.TargetFullRelease.Version} a descarregar");
                    // Downloading only stages the release. It is applied the next time the program
                    // starts, as the second record says.
                    await manager.DownloadUpdatesAsync(update);
                    local?.Record(ActivitySource.Application,
                        $"versão {update.TargetFullRelease.Version} pronta · entra no próximo arranque");
                }
            }
            catch (Exception error)
            {
                // Guarda-se para as linhas aparecerem no registo do programa.
                local?.Record(ActivitySource.Application,
                    $"não se chegou ao canal de actualizações · {error.GetType().Name}");
            }

            // This delay is outside the try above, so a failed check still waits the full 24 hours
            // before retrying.
            try
            {
                // Sair do programa durante o intervalo acaba aqui.
                await Task.Delay(UpdateInterval, agentLifetime.Token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Argumentos que a linha de comando declara e o código usa, com o verbo antes
    /// e o valor a seguir: <c>Value(args, "--rallanex")</c> para
    /// <c>garnelia.exe --rallanex https://servidor.example</c>.
    /// </summary>
    private static string? Value(IReadOnlyList<string>? args, string option)
    {
        if (args is null)
        {
            return null;
        }

        // Only the first "--rallanex" or "--updates" counts. The value is whatever token follows
        // it, even another option, and an option given last yields null.
        int index = args.ToList().FindIndex(argument => argument == option);

        return index >= 0 && index + 1 < args.Count ? args[index + 1] : null;
    }

    /// <summary>Variante do <see cref="Value"/> que lê da linha de comando ainda
    /// não interpretada pelo Avalonia, para valores que não dizem respeito a ele.</summary>
    private static string? CommandLineValue(string option)
    {
        string[] args = Environment.GetCommandLineArgs();
        // Element 0 of GetCommandLineArgs is the program path, so an option can only be found from
        // index 1 on.
        int index = Array.IndexOf(args, option);

        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Abre o painel já na página que a linha de comando pediu:
    /// <c>--page activity</c> · <c>--page printers</c> · <c>--page discovery</c>.
    /// </summary>
    private static void OpenRequestedPage(MainWindowViewModel shell, IReadOnlyList<string>? args)
    {
        if (args is null)
        {
            return;
        }

        int index = args.ToList().FindIndex(argument => argument == "--page");
        if (index < 0 || index + 1 >= args.Count)
        {
            return;
        }

        // Unknown page names fall through with no effect, and the panel opens on its default page.
        switch (args[index + 1])
        {
            case "activity": shell.ShowActivity(); break;
            case "printers": shell.ShowPrinterSettings(); break;
            case "scale": shell.ShowScaleSettings(); break;
            case "code": shell.StartPairing(); break;
            case "discovery": shell.ShowDiscovery(); break;
        }
    }

    private void BuildTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        NativeMenuItem open = new("Abrir o Garnelia Dispositivos");
        open.Click += (_, _) => ShowWindow();

        NativeMenuItem print = new("Imprimir talão de teste");
        print.Click += (_, _) => shell?.PrintTestTillRoll();

        NativeMenuItem log = new("Registo de actividade");
        log.Click += (_, _) =>
        {
            ShowWindow();
            shell?.ShowActivity();
        };

        NativeMenuItem quit = new("Sair");
        quit.Click += (_, _) =>
        {
            // Order matters. Cancelling first ends both loops' delays, then the listener stops,
            // then the client is disposed, and only then does the process shut down. GetResult
            // blocks the UI thread until the listener is disposed.
            agentLifetime.Cancel();
            listener?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            rallanex?.Dispose();
            desktop.Shutdown();
        };

        tray = new TrayIcon
        {
            Menu = new NativeMenu { Items = { open, print, log, new NativeMenuItemSeparator(), quit } },
        };
        tray.Clicked += (_, _) => ShowWindow();

        TrayIcon.SetIcons(this, new TrayIcons { tray });
    }

    /// <summary>
    /// Um ícone por estado e por tema da barra de tarefas, carregado dos
    /// recursos do programa, com a descrição do estado no tooltip.
    /// </summary>
    private void UpdateTray()
    {
        // Reached from local.Changed, which can fire on any thread. Tray properties are set only
        // on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(UpdateTray);
            return;
        }

        if (tray is null || local is null)
        {
            return;
        }

        // Takes one snapshot so that the status and the failure text in the tooltip come from the
        // same state.
        AgentSnapshot snapshot = local.Current;
        (string kind, string toolTip) = snapshot.Tray switch
        {
            TrayStatus.Faulted => ("faulted", "Garnelia Dispositivos · " + (snapshot.PendingFailure ?? "avariado")),
            TrayStatus.Unpaired => ("unpaired", "Garnelia Dispositivos · por ligar a um estabelecimento"),
            _ => ("ok", "Garnelia Dispositivos"),
        };

        // The resource name combines state and theme, for example "tray-faulted-dark". Both parts
        // must match a file under Assets/Icons, or AssetLoader.Open throws.
        tray.Icon = LoadIcon($"tray-{kind}-{(TaskbarIsDark() ? "dark" : "light")}");
        tray.ToolTipText = toolTip;
    }

    /// <summary>
    /// Se a barra de tarefas usa o tema escuro, para pôr os símbolos no claro
    /// ou no escuro. Pelo tema do sistema, que é o da barra de tarefas, e não
    /// pelo das aplicações.
    /// </summary>
    private static bool TaskbarIsDark()
    {
        try
        {
            object? value = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "SystemUsesLightTheme", null);

            // SystemUsesLightTheme is 1 for light. A missing or non-integer value counts as dark,
            // the same as a failed read.
            return value is not int light || light == 0;
        }
        catch
        {
            return true;           // Sem como ler, assume-se o escuro.
        }
    }

    /// <summary>
    /// Carrega a <i>resource</i> do .exe, que não é ficheiro no disco.
    /// </summary>
    private static WindowIcon LoadIcon(string name)
        => new(AssetLoader.Open(
            new Uri($"avares://Garnelia.Dispositivos/Assets/Icons/{name}.ico")));

    /// <summary>
    /// Mostra a falha num aviso, cuja acção leva directamente ao registo.
    /// </summary>
    private void ShowFailureToast(string what)
    {
        // A single toast window is created lazily and reused. The LogRequested handler is attached
        // only once, not once per failure.
        if (toast is null)
        {
            toast = new();
            toast.LogRequested += (_, _) =>
            {
                ShowWindow();
                shell?.ShowActivity();
            };
        }
        toast.ShowFailure(what);
    }

    private void ShowWindow()
    {
        if (window is null)
        {
            return;
        }

        window.Show();
        window.WindowState = WindowState.Normal;
        window.Activate();
        // Opening the window counts as having seen the failure, so the pending failure is cleared.
        local?.ClearFailure();
    }

    private void HideWindow() => window?.Hide();
}
