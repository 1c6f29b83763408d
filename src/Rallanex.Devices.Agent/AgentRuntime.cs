/*
 * Turns requests for printing, opening the cash drawer, weighing and the customer display into
 * calls on the injected device interfaces, after checking that the AgentProfile assigns a printer
 * or port to that function. Unassigned functions and device failures come back as a
 * CommandResponse or WeightResponse carrying an error code. Most of them are also written to the
 * Activity log, and many raise Failed with a sentence for the operator. Capabilities and
 * ReportedFunctions describe the same profile to callers that ask what the machine can do.
 */
using System.Reflection;
using Rallanex.Devices.Hardware;
using Rallanex.Devices.Protocol;

namespace Rallanex.Devices.Agent;

/// <summary>
/// Everything a Pilar machine does with its local equipment: printing, the cash
/// drawer, weighing and the customer display. Dependencies arrive through the
/// constructor.
/// </summary>
public sealed class AgentRuntime
{
    /// <summary>
    /// Only PrintAsync uses this, for PDF jobs. The drawer kick goes through rawPrinter instead,
    /// addressed to the till-roll printer by name.
    /// </summary>
    private readonly IDocumentPrinter printer;
    private readonly IRawPrinter rawPrinter;
    private readonly IScale scale;
    private readonly ICustomerDisplay display;

    /// <summary>
    /// Stores each dependency as given, with no checks. The profile alone decides which of them are
    /// ever called: with ScalePort empty, for example, scale is never touched.
    /// </summary>
    public AgentRuntime(AgentProfile profile, IDocumentPrinter printer,
        IRawPrinter rawPrinter, IScale scale, ICustomerDisplay display)
    {
        Profile = profile;
        this.printer = printer;
        this.rawPrinter = rawPrinter;
        this.scale = scale;
        this.display = display;
    }

    public AgentProfile Profile { get; }

    /// <summary>Everything written to the log, bad or good news.</summary>
    public event EventHandler<AgentActivity>? Activity;

    /// <summary>Bad news as the operator should read it, not the support log's code.</summary>
    public event EventHandler<string>? Failed;

    /// <summary>
    /// The entry assembly's informational version without build metadata, or 0.0.0.
    /// </summary>
    public string AgentVersion =>
        Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// Each flag is true only when the profile names the matching printer or port. Drawer also
    /// needs DrawerOpensByTillRollPrinter, which is the same test OpenDrawerAsync applies before
    /// kicking.
    /// </summary>
    public AgentCapabilities Capabilities() => new(
        TillRoll: !string.IsNullOrEmpty(Profile.TillRollPrinter),
        // Till rolls are always reported as 80 mm wide.
        TillRollWidthMillimetres: 80,
        Drawer: !string.IsNullOrEmpty(Profile.TillRollPrinter) && Profile.DrawerOpensByTillRollPrinter,
        A4: !string.IsNullOrEmpty(Profile.A4Printer),
        Scale: !string.IsNullOrEmpty(Profile.ScalePort),
        CustomerDisplay: !string.IsNullOrEmpty(Profile.DisplayPort));

    // ---- Impressão ---------------------------------------------------------

