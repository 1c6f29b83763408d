using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Rallanex.Devices.Agent;
using Rallanex.Devices.Hardware;
using Rallanex.Devices.Hardware.Serial;
using Rallanex.Devices.Protocol;
using Avalonia.Threading;
using ActivitySource = Rallanex.Devices.Agent.ActivitySource;

namespace Rallanex.Devices.App.ViewModels;

/// <summary>
/// A janela principal. A lógica do Pilar Dispositivos é toda do
/// agente: por isto, a janela não tem nada para saber — mostra o estado,
/// e quando é preciso emparelhar fala com o agente, que faz o resto.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly IAgentState state;
    private readonly LocalAgentState? local;

    public MainWindowViewModel(IAgentState state, LocalAgentState? local = null)
    {
        this.state = state;
        this.local = local;
        snapshot = state.Current;
        pairingCode = snapshot.Pairing.EnteredCode ?? string.Empty;
        // The fields are set directly rather than through the generated properties, so
        // NotifyDerived does not run during construction. From here on, every change from the
        // agent is posted to the UI thread and passes through Apply.
        Activity = new ObservableCollection<ActivityEntry>(snapshot.Activity);

        // o agente avisa, e a janela actualiza-se sozinha
        state.Changed += (_, next) => Dispatcher.UIThread.Post(() => Apply(next));
    }

    /// <summary>
    /// O que esta janela pede à máquina à volta dela: fechar,
    /// minimizar e maximizar.
    /// </summary>
    public event EventHandler? CloseRequested;

    public event EventHandler? MinimizeRequested;

    public event EventHandler? MaximizeToggleRequested;

    /// <summary>
    /// O agente que dá vida a este ecrã: imprime os testes, fala com o
    /// visor e ouve a balança; nos testes não há nenhum.
    /// </summary>
    public AgentRuntime? Runtime { get; set; }

    public ObservableCollection<ActivityEntry> Activity { get; }

    public string WindowTitle => "Pilar Dispositivos";

    /// <summary>
    /// A page the owner asked for always wins over the agent's stage. Without such a request, any
    /// stage not listed here, including a finished pairing, shows the main page.
    /// </summary>
    public AppPage CurrentPage => RequestedPage ?? Snapshot.Pairing.Stage switch
    {
        PairingStage.Unpaired => AppPage.Welcome,
        PairingStage.AwaitingServer => AppPage.PairingCode,
        PairingStage.ConfirmingDiscovery => AppPage.Discovery,
        PairingStage.Failed => AppPage.PairingFailure,
        _ => AppPage.Main,
    };

    public bool IsWelcomePage => CurrentPage == AppPage.Welcome;
    public bool IsPairingCodePage => CurrentPage == AppPage.PairingCode;
    public bool IsDiscoveryPage => CurrentPage == AppPage.Discovery;
    public bool IsPairingFailurePage => CurrentPage == AppPage.PairingFailure;
    public bool IsMainPage => CurrentPage == AppPage.Main;
    public bool IsActivityPage => CurrentPage == AppPage.Activity;
    public bool IsPrinterSettingsPage => CurrentPage == AppPage.PrinterSettings;
    public bool IsScaleSettingsPage => CurrentPage == AppPage.ScaleSettings;

    // uma card por função — uma que o agente não conheça fica sem card
    public DeviceCardView? TillRollCard => CardFor(DeviceFunction.TillRoll);
    public DeviceCardView? DocumentCard => CardFor(DeviceFunction.A4);
    public DeviceCardView? DisplayCard => CardFor(DeviceFunction.CustomerDisplay);
    public DeviceCardView? ScaleCard => CardFor(DeviceFunction.Scale);

    // as do agente, numa lista — é o que a janela desenha
    public IReadOnlyList<DeviceCardView> Cards
    {
        get
        {
            // Each read builds new DeviceCardView objects from the current snapshot. The same
            // applies to CardFor, so a binding only sees new values after a property change is
            // raised for it.
            return [.. Snapshot.Devices.Select(card => new DeviceCardView(card))];
        }
    }

    public string StationLine
    {
        get
        {
            var station = Snapshot.Station;

            return station is null
                ? Snapshot.MachineName
                : $"{station.CompanyName} · {station.EstablishmentName}";
        }
    }

    public string StationName => Snapshot.Station?.Name ?? "Esta máquina";

    /// <summary>
    /// A single faulted card is enough to switch to the text about carrying on without devices.
    /// </summary>
    public string MainFootnote => Cards.Any(card => card.IsFaulted)
        ? "Pode continuar a vender. Sem talões, o Pilar mostra o talão no ecrã para o cliente fotografar; sem balança, o peso escreve-se à mão."
        : "Pode fechar esta janela — o Pilar Dispositivos continua a trabalhar em segundo plano. Para o abrir outra vez, o ícone fica junto ao relógio.";

    private DeviceCardView? CardFor(DeviceFunction function)
    {
        var card = Snapshot.Device(function);

        return card is null ? null : new DeviceCardView(card);
    }

    // ----------------------------------------------- as impressoras

    // «nenhuma» vem antes de todas as outras — é o que diz que o agente
    // tentou e não encontrou essa impressora
    public IReadOnlyList<PrinterChoice> AvailablePrinters
    {
        get
        {
            // «Nenhuma» is always the first entry, even when nothing was discovered. This gives
            // SyncPrinterPicker a choice to fall back to.
            return [PrinterChoice.None, .. Snapshot.Discovered.Printers.Select(printer => new PrinterChoice(printer))];
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrinterPickerLabel))]
    private bool isTillRollFunctionSelected = true;

    public string PrinterPickerLabel => IsTillRollFunctionSelected
        ? "Impressora do sistema para os talões"
        : "Impressora do sistema para os documentos A4";

    [ObservableProperty]
    private bool drawerOpensByTillRollPrinter = true;

    public string InstalledPrintersNote
    {
        get
        {
            var installed = Snapshot.Discovered.Printers.Count;

            // For example, 3 discovered printers give «Das 3 impressoras instaladas nesta
            // máquina.»
            return installed switch
            {
                0 => "Não há impressoras instaladas nesta máquina.",
                1 => "Da única impressora instalada nesta máquina.",
                _ => $"Das {installed} impressoras instaladas nesta máquina.",
            };
        }
    }

    // ----------------------------------------------- as portas série

    // é o que se ligou ao cabo: a balança, o visor
    public IReadOnlyList<string> AvailableSerialPorts => [.. Snapshot.Discovered.SerialPorts.Select(port => port.PortName)];

    public string DisplayIntro => AvailableSerialPorts.Count == 0
        ? "Não há nenhuma porta série nesta máquina. Ligue o visor e carregue em «Procurar outra vez» no ecrã principal."
        : "O visor tem cabo próprio, e por isso porta própria — não é a mesma da balança. Se as duas apontarem ao mesmo sítio, nenhuma funciona.";

    /// <summary>
    /// The same list is quoted to the owner when the scale stays silent, so changing it also
    /// changes that message.
    /// </summary>
    public IReadOnlyList<int> BaudRates { get; } = [1200, 2400, 4800, 9600, 19200, 38400];

    [ObservableProperty]
    private int selectedBaudRate = 9600;

    // marca em vez da velocidade — para o dono que não sabe o que é um baud rate.
    public IReadOnlyList<string> ScaleBrands { get; } = ["Kern", "Mettler Toledo", "Dibal", "Epelsa", "Outra ou não sei"];

    [ObservableProperty]
    private string selectedScaleBrand = "Outra ou não sei";

    [ObservableProperty]
    private int selectedDisplayBaudRate = 9600;

    // Os nomes vêm de DisplayProtocols — aqui nunca se escreve um comando.
    public IReadOnlyList<string> DisplayProtocolNames { get; } = DisplayProtocols.Names;

    [ObservableProperty]
    private string selectedDisplayProtocol = "CD5220";

    [ObservableProperty]
    private string pairingCode = string.Empty;

    /// <summary>O código só segue para o servidor com os seis dígitos escritos.</summary>
    public bool IsPairingCodeComplete => PairingCode.Length == 6 && PairingCode.All(char.IsAsciiDigit);

    [ObservableProperty]
    private AgentSnapshot snapshot;

    /// <summary>
    /// A página que o dono pediu — feita dos botões. Sem pedido, o
    /// estado é que decide, e um código aceite fecha o emparelhamento
    /// por si.
    /// </summary>
    [ObservableProperty]
    private AppPage? requestedPage;

    [ObservableProperty]
    private PrinterChoice? selectedPrinter;

    [ObservableProperty]
    private string? selectedSerialPort;

    [ObservableProperty]
    private string? selectedDisplayPort;

    // o que se ouviu a seguir a pedir o peso — ou que não se ouviu nada,
    // e nesse caso o que há a experimentar

    [ObservableProperty]
    private string? scaleListening;

    [ObservableProperty]
    private bool isListeningToScale;

    public string ScaleIntro => SelectedSerialPort is null
        ? "Não há nenhuma porta série nesta máquina. Ligue a balança e carregue em «Procurar outra vez» no ecrã principal."
        : $"Há um aparelho em {SelectedSerialPort} que responde, mas não sabemos em que linguagem. Diga-nos a marca e passamos a ler o peso.";

    // depois de «Emparelhar», até o servidor responder
    public bool IsAwaitingServer => Snapshot.Pairing.Stage == PairingStage.AwaitingServer;

    public string PairingCodeTitle => IsAwaitingServer
        ? "O código está a ser confirmado"
        : "Escreva o código de seis dígitos";

    public string PairingCodeBody => IsAwaitingServer
        ? "Não feche esta janela. Se o Pilar não responder em um minuto, dizemos-lhe e pode escrever outro código."
        : "No Pilar, em Configuração ▸ Estabelecimentos e dispositivos, carregue em «Ligar esta máquina». O código aparece lá e dura cinco minutos.";

    // consoante o código do Pilar — cada causa pede outro gesto
    public string PairingFailureTitle => Snapshot.Pairing.FailureCode switch
    {
        "PAIR-410" => "O código já não serve",
        "PAIR-409" => "Este estabelecimento já está noutra máquina",
        "NET-000" => "Esta máquina está sem internet",
        _ => "O emparelhamento não foi aceite",
    };

    public string PairingFailureBody => Snapshot.Pairing.FailureCode switch
    {
        "PAIR-410" => "Um código dura cinco minutos e este já passou. Volte ao Pilar, carregue outra vez em «Ligar esta máquina» e escreva o código novo.",
        "PAIR-409" => "O estabelecimento que este código abre já está ligado a outro computador. Um estabelecimento só pode estar numa máquina: ou traz o estabelecimento para cá, e a outra deixa de imprimir, ou escolhe outro estabelecimento.",
        // sem internet, o agente não chegou a perguntar ao servidor — não foi ele que recusou
        "NET-000" => "Não conseguimos falar com o Pilar para confirmar o código. Verifique o cabo de rede ou o Wi-Fi desta máquina e tente outra vez.",
        _ => "O Pilar recusou este código. Tente gerar outro em Configuração ▸ Estabelecimentos e dispositivos.",
    };

    public string PairingFailureWarning => "A outra máquina fica sem impressora, sem visor e sem balança até alguém a emparelhar de novo.";
    /// <summary>
    /// The warning is only shown for PAIR-409, the case where accepting takes the establishment
    /// away from the other machine.
    /// </summary>
    public bool HasPairingFailureWarning => Snapshot.Pairing.FailureCode == "PAIR-409";

    public string PairingFailurePrimaryAction => Snapshot.Pairing.FailureCode switch
    {
        "PAIR-410" => "Escrever o código novo",
        "PAIR-409" => "Trazer o estabelecimento para esta máquina",
        _ => "Tentar outra vez",
    };

    /// <summary>
    /// An unknown code is shown as it is. A null code gives an empty line.
    /// </summary>
    public string PairingFailureCodeLine => Snapshot.Pairing.FailureCode switch
    {
        "PAIR-410" => "PAIR-410 · código expirado",
        "PAIR-409" => "PAIR-409 · estabelecimento ocupado",
        "NET-000" => "NET-000 · sem resposta do servidor",
        { } code => code,
        _ => string.Empty,
    };

    public string FooterSummary => $"Versão {Snapshot.Version} · Windows · esta máquina";

    /// <summary>
    /// The date uses the pt-AO culture. The count is the number of lines currently in Activity, not
    /// only today's.
    /// </summary>
    public string ActivitySummary => $"Estabelecimento {StationName} · hoje, {DateTime.Now.ToString("dd/MM/yyyy", Angola)} · {Activity.Count} linhas";

    // culture de Angola para a data
    private static readonly CultureInfo Angola = CultureInfo.GetCultureInfo("pt-AO");

    // o tempo que o agente esteve à escuta, do mesmo lado em que se mandou
    // ler — nem mais curto que a resposta, nem mais longo que a paciência do dono
    private static readonly TimeSpan ListeningWindow = TimeSpan.FromSeconds(10);

    [RelayCommand]
    public async Task SaveDisplaySettings()
    {
        if (local is not null)
        {
            await local.AssignDisplayAsync(SelectedDisplayPort, SelectedDisplayBaudRate, SelectedDisplayProtocol);
        }
    }

    [RelayCommand]
    public async Task ClearDisplay()
    {
        // The picker is cleared even when there is no local agent state. In that case nothing is
        // saved.
        SelectedDisplayPort = null;
        if (local is not null)
        {
            await local.AssignDisplayAsync(null, SelectedDisplayBaudRate, null);
        }
    }

    [RelayCommand]
    public void ShowActivity() => RequestedPage = AppPage.Activity;

    [RelayCommand]
    public void ShowDiscovery() => RequestedPage = AppPage.Discovery;

    [RelayCommand]
    public void Unpair()
    {
        // o agente guarda a saída no mesmo sítio do código — sem isto, o
        // Pilar continuaria a achar que esta máquina está emparelhada
        local?.Unpair();
        // With no request, the page follows the agent's stage again after unpairing.
        RequestedPage = null;
        PairingCode = string.Empty;
    }

    [RelayCommand]
    public async Task CopyActivity()
    {
        var application = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var clipboard = application?.MainWindow?.Clipboard;

        if (clipboard is not null)
        {
            // If there is no classic desktop lifetime or no main window, there is no clipboard and
            // nothing is copied.
            await clipboard.SetValueAsync(DataFormat.Text, ActivityAsText());
        }
    }

    [RelayCommand]
    public void SaveActivity()
    {
        // na pasta do utilizador
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pilar Dispositivos");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);

        var file = Path.Combine(folder, $"registo-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(file, ActivityAsText());

        // The saved path goes into the on-screen log. The next Apply rebuilds that log from the
        // agent.
        Record(ActivitySource.Application, "registo gravado em " + file);
    }

    // a linha de cada ligação, igual à do ecrã
    private string ActivityAsText()
        => string.Join("\r\n", Activity.Select(entry => $"{entry.AtLocal:HH:mm:ss}  {entry.Source,-12}  {entry.Message}"));

    [RelayCommand]
    public void ShowMain() => RequestedPage = null;

    [RelayCommand]
    public void ShowPrinterSettings()
    {
        SyncPrinterPicker();
        // With no local state, the drawer defaults to opening through the till roll printer.
        DrawerOpensByTillRollPrinter = local?.DrawerOpensByTillRollPrinter ?? true;
        RequestedPage = AppPage.PrinterSettings;
    }

    // o que está hoje escolhido — e «nenhuma» se o agente não encontrou essa impressora
    private void SyncPrinterPicker()
    {
        // The match is by printer name. A name assigned earlier that is no longer among the
        // discovered printers falls back to «nenhuma».
        var assigned = Snapshot.Device(IsTillRollFunctionSelected ? DeviceFunction.TillRoll : DeviceFunction.A4)?.DeviceName;

        SelectedPrinter = assigned is null
            ? PrinterChoice.None
            : AvailablePrinters.FirstOrDefault(choice => choice.Printer?.Name == assigned) ?? PrinterChoice.None;
    }

    [RelayCommand]
    public void ShowScaleSettings()
    {
        if (local is not null)
        {
            // The saved port wins, then the current selection, then the first discovered port.
            // This can still be null when there are no ports.
            SelectedSerialPort = local.ScalePort ?? SelectedSerialPort ?? AvailableSerialPorts.FirstOrDefault();
            SelectedBaudRate = local.ScaleBaudRate;
            SelectedScaleBrand = local.ScaleBrand ?? SelectedScaleBrand;
            SelectedDisplayPort = local.DisplayPort ?? SelectedDisplayPort;
            SelectedDisplayBaudRate = local.DisplayBaudRate;
            SelectedDisplayProtocol = local.DisplayProtocol ?? SelectedDisplayProtocol;
        }
        else
        {
            SelectedSerialPort ??= AvailableSerialPorts.FirstOrDefault();
        }

        // This clears the previous listening result so an old answer is not shown for a new
        // attempt.
        ScaleListening = null;
        RequestedPage = AppPage.ScaleSettings;
    }

    [RelayCommand]
    public void ConfigureDevice(DeviceFunction function)
    {
        switch (function)
        {
            // Every function other than the two printers, the customer display included, opens the
            // serial settings page.
            case DeviceFunction.TillRoll or DeviceFunction.A4:
                IsTillRollFunctionSelected = function == DeviceFunction.TillRoll;
                ShowPrinterSettings();
                break;
            default:
                ShowScaleSettings();
                break;
        }
    }

    [RelayCommand]
    public void ConfirmDiscovery()
    {
        local?.ConfirmDiscovery();
        RequestedPage = null;
    }

    [RelayCommand]
    public void SelectPrinterFunction(string function)
    {
        // Any value other than "tillroll" selects the A4 printer.
        IsTillRollFunctionSelected = function == "tillroll";
        SyncPrinterPicker();
    }

    [RelayCommand]
    public async Task SavePrinterSettings()
    {
        if (local is not null)
        {
            await local.AssignPrinterAsync(
                IsTillRollFunctionSelected ? DeviceFunction.TillRoll : DeviceFunction.A4,
                SelectedPrinter?.Printer?.Name,
                DrawerOpensByTillRollPrinter);
        }
    }

    [RelayCommand]
    public async Task SaveScaleSettings()
    {
        if (local is not null)
        {
            await local.AssignScaleAsync(SelectedSerialPort, SelectedBaudRate, SelectedScaleBrand);
        }
    }

    [RelayCommand]
    public async Task ClearScale()
    {
        SelectedSerialPort = null;

        if (local is not null)
        {
            await local.AssignScaleAsync(null, SelectedBaudRate, null);
        }
    }

    [RelayCommand(CanExecute = nameof(CanListenToScale))]
    public async Task ListenToScale()
    {
        if (Runtime is null)
        {
            ScaleListening = "O agente ainda está a arrancar. Tente outra vez daqui a instantes.";
            return;
        }

        // The flag is set before the await so the command disables itself while listening. The
        // finally block turns it off again even if listening throws.
        IsListeningToScale = true;
        // This text promises ten seconds, so it has to match ListeningWindow. The same applies to
        // the silence message below.
        ScaleListening = $"À escuta de {SelectedSerialPort} durante dez segundos. Pouse o peso no prato.";

        try
        {
            var heard = await Runtime.ListenToScaleAsync(ListeningWindow);

            ScaleListening = heard.Count == 0
                ? $"{SelectedSerialPort} não disse nada em dez segundos. Experimente outra velocidade — {string.Join(", ", BaudRates)} — ou confirme que o cabo está nessa porta."
                : string.Join("\r\n", heard.Take(12));
        }
        finally
        {
            IsListeningToScale = false;
        }
    }

    public bool CanListenToScale => SelectedSerialPort is not null && !IsListeningToScale;

    [RelayCommand]
    public void OpenWindowsPrinters()
    {
        // «adicionar uma impressora que não está ligada por USB» só existe no
        // assistente do Windows — abri-lo é o caminho que resta
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:printers") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Record(ActivitySource.Application, "não se conseguiu abrir as impressoras do Windows · " + e.GetType().Name, true);
        }
    }

    [RelayCommand]
    public void StartPairing()
    {
        PairingCode = string.Empty;
        RequestedPage = AppPage.PairingCode;
    }

    [RelayCommand]
    public async Task SubmitPairingCode()
    {
        if (!IsPairingCodeComplete || local is null)
        {
            return;
        }

        // The request is dropped before submitting, so the agent's stage decides what is shown
        // while the code is confirmed or refused.
        RequestedPage = null;

        // o próprio agente mostra «a confirmar» e, se vier recusa, dá os
        // detalhes no ecrã próprio de emparelhamento sem sair desta janela
        await local.SubmitPairingCodeAsync(PairingCode);
    }

    [RelayCommand]
    public void RetryPairing()
    {
        PairingCode = string.Empty;
        // Any pairing in progress is cancelled before a new code is asked for.
        local?.CancelPairing();
        RequestedPage = AppPage.PairingCode;
    }

    [RelayCommand]
    public async Task Rediscover()
    {
        if (local is not null)
        {
            await local.RefreshAsync();
        }
    }

    [RelayCommand]
    public void Minimize() => MinimizeRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public void ToggleMaximize() => MaximizeToggleRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public Task PrintTestTillRoll()
        => PrintTest("tillroll");

    [RelayCommand]
    public Task PrintTestA4()
        => PrintTest("a4");

    private async Task PrintTest(string function)
    {
        var tillRoll = function == "tillroll";
        var kind = tillRoll ? "talão de teste" : "folha A4 de teste";

        if (Runtime is null)
        {
            Record(ActivitySource.Printer, kind + " pedido antes de o agente arrancar", true);
            return;
        }

        // The printer comes from the agent's profile, not from the picker. A null or empty name
        // counts as unassigned.
        var printer = tillRoll ? Runtime.Profile.TillRollPrinter : Runtime.Profile.A4Printer;

        if (string.IsNullOrEmpty(printer))
        {
            Record(ActivitySource.Printer, kind + " pedido sem impressora atribuída · PRINTER_NOT_FOUND", true);
            return;
        }

        var payload = tillRoll
            ? TestPage.TillRoll(Snapshot.Station?.Name, StationLine, Snapshot.MachineName, printer, Snapshot.Version)
            : TestPage.A4(Snapshot.Station?.Name, StationLine, Snapshot.MachineName, printer, Snapshot.Version);

        // This prints one copy, under a job name beginning with «Pilar · ».
        await Runtime.PrintAsync(function, payload, 1, "Pilar · " + kind);
    }

    [RelayCommand]
    public async Task ShowOnDisplay()
    {
        if (Runtime is null)
        {
            return;
        }

        var response = await Runtime.ShowOnDisplayAsync("Pilar Dispositivos", "teste do visor");

        if (!response.Ok)
        {
            Record(ActivitySource.Display, "visor recusado · " + response.Error, true);
        }
    }

    [RelayCommand]
    public async Task ReadWeight()
    {
        if (Runtime is null)
        {
            return;
        }

        WeightResponse response = await Runtime.ReadWeightAsync();

        if (!response.Ok)
        {
            Record(ActivitySource.Scale, "peso recusado · " + response.Error, true);
        }
    }

    /// <summary>
    /// O estado do agente é a verdade — na própria thread da janela.
    /// </summary>
    private void Apply(AgentSnapshot next)
    {
        // a página que o pedido do dono mostrou sai sozinha quando o
        // estado já não está no emparelhamento
        var pairingPageDone = RequestedPage is AppPage.Welcome or AppPage.PairingCode
            && next.Pairing.Stage is not (PairingStage.Unpaired or PairingStage.AwaitingServer);

        if (pairingPageDone)
        {
            RequestedPage = null;
        }

        // o que o agente já entregou ao servidor volta ao campo: se a
        // ligação cair com o código quase completo, a janela mostra-o
        // outra vez — reaproveitado, nunca reescrito
        if (next.Pairing.EnteredCode is { } code && code != PairingCode)
        {
            PairingCode = code;
        }

        // This must come before SyncPrinterPicker and the serial port fallback, because both read
        // Snapshot. Setting it also raises OnSnapshotChanged, which refreshes every derived
        // property.
        Snapshot = next;

        // This only fills an empty picker. A printer the owner already chose is not overwritten by
        // a new snapshot.
        if (SelectedPrinter is null && Snapshot.Discovered.Printers.Count > 0)
        {
            SyncPrinterPicker();
        }

        // The port is only defaulted when none is selected. With no serial ports it stays null,
        // and listening to the scale stays disabled.
        SelectedSerialPort ??= AvailableSerialPorts.FirstOrDefault();

        // The list is rebuilt from the snapshot on every change. Entries added locally through
        // Record are therefore replaced by the agent's list at the next Apply.
        Activity.Clear();

        foreach (var entry in next.Activity)
        {
            Activity.Add(entry);
        }
    }

    /// <summary>
    /// Any new property computed from Snapshot or RequestedPage has to be added here. Otherwise the
    /// window keeps showing its old value.
    /// </summary>
    private void NotifyDerived()
    {
        // tudo o que a janela lê é derivado deste estado
        OnPropertyChanged(nameof(TillRollCard));
        OnPropertyChanged(nameof(DocumentCard));
        OnPropertyChanged(nameof(DisplayCard));
        OnPropertyChanged(nameof(ScaleCard));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(StationName));
        OnPropertyChanged(nameof(StationLine));
        OnPropertyChanged(nameof(MainFootnote));
        OnPropertyChanged(nameof(AvailablePrinters));
        OnPropertyChanged(nameof(AvailableSerialPorts));
        OnPropertyChanged(nameof(DisplayIntro));
        OnPropertyChanged(nameof(InstalledPrintersNote));
        OnPropertyChanged(nameof(ScaleIntro));
        OnPropertyChanged(nameof(ActivitySummary));
        OnPropertyChanged(nameof(FooterSummary));
        OnPropertyChanged(nameof(IsAwaitingServer));
        OnPropertyChanged(nameof(PairingCodeTitle));
        OnPropertyChanged(nameof(PairingCodeBody));
        OnPropertyChanged(nameof(PairingFailureTitle));
        OnPropertyChanged(nameof(PairingFailureBody));
        OnPropertyChanged(nameof(PairingFailurePrimaryAction));
        OnPropertyChanged(nameof(PairingFailureCodeLine));
        OnPropertyChanged(nameof(HasPairingFailureWarning));
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(IsWelcomePage));
        OnPropertyChanged(nameof(IsPairingCodePage));
        OnPropertyChanged(nameof(IsDiscoveryPage));
        OnPropertyChanged(nameof(IsPairingFailurePage));
        OnPropertyChanged(nameof(IsMainPage));
        OnPropertyChanged(nameof(IsActivityPage));
        OnPropertyChanged(nameof(IsPrinterSettingsPage));
        OnPropertyChanged(nameof(IsScaleSettingsPage));
    }

    private void Record(ActivitySource source, string message, bool isError = false)
        => Activity.Insert(0, new ActivityEntry(DateTime.Now, source, message, isError));

    /// <summary>
    /// Every change to the code re-evaluates whether submitting is allowed.
    /// </summary>
    partial void OnPairingCodeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPairingCodeComplete));
        SubmitPairingCodeCommand.NotifyCanExecuteChanged();
    }

    partial void OnSnapshotChanged(AgentSnapshot value) => NotifyDerived();

    partial void OnRequestedPageChanged(AppPage? value) => NotifyDerived();

    /// <summary>
    /// CanListenToScale depends on the port and on the listening flag, so both changes must refresh
    /// the command.
    /// </summary>
    partial void OnSelectedSerialPortChanged(string? value)
    {
        OnPropertyChanged(nameof(ScaleIntro));
        OnPropertyChanged(nameof(CanListenToScale));
        ListenToScaleCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsListeningToScaleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanListenToScale));
        ListenToScaleCommand.NotifyCanExecuteChanged();
    }
}
