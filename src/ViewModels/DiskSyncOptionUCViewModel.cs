/*
 * Observable view model with only an empty parameterless constructor and no properties or
 * commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ixvaZo.LinkSync.ViewModels;

public partial class DiskSyncOptionUCViewModel : ObservableObject
{
    public DiskSyncOptionUCViewModel()
    {
    }
}
