namespace Rallanex.Devices.Hardware;

/// <summary>
/// A small (normally 2 x 20 character) pole / till display that the operator's
/// customer can see while ringing a sale — the one above the drawer.
/// </summary>
public interface ICustomerDisplay
{
    /// <summary>
    /// Puts two lines of text on the display.
    /// </summary>
    Task ShowAsync(string firstLine, string secondLine, CancellationToken cancellationToken = default);
}