    public async Task<CommandResponse> PrintAsync(string function, byte[] content, int copies, string? jobName)
    {
        // Only "tillroll", in any letter case, selects the till roll. "TillRoll" goes to the till
        // roll, while "a4", an empty string or any other value goes to the A4 printer.
        var tillRoll = string.Equals(function, "tillroll", StringComparison.OrdinalIgnoreCase);
        var printerName = tillRoll ? Profile.TillRollPrinter : Profile.A4Printer;

        // With no printer named, the printer is never called. The request is logged as an error
        // and the operator is told before the failure code returns.
        if (string.IsNullOrEmpty(printerName))
        {
            Fail($"{Label(function)} pedido sem impressora atribuída",
                $"O {Label(function)} não saiu: esta máquina não tem impressora para isso.",
                ActivitySource.Printer);
            return CommandResponse.Failed("PRINTER_NOT_FOUND");
        }

        // The format is always PDF, whichever printer is chosen. Copies are clamped, so 0 or -3
        // becomes 1 and 25 becomes 10, and the clamped count is what the log reports.
        var job = new PrintJob(
            PrinterName: printerName!,
            Function: tillRoll ? DeviceFunction.TillRoll : DeviceFunction.A4,
            Format: PrintFormat.Pdf,
            Content: content,
            Copies: Math.Clamp(copies, 1, 10),
            JobName: jobName ?? $"Pilar · {Label(function)}");

        var result = await printer.PrintAsync(job);

        // Both outcomes are logged. Fail is not used for failure because the log line needs the
        // device's error code, so Failed is raised separately below.
        Record(ActivitySource.Printer,
            result.Succeeded
                ? $"{Label(function)} entregue ao spooler · {printerName} · {job.Copies} cópia(s)"
                : $"{Label(function)} recusado · {result.ErrorCode}",
            isError: !result.Succeeded);

        if (!result.Succeeded)
        {
            Failed?.Invoke(this, $"O {Label(function)} não saiu em {printerName}. Vê o papel e a ligação.");
        }

        // A failed result with no error code is reported as PRINT_FAILED.
        return result.Succeeded
            ? CommandResponse.Success()
            : CommandResponse.Failed(result.ErrorCode ?? "PRINT_FAILED");
    }

    public async Task<CommandResponse> OpenDrawerAsync()
    {
        // Must match the Drawer rule in Capabilities(), so a drawer the agent reports is one
        // it will try to kick and vice versa.
        if (string.IsNullOrEmpty(Profile.TillRollPrinter) || !Profile.DrawerOpensByTillRollPrinter)
        {
            Fail("gaveta pedida sem impressora de talões",
                "A gaveta não abriu: esta máquina não tem impressora de talões.",
                ActivitySource.Printer);
            return CommandResponse.Failed("PRINTER_NOT_FOUND");
        }

        // The kick command is sent as raw data to the till-roll printer by name, since the drawer
        // opens through that printer.
        var result = await rawPrinter.SendAsync(Profile.TillRollPrinter!, DrawerCommand.Kick, "Pilar · gaveta");

        Record(ActivitySource.Printer,
            result.Succeeded ? $"gaveta aberta por {Profile.TillRollPrinter}" : $"gaveta recusada · {result.ErrorCode}",
            isError: !result.Succeeded);

        if (!result.Succeeded)
        {
            Failed?.Invoke(this, $"A gaveta não abriu em {Profile.TillRollPrinter}.");
        }

        return result.Succeeded
            ? CommandResponse.Success()
            : CommandResponse.Failed(result.ErrorCode ?? "DRAWER_FAILED");
    }

    // ---- Balança e visor ---------------------------------------------------

    public async Task<WeightResponse> ReadWeightAsync()
    {
        if (string.IsNullOrEmpty(Profile.ScalePort))
        {
            // A missing scale port returns quietly. Nothing is logged and Failed is not raised,
            // unlike the timeout case below. The fields are success false, weight 0 and stable
            // false.
            return new WeightResponse(false, 0, false, "SCALE_NOT_FOUND");
        }

        var reading = await scale.ReadAsync();

        // A null reading is treated as the scale timing out. The operator is told to type the
        // weight by hand.
        if (reading is null)
        {
            Fail(
                "a balança não respondeu",
                "A balança não respondeu. Escreve o peso à mão e continua.",
                ActivitySource.Scale);
            return new WeightResponse(false, 0, false, "SCALE_TIMEOUT");
        }

        // An unsteady weight still counts as a success, and IsStable is passed on so the caller
        // can decide. The log shows three decimals, so 1.2 kg reads as 1.200.
        Record(ActivitySource.Scale,
            reading.IsStable
                ? $"peso estável {reading.Kilograms:0.000} kg"
                : $"peso {reading.Kilograms:0.000} kg · ainda a oscilar",
            isError: false);
        return new WeightResponse(true, reading.Kilograms, reading.IsStable);
    }

