/*
 * Builds the mail workspace's whole visual tree in code: a four-column grid holding the folder
 * pane, the message list column, the reading pane and the filing panel, with an account switcher
 * overlay on top. InitializeComponent drives the build, and each Build method returns one region
 * and, where needed, registers its named control in the shared name scope. Data reaches the
 * controls only through bindings on sub-models of the DataContext and through theme resources
 * looked up by key. Row highlighting, hover-only actions and narrow-mode lines come from the
 * styles in AddStyles, which match the "mail", "unread", "rowbg", "actions" and "narrow" classes
 * used on the controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using AlveNix.Core.Models;
using SyvaNix.ViewModels;

namespace AlveNix.Desktop.Views;

public partial class MailWorkspaceView : UserControl
{
    /// <summary>
    /// Named controls kept for the rest of the class; each is assigned during InitializeComponent,
    /// so the null! initialisers hold only until that call runs.
    /// </summary>
    private Grid Columns = null!;
    private TreeView FolderTree = null!;
    private Thumb FolderPaneEdge = null!;
    private ToggleButton AllToggle = null!;
    private ListBox MailList = null!;
    private ReadingPaneView ReadingPane = null!;

    /// <summary>
    /// Assembles the view, registers the named controls in one NameScope, then attaches and
    /// completes that scope. Avalonia's NameScope refuses registrations after Complete, so every
    /// Build call that registers a name must run before the last line. The column widths
    /// "232,*,0,0" give the folder pane 232 pixels and the mail column the rest, while the reading
    /// pane and filing panel columns start with zero width.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        LoadXaml();
        AddStyles();

        Columns = new Grid { Name = "Columns", ColumnDefinitions = new ColumnDefinitions("232,*,0,0") };
        nameScope.Register("Columns", Columns);

        Columns.Children.Add(BuildFolderPane(nameScope));
        Columns.Children.Add(BuildMailColumn(nameScope));

        ReadingPane = new ReadingPaneView { Name = "ReadingPane" };
        nameScope.Register("ReadingPane", ReadingPane);
        Grid.SetColumn(ReadingPane, 2);
        ReadingPane.Bind(DataContextProperty, new Binding("ReadingPaneVM"));
        Columns.Children.Add(ReadingPane);

        var filing = new FilingPanelView();
        Grid.SetColumn(filing, 3);
        filing.Bind(DataContextProperty, new Binding("FilingPanelVM"));
        Columns.Children.Add(filing);

        // The account switcher lies over the columns while it is open.
        Content = new Panel { Children = { Columns, BuildAccountSwitcherOverlay() } };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds styles to this view. Where two styles set the same property on the same control, the
    /// one added later wins. The row background styles depend on this: an unread row that is also
    /// selected matches the unread, hover and selected rules and gets EmailSelectedBackgroundBrush
    /// because that rule is added last.
    /// </summary>
    private void AddStyles()
    {
        // Flat icon buttons: no minimum size, no background or border, a hand cursor and a
        // foreground that follows the TextSecondaryBrush resource.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
            }
        });

        // Segment toggles for the All/Unread filter; unchecked they stay transparent with
        // secondary text.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 5, 11, 5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        // A checked segment paints its template's ContentPresenter with SurfaceBrush, so it looks
        // like a raised tab inside the filter border.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")) }
        });

        // The checked segment's text also switches to the primary brush.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":checked"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ThemePrimaryBrush")) }
        });

        // Mail list items drop their default padding, margin and minimum height and stretch their
        // content, so the row template fills the whole item width.
        Styles.Add(new Style(x => MailItem(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        // Clears the item template's own background in the normal, hover and selected states, so
        // the rowbg Border inside each row is the only thing that colours it.
        Styles.Add(new Style(x => Selectors.Or(
            MailItem(x).Template().OfType<ContentPresenter>(),
            MailItem(x).Class(":pointerover").Template().OfType<ContentPresenter>(),
            MailItem(x).Class(":selected").Template().OfType<ContentPresenter>()))
        {
            // Transparent, not unset, so a background from the item theme cannot show through.
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });

        // Base row colour for read mail; the rules below override it for unread, hovered and
        // selected rows.
        Styles.Add(new Style(x => x.OfType<Border>().Class("rowbg"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("EmailReadBackgroundBrush")) }
        });

        // Unread applies only when the rowbg Border is a direct child of a Grid with the "unread"
        // class.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("unread").Child().OfType<Border>().Class("rowbg"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("EmailUnreadBackgroundBrush")) }
        });

        // Hover colour, added after the unread rule so it replaces it.
        Styles.Add(new Style(x => MailItem(x).Class(":pointerover").Descendant().OfType<Border>().Class("rowbg"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("EmailHoverBackgroundBrush")) }
        });

        // Selected colour, added last, so it wins over both hover and unread.
        Styles.Add(new Style(x => MailItem(x).Class(":selected").Descendant().OfType<Border>().Class("rowbg"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("EmailSelectedBackgroundBrush")) }
        });

        // The narrow unread marker is hidden by default through a transparent background and still
        // takes its space, so rows stay aligned.
        Styles.Add(new Style(x => x.OfType<Border>().Class("unreadbar"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
        });

        // The marker shows in the primary colour for unread rows and for the selected row, whether
        // it is read or not.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Grid>().Class("unread").Child().OfType<Border>().Class("unreadbar"),
            MailItem(x).Class(":selected").Descendant().OfType<Border>().Class("unreadbar")))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ThemePrimaryBrush")) }
        });

        // Sender and subject text turn bold inside unread rows.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Grid>().Class("unread").Descendant().OfType<TextBlock>().Class("sender"),
            x.OfType<Grid>().Class("unread").Descendant().OfType<TextBlock>().Class("subject")))
        {
            Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.Bold) }
        });

        // Per-row action buttons are hidden until the pointer is over the row.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("actions"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });

        // On hover the actions appear, and the next rule hides the date, so the buttons take the
        // date's place.
        Styles.Add(new Style(x => MailItem(x).Class(":pointerover").Descendant().OfType<StackPanel>().Class("actions"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });

        // Hides the date while hovering.
        Styles.Add(new Style(x => MailItem(x).Class(":pointerover").Descendant().OfType<TextBlock>().Class("date"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });

        // Narrow and wide row layouts: the narrow line is hidden unless the list carries the
        // "narrow" class, and in that case the wide line is hidden.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("narrowline"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });

        // Shows the narrow line when the list has the "narrow" class.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("narrow").Descendant().OfType<StackPanel>().Class("narrowline"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });

        // Hides the wide line in the same case.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("narrow").Descendant().OfType<StackPanel>().Class("wideline"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });

        // Per-row action buttons are a fixed 28 by 28 with centred content and a fixed foreground
        // colour rather than a theme resource.
        Styles.Add(new Style(x => x.OfType<Button>().Class("rowact"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(Color.Parse("#718096"))),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Shared shape for small badge borders.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 2, 6, 2)),
            }
        });
    }

    /// <summary>
    /// Matches ListBoxItems whose logical parent is a ListBox with the "mail" class; MailList adds
    /// that class, so these rules never reach other list boxes.
    /// </summary>
    private static Selector MailItem(Selector? selector) =>
        selector.OfType<ListBox>().Class("mail").Child().OfType<ListBoxItem>();

    /// <summary>
    /// Folder pane: a Border with a one-pixel right edge as the divider. It stacks the collapsed
    /// rail and the expanded folder list in one Panel, and their visibility bindings to
    /// FolderPane.IsCollapsed and IsExpanded decide which one shows.
    /// </summary>
    private Border BuildFolderPane(INameScope nameScope)
    {
        // Only the right edge is drawn, which forms the line between the folder pane and the mail
        // column.
        var pane = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        // Background and divider follow theme resources, so they change when those resources
        // change.
        BindResource(pane, Border.BackgroundProperty, "SidebarBackgroundBrush");
        BindResource(pane, Border.BorderBrushProperty, "DividerBrush");

        // Both children occupy the same cell; the resize Thumb is added last so it is drawn above
        // them and still receives the pointer.
        var panel = new Panel();
        panel.Children.Add(BuildCollapsedRail());
        panel.Children.Add(BuildExpandedFolders(nameScope));

        // A 6-pixel strip on the right edge with a west-east resize cursor. Its look comes from
        // BuildFolderPaneEdge through the control template, and the Thumb is registered under its
        // name so it can be found by name.
        FolderPaneEdge = new Thumb
        {
            Name = "FolderPaneEdge",
            Width = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
            Background = Brushes.Transparent,
            Template = new FuncControlTemplate<Thumb>((_, _) => BuildFolderPaneEdge()),
        };
        nameScope.Register("FolderPaneEdge", FolderPaneEdge);
        // The tooltip text names the gestures; the Thumb itself only supplies the drag and pointer
        // events.
        ToolTip.SetTip(FolderPaneEdge, "Drag to resize · double-click to minimise");
        panel.Children.Add(FolderPaneEdge);

        pane.Child = panel;
        return pane;
    }

    /// <summary>
    /// Narrow rail shown while the folder pane is collapsed: one button expands the pane again and
    /// one starts a new message.
    /// </summary>
    private StackPanel BuildCollapsedRail()
    {
        var rail = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
            Spacing = 8,
        };
        // Visible only while FolderPane.IsCollapsed is true.
        rail.Bind(IsVisibleProperty, new Binding("FolderPane.IsCollapsed"));

        // Square 36-pixel button with no padding, so the 22-pixel chevron sits centred.
        var expand = new Button
        {
            Width = 36,
            Height = 36,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = CreateIcon(MaterialIconKind.ChevronDoubleRight, 22),
        };
        // Uses the same toggle command and tooltip as the collapse button in the expanded header,
        // so both directions run through one command.
        expand.Bind(Button.CommandProperty, new Binding("FolderPane.ToggleCommand"));
        expand.Bind(ToolTip.TipProperty, new Binding("FolderPane.ToggleTip"));
        rail.Children.Add(expand);

        // The compose icon follows the primary brush resource, not the button foreground.
        var composeIcon = CreateIcon(MaterialIconKind.Pencil, 20);
        BindResource(composeIcon, TemplatedControl.ForegroundProperty, "ThemePrimaryBrush");
        var compose = new Button
        {
            Width = 36,
            Height = 36,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = composeIcon,
        };
        // The rail button carries only a tooltip as its label.
        ToolTip.SetTip(compose, "New message");
        // Binds to the window's NewMessageCommand, not a command on the workspace; see
        // CreateComposeBinding.
        compose.Bind(Button.CommandProperty, CreateComposeBinding());
        rail.Children.Add(compose);

        return rail;
    }

    /// <summary>
    /// Expanded folder pane: a header row with the compose and collapse buttons over a tree of
    /// accounts and their folders, visible while FolderPane.IsExpanded is true.
    /// </summary>
    private Grid BuildExpandedFolders(INameScope nameScope)
    {
        // Row 0 is sized to the header and row 1 gives the rest to the tree.
        var folders = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        folders.Bind(IsVisibleProperty, new Binding("FolderPane.IsExpanded"));

        // The compose button stretches across the star column and the collapse button takes the
        // Auto column.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(14, 16, 8, 12),
        };

        var composeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        composeContent.Children.Add(CreateIcon(MaterialIconKind.Pencil, 20));
        composeContent.Children.Add(new TextBlock
        {
            Text = "New Message",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Full-width pill button; a 24 corner radius on a 48-pixel height gives fully rounded
        // ends.
        var compose = new Button
        {
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(24),
            Content = composeContent,
        };
        // The "accent" and "grad" classes are styled outside this file.
        compose.Classes.Add("accent");
        compose.Classes.Add("grad");
        compose.Bind(Button.CommandProperty, CreateComposeBinding());
        header.Children.Add(compose);

        // Collapse button that mirrors the rail's expand button.
        var collapseIcon = CreateIcon(MaterialIconKind.ChevronDoubleLeft, 20);
        BindResource(collapseIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
        var collapse = new Button
        {
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = collapseIcon,
        };
        Grid.SetColumn(collapse, 1);
        collapse.Bind(Button.CommandProperty, new Binding("FolderPane.ToggleCommand"));
        collapse.Bind(ToolTip.TipProperty, new Binding("FolderPane.ToggleTip"));
        header.Children.Add(collapse);

        folders.Children.Add(header);

        // Tree of accounts and folders, bound to FolderListVM.AccountNodes, with horizontal
        // scrolling turned off so long names are constrained to the pane width.
        FolderTree = new TreeView
        {
            Name = "FolderTree",
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 0, 8, 8),
        };
        nameScope.Register("FolderTree", FolderTree);
        Grid.SetRow(FolderTree, 1);
        FolderTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("FolderListVM.AccountNodes"));
        ScrollViewer.SetHorizontalScrollBarVisibility(FolderTree, ScrollBarVisibility.Disabled);
        // Every tree item is forced open.
        FolderTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, true) }
        });
        // The expander arrow is made invisible and ignores the pointer, so folders cannot be
        // collapsed. Using opacity rather than visibility keeps its space, so indentation is
        // unchanged.
        FolderTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Template().OfType<ToggleButton>())
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0d),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
            }
        });
        // Two tree templates pick the row by item type: AccountTreeItem nodes list their Folders,
        // and Folder nodes list their Children, which gives any depth of subfolders.
        FolderTree.DataTemplates.Add(new FuncTreeDataTemplate<AccountTreeItem>(
            (_, _) => BuildMailboxNode(), account => account.Folders));
        FolderTree.DataTemplates.Add(new FuncTreeDataTemplate<Folder>(
            (_, _) => BuildFolderItem(), folder => folder.Children));
        folders.Children.Add(FolderTree);

        return folders;
    }

    /// <summary>
    /// Middle column in five rows: the dashboard in row 0, the list header, the toolbar, the
    /// briefing and job-work cards, and the message list, which takes the remaining height.
    /// </summary>
    private Grid BuildMailColumn(INameScope nameScope)
    {
        // Only the last row is star-sized, so the list gets the space the four Auto rows leave.
        var column = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*") };
        Grid.SetColumn(column, 1);
        BindResource(column, Panel.BackgroundProperty, "SurfaceBrush");

        // The dashboard has no row set, so it sits in row 0.
        var dashboard = new MailDashboard();
        // ObjectConverters.IsNull makes the dashboard visible only while
        // ReadingPaneVM.DisplayedEmail is null, that is, while no message is being displayed.
        dashboard.Bind(IsVisibleProperty, new Binding("ReadingPaneVM.DisplayedEmail") { Converter = ObjectConverters.IsNull });
        column.Children.Add(dashboard);

        column.Children.Add(BuildListHeader());
        column.Children.Add(BuildToolbar(nameScope));

        // The cards stack vertically in row 3, and each one takes its own sub-model as its
        // DataContext.
        var cards = new StackPanel();
        Grid.SetRow(cards, 3);
        var briefing = new BriefingCardView();
        briefing.Bind(DataContextProperty, new Binding("BriefingVM"));
        cards.Children.Add(briefing);
        var jobWork = new JobWorkCardView();
        jobWork.Bind(DataContextProperty, new Binding("JobWorkVM"));
        cards.Children.Add(jobWork);
        column.Children.Add(cards);

        // Each EmailSummary item is drawn by BuildMessageRow through a typed data template.
        MailList = new ListBox
        {
            Name = "MailList",
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<EmailSummary>((_, _) => BuildMessageRow()),
        };
        nameScope.Register("MailList", MailList);
        Grid.SetRow(MailList, 4);
        // The "mail" class is what MailItem matches, so the row styles in AddStyles depend on this
        // line.
        MailList.Classes.Add("mail");
        // Items and selection both bind to the EmailListVM sub-model, with the default TwoWay mode
        // for SelectedItem, so clicking a row updates the model and setting the model's selection
        // highlights the row.
        MailList.Bind(ItemsControl.ItemsSourceProperty, new Binding("EmailListVM.Emails"));
        MailList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("EmailListVM.SelectedSummary"));
        ScrollViewer.SetHorizontalScrollBarVisibility(MailList, ScrollBarVisibility.Disabled);
        column.Children.Add(MailList);

        return column;
    }

    /// <summary>
    /// List header: the folder title and message count on the left, and the account switcher and
    /// paging controls on the right.
    /// </summary>
    private Grid BuildListHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(20, 12, 16, 4),
        };
        Grid.SetRow(header, 1);
        // The header and toolbar rebind their DataContext to the EmailListVM sub-model, so the
        // relative paths inside them, such as "PageLabel" and "SortCommand", resolve against that
        // model and not against the workspace.
        header.Bind(DataContextProperty, new Binding("EmailListVM"));

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Title, count and page label are relative paths on EmailListVM because of the DataContext
        // set above.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        titles.Children.Add(title);

        var count = new TextBlock { FontSize = 12 };
        // The count is formatted through StringFormat; for example a TotalCount of 42 shows as "42
        // messages".
        count.Bind(TextBlock.TextProperty, new Binding("TotalCount") { StringFormat = "{0} messages" });
        BindResource(count, TextBlock.ForegroundProperty, "TextMutedBrush");
        titles.Children.Add(count);
        header.Children.Add(titles);

        var paging = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        Grid.SetColumn(paging, 1);
        var switcher = new Button { Content = CreateIcon(MaterialIconKind.AccountSwitch, 20) };
        switcher.Classes.Add("icon");
        ToolTip.SetTip(switcher, "Switch account");
        // The switcher uses a Click handler rather than a command binding.
        switcher.Click += OnAccountSwitcherClick;
        paging.Children.Add(switcher);
        // "Newer" runs LoadPreviousPageCommand and "Older" runs LoadNextPageCommand, so paging
        // forward moves to older mail.
        paging.Children.Add(CreateIconButton("LoadPreviousPageCommand", "Newer", CreateIcon(MaterialIconKind.ChevronLeft, 20)));

        var pageLabel = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
        };
        pageLabel.Bind(TextBlock.TextProperty, new Binding("PageLabel"));
        BindResource(pageLabel, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        paging.Children.Add(pageLabel);

        paging.Children.Add(CreateIconButton("LoadNextPageCommand", "Older", CreateIcon(MaterialIconKind.ChevronRight, 20)));
        header.Children.Add(paging);

        return header;
    }

    /// <summary>
    /// Toolbar border with a divider below it. Its DataContext is also EmailListVM, and it stacks
    /// the list actions and the selection actions in one Panel.
    /// </summary>
    private Border BuildToolbar(INameScope nameScope)
    {
        var toolbar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 4, 12, 8),
        };
        Grid.SetRow(toolbar, 2);
        BindResource(toolbar, Border.BorderBrushProperty, "DividerBrush");
        toolbar.Bind(DataContextProperty, new Binding("EmailListVM"));

        // Both bars share one cell, and the HasSelection bindings on each show exactly one of
        // them.
        var panel = new Panel();
        panel.Children.Add(BuildListActions(nameScope));
        panel.Children.Add(BuildSelectionActions());
        toolbar.Child = panel;

        return toolbar;
    }

    /// <summary>
    /// Toolbar shown while nothing is selected: a select menu, refresh, the All/Unread filter and
    /// tools on the right.
    /// </summary>
    private Grid BuildListActions(INameScope nameScope)
    {
        // Column 3 is the star column that pushes the tools in column 4 to the right edge.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto") };
        // The "!" prefix negates HasSelection, so this bar hides as soon as anything is selected.
        actions.Bind(IsVisibleProperty, new Binding("!HasSelection"));

        var selectContent = new StackPanel { Orientation = Orientation.Horizontal };
        selectContent.Children.Add(CreateIcon(MaterialIconKind.CheckboxBlankOutline, 18));
        selectContent.Children.Add(CreateIcon(MaterialIconKind.MenuDown, 16));
        // Each select menu item passes its word as the parameter to SelectCommand; for example
        // "Unread" sends the string "Unread".
        var select = new Button
        {
            Content = selectContent,
            Flyout = new MenuFlyout
            {
                Items =
                {
                    CreateMenuItem("All", "SelectCommand", "All"),
                    CreateMenuItem("None", "SelectCommand", "None"),
                    CreateMenuItem("Read", "SelectCommand", "Read"),
                    CreateMenuItem("Unread", "SelectCommand", "Unread"),
                }
            },
        };
        select.Classes.Add("icon");
        ToolTip.SetTip(select, "Select");
        actions.Children.Add(select);

        var refresh = CreateIconButton("RefreshCommand", "Refresh", CreateIcon(MaterialIconKind.Refresh, 19));
        Grid.SetColumn(refresh, 1);
        actions.Children.Add(refresh);

        // Rounded pill that holds the two filter segments.
        var filter = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(3),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(filter, 2);
        BindResource(filter, Border.BackgroundProperty, "SearchBoxBackgroundBrush");

        var segments = new StackPanel { Orientation = Orientation.Horizontal };
        // All is checked when ShowUnreadOnly is false. The binding is OneWay because the negated
        // path is not written back to the model, and the toggle is registered by name so it can be
        // found by name.
        AllToggle = new ToggleButton { Name = "AllToggle", Content = "All" };
        AllToggle.Classes.Add("seg");
        AllToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("!ShowUnreadOnly") { Mode = BindingMode.OneWay });
        nameScope.Register("AllToggle", AllToggle);
        segments.Children.Add(AllToggle);

        // Unread uses IsChecked's default TwoWay mode, so clicking it writes ShowUnreadOnly; All
        // then reads the new value and unchecks itself.
        var unread = new ToggleButton { Content = "Unread" };
        unread.Classes.Add("seg");
        unread.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowUnreadOnly"));
        segments.Children.Add(unread);

        filter.Child = segments;
        actions.Children.Add(filter);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Grid.SetColumn(tools, 4);

        // The categorize icon is coloured with the primary brush to set it apart from the other
        // tools.
        var categorizeIcon = CreateIcon(MaterialIconKind.AutoFix, 19);
        BindResource(categorizeIcon, TemplatedControl.ForegroundProperty, "ThemePrimaryBrush");
        tools.Children.Add(CreateIconButton("CategorizeCommand", "Categorize with AI", categorizeIcon));

        tools.Children.Add(CreateIconButton(
            "RecheckImportanceCommand",
            "Re-check the high-importance flag with the latest AI model",
            CreateIcon(MaterialIconKind.AlertCircleCheckOutline, 19)));

        // Sort menu: each item sends its sort key string as the parameter to SortCommand; for
        // example "Oldest first" sends "DateAsc".
        var sort = new Button
        {
            Content = CreateIcon(MaterialIconKind.SortVariant, 19),
            Flyout = new MenuFlyout
            {
                Items =
                {
                    CreateMenuItem("Newest first", "SortCommand", "DateDesc"),
                    CreateMenuItem("Oldest first", "SortCommand", "DateAsc"),
                    new Separator(),
                    CreateMenuItem("Sender (A–Z)", "SortCommand", "SenderAsc"),
                    CreateMenuItem("Sender (Z–A)", "SortCommand", "SenderDesc"),
                    new Separator(),
                    CreateMenuItem("Subject (A–Z)", "SortCommand", "SubjectAsc"),
                    CreateMenuItem("Subject (Z–A)", "SortCommand", "SubjectDesc"),
                }
            },
        };
        sort.Classes.Add("icon");
        // The tooltip passes SortOrder through Conv.SortLabel and then applies the "Sort: {0}"
        // format to the result.
        sort.Bind(ToolTip.TipProperty, new Binding("SortOrder") { Converter = Conv.SortLabel, StringFormat = "Sort: {0}" });
        tools.Children.Add(sort);

        actions.Children.Add(tools);

        return actions;
    }

    /// <summary>
    /// Toolbar shown while messages are selected: a label and bulk actions.
    /// </summary>
    private Grid BuildSelectionActions()
    {
        var selection = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // FallbackValue false keeps the bar hidden when the binding cannot resolve.
        selection.Bind(IsVisibleProperty, new Binding("HasSelection") { FallbackValue = false });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 0, 8, 0),
        };
        label.Bind(TextBlock.TextProperty, new Binding("SelectionLabel"));
        BindResource(label, TextBlock.ForegroundProperty, "ThemePrimaryBrush");
        selection.Children.Add(label);

        var bulk = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        Grid.SetColumn(bulk, 1);
        // The bulk buttons bind to commands on EmailListVM by path, through CreateIconButton.
        bulk.Children.Add(CreateIconButton("ArchiveSelectedCommand", "Archive selected", CreateIcon(MaterialIconKind.ArchiveOutline, 19)));
        bulk.Children.Add(CreateIconButton("DeleteSelectedCommand", "Delete selected", CreateIcon(MaterialIconKind.TrashCanOutline, 19)));
        bulk.Children.Add(CreateIconButton("MarkSelectedUnreadCommand", "Mark as unread", CreateIcon(MaterialIconKind.EmailOutline, 19)));
        bulk.Children.Add(CreateIconButton("MarkSelectedReadCommand", "Mark as read", CreateIcon(MaterialIconKind.EmailOpenOutline, 19)));

        // Clicking Move runs OpenMoveTargetsCommand and also opens the flyout with the target
        // list.
        var move = CreateIconButton("OpenMoveTargetsCommand", "Move to", CreateIcon(MaterialIconKind.FolderMoveOutline, 19));
        move.Flyout = new Flyout { Content = BuildMoveTargets() };
        bulk.Children.Add(move);

        selection.Children.Add(bulk);

        return selection;
    }

    /// <summary>
    /// Flyout content: a "Create new folder" button, a separator, then a scrolling list of
    /// MoveTargets, each drawn by BuildMoveTargetItem.
    /// </summary>
    private Grid BuildMoveTargets()
    {
        // Fixed 220 width with a 300 height cap; the list row is star-sized, so a long list
        // scrolls while the create button stays at the top.
        var targets = new Grid
        {
            Width = 220,
            MaxHeight = 300,
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
        };

        var createContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        createContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Plus });
        createContent.Children.Add(new TextBlock { Text = "Create new folder" });
        var create = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = createContent,
        };
        // The "plain" class is styled outside this file.
        create.Classes.Add("plain");
        create.Bind(Button.CommandProperty, new Binding("CreateFolderCommand"));
        targets.Children.Add(create);

        var separator = new Separator();
        Grid.SetRow(separator, 1);
        targets.Children.Add(separator);

        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MoveTargetFolder>((_, _) => BuildMoveTargetItem()),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("MoveTargets"));
        var scroller = new ScrollViewer { Content = list };
        Grid.SetRow(scroller, 2);
        targets.Children.Add(scroller);

        return targets;
    }

    /// <summary>
    /// The binding walks up to the nearest Window and reads NewMessageCommand from its DataContext,
    /// so both compose buttons use the window's command whatever DataContext the folder pane has.
    /// </summary>
    private static Binding CreateComposeBinding() =>
        new("DataContext.NewMessageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        };

    /// <summary>
    /// Square icon of the given size in both dimensions.
    /// </summary>
    private static MaterialIcon CreateIcon(MaterialIconKind kind, double size) =>
        new() { Kind = kind, Width = size, Height = size };

    /// <summary>
    /// Icon button with the "icon" style, a tooltip and a command bound by path against whatever
    /// DataContext is in effect where the button is placed.
    /// </summary>
    private static Button CreateIconButton(string commandPath, string tip, MaterialIcon icon)
    {
        var button = new Button { Content = icon };
        button.Classes.Add("icon");
        ToolTip.SetTip(button, tip);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Menu item whose command is bound by path and whose parameter is a fixed string, so one
    /// command serves several items.
    /// </summary>
    private static MenuItem CreateMenuItem(string header, string commandPath, string parameter)
    {
        var item = new MenuItem { Header = header, CommandParameter = parameter };
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    /// <summary>
    /// Binds the property to a resource lookup starting at this control rather than setting the
    /// value once, so the value follows the resource when it changes, for example on a theme
    /// switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
