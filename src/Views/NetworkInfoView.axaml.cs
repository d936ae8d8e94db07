/*
 * Avalonia user control whose constructor writes an informational log entry, then loads its
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;
using ixvaZo.LinkSync.ViewModels;

namespace ixvaZo.LinkSync.Views;

public partial class NetworkInfoView : UserControl
{
    public NetworkInfoView()
    {
        Log.Information("进入【网络连接】页面");
        // Builds the controls declared in the paired XAML.
        this.InitializeComponent();
    }
}
