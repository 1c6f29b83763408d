/*
 * Code-behind that only loads the Avalonia markup of the discovery view.
 */
using Avalonia.Controls;

namespace Rallanex.Devices.App.Views;

public partial class DiscoveryView : UserControl
{
    public DiscoveryView() => InitializeComponent();
}
