using CommunityToolkit.Mvvm.ComponentModel;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Tüm ViewModel'lerin ortak tabanı.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
