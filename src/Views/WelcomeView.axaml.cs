/*
 * Code-behind for a user control that writes an information log entry before loading its XAML
 * markup.
 */
using Avalonia.Controls;
using HotAvalonia;
using Serilog;

#pragma warning disable SKEXP0010

namespace ixvaZo.LinkSync.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        Log.Information("进入【欢迎使用】页面");
        this.InitializeComponent();
    }
}
