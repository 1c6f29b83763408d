/*
 * Keeps one AgentSnapshot for the page, guarded by a lock, and replaces it whole with a `with`
 * copy on every change, then raises Changed with the new value after the lock is released. Device
 * discovery flows through RefreshAsync into Compose. Compose combines the discovered printers and
 * serial ports with the choices saved in the profile to build the four device cards. The pairing
 * and assignment methods write the profile, save it and record activity. They then either replace
 * one snapshot field or call RefreshAsync so the cards are rebuilt from the new profile values.
 * The activity list shares the same lock and keeps the newest entry first.
 */
using System.Linq;
using System.Reflection;
using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.Agent;

/// <summary>
/// Estado local do agente: o que a descoberta encontrou nesta máquina, o emparelhamento com o
/// servidor e o registo de actividade que a página mostra.
/// </summary>
public sealed class LocalAgentState : IAgentState, IDisposable
{
    private readonly IDeviceDiscovery discovery;
    private readonly RallanexClient? rallanex;
    private readonly AgentProfile? profile;
    /// <summary>
    /// Guards both snapshot and activity, and every Changed invocation happens after leaving it, so
    /// handlers never run while it is held.
    /// </summary>
    private readonly Lock gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly List<ActivityEntry> activity = [];

    /// <summary>
    /// Never mutated in place, so a value returned by Current stays consistent even after later
    /// changes replace it.
    /// </summary>
    private AgentSnapshot snapshot;

    /// <summary>
    /// O cliente e o perfil são opcionais; sem eles, como nos testes, o emparelhamento termina em
    /// falha e nenhuma escolha fica gravada.
    /// </summary>
    public LocalAgentState(IDeviceDiscovery discovery, RallanexClient? rallanex = null, AgentProfile? profile = null)
    {
        this.discovery = discovery;
        this.rallanex = rallanex;
        this.profile = profile;

        // Added before Compose runs, so the very first snapshot already carries this start-up
        // entry.
        activity.Add(
            new ActivityEntry(
                DateTime.Now,
                ActivitySource.Application,
                $"arranque · versão {Version} · {SystemDescription}",
                IsError: false));

        // Here snapshot is still unset, so Compose takes pairing and station from the profile, and
        // every card reports nothing found until the first RefreshAsync.
        snapshot = Compose(Array.Empty<DiscoveredPrinter>(), Array.Empty<DiscoveredSerialPort>());
    }

    public event EventHandler<AgentSnapshot>? Changed;

    public AgentSnapshot Current
    {
        get
        {
            using (gate.EnterScope())
            {
                return snapshot;
            }
        }
    }

    /// <summary>Percorre o que esta máquina tem ligado e anuncia o resultado.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Printers and ports are queried one after the other, and a cancellation or failure here
        // leaves the snapshot and activity untouched.
        var printers = await discovery.FindPrintersAsync(cancellationToken);
        var ports = await discovery.FindSerialPortsAsync(cancellationToken);

        // With printers A, B and C, the message reads "A, B e C encontradas no spooler", and with
        // one printer it reads "A encontrada no spooler".
        Record(
            ActivitySource.Printer,
            printers.Count > 0
                ? $"{Names(printers.Select(printer => printer.Name))} {(printers.Count == 1 ? "encontrada" : "encontradas")} no spooler"
                : "nenhuma impressora encontrada no spooler",
            isError: false);

        Record(
            ActivitySource.Application,
            ports.Count > 0
                ? $"{Names(ports.Select(port => port.PortName))} {(ports.Count == 1 ? "disponível" : "disponíveis")}"
                : "nenhuma porta série nesta máquina",
            isError: false);

        AgentSnapshot result;
        using (gate.EnterScope())
        {
            // Compose keeps the current pairing and station, so a refresh rebuilds the cards and
            // discovery data without undoing pairing progress.
            snapshot = Compose(printers, ports);
            result = snapshot;
        }

