/*
 * Window that shows the message passed to its constructor in MessageText; its OK handler closes
 * the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ixvaZo.LinkSync.Views;

public partial class WarningDialog : Window
{
    public WarningDialog(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
