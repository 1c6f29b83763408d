using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Rallanex.Devices.App.Views;

public partial class PrinterSettingsView : UserControl
{
    public PrinterSettingsView()
    {
        // Loads the markup, whose bindings expect a MainWindowViewModel as DataContext.
        InitializeComponent();
    }
}
