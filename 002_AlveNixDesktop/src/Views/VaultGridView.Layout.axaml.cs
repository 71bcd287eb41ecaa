/*
 * Builds the Vault search screen entirely in code: a header with search and refresh, a filter row,
 * column headers, a results list with empty and error messages, a paging footer, and an inspector
 * for the selected record. Each control binds by property name to the DataContext, so the view
 * keeps no data of its own. The constructor builds the tree first, then adds the "head" and "tag"
 * styles, then calls WireInput. The three named controls are registered in a NameScope, which is
 * set on the view once the whole tree exists.
 */
namespace AlveNix.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

using Material.Icons;
using Material.Icons.Avalonia;

using AlveNix.Core.Records;

public partial class VaultGridView : UserControl
{
    private const MaterialIconKind VaultIconKind = MaterialIconKind.Archive;
    private const MaterialIconKind RefreshIconKind = MaterialIconKind.Refresh;
    private const MaterialIconKind LocationIconKind = MaterialIconKind.FolderOutline;
    private const MaterialIconKind DropDownIconKind = MaterialIconKind.MenuDown;
    private const MaterialIconKind PreviousPageIconKind = MaterialIconKind.ChevronLeft;
    private const MaterialIconKind NextPageIconKind = MaterialIconKind.ChevronRight;

