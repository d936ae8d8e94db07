using Avalonia.Controls;
using HotAvalonia;

#pragma warning disable SKEXP0010

namespace ixvaZo.LinkSync.Views;

public partial class DiskSyncOptionUC : UserControl
{
    public DiskSyncOptionUC()
    {
        this.InitializeComponent();

        #if DEBUG
        this.EnableHotReload();
        #endif
    }
}
