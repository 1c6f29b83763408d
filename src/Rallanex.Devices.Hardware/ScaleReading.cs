namespace Rallanex.Devices.Hardware;

/// <summary>One scale reading.</summary>
public sealed record ScaleReading(decimal Kilograms, bool IsStable, DateTime ReadAtUtc);