    /// <summary>
    /// Fixed colours for icons, captions, errors and the Unfile button; other surfaces follow theme
    /// resources through BindResource.
    /// </summary>
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x3C, 0x2A, 0x82));
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x5F, 0x63, 0x68));
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xC5, 0x22, 0x1F));
    private static readonly IBrush DangerBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));

    /// <summary>
    /// Hold null until InitializeComponent assigns them, which is the constructor's first step.
    /// </summary>
    internal TextBox SearchBox = null!;
    internal Button LocationButton = null!;
    internal ListBox Records = null!;

    public VaultGridView()
    {
        InitializeComponent();

        // Makes the column-header buttons flat, transparent and left-aligned, so they look like
        // the plain header texts.
        var head = new Style(s => s.OfType<Button>().Class("head"));
        head.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        head.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(0)));
        head.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(6, 4)));
        head.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12.0));
        head.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        head.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, MutedBrush));
        head.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        head.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        Styles.Add(head);

        var tag = new Style(s => s.OfType<Border>().Class("tag"));
        tag.Setters.Add(new Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(4)));
        tag.Setters.Add(new Setter(Decorator.PaddingProperty, new Avalonia.Thickness(6, 1)));
        Styles.Add(tag);

        WireInput();
    }

    /// <summary>
    /// The root grid has five rows and two columns; the inspector sits in column 1 across rows 2 to
    /// 4, while the header and filter rows span both columns.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        BindResource(this, BackgroundProperty, "SurfaceBrush");

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Content = root;

        // Title, search box and toolbar
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(20, 16, 20, 8),
        };
        Grid.SetColumnSpan(header, 2);
        root.Children.Add(header);

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new MaterialIcon { Kind = VaultIconKind, Width = 24, Height = 24, Foreground = AccentBrush });
        title.Children.Add(new TextBlock { Text = "Vault", FontSize = 22, FontWeight = FontWeight.SemiBold });
        header.Children.Add(title);

        SearchBox = new TextBox
        {
            Name = "SearchBox",
            Margin = new Thickness(20, 0, 10, 0),
            PlaceholderText = "Search filed mail, documents and conversations",
        };
        nameScope.Register("SearchBox", SearchBox);
        Grid.SetColumn(SearchBox, 1);
        SearchBox.Bind(TextBox.TextProperty, new Binding("Query"));
        header.Children.Add(SearchBox);

        var searchButton = new Button { Content = "Search" };
        Grid.SetColumn(searchButton, 2);
        searchButton.Classes.Add("accent");
        searchButton.Bind(Button.CommandProperty, new Binding("SearchCommand"));
        header.Children.Add(searchButton);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(tools, 3);
        var busy = new ProgressBar { IsIndeterminate = true, Width = 50, VerticalAlignment = VerticalAlignment.Center };
        busy.Bind(IsVisibleProperty, new Binding("IsBusy"));
        tools.Children.Add(busy);
        var refresh = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Content = new MaterialIcon { Kind = RefreshIconKind, Width = 20, Height = 20 },
        };
        refresh.Classes.Add("plain");
        ToolTip.SetTip(refresh, "Refresh");
        refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        tools.Children.Add(refresh);
        var popOut = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.OpenInNew, Width = 20, Height = 20 } };
        popOut.Classes.Add("plain");
        ToolTip.SetTip(popOut, "Open in its own window");
        // The main window's view model moves the Vault out; the popped-out window has none, so no button there.
        popOut.Click += (_, _) => (TopLevel.GetTopLevel(this)?.DataContext as SyvaNix.ViewModels.MainViewModel)?.RequestVaultPopOut();
        popOut.AttachedToVisualTree += (_, _) => popOut.IsVisible = TopLevel.GetTopLevel(this)?.DataContext is SyvaNix.ViewModels.MainViewModel;
        tools.Children.Add(popOut);
        header.Children.Add(tools);

        // Filters
        var filters = new WrapPanel { Margin = new Thickness(20, 0, 20, 8), ItemSpacing = 10, LineSpacing = 6 };
        Grid.SetRow(filters, 1);
        Grid.SetColumnSpan(filters, 2);
        root.Children.Add(filters);

        var everywhere = new Button
        {
            Content = "Everywhere",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        everywhere.Classes.Add("plain");
        everywhere.Bind(Button.CommandProperty, new Binding("ClearLocationCommand"));
        var locationNodes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FilingLocationNode>((_, _) => BuildEntryRow()),
        };
        locationNodes.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocationRows"));
        var locationPanel = new StackPanel { Width = 320, MaxHeight = 420 };
        locationPanel.Children.Add(everywhere);
        locationPanel.Children.Add(new ScrollViewer { MaxHeight = 380, Content = locationNodes });

        var locationContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        locationContent.Children.Add(new MaterialIcon { Kind = LocationIconKind, Width = 16, Height = 16 });
        var locationLabel = new TextBlock { MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis };
        locationLabel.Bind(TextBlock.TextProperty, new Binding("LocationLabel"));
        locationContent.Children.Add(locationLabel);
        locationContent.Children.Add(new MaterialIcon { Kind = DropDownIconKind, Width = 16, Height = 16 });

        LocationButton = new Button
        {
            Name = "LocationButton",
            Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = locationPanel },
            Content = locationContent,
        };
        nameScope.Register("LocationButton", LocationButton);
        ToolTip.SetTip(LocationButton, "Where to look");
        filters.Children.Add(LocationButton);

        var kind = new ComboBox { Width = 160 };
        kind.Bind(ItemsControl.ItemsSourceProperty, new Binding("ChannelOptions"));
        kind.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("ChannelIndex"));
        filters.Children.Add(kind);

        var fromDate = new CalendarDatePicker { Watermark = "From date", Width = 150 };
        fromDate.Bind(CalendarDatePicker.SelectedDateProperty, new Binding("FromDate"));
        filters.Children.Add(fromDate);

        var toDate = new CalendarDatePicker { Watermark = "To date", Width = 150 };
        toDate.Bind(CalendarDatePicker.SelectedDateProperty, new Binding("ToDate"));
        filters.Children.Add(toDate);

        var includeArchived = new CheckBox { Content = "Include archived" };
        includeArchived.Bind(ToggleButton.IsCheckedProperty, new Binding("IncludeArchived"));
        filters.Children.Add(includeArchived);

        var clearFilters = new Button { Content = "Clear filters" };
        clearFilters.Classes.Add("plain");
        clearFilters.Bind(Button.CommandProperty, new Binding("ClearFiltersCommand"));
        clearFilters.Bind(IsVisibleProperty, new Binding("HasAnyFilter"));
        filters.Children.Add(clearFilters);

        // Column headers
        var columnHeader = new Border { BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(20, 0, 20, 0) };
        Grid.SetRow(columnHeader, 2);
        BindResource(columnHeader, Border.BorderBrushProperty, "DividerBrush");
        BindResource(columnHeader, Border.BackgroundProperty, "BackgroundLightBrush");
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,2*,110,1.6*,110,80,40") };
        columns.Children.Add(CreateHeaderButton("Subject", "subject", 0));
        columns.Children.Add(CreateHeaderButton("From", "from", 1));
        columns.Children.Add(CreateHeaderButton("Date", "date", 2));
        columns.Children.Add(CreateHeaderText("Filed to", 3, new Thickness(6, 0, 6, 0)));
        columns.Children.Add(CreateHeaderButton("Filed at", "filedAt", 4));
        columns.Children.Add(CreateHeaderButton("Size", "size", 5));
        columns.Children.Add(CreateHeaderText("Att", 6, default));
        columnHeader.Child = columns;
        root.Children.Add(columnHeader);

        // Results
        var results = new Panel();
        Grid.SetRow(results, 3);
        root.Children.Add(results);

        var empty = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        empty.Bind(TextBlock.TextProperty, new Binding("EmptyText"));
        empty.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        BindResource(empty, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        results.Children.Add(empty);

        var error = new TextBlock
        {
            Foreground = ErrorBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        error.Bind(IsVisibleProperty, new Binding("HasError"));
        results.Children.Add(error);

        Records = new ListBox
        {
            Name = "Records",
            Background = Brushes.Transparent,
            Padding = new Thickness(20, 0, 20, 0),
            ItemTemplate = new FuncDataTemplate<VaultRecordDto>((_, _) => BuildRow()),
        };
        nameScope.Register("Records", Records);
        Records.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        Records.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRecord"));
        results.Children.Add(Records);

        // Status and paging
        var footer = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(20, 8, 20, 8) };
        Grid.SetRow(footer, 4);
        BindResource(footer, Border.BorderBrushProperty, "DividerBrush");
        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        status.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        BindResource(status, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        footerGrid.Children.Add(status);

        var paging = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(paging, 1);
        var previousPage = new Button { Content = new MaterialIcon { Kind = PreviousPageIconKind } };
        previousPage.Bind(Button.CommandProperty, new Binding("PreviousPageCommand"));
        paging.Children.Add(previousPage);
        var page = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        page.Bind(TextBlock.TextProperty, new Binding("PageText"));
        paging.Children.Add(page);
        var nextPage = new Button { Content = new MaterialIcon { Kind = NextPageIconKind } };
        nextPage.Bind(Button.CommandProperty, new Binding("NextPageCommand"));
        paging.Children.Add(nextPage);
        footerGrid.Children.Add(paging);
        footer.Child = footerGrid;
        root.Children.Add(footer);

        // Inspector
        var inspector = new Border { Width = 320, BorderThickness = new Thickness(1, 0, 0, 0) };
        Grid.SetColumn(inspector, 1);
        Grid.SetRow(inspector, 2);
        Grid.SetRowSpan(inspector, 3);
        BindResource(inspector, Border.BorderBrushProperty, "DividerBrush");
        BindResource(inspector, Border.BackgroundProperty, "BackgroundLightBrush");
        inspector.Bind(IsVisibleProperty, new Binding("HasSelection"));
        root.Children.Add(inspector);

        var inspectorPanel = new StackPanel { Spacing = 10 };
        inspector.Child = new ScrollViewer { Padding = new Thickness(16), Content = inspectorPanel };

        var subject = new SelectableTextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        subject.Bind(TextBlock.TextProperty, new Binding("SelectedRecord.Subject"));
        inspectorPanel.Children.Add(subject);

        var filed = new StackPanel { Spacing = 2 };
        filed.Children.Add(CreateCaption("Filed"));
        var filedTo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        filedTo.Bind(TextBlock.TextProperty, new Binding("SelectedRecord.FiledTo"));
        filed.Children.Add(filedTo);
        var filedBy = new Run();
        filedBy.Bind(Run.TextProperty, new Binding("SelectedRecord.FiledBy"));
        var filedAt = new Run();
        filedAt.Bind(Run.TextProperty, new Binding("SelectedRecord.FiledAt"));
        filed.Children.Add(new TextBlock
        {
            FontSize = 12,
            Foreground = MutedBrush,
            Inlines = new InlineCollection { filedBy, new Run { Text = " · " }, filedAt },
        });
        inspectorPanel.Children.Add(filed);

        var retention = new StackPanel { Spacing = 2 };
        retention.Children.Add(CreateCaption("Retain until"));
        var retainUntil = new TextBlock();
        retainUntil.Bind(TextBlock.TextProperty, new Binding("SelectedRecord.RetainUntil"));
        retention.Children.Add(retainUntil);
        inspectorPanel.Children.Add(retention);

        var loadingDetail = new ProgressBar { IsIndeterminate = true };
        loadingDetail.Bind(IsVisibleProperty, new Binding("IsDetailLoading"));
        inspectorPanel.Children.Add(loadingDetail);

        var detail = new StackPanel { Spacing = 8 };
        detail.Bind(IsVisibleProperty, new Binding("HasDetail"));
        var detailGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var version = new StackPanel();
        version.Children.Add(CreateCaption("Version"));
        var versionText = new TextBlock();
        versionText.Bind(TextBlock.TextProperty, new Binding("Detail.Version"));
        version.Children.Add(versionText);
        detailGrid.Children.Add(version);
        var role = new StackPanel();
        Grid.SetColumn(role, 1);
        role.Children.Add(CreateCaption("My role"));
        var roleText = new TextBlock();
        roleText.Bind(TextBlock.TextProperty, new Binding("Detail.MyRole"));
        role.Children.Add(roleText);
        detailGrid.Children.Add(role);
        detail.Children.Add(detailGrid);
        detail.Children.Add(CreateCaption("In the Vault"));
        var objects = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RecordObjectDto>((_, _) => BuildDownloadButton()),
        };
        objects.Bind(ItemsControl.ItemsSourceProperty, new Binding("Detail.Objects"));
        detail.Children.Add(objects);
        inspectorPanel.Children.Add(detail);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var openMessage = new Button { Content = "Open message" };
        openMessage.Classes.Add("accent");
        openMessage.Bind(Button.CommandProperty, new Binding("OpenMessageCommand"));
        openMessage.Bind(Button.CommandParameterProperty, new Binding("SelectedRecord"));
        actions.Children.Add(openMessage);
        var openInVault = new Button { Content = "Open in Vault" };
        openInVault.Bind(Button.CommandProperty, new Binding("OpenInVaultCommand"));
        openInVault.Bind(Button.CommandParameterProperty, new Binding("SelectedRecord"));
        actions.Children.Add(openInVault);
        inspectorPanel.Children.Add(actions);

        var unfile = new Button { Content = "Unfile…", Foreground = DangerBrush };
        unfile.Classes.Add("plain");
        unfile.Bind(Button.CommandProperty, new Binding("UnfileCommand"));
        unfile.Bind(Button.CommandParameterProperty, new Binding("SelectedRecord"));
        inspectorPanel.Children.Add(unfile);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binds to the resource observable rather than reading the value once, so the property follows
    /// later resource changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));

    private static Button CreateHeaderButton(string text, string sortKey, int column)
    {
        // Tag carries the sort key, e.g. "filedAt" for "Filed at"; "Filed to" and "Att" come from
        // CreateHeaderText and get no key.
        var button = new Button { Content = text, Tag = sortKey };
        Grid.SetColumn(button, column);
        button.Classes.Add("head");
        return button;
    }

    private static TextBlock CreateHeaderText(string text, int column, Thickness margin)
    {
        // Matches the font size, weight and colour of the "head" buttons, so sortable and
        // unsortable headers look the same.
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
        };
        Grid.SetColumn(block, column);
        return block;
    }

    private static TextBlock CreateCaption(string text)
        => new() { Text = text, FontSize = 11, Foreground = MutedBrush };
}