        // Raised outside the lock so that handlers can read Current or call back into this class.
        Changed?.Invoke(this, result);
    }

    // ----- Emparelhamento ---------------------------------------------------------------------

    /// <summary>
    /// O código é reclamado no Rallanex e a resposta fica gravada no perfil deste estabelecimento.
    /// O estado passa por "a enviar" ANTES de chamar o servidor — nunca porque houve resposta.
    /// </summary>
    public async Task SubmitPairingCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // This replacement also copies the activity list into the snapshot, alongside the code
        // being tried.
        SetPairing(new PairingState(PairingStage.AwaitingServer, code, null));
        Record(ActivitySource.Rallanex, $"código {code} enviado · à espera de resposta", isError: false);

        // Without a client or profile, the call waits ServerRoundTrip (1.2 s) and then fails with
        // NET-000; if the token is cancelled during the wait, the stage stays at AwaitingServer.
        if (rallanex is null || profile is null)
        {
            // Sem operação configurada, como nos testes, o servidor não responde. A espera
            // termina em falha.
            await Task.Delay(ServerRoundTrip, cancellationToken);
            SetPairing(new PairingState(PairingStage.Failed, code, "NET-000"));
            Record(ActivitySource.Rallanex, "não se chegou ao Pilar · NET-000", isError: true);
            return;
        }

        var outcome = await rallanex.ClaimAsync(
            code,
            Environment.MachineName,
            SystemDescription,
            Version,
            cancellationToken);

        // A successful response without pairing data is treated the same as a refusal, and the
        // stage ends as Failed with the server's error code.
        if (!outcome.Ok || outcome.Pairing is null)
        {
            SetPairing(new PairingState(PairingStage.Failed, code, outcome.ErrorCode));
            Record(ActivitySource.Rallanex, $"emparelhamento recusado · {outcome.ErrorCode}", isError: true);
            return;
        }

        // The profile is filled and saved before any snapshot change, so the stored pairing does
        // not depend on whether the refresh below succeeds.
        var pairing = outcome.Pairing;
        profile.AgentToken = pairing.AgentToken;
        profile.TerminalId = pairing.TerminalId;
        profile.StationName = pairing.TerminalName;
        profile.EstablishmentName = pairing.EstablishmentName;
        profile.CompanyName = pairing.CompanyName;
        profile.Save();

        Record(ActivitySource.Rallanex, $"ligado ao Pilar · estabelecimento {pairing.TerminalName}", isError: false);

        SetStation(new StationInfo(pairing.TerminalName, pairing.CompanyName, pairing.EstablishmentName, DateTime.UtcNow));

        // The stage stays at ConfirmingDiscovery until ConfirmDiscovery is called; the refresh
        // that follows rebuilds the cards for the now-known establishment.
        SetPairing(new PairingState(PairingStage.ConfirmingDiscovery, null, null));

        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Desfaz só o código que está a pôr à prova — não mexe no perfil nem no estabelecimento.
    /// </summary>
    public void CancelPairing()
    {
        SetPairing(new PairingState(PairingStage.Unpaired, null, null));
    }

    // ----- Diagnóstico ------------------------------------------------------------------------

    public void ReportFailure(string what)
    {
        AgentSnapshot result;
        using (gate.EnterScope())
        {
            // Any earlier pending failure is overwritten, and Changed is raised even when the text
            // is the same.
            snapshot = snapshot with { PendingFailure = what };
            result = snapshot;
        }

        Changed?.Invoke(this, result);
    }

    public void ClearFailure()
    {
        AgentSnapshot result;
        using (gate.EnterScope())
        {
            // Returning inside the using block still releases the lock, and no Changed event fires
            // when there was nothing to clear.
            if (snapshot.PendingFailure is null)
            {
                return;
            }

            snapshot = snapshot with { PendingFailure = null };
            result = snapshot;
        }

        Changed?.Invoke(this, result);
    }

    // ----- Configuração -----------------------------------------------------------------------

    public bool DrawerOpensByTillRollPrinter => profile?.DrawerOpensByTillRollPrinter ?? true;
    public string? ScalePort => profile?.ScalePort;
    public int ScaleBaudRate => profile?.ScaleBaudRate ?? 9600;
    public string? ScaleBrand => profile?.ScaleBrand;
    public string? DisplayPort => profile?.DisplayPort;
    public int DisplayBaudRate => profile?.DisplayBaudRate ?? 9600;
    public string? DisplayProtocol => profile?.DisplayProtocol;

    /// <summary>
    /// TillRoll sets the till-roll printer and the drawer flag. Any other function writes the A4
    /// printer, and the drawer flag is ignored. A null name clears the assignment.
    /// </summary>
    public async Task AssignPrinterAsync(
        DeviceFunction function,
        string? printerName,
        bool drawerOpensByTillRoll = true)
    {
        // Without a profile, nothing is saved, recorded or refreshed.
        if (profile is null)
        {
            return;
        }

        if (function == DeviceFunction.TillRoll)
        {
            profile.TillRollPrinter = printerName;
            profile.DrawerOpensByTillRollPrinter = drawerOpensByTillRoll;
        }
        else
        {
            profile.A4Printer = printerName;
        }

        profile.Save();
        // Assigning the printer "Caixa1" to TillRoll records "talões → Caixa1"; clearing the A4
        // assignment records "documentos A4 sem impressora".
        Record(
            ActivitySource.Printer,
            printerName is null
                ? $"{(function == DeviceFunction.TillRoll ? "talões" : "documentos A4")} sem impressora"
                : $"{(function == DeviceFunction.TillRoll ? "talões" : "documentos A4")} → {printerName}",
            isError: false);

        // The refresh is needed because the cards read their assignments from the profile only
        // inside Compose.
        await RefreshAsync();
    }

    public async Task AssignScaleAsync(string? port, int baudRate, string? brand)
    {
        if (profile is null)
        {
            return;
        }

        profile.ScalePort = port;
        profile.ScaleBaudRate = baudRate;
        profile.ScaleBrand = brand;
        profile.Save();
        // The "genérica" label appears only in the message, and the profile keeps the brand as
        // null.
        Record(
            ActivitySource.Scale,
            port is null
                ? "este estabelecimento passou a não ter balança"
                : $"balança {brand ?? "genérica"} em {port} · {baudRate}",
            isError: false);

        await RefreshAsync();
    }

    public async Task AssignDisplayAsync(string? port, int baudRate, string? protocol)
    {
        if (profile is null)
        {
            return;
        }

        profile.DisplayPort = port;
        profile.DisplayBaudRate = baudRate;
        profile.DisplayProtocol = protocol;
        profile.Save();
        // "CD5220" is shown only in the message when protocol is null, and the profile still
        // stores null.
        Record(
            ActivitySource.Display,
            port is null
                ? "este estabelecimento passou a não ter visor"
                : $"visor {protocol ?? "CD5220"} em {port} · {baudRate}",
            isError: false);

        await RefreshAsync();
    }

    public void ConfirmDiscovery()
    {
        // The current stage is not checked, so this moves any stage to Paired.
        SetPairing(new PairingState(PairingStage.Paired, null, null));
    }

    public void Unpair()
    {
        // The station is cleared and the stage is reset even when there is no profile to unpair.
        profile?.Unpair();
        SetStation(null);
        SetPairing(new PairingState(PairingStage.Unpaired, null, null));
        Record(ActivitySource.Rallanex, "esta máquina deixou de estar ligada a um estabelecimento", isError: false);
    }

    private void SetStation(StationInfo? station)
    {
        AgentSnapshot result;
        using (gate.EnterScope())
        {
            snapshot = snapshot with { Station = station };
            result = snapshot;
        }

        Changed?.Invoke(this, result);
    }

    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
    }

    private void SetPairing(PairingState pairing)
    {
        AgentSnapshot result;
        using (gate.EnterScope())
        {
            snapshot = snapshot with { Pairing = pairing, Activity = ActivitySnapshotUnlocked() };
            result = snapshot;
        }

        Changed?.Invoke(this, result);
    }

    private AgentSnapshot Compose(
        IReadOnlyList<DiscoveredPrinter> printers,
        IReadOnlyList<DiscoveredSerialPort> serialPorts)
    {
        // Virtual printers never become card candidates, but they still appear in Discovered
        // because the full list is passed on.
        var real = printers.Where(printer => !printer.IsVirtual).ToList();

        // For real printers [T (looks like a till roll), P, Q (default)], the till-roll candidate
        // is T and the A4 candidate is Q; without Q, the A4 candidate would be P.
        var tillRoll = real.FirstOrDefault(printer => printer.LooksLikeTillRollPrinter);
        var a4 = real.FirstOrDefault(printer => !printer.LooksLikeTillRollPrinter && printer.IsDefault)
            ?? real.FirstOrDefault(printer => !printer.LooksLikeTillRollPrinter);

        // Mantém o emparelhamento e o estabelecimento já conhecidos; no arranque lê-os do perfil.
        var pairing = snapshot?.Pairing ?? PairingFromProfile();
        var station = snapshot?.Station ?? StationFromProfile();

        // The card order is fixed: till roll, A4, customer display, scale.
        return new AgentSnapshot(
            pairing,
            station,
            [
                PrinterCard(DeviceFunction.TillRoll, tillRoll, "Térmica de talões", profile?.TillRollPrinter),
                PrinterCard(DeviceFunction.A4, a4, "Impressora A4", profile?.A4Printer),
                SerialCard(DeviceFunction.CustomerDisplay, serialPorts, "Visor de duas linhas", profile?.DisplayPort),
                SerialCard(DeviceFunction.Scale, serialPorts, "Balança", profile?.ScalePort, profile?.ScaleBrand),
            ],
            ActivitySnapshot(),
            Version)
        {
            Discovered = new DiscoveredDevices(printers, serialPorts),
            MachineName = Environment.MachineName,
            SystemDescription = SystemDescription,
        };
    }

    private PairingState PairingFromProfile()
    {
        return new PairingState(profile?.IsPaired == true ? PairingStage.Paired : PairingStage.Unpaired, null, null);
    }

    private StationInfo? StationFromProfile()
    {
        // A station is built only when the profile is paired and has a station name; its timestamp
        // is the current time, not the time of pairing.
        if (profile?.IsPaired != true || profile.StationName is null)
        {
            return null;
        }

        return new StationInfo(
            profile.StationName,
            profile.CompanyName ?? string.Empty,
            profile.EstablishmentName ?? string.Empty,
            DateTime.UtcNow);
    }

    /// <summary>
    /// Três casos: já escolhida para esta função, encontrada mas ainda por confirmar, ou
    /// nenhuma encontrada.
    /// </summary>
    private static DeviceCard PrinterCard(DeviceFunction function, DiscoveredPrinter? candidate, string what, string? assigned)
    {
        // A saved choice takes precedence over the candidate, and they match only when the names
        // are equal. An assigned "X" with candidate "Y" gives "pelo spooler" and Working.
        if (!string.IsNullOrEmpty(assigned))
        {
            var found = candidate?.Name == assigned ? candidate : null;

            return new DeviceCard(
                function,
                assigned,
                found?.Connection ?? "pelo spooler",
                found?.ErrorCode is null ? DeviceStatus.Working : DeviceStatus.Faulted,
                found?.ErrorCode is null ? "Escolhida para esta função." : "O spooler tem uma queixa a apontar-lhe.",
                found?.ErrorCode);
        }

        // An unsaved candidate stays Unassigned, even if the spooler reports an error code for it.
        if (candidate is not null)
        {
            return new DeviceCard(
                function,
                candidate.Name,
                candidate.Connection,
                DeviceStatus.Unassigned,
                candidate.ErrorCode is null
                    ? "Encontrada nesta máquina. Falta confirmar que é esta."
                    : "Encontrada, mas o spooler tem uma queixa a apontar-lhe.",
                candidate.ErrorCode);
        }

        // The description is lowercased into the message, so "Térmica de talões" becomes "térmica
        // de talões".
        return new DeviceCard(
            function,
            null,
            null,
            DeviceStatus.Unassigned,
            $"Não se encontrou nenhuma {what.ToLowerInvariant()} nesta máquina.",
            null);
    }

    private static DeviceCard SerialCard(
        DeviceFunction function,
        IReadOnlyList<DiscoveredSerialPort> ports,
        string what,
        string? assignedPort,
        string? brand = null)
    {
        // The saved port is checked only by name among the discovered ports: a present port gives
        // Idle, and a missing one gives Faulted with PORT_MISSING. The display card passes no
        // brand, so its name is always the description.
        if (!string.IsNullOrEmpty(assignedPort))
        {
            var present = ports.Any(port => port.PortName == assignedPort);

            return new DeviceCard(
                function,
                brand ?? what,
                assignedPort,
                present ? DeviceStatus.Idle : DeviceStatus.Faulted,
                present ? "Escolhida para esta função." : $"A porta {assignedPort} já não existe nesta máquina. Verifique o cabo.",
                present ? null : "PORT_MISSING");
        }

        // Every discovered port is offered to both serial cards, for example "COM1 · COM3",
        // because nothing ties a port to a device until one is saved.
        if (ports.Count > 0)
        {
            return new DeviceCard(
                function,
                null,
                string.Join(" · ", ports.Select(port => port.PortName)),
                DeviceStatus.Unidentified,
                $"Há portas por onde {what.ToLowerInvariant()} pode estar. Falta dizer qual, e o modelo.",
                null);
        }

        return new DeviceCard(
            function,
            null,
            null,
            DeviceStatus.Unassigned,
            "Não há nenhuma porta série nesta máquina.",
            null);
    }

    public void Record(ActivitySource source, string message, bool isError = false)
    {
        AgentSnapshot result;
        using (gate.EnterScope())
        {
            // Each entry is inserted at index 0, so the list runs newest first, and the whole list
            // is copied into the snapshot.
            activity.Insert(0, new ActivityEntry(DateTime.Now, source, message, isError));
            snapshot = snapshot with { Activity = ActivitySnapshotUnlocked() };
            result = snapshot;
        }

        Changed?.Invoke(this, result);
    }

    private IReadOnlyList<ActivityEntry> ActivitySnapshot()
    {
        using (gate.EnterScope())
        {
            return ActivitySnapshotUnlocked();
        }
    }

    private IReadOnlyList<ActivityEntry> ActivitySnapshotUnlocked()
    {
        // A copy is returned so that later inserts do not change snapshots already handed out.
        return [.. activity];
    }

    private static string Names(IEnumerable<string> values)
    {
        // ["A", "B", "C"] gives "A, B e C", ["A"] gives "A", and an empty input gives an empty
        // string.
        var list = values.ToList();
        return list.Count switch
        {
            0 => string.Empty,
            1 => list[0],
            _ => string.Join(", ", list.Take(list.Count - 1)) + " e " + list[^1],
        };
    }

    /// <summary>
    /// Versão informativa do executável, sem o sufixo de build (+sha).
    /// </summary>
    private static string Version =>
        Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+')[0]
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>
    /// Sent to the server during pairing and shown in the start-up entry and the snapshot.
    /// </summary>
    private static string SystemDescription => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    /// <summary>Tempo de espera do emparelhamento quando ainda não há operação ligada.</summary>
    private static readonly TimeSpan ServerRoundTrip = TimeSpan.FromMilliseconds(1200);
}
