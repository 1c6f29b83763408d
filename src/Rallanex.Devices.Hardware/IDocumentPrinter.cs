namespace Rallanex.Devices.Hardware;

/// <summary>
/// Document printer: send a whole document (a PDF today) to a named Windows printer.
/// </summary>
public interface IDocumentPrinter
{
    /// <summary>
    /// The outcome comes back as a PrintResult; callers should check Succeeded.
    /// </summary>
    Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default);
}
