/*
 * Logs an entry message each time the view is constructed, then loads its declared layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Serilog;
using ixvaZo.LinkSync.ViewModels;

namespace ixvaZo.LinkSync.Views;

public partial class FileSyncView : UserControl
{
    public FileSyncView()
    {
        Log.Information("进入【数据同步】页面");
        InitializeComponent();
    }
}
