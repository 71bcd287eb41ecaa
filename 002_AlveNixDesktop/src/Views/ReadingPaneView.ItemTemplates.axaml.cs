namespace AlveNix.Desktop.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;

    partial class ReadingPaneView
    {
        private partial class ItemTemplates
        {
            /// <summary>
            /// Each item has its own DataContext, so commands are looked up on the nearest
            /// enclosing ItemsControl's DataContext. Every item shares that one command.
            /// </summary>
            private static Binding ParentCommand(string commandName) => new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            };

            public static Button BuildCategoryButton()
            {
                var button = new Button();
                button.Classes.Add("plain");
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Padding = new Thickness(10, 6, 10, 6);
                button.Bind(Button.CommandProperty, ParentCommand("SelectCommand"));
                // An empty path passes the item itself, so the command knows which category was
                // clicked.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                button.Content = panel;

                var dot = new Ellipse
                {
                    Width = 10,
                    Height = 10
                };
                // The converter receives the whole item and returns the dot's fill.
                dot.Bind(Shape.FillProperty, new Binding { Converter = Conv.CategoryBrush });
                dot.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(dot);

                var name = new TextBlock();
                name.Bind(TextBlock.TextProperty, new Binding());
                name.FontSize = 13;
                name.FontWeight = FontWeight.Medium;
                // A resource observable lets the brush follow resource changes, such as a theme
                // switch, without rebuilding the item.
                name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimaryBrush"));
                panel.Children.Add(name);

                return button;
            }

            public static WrapPanel BuildActionsPanel()
            {
                var panel = new WrapPanel();
                // These spacings are set at Template priority, so a local value set later still
                // takes precedence.
                panel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
                return panel;
            }

            public static Button BuildActionButton()
            {
                var button = new Button();
                button.Classes.Add("ai");
                // The item itself is the button's content.
                button.Bind(ContentControl.ContentProperty, new Binding());
                button.Bind(Button.CommandProperty, ParentCommand("ExecuteActionCommand"));
                button.Bind(Button.CommandParameterProperty, new Binding());
                return button;
            }

            public static WrapPanel BuildDraftsPanel()
            {
                var panel = new WrapPanel();
                panel.SetValue(WrapPanel.ItemSpacingProperty, 10d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 10d, BindingPriority.Template);
                return panel;
            }

            public static Border BuildDraftCard()
            {
                var card = new Border();
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundBrush"));
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("DividerBrush"));
                card.BorderThickness = new Thickness(1, 1, 1, 1);
                card.CornerRadius = new CornerRadius(6, 6, 6, 6);
                card.Padding = new Thickness(12, 12, 12, 12);
                // The fixed 220 px width makes the cards wrap into even columns in the drafts
                // WrapPanel.
                card.Width = 220;

                var panel = new StackPanel { Spacing = 6 };
                card.Child = panel;

                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.FontWeight = FontWeight.Bold;
                label.Foreground = new ImmutableSolidColorBrush(0xFF3182CE);
                label.FontSize = 12;
                panel.Children.Add(label);

                var detail = new TextBlock();
                detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
                detail.TextWrapping = TextWrapping.Wrap;
                detail.FontSize = 11;
                detail.Foreground = new ImmutableSolidColorBrush(0xFF4A5568);
                // Wrapped detail is capped at 80 px, and the ellipsis marks where the cap cuts it
                // off.
                detail.MaxHeight = 80;
                detail.TextTrimming = TextTrimming.CharacterEllipsis;
                panel.Children.Add(detail);

                var useButton = new Button
                {
                    Content = "Use Draft",
                    FontSize = 10
                };
                useButton.Bind(Button.CommandProperty, ParentCommand("UseDraftCommand"));
                // The draft item itself is passed, so the command knows which card's button was
                // pressed.
                useButton.Bind(Button.CommandParameterProperty, new Binding());
                panel.Children.Add(useButton);

                return card;
            }
        }
    }
}
