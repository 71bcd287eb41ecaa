using AlveNix.Core.Interfaces;
using SyvaNix.Views;
using AlveNix.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using AlveNix.Core.ViewModels;
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SyvaNix.Services
{
    /// <summary>
    /// Each dialog is shown through a synchronous Dispatcher.Invoke, so a background caller blocks
    /// until the user closes it. The Task-returning methods are already completed when they return.
    /// </summary>
    public class WpfDialogService : IDialogService
    {
        public void ShowMessage(string title, string message)
        {
            // 1. Force the code to the MAIN UI THREAD!
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new SyvaNix.Views.RichDialogWindow(title, message, SyvaNix.Views.DialogType.Info);
                dlg.ShowDialog();
            });
        }

        public void ShowError(string title, string error)
        {
            // 1. Force the code to the MAIN UI THREAD!
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new SyvaNix.Views.RichDialogWindow(title, error, SyvaNix.Views.DialogType.Error);
                dlg.ShowDialog();
            });
        }

        public bool AskQuestion(string title, string question)
        {
            // Force the code to the MAIN UI THREAD and wait for the answer:
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new SyvaNix.Views.RichDialogWindow(title, question, SyvaNix.Views.DialogType.Question);
                // ShowDialog returns bool?, and only an explicit true counts as yes. Closing the
                // window counts as no.
                return dlg.ShowDialog() == true;
            });
        }

        public Task<string> GetInputAsync(string title, string prompt, string defaultValue = "")
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new SyvaNix.Views.RichDialogWindow(title, prompt, SyvaNix.Views.DialogType.Input, defaultValue);
                if (dlg.ShowDialog() == true)
                {
                    return Task.FromResult(dlg.ResponseText);
                }
                // Cancel yields an empty string, which cannot be told apart from confirming an
                // empty entry.
                return Task.FromResult(string.Empty);
            });
        }

        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new SyvaNix.Views.DateTimeDialog(title, defaultTime);
                if (dlg.ShowDialog() == true)
                {
                    return Task.FromResult<DateTime?>(dlg.SelectedDateTime);
                }
                // Cancel yields null.
                return Task.FromResult<DateTime?>(null);
            });
        }

        public Task<bool> AskQuestionAsync(string title, string message)
        {
            // 1. Force the code to the MAIN UI THREAD!
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new SyvaNix.Views.RichDialogWindow(title, message, SyvaNix.Views.DialogType.Question);
                return Task.FromResult(dlg.ShowDialog() == true);
            });
        }

        /// <summary>
        /// No dispatcher hop here, so this must be called on the UI thread. The window is frameless
        /// and transparent, and WPF only allows AllowsTransparency with WindowStyle.None.
        /// </summary>
        public void ShowSignatureEditor()
        {
            // 1. Get our services from the DI container!
            var signatureService = AppServices.Services.GetRequiredService<AlveNix.Core.Services.SignatureService>();
            // Services come from the static AppServices container, not from this class's
            // constructor.
            var accountManager = AppServices.Services.GetRequiredService<AlveNix.Core.Services.AccountManagerService>();

            // 2. Create our generic ViewModel and pass it to the UserControl
            var viewModel = new AlveNix.Core.ViewModels.SignatureEditorViewModel(accountManager, signatureService);
            var signatureView = new SyvaNix.Views.SignatureEditorView
            {
                DataContext = viewModel
            };

            // 3. Create a new Window to host our Custom Frameless Shell
            var window = new Window
            {
                Title = "Edit Signature",
                Width = 600,
                Height = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,      // Frameless!
                AllowsTransparency = true,             // Support rounded corners!
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                Content = signatureView // Plug your custom UI in here!
            };

            // Subscribe to the ViewModel event so the ViewModel can close the window
            viewModel.RequestClose += () => window.Close();

            // 4. Shows the UI and blocks the user from touching the main window until they click Save or Cancel!
            window.ShowDialog();
        }

        /// <summary>
        /// Runs on the caller's thread with no dispatcher hop. It returns null on cancel, unlike
        /// GetInputAsync, which returns an empty string.
        /// </summary>
        public string ShowSaveFileDialog(string defaultFileName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultFileName,
                Title = "Save Attachment",
                Filter = "All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }
            return null; // User clicked Cancel!
        }
        public Task<List<string>> PickAttachmentFilesAsync()
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = true,
                    Title = "Select Attachments"
                };
                if (dlg.ShowDialog() == true)
                    return Task.FromResult(new List<string>(dlg.FileNames));
                // Cancel yields an empty list, never null.
                return Task.FromResult(new List<string>());
            });
        }
    }
}
