namespace AlveNix.Desktop.Views
{
    using AlveNix.Core.Records;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.LogicalTree;
    using Avalonia.Markup.Xaml;
    using System.Linq;

    public partial class VaultGridView : UserControl
    {
        /// <summary>
        /// Null until a VaultGridViewModel is set as DataContext, so the handlers skip commands
        /// until then.
        /// </summary>
        private VaultGridViewModel? Vm => DataContext as VaultGridViewModel;

        public VaultGridView()
        {
            AvaloniaXamlLoader.Load(this);

            // Wire search box Enter key
            this.FindControl<TextBox>("SearchBox")!.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && Vm?.SearchCommand.CanExecute(null) == true)
                    Vm.SearchCommand.Execute(null);
            };

            // Wire sortable header buttons
            var locationBtn = this.GetLogicalDescendants()
                .OfType<Button>()
                .Where(b => b.Classes.Contains("head"));

            // Headers are found once, right after loading, so only buttons with the "head" class
            // present then get a handler; header buttons added later are not wired.
            foreach (var header in locationBtn)
                header.Click += (_, _) =>
                {
                    // A header with no string Tag is ignored, so the tag alone chooses the sort
                    // key.
                    if (header.Tag is string tag)
                        Vm?.SortByCommand.Execute(tag);
                };
        }
    }
}
