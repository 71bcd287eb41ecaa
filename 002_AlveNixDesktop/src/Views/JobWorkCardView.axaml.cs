using Avalonia.Controls;

namespace AlveNix.Desktop.Views;

/// <summary>
/// The glance-first standing-work card. A header row holds the title, the
/// status line and the flat buttons (Open in Portal · Refresh · collapse
/// chevron · dismiss). Below it sit the colour-coded count chips and a
/// Coming-up list that renders only when expanded. All state wiring lives in
/// <see cref="ViewModels.JobWorkCardViewModel"/>; bindings and converters are
/// declared in the XAML.
/// </summary>
public partial class JobWorkCardView : UserControl
{
    /// <summary>
    /// No DataContext is set here, so the host must supply a JobWorkCardViewModel, which the
    /// compiled bindings expect.
    /// </summary>
    public JobWorkCardView()
    {
        // Loads the XAML tree; the bindings and converters exist only after this call.
        InitializeComponent();
    }
}
