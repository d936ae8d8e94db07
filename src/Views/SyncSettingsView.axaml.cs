/*
 * Avalonia user control that logs an information message, then loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Serilog;

namespace ixvaZo.LinkSync.Views;

public partial class SyncSettingsView : UserControl
{
    public SyncSettingsView()
    {
        Log.Information("进入【内容选择】页面");
        InitializeComponent();
    }
}
