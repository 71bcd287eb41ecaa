/*
 * Edits the personal signature of one mail account at a time. The account list is copied once from
 * the account manager. Choosing an account starts a background load of its signature into
 * HtmlContent. Saving writes that text back as the account's default signature and then raises
 * RequestClose. Loads and saves both toggle IsLoading.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels
{
    public class SignatureEditorViewModel : INotifyPropertyChanged
    {
        private readonly SignatureService _signatureService;

        public ObservableCollection<EmailAccount> Accounts { get; private set; }

        private EmailAccount? _selectedAccount;
        public EmailAccount? SelectedAccount
        {
            get => _selectedAccount;
            set
            {
                if (_selectedAccount != value)
                {
                    _selectedAccount = value;
                    OnPropertyChanged(nameof(SelectedAccount));
                    // Not awaited, so quick selection changes can leave several loads running at
                    // once; _loadVersion decides which result is kept.
                    LoadSignatureForSelected().SafeFireAndForget(null, nameof(LoadSignatureForSelected));
                }
            }
        }

        private string _htmlContent = string.Empty;
        public string HtmlContent
        {
            get => _htmlContent;
            set { _htmlContent = value; OnPropertyChanged(nameof(HtmlContent)); }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        // Fires after a successful save or cancel.
        public event Action? RequestClose;

        public SignatureEditorViewModel(AccountManagerService accountManager, SignatureService signatureService)
        {
            _signatureService = signatureService;
            Accounts = new ObservableCollection<EmailAccount>(accountManager.Accounts);
            // Assigning through the property rather than the field starts the first load during
            // construction; with no accounts nothing is selected and HtmlContent stays empty.
            if (Accounts.Any()) SelectedAccount = Accounts.First();

            SaveCommand = new RelayCommand(() => SaveAsync().SafeFireAndForget(null, nameof(SaveAsync)));
            CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
        }

        /// <summary>
        /// Each load increments this, and a load writes HtmlContent and clears IsLoading only if no
        /// newer load has started since. Example: select A (version 1), then B (version 2); if A's
        /// fetch finishes last, 1 != 2 and its result is dropped.
        /// </summary>
        private int _loadVersion;

        private async Task LoadSignatureForSelected()
        {
            if (SelectedAccount == null) return;
            var version = ++_loadVersion;
            IsLoading = true;
            try
            {
                var html = await _signatureService.GetPersonalSignatureAsync(SelectedAccount.EmailAddress);
                if (version == _loadVersion) HtmlContent = html;
            }
            finally { if (version == _loadVersion) IsLoading = false; }
        }

        private async Task SaveAsync()
        {
            if (SelectedAccount == null) return;
            IsLoading = true;
            try
            {
                // Always stored as the single default signature named "Default"; a null
                // HtmlContent is saved as an empty string.
                var sig = new UserSignature
                {
                    AccountEmail = SelectedAccount.EmailAddress,
                    HtmlContent = HtmlContent ?? "",
                    SignatureName = "Default",
                    IsDefault = true
                };
                await _signatureService.SaveSignatureAsync(sig);
                // Raised only after the save completes; if saving throws, the finally still clears
                // IsLoading and the editor stays open.
                RequestClose?.Invoke();
            }
            finally { IsLoading = false; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
