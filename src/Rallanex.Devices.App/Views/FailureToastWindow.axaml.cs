using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Rallanex.Devices.App.Views;

/// <summary>O aviso de uma falha, com o caminho directo para o registo.</summary>
public partial class FailureToastWindow : Window
{
    public FailureToastWindow()
    {
        InitializeComponent();

        // O mesmo aviso serve as falhas seguintes: fechá-lo só o esconde.
        Closing += (_, closing) =>
        {
            closing.Cancel = true;
            Hide();
        };
    }

    public event EventHandler? LogRequested;

    public void ShowFailure(string what)
    {
        Message.Text = what;
        Show();
    }

    private void OnLogClick(object? sender, RoutedEventArgs e)
    {
        Hide();
        LogRequested?.Invoke(this, EventArgs.Empty);
    }
}
