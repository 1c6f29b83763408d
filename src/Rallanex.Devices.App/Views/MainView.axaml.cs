/*
 * Code-behind that only loads the Avalonia markup of the main view.
 */
using Avalonia.Controls;

namespace Rallanex.Devices.App.Views;

public partial class MainView : UserControl
{
    public MainView() => InitializeComponent();
}
