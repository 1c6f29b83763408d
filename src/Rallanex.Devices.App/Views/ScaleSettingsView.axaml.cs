/*
 * Code-behind that only loads the Avalonia markup of the scale settings view.
 */
using Avalonia.Controls;

namespace Rallanex.Devices.App.Views;

public partial class ScaleSettingsView : UserControl
{
    public ScaleSettingsView() => InitializeComponent();
}
