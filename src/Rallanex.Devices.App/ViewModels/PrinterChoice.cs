using Rallanex.Devices.Hardware;

namespace Rallanex.Devices.App.ViewModels;

/// <summary>
/// Escolha concreta da UI quando o slot de impressão usa impressora do SO.
/// </summary>
public sealed record PrinterChoice(DiscoveredPrinter? Printer)
{
    /// <summary>
    /// Explicit cast picks the nullable-printer constructor; record equality makes any null-printer
    /// choice equal to None.
    /// </summary>
    public static readonly PrinterChoice None = new((DiscoveredPrinter?)null);

    public string Name => Printer?.Name ?? "Nenhuma";
    /// <summary>
    /// Empty choice shows explanatory text instead of a connection.
    /// </summary>
    public string Connection => Printer is not null ? Printer.Connection : "esta função fica sem impressora";
    public bool IsNone => Printer is null;
}
