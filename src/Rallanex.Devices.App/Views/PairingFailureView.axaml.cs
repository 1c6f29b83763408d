/*
 * Code-behind that only loads the Avalonia markup of the pairing failure view.
 */
using Avalonia.Controls;

namespace Rallanex.Devices.App.Views;

public partial class PairingFailureView : UserControl
{
    public PairingFailureView() => InitializeComponent();
}
