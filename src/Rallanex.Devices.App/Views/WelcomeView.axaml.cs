using Avalonia.Controls;

namespace Rallanex.Devices.App.Views;

/// <summary>O que se vê antes de haver posto.</summary>
public partial class WelcomeView : UserControl
{
    /// <summary>
    /// No logic here; the button binds StartPairingCommand on MainWindowViewModel.
    /// </summary>
    public WelcomeView() => InitializeComponent();
}
