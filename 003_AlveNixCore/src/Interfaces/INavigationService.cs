using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Interfaces;

public interface INavigationService
{
    // Navigates to the specific View associated with T
    void NavigateTo<T>() where T : ViewModelBase, new();

    // Navigates to a view using an existing ViewModel instance
    void NavigateTo(ViewModelBase viewModel);
}
