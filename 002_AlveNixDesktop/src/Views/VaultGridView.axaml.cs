namespace AlveNix.Desktop.Views
{
    using AlveNix.Core.Records;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.LogicalTree;
    using System.Linq;

    public partial class VaultGridView : UserControl
    {
        /// <summary>
        /// Null until a VaultGridViewModel is set as DataContext, so the handlers skip commands
        /// until then.
        /// </summary>
        private VaultGridViewModel? Vm => DataContext as VaultGridViewModel;

        /// <summary>
        /// Wires the search box and the column headers. Runs from the constructor once
        /// InitializeComponent has built the view in code.
        /// </summary>
        private void WireInput()
        {
            // Wire search box Enter key
            this.FindControl<TextBox>("SearchBox")!.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && Vm?.SearchCommand.CanExecute(null) == true)
                    Vm.SearchCommand.Execute(null);
            };

            // The location picker's rows are built when the view model hears that the picker
            // opened; picking a place closes it again through the same property.
            var picker = (Flyout)LocationButton.Flyout!;
            picker.Opened += (_, _) => { if (Vm is { } vm) vm.IsLocationPickerOpen = true; };
            picker.Closed += (_, _) => { if (Vm is { IsLocationPickerOpen: true } vm) vm.IsLocationPickerOpen = false; };
            DataContextChanged += (_, _) =>
            {
                if (Vm is { } vm)
                    vm.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(VaultGridViewModel.IsLocationPickerOpen) && !vm.IsLocationPickerOpen)
                            Avalonia.Threading.Dispatcher.UIThread.Post(picker.Hide);
                    };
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
