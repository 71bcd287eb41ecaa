/*
 * Code-behind for the settings screen. It links the account list and password box to a
 * SettingsViewModel and starts that model's loads when the view is shown. Its button handlers each
 * get services from DesktopServices.Services, build a view model and open a window. That window is
 * modal when a Window owner is found and modeless otherwise. Account-specific handlers read the
 * EmailAccount from the clicked Button's Tag and do nothing when the sender is not such a button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Rules;
using AlveNix.Core.Security.SMime;
using AlveNix.Core.Services;
using AlveNix.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNix.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
            // Each account in the list is shown as the card BuildAccountCard makes.
            this.FindControl<ItemsControl>("AccountList")!.ItemTemplate =
                new FuncDataTemplate<EmailAccount>((_, _) => BuildAccountCard());
            var password = this.FindControl<TextBox>("PasswordBox");
            // Every edit is pushed into the view model, with null text turned into an empty
            // string. Edits made while DataContext is not a SettingsViewModel are dropped.
            password.TextChanged += (_, _) =>
            {
                if (DataContext is SettingsViewModel vm)
                    vm.Password = password.Text ?? string.Empty;
            };

            // This runs on every attach to the visual tree, not only the first. Both loads are
            // started without being awaited, so they run together and the handler returns at once.
            AttachedToVisualTree += (_, _) =>
            {
                if (DataContext is not SettingsViewModel vm) return;
                _ = vm.TryAutoFillConnectivityAsync();
                _ = vm.LoadSubscriptionAsync();
            };
        }

        private async void OutOfOffice_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: EmailAccount account }) return;

            var service = DesktopServices.Services.GetRequiredService<OutOfOfficeService>();
            var button = sender as Button;
            // The button stays disabled through the refresh and, in the modal case, until the
            // dialog closes. The finally block re-enables it after an error, after the early
            // return and on success.
            button!.IsEnabled = false;

            try
            {
                // RefreshAsync yields a message on failure and null on success. A message is shown
                // as an error, and no window is opened.
                var error = await service.RefreshAsync();
                if (error is not null)
                {
                    DesktopServices.Services.GetRequiredService<AlveNix.Core.Interfaces.IDialogService>()
                        .ShowError("Out of office", error);
                    return;
                }

                // The view model gets the service, the account and the state that service.For
                // returns for this account's address.
                var window = new OutOfOfficeWindow(new OutOfOfficeViewModel(service, account, service.For(account.EmailAddress)));
                var owner = TopLevel.GetTopLevel(this) as Window;

                if (owner is not null)
                    await window.ShowDialog(owner);
                else
                    window.Show();
            }
            finally
            {
                button!.IsEnabled = true;
            }
        }

        private async void Rules_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: EmailAccount account }) return;

            var sp = DesktopServices.Services;
            // ServerRulesService is optional. When it is registered it is refreshed first; when it
            // is not, null is passed to the view model.
            var server = sp.GetService<ServerRulesService>();
            if (server is not null) await server.RefreshAsync();

            var vm = new MailRulesViewModel(
                sp.GetRequiredService<MailRuleStore>(),
                sp.GetRequiredService<AlveNix.Core.Interfaces.IDataStore>(),
                account,
                server);
            // Folders are loaded before the window is built, so the window opens with them already
            // present.
            await vm.LoadFoldersAsync();

            var window = new MailRulesWindow(vm);
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner is not null)
                await window.ShowDialog(owner);
            else
                window.Show();
        }

        private async void BlockedSenders_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: EmailAccount account }) return;

            var services = DesktopServices.Services;
            var store = services.GetService<BlockedSendersService>();
            // Without a registered BlockedSendersService the click does nothing.
            // ServerRulesService, by contrast, may be null and is passed on.
            if (store is null) return;

            var server = services.GetService<ServerRulesService>();
            var vm = new BlockedSendersViewModel(store, account, server);
            var window = new BlockedSendersWindow(vm);
            var owner = TopLevel.GetTopLevel(this) as Window;

            if (owner is not null) await window.ShowDialog(owner);
            else window.Show();
        }

        private async void ExportMailbox_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: EmailAccount account }) return;

            // An unregistered MailboxExportRunner makes this click a no-op.
            var runner = DesktopServices.Services.GetService<MailboxExportRunner>();
            if (runner is not null)
                await runner.RunAsync(account);
        }

        private void HelpFeedback_Click(object? sender, RoutedEventArgs e)
        {
            // The sender's Tag is passed only if it is a string. Otherwise, or when the sender is
            // not a Control, null is passed.
            SupportWindows.Open((sender as Control)?.Tag as string);
        }

        private async void SecureMail_Click(object? sender, RoutedEventArgs e)
        {
            var files = DesktopServices.Services.GetRequiredService<AlveNix.Core.Interfaces.IFileService>();
            // This handler does not use the button's Tag, and it creates a new SMimeService, built
            // with a null argument, on every click.
            var service = new SMimeService(null);
            var vm = new SecureMailViewModel(service, files);
            var window = new SecureMailWindow(vm);
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner is not null)
                await window.ShowDialog(owner);
            else
                window.Show();
        }

        private void SetUpOnPhone_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: EmailAccount account }) return;
            var vm = DesktopServices.Services.GetRequiredService<AccountTransferViewModel>();
            var window = new QrTransferWindow(vm, account);
            var owner = TopLevel.GetTopLevel(this) as Window;
            // ShowDialog is not awaited here, so the handler returns while the dialog is still
            // open.
            if (owner is not null) window.ShowDialog(owner);
            else window.Show();
        }
    }
}
