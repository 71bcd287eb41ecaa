/*
 * Provides factory methods that each return a new content view for the main window. Five of them
 * construct a ready-made view, and BuildAccountEntry assembles an account row in code. That row
 * gets its values from bindings to its inherited DataContext: a name, an email, an icon and a tag.
 * A click navigates through the window's view model, which receives the entry itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SyvaNix.ViewModels;
using Material.Icons.Avalonia;
namespace AlveNix.Desktop.Views;
public partial class MainWindow : Window
{
    private partial class ContentViewBuilders
    {
        /// <summary>
        /// Each call creates a new view, so callers never share an instance between uses.
        /// </summary>
        public static object BuildMailWorkspaceView(IServiceProvider serviceProvider)
        {
            return new MailWorkspaceView();
        }

        public static object BuildCalendarView(IServiceProvider serviceProvider)
        {
            return new CalendarView();
        }

        public static object BuildContactsView(IServiceProvider serviceProvider)
        {
            return new ContactsView();
        }

        public static object BuildSettingsView(IServiceProvider serviceProvider)
        {
            return new SettingsView();
        }

        public static object BuildVaultGridView(IServiceProvider serviceProvider)
        {
            return new VaultGridView();
        }

        /// <summary>
        /// All bindings here resolve against the DataContext the returned panel inherits. That item
        /// must expose DisplayName, HasTag, IsVisible, Icon, Email and Color, or the bound parts
        /// stay empty.
        /// </summary>
        public static object BuildAccountEntry(IServiceProvider serviceProvider)
        {
            var panel = new Panel();

            // A Panel stacks its children in the same space, so the header and button overlap.
            // Turning off hit testing keeps the header from taking clicks meant for the button.
            var header = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brand.Muted,
                Margin = new Thickness(12, 10, 12, 2),
                IsHitTestVisible = false
            };
            header.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            // The header appears only when HasTag is true, and then shows the same DisplayName as
            // the row below.
            header.Bind(Visual.IsVisibleProperty, new Binding("HasTag"));
            panel.Children.Add(header);

            var button = new Button
            {
                Padding = new Thickness(12, 10, 12, 10)
            };
            button.Classes.Add("menu");
            panel.Children.Add(button);
            button.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            // The command comes from the enclosing Window's DataContext rather than the entry. It
            // therefore resolves only once the panel sits inside a Window.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(MainViewModel.NavigateCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // An empty Binding passes the entry's own DataContext as the parameter, so
            // NavigateCommand receives the clicked entry.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // Icon and badge take their natural widths and the text column gets the rest. That
            // bounded width lets the name and email trim with an ellipsis.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            var iconBorder = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = new ImmutableSolidColorBrush(4294046708),
                Margin = new Thickness(0, 0, 16, 0)
            };
            grid.Children.Add(iconBorder);

            var icon = new MaterialIcon
            {
                Width = 20,
                Height = 20,
                Foreground = Brand.Muted
            };
            iconBorder.Child = icon;
            // The converter maps the entry's Icon value to the kind the MaterialIcon displays.
            icon.Bind(MaterialIcon.KindProperty, new Binding("Icon")
            {
                Converter = Conv.IconKind
            });

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textStack.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

            var emailText = new TextBlock
            {
                FontSize = 12,
                Foreground = Brand.Muted,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textStack.Children.Add(emailText);
            emailText.Bind(TextBlock.TextProperty, new Binding("Email"));

            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(4294046708),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            grid.Children.Add(badge);
            Grid.SetColumn(badge, 2);

            var badgeText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Foreground = Brand.Muted
            };
            badge.Child = badgeText;
            // The badge shows the entry's Color value as text.
            badgeText.Bind(TextBlock.TextProperty, new Binding("Color"));

            return panel;
        }
    }
}
