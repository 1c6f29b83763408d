namespace Rallanex.Devices.Hardware;

/// <summary>Finds the printers and serial ports this machine can talk to.</summary>
public interface IDeviceDiscovery
{
    /// <summary>Windows printer queues, including virtual queues.</summary>
    Task<IReadOnlyList<DiscoveredPrinter>> FindPrintersAsync(CancellationToken cancellationToken = default);

    /// <summary>Serial ports, for finding a scale's COM port.</summary>
    Task<IReadOnlyList<DiscoveredSerialPort>> FindSerialPortsAsync(CancellationToken cancellationToken = default);
}
