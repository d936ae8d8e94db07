using CommunityToolkit.Mvvm.ComponentModel;

namespace ixvaZo.LinkSync.ViewModels;

public partial class WelcomeViewModel : ObservableObject
{
}
