/*
 * Code-behind for a dialog window that loads its XAML layout and closes with a boolean result when
 * its IpInputDialogViewModel invokes OkCallback.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ixvaZo.LinkSync.ViewModels;
using Serilog;

namespace ixvaZo.LinkSync.Views;

public partial class IpInputDialog : Window
{
    public IpInputDialog()
    {
        Log.Information("进入【IP设置】页面");
        InitializeComponent();
        if (DataContext is IpInputDialogViewModel viewModel)
        {
            viewModel.OkCallback = OnDialogResult;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnDialogResult(bool result)
    {
        // The bool becomes the result of the ShowDialog task that opened this window.
        Close(result);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Covers a view model assigned after construction, which the constructor's check would
        // miss.
        if (DataContext is IpInputDialogViewModel viewModel)
        {
            viewModel.OkCallback = OnDialogResult;
        }
    }
}
