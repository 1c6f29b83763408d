namespace Rallanex.Devices.Hardware;

/// <summary>One Windows printer queue that was found on this machine.</summary>
public sealed record DiscoveredPrinter(
    string Name,
    string Connection,
    bool IsDefault,
    bool LooksLikeTillRollPrinter,
    string? ErrorCode = null,
    bool IsVirtual = false);

/// <summary>One serial COM port (used to reach a scale).</summary>
public sealed record DiscoveredSerialPort(string PortName, string? Description);
