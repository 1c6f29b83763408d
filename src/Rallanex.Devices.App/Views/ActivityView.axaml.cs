/*
 * Code-behind that only loads the Avalonia markup of the activity view.
 */
using Avalonia.Controls;

namespace Rallanex.Devices.App.Views;

public partial class ActivityView : UserControl
{
    public ActivityView() => InitializeComponent();
}
