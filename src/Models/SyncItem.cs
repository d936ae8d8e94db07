/*
 * Observable entry for a file or folder; the setters of Path, IsDirectory and Size also raise
 * change notices for the derived DisplayName and SizeText, so bindings to those refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
namespace ixvaZo.LinkSync.Models;

public partial class SyncItem : ObservableObject
{
    private string _path = string.Empty;
    private bool _isDirectory = false;
    private long _size = 0;

    public string Path
    {
        get => _path;
        set
        {
            if (SetProperty(ref _path, value))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public bool IsDirectory
    {
        get => _isDirectory;
        set
        {
            if (SetProperty(ref _isDirectory, value))
            {
                OnPropertyChanged(nameof(SizeText));
            }
        }
    }

    public long Size
    {
        get => _size;
        set
        {
            if (SetProperty(ref _size, value))
            {
                OnPropertyChanged(nameof(SizeText));
            }
        }
    }

    /// <summary>
    /// Files show their size in KB with two decimals, e.g. 1536 gives 1.50 KB; folders show a fixed
    /// label.
    /// </summary>
    public string SizeText => IsDirectory ? "文件夹" : $"{Size / 1024.0:F2} KB";

    /// <summary>
    /// A path ending in a separator gives an empty name; the fallback covers only null.
    /// </summary>
    public string DisplayName => System.IO.Path.GetFileName(Path) ?? Path;

    [ObservableProperty]
    private bool _isSelected;
}
