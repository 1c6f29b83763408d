namespace Rallanex.Devices.Hardware;

/// <summary>
/// The raw bytes sent to a till printer's cash-drawer kick port. These are
/// exposed at this level (rather than hidden inside the implementation) so the
/// command bytes themselves can be unit-tested without any hardware.
/// </summary>
public static class DrawerCommand
{
    /// <summary>
    /// ESC p m t1 t2 — pin 2, 25 x 2 ms pulse, 250 x 2 ms off time. The widely
    /// documented safe default for most drawers.
    /// </summary>
    public static ReadOnlyMemory<byte> Kick { get; } = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
}
