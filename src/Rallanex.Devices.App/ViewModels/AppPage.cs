/*
 * Names the app's pages, giving each an explicit integer from 0 to 7.
 */
namespace Rallanex.Devices.App.ViewModels;

public enum AppPage
{
    Welcome         = 0,
    PairingCode     = 1,
    Discovery       = 2,
    PairingFailure  = 3,
    Main            = 4,
    Activity        = 5,
    PrinterSettings = 6,
    ScaleSettings   = 7,
}
