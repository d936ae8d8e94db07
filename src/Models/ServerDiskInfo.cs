/*
 * Observable description of one server disk with its sync target path and that target's free
 * space, sync enabled by default; each underscored field becomes a generated notifying property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ixvaZo.LinkSync.Models;

public partial class ServerDiskInfo:ObservableObject
{
    [ObservableProperty]
    private bool _isSyncEnabled = true;
    [ObservableProperty]
    private string _driveName = string.Empty;
    [ObservableProperty]
    private long _totalSize;
    [ObservableProperty]
    private long _freeSize;
    /// <summary>
    /// Computed on read and clamped at zero, e.g. total 100 and free 120 gives 0.
    /// </summary>
    public long UsedSize => Math.Max(0, TotalSize - FreeSize);
    [ObservableProperty]
    private string _fileSystem = string.Empty;
    [ObservableProperty]
    private string _targetPath = string.Empty;
    [ObservableProperty]
    private long _targetFreeSize;
}
