using Avalonia.Controls;

namespace AlveNix.Desktop.Views;

/// <summary>The morning briefing card at the top of the message list; its DataContext is the BriefingViewModel.</summary>
public partial class BriefingCardView : UserControl
{
    public BriefingCardView()
    {
        InitializeComponent();
    }
}