    /// <summary>
    /// Listens on the port <see cref="AgentProfile.ScalePort"/> names for
    /// <paramref name="duration"/> and returns every line the scale sent.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListenToScaleAsync(TimeSpan duration)
    {
        // Unlike ReadWeightAsync, a missing port here raises Failed and returns an empty list.
        if (string.IsNullOrEmpty(Profile.ScalePort))
        {
            Fail("escuta pedida sem porta escolhida",
                "Não há porta escolhida para a balança. Escolha uma e tente outra vez.",
                ActivitySource.Scale);
            return [];
        }

        Record(ActivitySource.Scale, $"à escuta de {Profile.ScalePort} durante {duration.TotalSeconds:0} s");

        // The default token means the listen cannot be cancelled from here, so it runs for the
        // whole duration.
        var lines = await scale.ListenAsync(duration, default);
        // Silence is logged as an error that names the configured baud rate to check. Otherwise
        // the count and first line are logged; lines[0] is only read when at least one line
        // arrived.
        Record(
            ActivitySource.Scale,
            lines.Count == 0
                ? $"{Profile.ScalePort} não disse nada · confira a velocidade ({Profile.ScaleBaudRate}) e o cabo"
                : $"{lines.Count} linha(s) de {Profile.ScalePort} · a primeira: {lines[0]}",
            isError: lines.Count == 0);

        return lines;
    }

    public async Task<CommandResponse> ShowOnDisplayAsync(string firstLine, string secondLine)
    {
        // A missing display port returns a failure code without logging or raising Failed.
        if (string.IsNullOrEmpty(Profile.DisplayPort))
        {
            return CommandResponse.Failed("DISPLAY_NOT_FOUND");
        }

        // ShowAsync is awaited without any result being inspected. Success is returned once it
        // completes, and the shown text is logged.
        await display.ShowAsync(firstLine, secondLine);
        Record(ActivitySource.Display, $"«{firstLine}» / «{secondLine}»");
        return CommandResponse.Success();
    }

    // ---- Inventário e registo -----------------------------------------------

    /// <summary>
    /// Every function this agent serves, with the device and connection assigned to it.
    /// </summary>
    public ReportedFunction[] ReportedFunctions() =>
    [
        Function("tillroll", Profile.TillRollPrinter, "USB pelo spooler"),
        Function("a4", Profile.A4Printer, "pelo spooler"),
        Function(
            "customerDisplay",
            Profile.DisplayPort is null ? null : "Visor de duas linhas",
            Profile.DisplayPort is null ? null : $"{Profile.DisplayPort} · {Profile.DisplayBaudRate}"),
        Function(
            "scale",
            Profile.ScaleBrand,
            Profile.ScalePort is null ? null : $"{Profile.ScalePort} · {Profile.ScaleBaudRate}"),
    ];

    /// <summary>
    /// Status depends only on the device being null. A scale with a port but no ScaleBrand
    /// therefore reports "unassigned" while its connection is still filled in.
    /// </summary>
    private static ReportedFunction Function(string name, string? device, string? connection) =>
        new(name, device, connection, device is null ? "unassigned" : "working");

    // ---- Internals ---------------------------------------------------------

    private static string Label(string function) =>
        string.Equals(function, "tillroll", StringComparison.OrdinalIgnoreCase) ? "talão" : "documento A4";

    /// <summary>
    /// Public, so code outside the runtime can write to the same log. The handler runs
    /// synchronously on the calling thread, and with no subscribers nothing happens.
    /// </summary>
    public void Record(ActivitySource source, string message, bool isError = false) =>
        Activity?.Invoke(this, new AgentActivity(source, message, isError));

    /// <summary>
    /// Keeps the two audiences apart: the logged text goes to Activity flagged as an error, and the
    /// shown text goes to Failed, in that order.
    /// </summary>
    private void Fail(string logged, string shown, ActivitySource source)
    {
        Record(source, logged, isError: true);
        Failed?.Invoke(this, shown);
    }
}

/// <summary>One thing the agent did or refused, for the activity log.</summary>
public sealed record AgentActivity(ActivitySource Source, string Message, bool IsError);

/// <summary>
/// One function as the agent reports it: the device assigned to it, how it is
/// connected and its status, "working" or "unassigned".
/// </summary>
public sealed record ReportedFunction(
    string Function,
    string? Device,
    string? Connection,
    string Status);
