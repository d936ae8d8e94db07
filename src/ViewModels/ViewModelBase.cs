/*
 * Common base for the view models, giving them ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ixvaZo.LinkSync.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
