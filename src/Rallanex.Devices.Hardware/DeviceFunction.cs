namespace Rallanex.Devices.Hardware;

/// <summary>What a device is used for at the till.</summary>
public enum DeviceFunction
{
    /// <summary>
    /// The numbers are set explicitly, so reordering members does not change the stored values.
    /// </summary>
    TillRoll = 0,
    A4 = 1,
    CustomerDisplay = 2,
    Scale = 3,
}
