/*
 * Immutable settings for a serial scale: port name, baud rate and an optional brand that may be
 * null.
 */
namespace Rallanex.Devices.Hardware.Serial;

public sealed record SerialScaleSettings(string PortName, int BaudRate, string? Brand);
