/*
 * Wires the check box inside this control to a command on the enclosing SyncSettingsView's view
 * model once the control has loaded. It passes this control's own data context as the command
 * parameter. Doing this on Loaded lets the ancestor lookup work, because the control is attached
 * to the visual tree by then.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using ixvaZo.LinkSync.ViewModels;

namespace ixvaZo.LinkSync.Views;

public partial class DiskSyncOptionUC : UserControl
{
    public static readonly StyledProperty<Grid?> SyncSettingsRootProperty =
        AvaloniaProperty.Register<DiskSyncOptionUC, Grid?>(nameof(SyncSettingsRoot));

    public DiskSyncOptionUC()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public Grid? SyncSettingsRoot
    {
        get => GetValue(SyncSettingsRootProperty);
        set => SetValue(SyncSettingsRootProperty, value);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        var checkBox = this.FindControl<CheckBox>("DiskCheckBox");
        // If the check box, parent view or view model is missing, the check box is silently left
        // without a command.
        if (checkBox == null) return;
        
        // 获取父视图和ViewModel
        var parentView = this.FindAncestorOfType<SyncSettingsView>();
        if (parentView == null) return;
            
        var viewModel = parentView.DataContext as SyncSettingsViewModel;
        if (viewModel == null) return;

        // 使用命令和命令参数
        checkBox.Command = viewModel.DiskCheckedChangedCommand;
        // This lets the shared command tell which item this control shows.
        checkBox.CommandParameter = this.DataContext;
    }
}
