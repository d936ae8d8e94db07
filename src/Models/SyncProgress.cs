/*
 * Observable progress state for a sync run: scan and sent counts, byte totals, percentage, and
 * preformatted speed and time-remaining text. SuppressPropertyChanged mutes notifications for a
 * scope, while the public OnPropertyChanged can still announce chosen names. Reset restores every
 * observable field to its initial value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Runtime.CompilerServices;

namespace ixvaZo.LinkSync.Models;

public partial class SyncProgress : ObservableObject
{
    private bool _suppressPropertyChanged;

    [ObservableProperty]
    private string _currentFile = string.Empty;

    [ObservableProperty]
    private string _currentOperation = "准备中...";

    [ObservableProperty]
    private long _transferredBytes;

    [ObservableProperty]
    private long _totalBytes;

    [ObservableProperty]
    private int _progressPercentage;

    [ObservableProperty]
    private string _transferSpeed = "0 KB/s";

    [ObservableProperty]
    private string _timeRemaining = "00:00";

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private int _scannedFileCount;

    [ObservableProperty]
    private long _scannedTotalSize;

    [ObservableProperty]
    private int _sentFileCount;

    [ObservableProperty]
    private long _sentTotalSize;

    [ObservableProperty]
    private bool _isScanFileOver;

    /// <summary>
    /// Generated setters raise through this overload, so while the flag is set their changes reach
    /// no listener and are not replayed later.
    /// </summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!_suppressPropertyChanged)
        {
            base.OnPropertyChanged(e);
        }
    }

    /// <summary>
    /// The flag is a single bool, not a count, so disposing a nested scope also unmutes an outer
    /// one.
    /// </summary>
    public IDisposable SuppressPropertyChanged()
    {
        _suppressPropertyChanged = true;
        return new DisposableAction(() => _suppressPropertyChanged = false);
    }

    /// <summary>
    /// Calls the base overload directly, skipping the mute check above; without an argument, the
    /// caller's member name is used.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    public void Reset()
    {
        CurrentFile = string.Empty;
        CurrentOperation = "准备中...";
        TransferredBytes = 0;
        TotalBytes = 0;
        ProgressPercentage = 0;
        TransferSpeed = "0 KB/s";
        TimeRemaining = "00:00";
        Status = string.Empty;
        ScannedFileCount = 0;
        ScannedTotalSize = 0;
        SentFileCount = 0;
        SentTotalSize = 0;
        IsScanFileOver = false;
    }

    private sealed class DisposableAction : IDisposable
    {
        private readonly Action _action;
        public DisposableAction(Action action) => _action = action;
        public void Dispose()
        {
            _action?.Invoke();
        }
    }
}
