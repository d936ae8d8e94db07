/*
 * Forwards the next-step action to the shared main window view model, which switches the displayed
 * menu to "network".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ixvaZo.LinkSync.ViewModels;

public partial class WelcomeViewModel : ObservableObject
{
    private readonly MainWindowViewModel _mainViewModel;

    public WelcomeViewModel(MainWindowViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// The toolkit generates a bindable GotoNextViewCommand property from this private method.
    /// </summary>
    [RelayCommand]
    private void GotoNextView()
    {
        _mainViewModel.SwitchMenu("network");
    }
}
