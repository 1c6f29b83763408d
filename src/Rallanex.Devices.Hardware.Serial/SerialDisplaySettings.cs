/*
 * Immutable settings for a serial display; Protocol may be null, and Columns is 20 when not given.
 */
namespace Rallanex.Devices.Hardware.Serial;

public sealed record SerialDisplaySettings(string PortName, int BaudRate, string? Protocol, int Columns = 20);
