using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels
{
    /// <summary>
    /// Directory-backed contact search with a local-mail quick list.
    ///
    /// Lifecycle:
    ///   1. <see cref="LoadCommand"/> fires when the page becomes active. We
    ///      seed from the synced local mail contacts so the page never opens
    ///      empty, then ask the directory for more.
    ///   2. <see cref="SearchText"/> changes drive a server-side search behind
    ///      a 300 ms debounce. Dedupe is by email address: local mail contacts
    ///      are listed first and the directory adds people not already shown.
    ///   3. Network failures fall back to whatever's local — the page should
    ///      never look broken when the user is offline.
    /// </summary>
    public class ContactsViewModel : INotifyPropertyChanged
    {
        private const int InitialTake = 200;
        private const int SearchTake = 50;
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(300);
        private const int DirectoryMinChars = 2;

        private readonly SettingsViewModel _settingsVM;
        private readonly IDataStore _dataStore;
        private readonly DirectoryApiService _directoryApi;
        private readonly ILoggerService _logger;

        private CancellationTokenSource? _searchCts;

        public string Title { get; } = "Contacts";

        public ObservableCollection<ContactListItem> Contacts { get; } = new();

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                // Null is stored as an empty string, so the query is never null.
                _searchText = value ?? string.Empty;
                OnPropertyChanged(nameof(SearchText));
                // Every change starts a new run, which cancels the one before it. The debounce
                // means only the last keystroke in a 300 ms burst reaches the store.
                TaskExtensions.SafeFireAndForget(RunSearchAsync(_searchText, Debounce), _logger, nameof(RunSearchAsync));
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        private string? _statusMessage;
        public string? StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
                OnPropertyChanged(nameof(HasStatus));
            }
        }

        public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

        private bool _hasLoaded;
        /// <summary>
        /// Stays false until the first load finishes, so the empty state does not flash before
        /// anything has been fetched.
        /// </summary>
        public bool IsEmpty => _hasLoaded && Contacts.Count == 0;

        public ICommand LoadCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand EmailContactCommand { get; }

        /// <summary>
        /// Fires when the user picks "Email" on a contact.
        /// </summary>
        public event Action<Contact>? RequestCompose;

        public ContactsViewModel(
            SettingsViewModel settingsVM,
            IDataStore dataStore,
            DirectoryApiService directoryApi,
            ILoggerService logger)
        {
            _settingsVM = settingsVM;
            _dataStore = dataStore;
            _directoryApi = directoryApi;
            _logger = logger;

            LoadCommand = new RelayCommand(() => TaskExtensions.SafeFireAndForget(RunSearchAsync(SearchText, TimeSpan.Zero), _logger, nameof(LoadCommand)));
            SearchCommand = new RelayCommand(() => TaskExtensions.SafeFireAndForget(RunSearchAsync(SearchText, TimeSpan.Zero), _logger, nameof(SearchCommand)));
            EmailContactCommand = new RelayCommand<ContactListItem>(item =>
            {
                var c = item?.Contact;
                if (c is not null && !string.IsNullOrWhiteSpace(c.EmailAddress))
                    RequestCompose?.Invoke(c);
            });

            // IsEmpty depends on Count, so every Clear and Add raises it again.
            Contacts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
        }

        private async Task RunSearchAsync(string rawQuery, TimeSpan delay)
        {
            // Cancel the in-flight search before we await anything — otherwise
            // two debounced searches can both pass the cancellation check and
            // we'd briefly hit the directory twice on every keystroke.
            _searchCts?.Cancel();
            var cts = new CancellationTokenSource();
            // Keep this run's source and token in locals. A newer run replaces _searchCts, and the
            // checks below must still test this run's token, not the newest one.
            _searchCts = cts;
            var ct = cts.Token;

            try
            {
                // Commands pass a zero delay and skip the debounce. A delay cancelled by a newer
                // keystroke throws, and the outer catch absorbs it.
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, ct);

                var query = rawQuery?.Trim() ?? string.Empty;
                // Only the first account is used. With no accounts this is null and still goes to
                // the directory calls.
                var accountId = _settingsVM.Accounts.FirstOrDefault()?.Id;

                // Local fallback first — fast, paints immediately, and makes
                // the page useful even if the directory is unreachable. Pass
                // the trimmed query (not raw rawQuery) so a whitespace‑only
                // query doesn't accidentally filter against " " with spaces.
                var local = await _dataStore.GetContactsAsync(
                    string.IsNullOrEmpty(query) ? null : query,
                    take: string.IsNullOrEmpty(query) ? InitialTake : SearchTake);

                // Each await can be overtaken by a newer query. Stop before touching Contacts so a
                // stale result never overwrites a newer one.
                if (ct.IsCancellationRequested) return;

                // Render local contacts up front so the page is never empty
                // even if the directory call hangs. Capture the timestamp
                // once so every row in this batch shows the same age.
                var now = DateTime.UtcNow;
                Replace(local.Select(c => new ContactListItem(
                    c, ContactSource.Mail, nowUtc: now)));
                _hasLoaded = true;
                OnPropertyChanged(nameof(IsEmpty));
                StatusMessage = null;
                IsLoading = false;

                // Below the directory's 2-character minimum, stop with what
                // we have locally. No "Searching…" flash, no notice — this
                // is the normal resting state while the user is typing.
                if (query.Length < DirectoryMinChars)
                    return;

                // An unreachable directory shows local rows only, with no notice.
                if (!_directoryApi.IsAvailable(accountId))
                    return;

                // Covers only the directory call. Local results are already on screen.
                IsLoading = true;
                List<Contact> directory;
                try
                {
                    directory = await _directoryApi.SearchAsync(query, take: 25, accountId: accountId);
                }
                catch (Exception ex)
                {
                    _logger.LogError("[Contacts] Directory search failed: " + ex.Message);
                    directory = new List<Contact>();
                    if (!ct.IsCancellationRequested)
                        StatusMessage = "Directory unavailable — showing contacts from your mail.";
                }
                finally
                {
                    // A cancelled run leaves IsLoading and StatusMessage alone, because the run
                    // that replaced it now owns them.
                    if (!ct.IsCancellationRequested)
                        IsLoading = false;
                }

                if (ct.IsCancellationRequested) return;

                var seen = new HashSet<string>(
                    Contacts.Select(i => i.EmailAddress),
                    StringComparer.OrdinalIgnoreCase);

                // Local rows stay; directory entries are appended in name
                // order, skipping any address already listed (compared
                // case-insensitively).
                foreach (var c in directory.Where(c => !string.IsNullOrWhiteSpace(c.EmailAddress))
                                           .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // Add returns false for an address already seen. This also drops repeats
                    // inside the directory result itself.
                    if (!seen.Add(c.EmailAddress)) continue;
                    Contacts.Add(new ContactListItem(
                        c, ContactSource.Directory, nowUtc: now));
                }

                // Only when both sources are empty. This can replace the "Directory unavailable"
                // notice when local mail also has nothing.
                if (Contacts.Count == 0)
                    StatusMessage = "No contacts found.";
            }
            catch (OperationCanceledException)
            {
                // Superseded by a new query — that's expected, not a problem.
            }
            catch (Exception ex)
            {
                _logger.LogError("[Contacts] Load failed: " + ex.Message);
                if (!ct.IsCancellationRequested)
                {
                    // Reached when the local store or list update fails. The directory's own
                    // failures are caught above.
                    IsLoading = false;
                    StatusMessage = "Couldn't load contacts. Try again.";
                }
            }
        }

        private void Replace(System.Collections.Generic.IEnumerable<ContactListItem> items)
        {
            Contacts.Clear();
            foreach (var i in items)
                Contacts.Add(i);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
