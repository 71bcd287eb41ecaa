/*
 * Code-behind for a WPF user control whose constructor only builds its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using SyvaNix.Services;
using SyvaNix.ViewModels;

namespace SyvaNix.Views;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        InitializeComponent();
    }
}
