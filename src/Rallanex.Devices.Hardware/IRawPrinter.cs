namespace Rallanex.Devices.Hardware;

/// <summary>
/// Sends raw bytes to a Windows printer queue through the spooler.
/// </summary>
public interface IRawPrinter
{
    /// <summary>
    /// The bytes reach the queue as given, for example DrawerCommand.Kick to open the drawer.
    /// </summary>
    Task<PrintResult> SendAsync(
        string printerName,
        ReadOnlyMemory<byte> bytes,
        string jobName,
        CancellationToken cancellationToken = default);
}
