using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

/// <summary>
/// The calendar page: the month grid, the chosen day's events. Its DataContext is the
/// CalendarViewModel; each time the page appears it reads the month from the calendar again.
/// </summary>
public partial class CalendarView : UserControl
{
    /// <summary>Days outside the month shown are drawn faded.</summary>
    public static readonly IValueConverter MonthOpacity =
        new FuncValueConverter<bool, double>(inMonth => inMonth ? 1.0 : 0.45);

    public CalendarView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is CalendarViewModel vm && vm.RefreshCommand.CanExecute(null))
            vm.RefreshCommand.Execute(null);
    }
}
