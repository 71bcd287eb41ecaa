/*
 * MainViewModel is the desktop shell's top-level view model. Its constructor receives services and
 * child view models, hooks their events, and builds the commands and properties the main window
 * binds to. It switches the central content between mail, calendar, contacts, vault and settings,
 * and tracks the current account. It drives startup loading, account switching, folder selection
 * and a search that runs 300 ms after the last edit. Composers sit in an open or a minimized
 * collection, or are popped out into their own windows. Identity-session changes re-raise the
 * banner and status properties and re-evaluate the send commands' CanExecute. Call
 * LoadInitialDataAsync after construction; ShutdownAsync stops background sync, and Dispose
 * unhooks most subscriptions and disposes the search timer.
 */
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Records;
using AlveNix.Core.Services;
using AlveNix.Core.Updates;
using AlveNix.Core.ViewModels;
using AlveNix.Core;
using SyvaNix.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlveNix.Core.Helper;
using AlveNix.Desktop.Services;
using AlveNix.Desktop.Views;
using Timer = System.Timers.Timer;
using TaskExtensions = AlveNix.Core.TaskExtensions;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace SyvaNix.ViewModels
{
    /// <summary>
    /// Raises change notifications by hand through OnPropertyChanged. Dispose exists to detach this
    /// instance from long-lived services that would otherwise keep raising events into it.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Guards SubscribePowerEvents so that the wake callback is registered at most once for
        /// each instance.
        /// </summary>
        private bool _wakeHooked;
        private readonly ILoggerService _logger;
        private readonly IDataStore _dataStore;
        private readonly AccountManagerService _accountManager;
        private readonly BackgroundJobManager _jobManager;
        private readonly BackgroundSyncService _backgroundSyncService;
        private readonly EmailSyncService _emailSyncService;
        private readonly AiAssistantService _aiService;
        private readonly SearchService _searchService;
        private readonly IDialogService _dialogService;
        private readonly IDispatcherService _dispatcherService;
        private readonly ISmtpService _smtpService;
        private readonly AlveNixHelper _notificationHelper;
        private readonly IFileService _fileService;
        private readonly EmailOutboxService _outboxService;
        /// <summary>
        /// Created in the constructor as a one-shot 300 ms timer. Every SearchText assignment
        /// restarts it, and its Elapsed handler starts ExecuteSearch.
        /// </summary>
        private Timer _debounceTimer;
        private readonly MlEngineApiService _mlEngineApi;
        private readonly DirectoryApiService _directoryApi;
        private readonly UndoSendService _undoSendService;
        private readonly RecordsSession _recordsSession;
        private readonly FilingService _filingService;
        private readonly RecommendationEngine _recommendationEngine;
        private readonly ConversationGrouper _conversationGrouper;
        private readonly RecordsApiClient _recordsApiClient;
        private readonly ILinkService _linkService;
        private readonly IComposeLaunchService _composeLaunch;
        private readonly ChatMeetingLinkService _chatMeetingLink;
        private readonly CalendarApiService _calendarApi;
        private readonly ProfilePhotoManager _profilePhotoManager;
        private readonly IdentitySession _identitySession;
        /// <summary>
        /// The trailing constructor parameters default to null, so this field and the two below it
        /// can be null; each use goes through a null-conditional call.
        /// </summary>
        private readonly AccessRecheckService? _accessRecheck;
        /// <summary>
        /// Holds whichever child view model the main content area is currently showing;
        /// ExecuteNavigateView and the vault pop-out/dock methods replace it.
        /// </summary>
        private object _currentContentViewModel;
        private EmailAccount _currentAccount;
        private string? _profilePhotoPath;
        private readonly SharedMailboxService? _sharedMailboxes;
        private readonly AlveNix.Core.Rules.BlockSenderActions? _blockSender;
        /// <summary>
        /// Created lazily the first time an undo-send becomes pending, then reused;
        /// OnUndoPendingChanged starts and stops it.
        /// </summary>
        private Timer? _undoCountdownTimer;

        /// <summary>
        /// Builds a new brush on each read from PortalSubscriptionStatusColor, so it follows that
        /// property. The AccessChanged handler raises both properties together.
        /// </summary>
        public IBrush PortalSubscriptionStatusBrush =>
            new SolidColorBrush(global::Avalonia.Media.Color.Parse(PortalSubscriptionStatusColor), 1.0);

        /// <summary>
        /// Null when the app is not running under the classic desktop lifetime; every caller below
        /// treats null as "no window" and does nothing.
        /// </summary>
        private static global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime? Desktop =>
            global::Avalonia.Application.Current?.ApplicationLifetime as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

        public MailWorkspaceViewModel MailWorkspaceVM { get; private set; }
        public CalendarViewModel CalendarVM { get; private set; }
        public ContactsViewModel ContactsVM { get; private set; }
        public VaultGridViewModel VaultGridVM { get; private set; }
        /// <summary>
        /// Mirrors the records session visibility. The constructor re-raises it on the UI
        /// dispatcher whenever the session's Changed event fires.
        /// </summary>
        public bool ShowVaultIcon => _recordsSession.IsVisible;
        
        
        /// <summary>
        /// Subscribers take the vault grid out into a separate host; DockVaultBack returns it to
        /// the main content area.
        /// </summary>
        public event Action? VaultPopOutRequested;

        public void RequestVaultPopOut()
        {
            // If the vault grid is embedded right now, the main area falls back to Mail before the
            // event fires. Subscribers then take over a view model the main window is no longer
            // displaying.
            if (CurrentContentViewModel == VaultGridVM)
            {
                CurrentContentViewModel = MailWorkspaceVM;
                ActiveView = "Mail";
            }

            VaultPopOutRequested?.Invoke();
        }

        /// <summary>
        /// Reverses RequestVaultPopOut by making the vault grid the embedded content again. It sets
        /// ActiveView before the content itself.
        /// </summary>
        public void DockVaultBack()
        {
            ActiveView = "Vault";
            CurrentContentViewModel = VaultGridVM;
        }

        // Opens this specific record's own message. Prefers the copy already cached on
        // this device; only falls back to loading it from the Vault when this mailbox never held
        // the message.
        private async Task ShowVaultRecordInMailboxAsync(VaultRecordDto record)
        {
            // The record's SourceId is used as the message id for the local-store lookup; a null
            // result means this device has no cached copy.
            var email = await _dataStore.GetEmailByMessageIdAsync(record.SourceId);
            var fromVault = false;
            if (email == null)
            {
                string? notFound;
                // IsLoading covers only the network load. The finally clears it even if
                // VaultMessageLoader throws, but the exception itself still propagates out of this
                // method.
                IsLoading = true;
                // The loader returns a tuple; the third element is discarded, and notFound carries
                // an explanatory message when no email comes back.
                try { (email, notFound, _) = await VaultMessageLoader.LoadAsync(_recordsApiClient, record); }
                finally { IsLoading = false; }
                if (email == null)
                {
                    // The loader's own message is preferred; the fixed text is shown only when the
                    // loader returns no message.
                    _dialogService.ShowError("Couldn't open this message", notFound ?? "This record was filed from a different mailbox and couldn't be loaded from the Vault. Use Open in Vault to read it.");
                    return;
                }
                // Marks the message as loaded remotely, so the viewer knows it has no local row
                // behind it.
                fromVault = true;
            }

            OpenMessageViewer(email, record, fromVault);
        }

        /// <summary>
        /// Builds the viewer ViewModel and opens it in its own message viewer window.
        /// </summary>
        private void OpenMessageViewer(EmailMessage email, VaultRecordDto? record, bool isFromVault)
        {
            // Runs the whole construction on the UI dispatcher, because callers may arrive here
            // after an await on another thread. The meeting callback in the viewer needs
            // StartTimeUtc to have a value; the ! throws otherwise. A missing end time becomes
            // start plus one hour, and a blank meeting link leaves Description empty.
            _dispatcherService.Invoke(() =>
            {
                var vm = new MessageViewerViewModel(
                    email,
                    record, // Passed to VM
                    isFromVault, // Passed to VM
                    CurrentAccount,
                    _aiService,
                    _dataStore,
                    _dispatcherService,
                    _dialogService,
                    _mlEngineApi,
                    _accountManager,
                    _composeLaunch,
                    _recordsSession,
                    _recommendationEngine,
                    _filingService,
                    _conversationGrouper,
                    _identitySession,
                    _linkService,
                    _fileService,
                    _recordsApiClient,
                    _logger,
                    details =>
                    {
                        // Constructed directly, not via
                        // OpenEventEditorAction -- that lives on CalendarViewModel.
                        // Same EventComposeViewModel construction calendarVM's own
                        // handler uses, just seeded from the detected details rather
                        // than a target date.
                        var evt = new EventComposeViewModel(details.StartTimeUtc!.Value.ToLocalTime(), _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount, _chatMeetingLink)
                        {
                            Subject = details.Title,
                            StartTime = details.StartTimeUtc!.Value.ToLocalTime(),
                            EndTime = (details.EndTimeUtc ?? details.StartTimeUtc.Value.AddHours(1)).ToLocalTime(),
                            Location = details.Location ?? string.Empty,
                            Description = string.IsNullOrWhiteSpace(details.MeetingLink) ? string.Empty : $"Join: {details.MeetingLink}",
                        };

                        // Adds the brand-new event to the calendar immediately.
                        evt.OnSave = newEvent =>
                        {
                            // Saving adds the event to the calendar and clears EventEditorVM,
                            // which hides the overlay and brings the reading pane back through the
                            // derived visibility properties.
                            CalendarVM.AddEventToCalendar(newEvent);
                            EventEditorVM = null;
                        };
                        evt.OnCancel = () => EventEditorVM = null;

                        // The editor is shown as an overlay on this view model while the user is
                        // in a separate viewer window, so the main window is activated to bring
                        // that overlay into view.
                        EventEditorVM = evt;
                        ActivateMainWindow();
                    },
                    _sharedMailboxes,
                    _blockSender);

                // Replies and forwards started from the viewer open in separate compose windows,
                // not in the embedded OpenComposers stack.
                vm.RequestOpenComposer += ShowComposeWindow;
                ShowMessageViewerWindow(vm);
            });
        }

        public async Task OpenEmailInWindowAsync(string emailId)
        {
             // Looks up by local row id, unlike ShowVaultRecordInMailboxAsync, which looks up by
             // message id. A missing row returns silently, with no dialog.
             var email = await _dataStore.GetEmailByIdAsync(emailId);
             if (email == null) return;

             // A plain local message has no vault record and is not marked as coming from the
             // vault.
             OpenMessageViewer(email, null, false);
        }

        private void ActivateMainWindow()
        {
            // When there is no desktop lifetime or no main window, the null-conditional chain
            // makes this a no-op.
            global::Avalonia.Controls.Window? window = Desktop?.MainWindow;

            window?.Activate();
        }

        private void ShowComposeWindow(ComposeViewModel composer)
        {
            // The three Show methods hand window creation to HostWindows, so this view model never
            // constructs Avalonia windows itself.
            HostWindows.ShowCompose(composer);
        }

        private void ShowMessageViewerWindow(MessageViewerViewModel vm)
        {
            HostWindows.ShowMessageViewer(vm);
        }

        private void ShowSignatureEditor(SignatureEditorViewModel vm)
        {
            HostWindows.ShowSignatureEditor(vm);
        }

        /// <summary>
        /// Returns null when there is no main window, when the picker is dismissed, or when the
        /// chosen item has no local file-system path; DownloadAttachment then skips the download.
        /// </summary>
        private async Task<string?> PickAttachmentSavePathAsync(string fileName)
        {
            var window = Desktop?.MainWindow;
            if (window == null) return null;

            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Attachment",
                SuggestedFileName = fileName
            });
            return file?.TryGetLocalPath();
        }

        /// <summary>
        /// Changes only the main window's cursor: busy shows the wait cursor, and anything else
        /// restores the default.
        /// </summary>
        private void SetBusyCursor(bool busy)
        {
            var window = Desktop?.MainWindow;
            if (window != null)
                window.Cursor = busy ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
        }

        private bool IsAppFocused()
        {
            var desktop = Desktop;
            if (desktop == null) return false;
            // True if any app window is active, including pop-out composers and viewers. New-mail
            // popups are suppressed in that case.
            return desktop.Windows.Any(w => w.IsActive);
        }

        private void SubscribePowerEvents()
        {
            // The flag is set before registering, so a second call returns at once even if the
            // first registration is still in progress.
            if (_wakeHooked) return;
            _wakeHooked = true;
            MacNative.OnWake(OnSystemResumed);
        }

        private void UnsubscribePowerEvents()
        {
        }

        public FolderListViewModel FolderListVM { get; private set; }
        public ReadingPaneViewModel ReadingPaneVM { get; private set; }
        /// <summary>
        /// Forwards to the workspace's own panel and raises no change notification of its own.
        /// </summary>
        public FilingPanelViewModel FilingPanelVM => MailWorkspaceVM.FilingPanelVM;
        public EmailListViewModel EmailListVM { get; private set; }
        public SettingsViewModel SettingsVM { get; private set; }
        public EmailAccount CurrentAccount
        {
            get => _currentAccount;
            set
            {
                // CanCompose reads CurrentAccount, so every assignment re-evaluates
                // NewMessageCommand; the cast succeeds because the constructor builds that command
                // as RelayCommand<object>.
                _currentAccount = value;
                OnPropertyChanged(nameof(CurrentAccount));
                (NewMessageCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
            }
        }
        /// <summary>
        /// Exposes the same manager instance this view model uses, for bindings such as the account
        /// list.
        /// </summary>
        public AccountManagerService AccountManager => _accountManager;
        public VoiceAssistantViewModel VoiceVM { get; }

        public ICommand NavigateCommand { get; }
        public ICommand NewMessageCommand { get; }
        public ICommand MinimizeCommand { get; private set; }
        public ICommand RestoreCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        public ICommand DownloadAttachmentCommand { get; private set; }
        public ICommand ReplyCommand { get; set; }
        public ICommand ReplyAllCommand { get; private set; }
        public ICommand ForwardCommand { get; private set; }
        public ICommand ShareCommand { get; private set; }
        public ICommand SwitchAccountCommand { get; }
        public ICommand AddAccountCommand { get; }
        public ICommand ArchiveCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand MoveToInboxCommand { get; private set; }
        public ICommand OpenSignatureSettingsCommand { get; private set; }
        public ICommand AddProfilePhotoCommand { get; private set; }
        public ICommand RemoveProfilePhotoCommand { get; private set; }

        /// <summary>
        /// Raises a change on every assignment, even when the value is unchanged.
        /// </summary>
        public string? ProfilePhotoPath { get => _profilePhotoPath; set { _profilePhotoPath = value; OnPropertyChanged(nameof(ProfilePhotoPath)); } }

        /// <summary>
        /// Null unless the identity session is signed in; when signed in it shows the session
        /// email.
        /// </summary>
        public string? RegisteredPortalUserId =>
            _identitySession.IsSignedIn ? _identitySession.Email : null;

        /// <summary>
        /// The clauses are tested in order and the first match wins. For example, a registered user
        /// whose access level is Blocked sees "Subscription ended" even when SignInLost or
        /// IsReadOnly is also true.
        /// </summary>
        public string? PortalSubscriptionStatusText =>
            !_identitySession.IsSignedIn              ? null :
            !_identitySession.IsRegistered            ? "Not registered in Telnotor Portal" :
            _identitySession.AccessLevel == PortalAccessLevel.Blocked
                                                      ? "Registered · Subscription ended" :
            _identitySession.SignInLost               ? "Signed out · Read-only" :
            _identitySession.IsReadOnly               ? "Registered · Read-only (subscription expired)" :
            !_identitySession.IsPortalSeatActive      ? "Registered · Seat inactive" :
                                                        "Registered · Active";

        /// <summary>
        /// Three tiers: red when not signed in or not registered, amber when read-only or the seat
        /// is inactive, green otherwise. For example, a registered, signed-in, read-only user gets
        /// amber, while the text above may show a different clause.
        /// </summary>
        public string PortalSubscriptionStatusColor =>
            !_identitySession.IsSignedIn || !_identitySession.IsRegistered ? "#E04343" :
            _identitySession.IsReadOnly || !_identitySession.IsPortalSeatActive ? "#E09F1A" :
            "#2EA04A";

        // The persistent banner: "your mail is still here, read-only."
        // Bound in MainView.
        public bool ShowReadOnlyBanner => _identitySession.IsReadOnly;

        // The "SignInLost" case: when the sign-in itself is lost
        // the subscription-lapse-era read-only wording would misstate what's
        // actually happening. Pure concatenation of the existing endpoint-returned
        // dates -- no computed/invented dates. Bound in MainView.
        public string ReadOnlyBannerText
        {
            get
            {
                // An empty string when not read-only lets the banner text binding collapse to
                // nothing.
                if (!_identitySession.IsReadOnly) return string.Empty;

                // A lost sign-in is checked first, so its wording replaces the subscription-expiry
                // wording even when ReadOnlyUntil or the stale flag is set.
                if (_identitySession.SignInLost)
                    return "You've been signed out of Telnotor. Your mail stays readable — sign in again to send mail and use AI.";

                // The property pattern captures a non-null ReadOnlyUntil. It prints in local time
                // as day number, abbreviated month name and four-digit year, with a leading space
                // so it joins the sentence before it.
                var retentionPhrase = _identitySession.ReadOnlyUntil is { } end
                    ? $" You can read existing mail until {end.ToLocalTime():d MMM yyyy}."
                    : string.Empty;

                // The suffix is added only when the session reports that its access level could
                // not be refreshed.
                var stalePhrase = _identitySession.AccessLevelIsStale
                    ? " (subscription status could not be confirmed — showing last known state)"
                    : string.Empty;

                // The pieces join in a fixed order: fixed sentence, optional retention sentence,
                // fixed sentence, optional stale note. Each optional piece carries its own leading
                // space.
                return $"Subscription expired — read-only mode.{retentionPhrase} Sending, calendar changes and AI features are disabled.{stalePhrase}";
            }
        }

        // The embedded, non-blocking sign-in-again prompt ("your mail is still
        // here, read-only, to restore send & AI sign in again").
        public SignInAgainViewModel SignInAgainVM { get; }
        /// <summary>
        /// Assigned from an optional constructor parameter with a null-forgiving operator, so this
        /// and UpdateBar can be null when those view models are not supplied.
        /// </summary>
        public OutOfOfficeBarViewModel OutOfOfficeBar { get; }
        public UpdateBannerViewModel UpdateBar { get; }
        /// <summary>
        /// Requires both a lost sign-in and a SignInAgainVM instance, so the prompt never binds to
        /// a missing view model.
        /// </summary>
        public bool ShowSignInAgain => _identitySession.SignInLost && SignInAgainVM != null;

        // Support for Multiple and Minimized Composers
        public ObservableCollection<ComposeViewModel> OpenComposers { get; set; }
        /// <summary>
        /// A composer sits in at most one of the two collections at a time; MinimizeComposer and
        /// RestoreComposer move it between them.
        /// </summary>
        public ObservableCollection<ComposeViewModel> MinimizedComposers { get; set; }

        private string _activeView = string.Empty;

        /// <summary>
        /// Holds a view key: ExecuteNavigateView sets "Mail", "Calendar", "Contacts", "Vault" or
        /// "Settings", and the vault methods set "Mail" or "Vault". It raises on every assignment.
        /// </summary>
        public string ActiveView
        {
            get => _activeView;
            set
            {
                _activeView = value;
                OnPropertyChanged(nameof(ActiveView));
            }
        }

        /// <summary>
        /// Replaced by navigation and vault pop-out/dock; the main view binds its content host to
        /// this object.
        /// </summary>
        public object CurrentContentViewModel { get => _currentContentViewModel; set { _currentContentViewModel = value; OnPropertyChanged(nameof(CurrentContentViewModel)); } }

        private string _windowTitle;
        /// <summary>
        /// Raises only when the title actually changes.
        /// </summary>
        public string WindowTitle { get => _windowTitle; set { if (_windowTitle != value) { _windowTitle = value; OnPropertyChanged(nameof(WindowTitle)); } } }

        private bool _isLoading;
        /// <summary>
        /// A plain flag, not a counter. When overlapping flows (account switch, vault load,
        /// settings save) set it, whichever finishes first clears it.
        /// </summary>
        public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }

        /// <summary>Opens a briefing's email, switching to its account only if that account is known here.</summary>
        public async Task OpenEmailFromBriefingAsync(string emailId, string? accountId)
        {
            // Any exception in the steps below is caught at the end and logged with its type name
            // only; nothing is shown to the user.
            try
            {
                // Navigation goes through the dispatcher, so the Mail workspace is active before
                // the list is searched.
                await _dispatcherService.InvokeAsync(() => NavigateCommand.Execute("Mail"));

                if (!string.IsNullOrEmpty(accountId) && CurrentAccount?.Id != accountId)
                {
                    var account = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId);
                    // Only the CurrentAccount property changes here; SwitchAccountAsync is not
                    // called, so the folder list and email list are not reloaded.
                    if (account != null) await _dispatcherService.InvokeAsync(() => CurrentAccount = account);
                }
                
                // Found in the already-loaded list → just select it in-place.
                var match = EmailListVM.Emails.FirstOrDefault(e => e.Id == emailId);
                // Selecting the summary in place lets the list's own selection handling load the
                // reading pane.
                if (match != null)
                {
                    await _dispatcherService.InvokeAsync(() => EmailListVM.SelectedSummary = match);
                    return;
                }

                // Not in the list at all: load it straight into the reading pane.
                await ReadingPaneVM.LoadEmailAsync(emailId);
                if (ReadingPaneVM.DisplayedEmail == null)
                    _dialogService.ShowMessage("Daily briefing", "That message is no longer in the local cache.");
            }
            catch (Exception ex) { _logger.LogWarning($"[Briefing] open failed: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// These two properties are exact complements: the reading pane shows only when no composer
        /// is open and no event editor is active.
        /// </summary>
        public bool IsReadingPaneVisible => OpenComposers.Count == 0 && EventEditorVM == null;
        public bool IsModalOverlayVisible => OpenComposers.Count > 0 || EventEditorVM != null;

        private EventComposeViewModel? _eventEditorVM;
        /// <summary>
        /// The three derived visibility properties depend on this value, so the setter raises them
        /// together with EventEditorVM itself.
        /// </summary>
        public EventComposeViewModel? EventEditorVM
        {
            get => _eventEditorVM;
            set
            {
                _eventEditorVM = value;
                OnPropertyChanged(nameof(EventEditorVM));
                OnPropertyChanged(nameof(IsEventEditorVisible));
                OnPropertyChanged(nameof(IsReadingPaneVisible));
                OnPropertyChanged(nameof(IsModalOverlayVisible));
            }
        }
        public bool IsEventEditorVisible => EventEditorVM != null;

        private bool _showNoSearchResults;
        private bool _isSearchPopupOpen;

        private string _searchText = string.Empty;
        /// <summary>
        /// Each edit restarts the debounce timer, so ExecuteSearch runs once, 300 ms after the last
        /// change. For example, typing "inv" quickly gives one search for "inv", not three.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Stop then Start resets the interval of a one-shot timer, which is what delays
                // the search until typing pauses.
                _debounceTimer.Stop();
                _debounceTimer.Start();
                IsSearchPopupOpen = !string.IsNullOrEmpty(value);
                // Hides any previous "no results" message until the next search finishes.
                ShowNoSearchResults = false;
                // Clearing the box also ends an active search in the email list, but only if that
                // list reports a search as active and its clear command can run.
                if (string.IsNullOrEmpty(value) && EmailListVM is { IsSearchActive: true } search
                    && search.ClearSearchCommand.CanExecute(null))
                    search.ClearSearchCommand.Execute(null);
            }
        }

        private ObservableCollection<SearchResultItem> _searchResults = new ObservableCollection<SearchResultItem>();
        /// <summary>
        /// ExecuteSearch replaces the collection as a whole instead of editing it, so the setter's
        /// notification is what refreshes the bound list.
        /// </summary>
        public ObservableCollection<SearchResultItem> SearchResults { get => _searchResults; set { _searchResults = value; OnPropertyChanged(nameof(SearchResults)); } }

        public bool ShowNoSearchResults
        {
            get => _showNoSearchResults;
            set { _showNoSearchResults = value; OnPropertyChanged(nameof(ShowNoSearchResults)); }
        }

        private string _noSearchResultsText = string.Empty;
        public string NoSearchResultsText
        {
            get => _noSearchResultsText;
            set { _noSearchResultsText = value; OnPropertyChanged(nameof(NoSearchResultsText)); }
        }

        public bool IsSearchPopupOpen
        {
            get => _isSearchPopupOpen;
            set { _isSearchPopupOpen = value; OnPropertyChanged(nameof(IsSearchPopupOpen)); }
        }

        private bool _isDarkTheme;
        /// <summary>
        /// Raises only on a real change. ApplyThemeByName derives it from the theme name, so
        /// setting it directly does not change the theme.
        /// </summary>
        public bool IsDarkTheme
        {
            get => _isDarkTheme;
            set
            {
                if (_isDarkTheme != value)
                {
                    _isDarkTheme = value;
                    OnPropertyChanged(nameof(IsDarkTheme));
                }
            }
        }

        /// <summary>
        /// Starts at "Light"; ApplyThemeByName replaces it, and the setter raises only on change.
        /// </summary>
        private string _selectedThemeName = "Light";
        public string SelectedThemeName
        {
            get => _selectedThemeName;
            set { if (_selectedThemeName != value) { _selectedThemeName = value; OnPropertyChanged(nameof(SelectedThemeName)); } }
        }

        public ICommand ToggleThemeCommand { get; private set; }
        public ICommand ApplyThemeByNameCommand { get; private set; }
        public ICommand OpenSearchResultCommand { get; }

        private bool _isAdvancedSearchOpen;
        /// <summary>
        /// Toggled by ToggleAdvancedSearchCommand and closed by a successful ExecuteAdvancedSearch.
        /// </summary>
        public bool IsAdvancedSearchOpen { get => _isAdvancedSearchOpen; set { _isAdvancedSearchOpen = value; OnPropertyChanged(nameof(IsAdvancedSearchOpen)); } }

        private string _advFrom = string.Empty;
        public string AdvFrom { get => _advFrom; set { _advFrom = value; OnPropertyChanged(nameof(AdvFrom)); } }

        private string _advTo = string.Empty;
        public string AdvTo { get => _advTo; set { _advTo = value; OnPropertyChanged(nameof(AdvTo)); } }

        private string _advSubject = string.Empty;
        public string AdvSubject { get => _advSubject; set { _advSubject = value; OnPropertyChanged(nameof(AdvSubject)); } }

        private string _advHasWords = string.Empty;
        public string AdvHasWords { get => _advHasWords; set { _advHasWords = value; OnPropertyChanged(nameof(AdvHasWords)); } }

        private string _advDoesntHave = string.Empty;
        public string AdvDoesntHave { get => _advDoesntHave; set { _advDoesntHave = value; OnPropertyChanged(nameof(AdvDoesntHave)); } }

        private bool _advHasAttachment;
        public bool AdvHasAttachment { get => _advHasAttachment; set { _advHasAttachment = value; OnPropertyChanged(nameof(AdvHasAttachment)); } }

        private int _advDateWithinIndex;
        /// <summary>
        /// Maps to a day count in ExecuteAdvancedSearch: 1 is 1 day, 2 is 3, 3 is 7, 4 is 30, 5 is
        /// 365; 0 or any other value adds no date filter.
        /// </summary>
        public int AdvDateWithinIndex { get => _advDateWithinIndex; set { _advDateWithinIndex = value; OnPropertyChanged(nameof(AdvDateWithinIndex)); } }

        private int _advSearchInIndex;
        /// <summary>
        /// Read by ExecuteAdvancedSearch: 1 is inbox, 2 is sent, 3 is drafts; 0 or any other value
        /// adds no folder token.
        /// </summary>
        public int AdvSearchInIndex { get => _advSearchInIndex; set { _advSearchInIndex = value; OnPropertyChanged(nameof(AdvSearchInIndex)); } }

        public ICommand ToggleAdvancedSearchCommand { get; }
        public ICommand ApplyAdvancedSearchCommand { get; }
        public ICommand ClearAdvancedSearchCommand { get; }

        private async Task ExecuteAdvancedSearch()
        {
            // Builds a single query string. Each token ends with a space, and the result is
            // trimmed. For example, From "ann", attachment checked and date index 3 give "from:ann
            // has:attachment newer:7d".
            var query = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(AdvFrom)) query.Append($"from:{AdvFrom.Trim()} ");
            if (!string.IsNullOrWhiteSpace(AdvTo)) query.Append($"to:{AdvTo.Trim()} ");
            // The subject is wrapped in quotes, so a multi-word subject stays one token.
            if (!string.IsNullOrWhiteSpace(AdvSubject)) query.Append($"subject:\"{AdvSubject.Trim()}\" ");
            if (!string.IsNullOrWhiteSpace(AdvHasWords)) query.Append($"{AdvHasWords.Trim()} ");
            // The minus sign is prefixed once, to the whole trimmed "doesn't have" text.
            if (!string.IsNullOrWhiteSpace(AdvDoesntHave)) query.Append($"-{AdvDoesntHave.Trim()} ");
            if (AdvHasAttachment) query.Append("has:attachment ");

            int? days = AdvDateWithinIndex switch { 1 => 1, 2 => 3, 3 => 7, 4 => 30, 5 => 365, _ => null };
            if (days.HasValue) query.Append($"newer:{days.Value}d ");

            switch (AdvSearchInIndex)
            {
                case 1: query.Append("in:inbox "); break;
                case 2: query.Append("in:sent "); break;
                case 3: query.Append("in:drafts "); break;
            }

            // When every field is empty the query is empty and nothing happens: the panel stays
            // open and no search runs.
            var parsedQuery = query.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(parsedQuery))
            {
                IsAdvancedSearchOpen = false;
                _debounceTimer.Stop();
                // Setting SearchText shows the built query in the search box and opens the results
                // popup before the search is awaited.
                SearchText = parsedQuery;
                await ExecuteSearch();
            }
        }

        /// <summary>
        /// Every service and child view model arrives through dependency injection. The last seven
        /// parameters are optional, so the view model also builds without access recheck, sign-in
        /// prompt, out-of-office bar, shared mailboxes, update bar or sender blocking.
        /// </summary>
        public MainViewModel(
            ILoggerService logger,
            IDataStore dataStore,
            AccountManagerService accountManager,
            BackgroundJobManager jobManager,
            BackgroundSyncService backgroundSyncService,
            EmailSyncService emailSyncService,
            AiAssistantService aiService,
            SearchService searchService,
            IDialogService dialogService,
            IDispatcherService dispatcherService,
            ISmtpService smtpService,
            AlveNixHelper notificationHelper,
            IFileService fileService,
            EmailOutboxService outboxService,
            MailWorkspaceViewModel mailWorkspaceVM,
            CalendarViewModel calendarVM,
            ContactsViewModel contactsVM,
            FolderListViewModel folderListVM,
            ReadingPaneViewModel readingPaneVM,
            EmailListViewModel emailListVM,
            SettingsViewModel settingsVM,
            MlEngineApiService mlEngineApi,
            DirectoryApiService directoryApi,
            ChatMeetingLinkService chatMeetingLink,
            CalendarApiService calendarApi,
            ProfilePhotoManager profilePhotoManager,
            IdentitySession identitySession,
            UndoSendService undoSendService,
            RecordsSession recordsSession,
            FilingService filingService,
            VaultGridViewModel vaultGridVM,
            RecommendationEngine recommendationEngine,
            ConversationGrouper conversationGrouper,
            RecordsApiClient recordsApiClient,
            ILinkService linkService,
            IComposeLaunchService composeLaunch,
            VoiceAssistantViewModel voiceVM,
            AccessRecheckService? accessRecheck = null,
            SignInAgainViewModel? signInAgain = null,
            OutOfOfficeBarViewModel? outOfOfficeBar = null,
            SharedMailboxService? sharedMailboxes = null,
            UpdateBannerViewModel? updateBar = null,
            AlveNix.Core.Rules.BlockSenderActions? blockSender = null)
        {
            _sharedMailboxes = sharedMailboxes;
            _blockSender = blockSender;
            // The null-forgiving assignment keeps a null value when no update bar is supplied; the
            // next line starts the bar only if one exists.
            UpdateBar = updateBar!;
            UpdateBar?.Start();
            VoiceVM = voiceVM;
            SignInAgainVM = signInAgain!;
            OutOfOfficeBar = outOfOfficeBar!;
            _identitySession = identitySession;
            _accessRecheck = accessRecheck;
            // The access re-check starts as soon as the view model is built, when a recheck
            // service is supplied.
            _accessRecheck?.Start();

            // One event, three states: refresh the banner AND the bar
            // that sits underneath it. NotifySendCommands needs no extra branching
            // here either: IdentitySession.CanSendMail already reflects the
            // ReadOnly/SignInLost composition.
            _identitySession.AccessChanged += () =>
            {
                OnPropertyChanged(nameof(ShowReadOnlyBanner));
                OnPropertyChanged(nameof(ReadOnlyBannerText));
                OnPropertyChanged(nameof(ShowSignInAgain));
                OnPropertyChanged(nameof(PortalSubscriptionStatusText));
                OnPropertyChanged(nameof(PortalSubscriptionStatusColor));
                OnPropertyChanged(nameof(PortalSubscriptionStatusBrush));
                // The handler uses the constructor parameter, which is the same instance later
                // stored in _dispatcherService.
                dispatcherService.RefreshUI();
                // CanSendMail feeds the CanExecute of every compose, reply, forward and share
                // command, so all of them are re-evaluated when access changes.
                NotifySendCommands();
            };
            _logger = logger;
            _dataStore = dataStore;

            _accountManager = accountManager;
            _jobManager = jobManager;
            _backgroundSyncService = backgroundSyncService;
            _emailSyncService = emailSyncService;
            _aiService = aiService;
            _searchService = searchService;
            _dialogService = dialogService;
            _dispatcherService = dispatcherService;
            _smtpService = smtpService;
            _notificationHelper = notificationHelper;
            _fileService = fileService;
            _outboxService = outboxService;

            MailWorkspaceVM = mailWorkspaceVM;
            CalendarVM = calendarVM;
            ContactsVM = contactsVM;
            // Contact composing goes through CanCompose. A contact with a blank name is addressed
            // by bare address; otherwise the address is formatted together with the name. Either
            // way a "; " separator is appended.
            ContactsVM.RequestCompose += contact =>
            {
                if (!CanCompose(null)) return;
                var recipient = string.IsNullOrWhiteSpace(contact.Name)
                    ? contact.EmailAddress + "; "
                    : ReplyRecipients.Format(new[] { new MimeKit.MailboxAddress(contact.Name, contact.EmailAddress) }) + "; ";
                var composer = CreateComposer(null, recipient, string.Empty, null);
                // Null is checked because composer creation can fail. The non-null value then
                // resolves to the ComposeViewModel overload, which wires events and adds the
                // composer to the stack.
                if (composer != null) OpenNewComposer(composer);
            };
            FolderListVM = folderListVM;
            ReadingPaneVM = readingPaneVM;
            EmailListVM = emailListVM;
            SettingsVM = settingsVM;

            _mlEngineApi = mlEngineApi;
            _directoryApi = directoryApi;
            _undoSendService = undoSendService;
            _recordsSession = recordsSession;
            _filingService = filingService;
            _recommendationEngine = recommendationEngine;
            _conversationGrouper = conversationGrouper;
            _recordsApiClient = recordsApiClient;
            _linkService = linkService;
            _composeLaunch = composeLaunch;
            VaultGridVM = vaultGridVM;
            // The returned task is discarded, not awaited, so the event handler returns at once
            // while the message loads.
            VaultGridVM.ShowInMailboxRequested += record => { _ = ShowVaultRecordInMailboxAsync(record); };
            // The session's Changed event is marshalled to the UI dispatcher before ShowVaultIcon
            // is raised.
            _recordsSession.Changed += () => _dispatcherService.Invoke(() => OnPropertyChanged(nameof(ShowVaultIcon)));
            // Undo-send state changes drive the banner text and the countdown timer in
            // OnUndoPendingChanged.
            _undoSendService.PendingChanged += OnUndoPendingChanged;
            _chatMeetingLink = chatMeetingLink;
            _calendarApi = calendarApi;
            _profilePhotoManager = profilePhotoManager;

            WindowTitle = "SyvaNix";
            OpenComposers = new ObservableCollection<ComposeViewModel>();
            // Any add or remove re-raises both overlay visibility properties. This also covers
            // MinimizeComposer and RestoreComposer, which raise only one of them explicitly.
            OpenComposers.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsReadingPaneVisible));
                OnPropertyChanged(nameof(IsModalOverlayVisible));
            };
            MinimizedComposers = new ObservableCollection<ComposeViewModel>();
            // The backing field already defaults to false, so this assignment raises no change.
            IsDarkTheme = false;

            // Photo commands and the initial load run fire-and-forget through SafeFireAndForget,
            // which gives their failures to the logger rather than to the caller.
            AddProfilePhotoCommand = new RelayCommand(() => TaskExtensions.SafeFireAndForget(SetProfilePhotoAsync(), _logger, nameof(SetProfilePhotoAsync)));
            RemoveProfilePhotoCommand = new RelayCommand(() => TaskExtensions.SafeFireAndForget(RemoveProfilePhotoAsync(), _logger, nameof(RemoveProfilePhotoAsync)));
            TaskExtensions.SafeFireAndForget(LoadProfilePhotoAsync(), _logger, nameof(LoadProfilePhotoAsync));

            // The reading pane's reply action opens a reply whose given text is placed above the
            // quoted original.
            ReadingPaneVM.AssignReplyAction((email, content) => ReplyToEmailWithContent(email, content));
            SwitchAccountCommand = new AsyncRelayCommand<object>(async p =>
            {
                if (p is EmailAccount acc) await SwitchAccountAsync(acc);
            });
            // AsyncRelayCommand accepts either a view name or an account; ExecuteNavigateView
            // decides which.
            NavigateCommand = new AsyncRelayCommand<object>(ExecuteNavigateView);
            // Disabled without a current account or send permission; CurrentAccount's setter and
            // NotifySendCommands re-evaluate it.
            NewMessageCommand = new RelayCommand<object>(param => OpenNewComposer(param), CanCompose);
            UndoSendCommand = new RelayCommand(() => TaskExtensions.SafeFireAndForget(ExecuteUndoSendAsync(), _logger, nameof(ExecuteUndoSendAsync)));
            MinimizeCommand = new RelayCommand<object>(param => MinimizeComposer(param));
            RestoreCommand = new RelayCommand<object>(p => RestoreComposer(p));
            CloseCommand = new RelayCommand<object>(p => CloseComposer(p));

            // Reply, reply-all, forward and share need a selected message and send permission.
            // EmailListVM_PropertyChanged and NotifySendCommands re-evaluate them.
            ReplyCommand = new RelayCommand<object>(p => ReplyToEmail(), p => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            ReplyAllCommand = new RelayCommand<object>(p => ReplyAllToEmail(), p => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            ForwardCommand = new RelayCommand<object>(p => ForwardEmail(), p => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            ShareCommand = new AsyncRelayCommand<object>(p => ShareEmailAsync(), p => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            // The async lambda is awaited inside the command delegate; RelayCommand does not track
            // the resulting task.
            DownloadAttachmentCommand = new RelayCommand<object>(async param => await DownloadAttachment(param));
            
            OpenSearchResultCommand = new AsyncRelayCommand<object>(ExecuteOpenSearchResult);
            
            // Navigates to "Settings", which opens settings tab 0, not the "AddAccount" key that
            // opens tab 1.
            AddAccountCommand = new RelayCommand<object>(p => NavigateCommand.Execute("Settings"));
            DeleteCommand = new RelayCommand<object>(p =>
            {
                // Delete passes the selected message; archive and not-junk below pass null and
                // rely on the list's own selection.
                EmailListVM.DeleteEmailCommand.Execute(EmailListVM.SelectedEmail);
            }, p => EmailListVM.SelectedEmail != null);

            ArchiveCommand = new RelayCommand<object>(p =>
            {
                EmailListVM.ArchiveEmailCommand.Execute(null);
            }, p => EmailListVM.SelectedEmail != null);

            MoveToInboxCommand = new RelayCommand<object>(p =>
            {
                EmailListVM.NotJunkCommand.Execute(null);
            }, p => EmailListVM.SelectedEmail != null);

            // The toggle maps true to "Dark" and false to "Light"; the by-name command accepts any
            // theme name.
            ToggleThemeCommand = new RelayCommand<bool>(ApplyTheme);
            ApplyThemeByNameCommand = new RelayCommand<string>(ApplyThemeByName);
            OpenSignatureSettingsCommand = new RelayCommand<object>(ExecuteOpenSignatureSettings);

            ToggleAdvancedSearchCommand = new RelayCommand<object>(p => IsAdvancedSearchOpen = !IsAdvancedSearchOpen);

            // The advanced search runs fire-and-forget, with failures logged.
            ApplyAdvancedSearchCommand = new RelayCommand<object>(p => TaskExtensions.SafeFireAndForget(ExecuteAdvancedSearch(), _logger, nameof(ExecuteAdvancedSearch)));

            // Resets every advanced field to its default but does not run a search or close the
            // panel.
            ClearAdvancedSearchCommand = new RelayCommand<object>(p =>
            {
                AdvFrom = "";
                AdvTo = "";
                AdvSubject = "";
                AdvHasWords = "";
                AdvDoesntHave = "";
                AdvHasAttachment = false;
                AdvDateWithinIndex = 0;
                AdvSearchInIndex = 0;
            });

            // Wire up the Calendar "Add to Calendar" action (mirrors the
            // reading-pane's RequestAddMeetingToCalendar subscription, which
            // lands on this same EventEditorVM overlay) — needs this VM's composed
            // services (SMTP, account), so wired here rather than inside
            // CalendarViewModel itself.

            AlveNix.Core.Services.MeetingResponseImporter.Configure(_smtpService, _calendarApi, _accountManager, _logger);

            // Sends the meeting cancellation after a server-side delete,
            // when there is a current account to send it from.
            CalendarVM.AfterServerDelete = evt =>
                CurrentAccount == null
                    ? Task.CompletedTask
                    : MeetingInviteMailer.SendCancellationAsync(_smtpService, CurrentAccount, evt, _logger);

            // Each calendar request builds a fresh editor for the given date using the current
            // account at that moment. Save adds the event, and save or cancel both clear the
            // overlay.
            CalendarVM.OpenEventEditorAction = date =>
            {
                var vm = new EventComposeViewModel(date, _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount, _chatMeetingLink);
                vm.OnSave = newEvent => { CalendarVM.AddEventToCalendar(newEvent); EventEditorVM = null; };
                vm.OnCancel = () => EventEditorVM = null;
                EventEditorVM = vm;
            };
            // The edit variant also wires OnDelete, which removes the event from the calendar by
            // its id.
            CalendarVM.OpenEventEditorForEditAction = evt =>
            {
                var vm = new EventComposeViewModel(evt, _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount, _chatMeetingLink);
                vm.OnSave = updated => { CalendarVM.UpdateEventInCalendar(updated); EventEditorVM = null; };
                vm.OnCancel = () => EventEditorVM = null;
                vm.OnDelete = deleted => { CalendarVM.RemoveEventFromCalendar(deleted.Id); EventEditorVM = null; };
                EventEditorVM = vm;
            };

            ReadingPaneVM.RequestAddMeetingToCalendar += details =>
            {
                // Constructed directly -- see OpenMessageViewer's own
                // matching handler. Same extension-point, different call site.
                var start = details.StartTimeUtc!.Value.ToLocalTime();
                // StartTimeUtc must have a value, or the ! throws. For example, a start of 09:00
                // UTC with no end gets an end of 10:00 UTC, and both convert to local time. A
                // non-blank meeting link becomes a "Join: " line in the description.
                var evt = new EventComposeViewModel(start, _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount, _chatMeetingLink)
                {
                    Subject = details.Title,
                    StartTime = start,
                    EndTime = (details.EndTimeUtc ?? details.StartTimeUtc.Value.AddHours(1)).ToLocalTime(),
                    Location = details.Location ?? string.Empty,
                    Description = string.IsNullOrWhiteSpace(details.MeetingLink) ? string.Empty : $"Join: {details.MeetingLink}",
                };

                evt.OnSave = newEvent => { CalendarVM.AddEventToCalendar(newEvent); EventEditorVM = null; };
                evt.OnCancel = () => EventEditorVM = null;

                // Unlike the message viewer's handler, this one does not activate the main window,
                // because the reading pane already lives in it.
                EventEditorVM = evt;
            };

            // These subscriptions bind long-lived services to this instance; Dispose removes most
            // of them.
            _accountManager.Accounts.CollectionChanged += OnAccountsChanged;
            FolderListVM.FolderSelected += OnFolderSelected;
            SettingsVM.OnConfigurationSaved += HandleSettingsSaved;
            _backgroundSyncService.FoldersUpdated += OnFoldersUpdatedFromServer;
            _emailSyncService.OnNewEmailReceived += OnNewEmailReceived_ShowNotification;
            _emailSyncService.SyncCompleted += OnSyncCompleted_UpdateUnreadCounts;
            // Folder content changes go directly to the list's method, which reloads only if that
            // folder is the one shown.
            _emailSyncService.FolderContentChanged += EmailListVM.ReloadIfShowing;
            // Replies started from the list are ignored without send permission and open with an
            // empty reply text above the quote.
            EmailListVM.ReplyRequested += email => { if (_identitySession.CanSendMail) ReplyToEmailWithContent(email, string.Empty); };
            EmailListVM.PropertyChanged += EmailListVM_PropertyChanged;

            // A saved, unsent draft opened via the list's
            // right-click "Edit".
            EmailListVM.RequestEditSavedDraft += OnRequestEditSavedDraft;

            // Network/sleep/wake recovery.
            SubscribeNetworkAndPowerEvents();

            // AutoReset false makes the timer one-shot, so SearchText's Stop/Start gives a
            // trailing debounce. Elapsed runs on a thread-pool thread, and ExecuteSearch marshals
            // its UI updates through the dispatcher.
            _debounceTimer = new Timer(300);
            _debounceTimer.AutoReset = false;
            _debounceTimer.Elapsed += (sender, e) => TaskExtensions.SafeFireAndForget(ExecuteSearch(), _logger, nameof(ExecuteSearch));

            // The app opens on the mail workspace; LoadInitialDataAsync may switch to settings if
            // there are no accounts.
            ActiveView = "Mail";
            CurrentContentViewModel = MailWorkspaceVM;

            _logger.LogInformation("MainViewModel initialized via DI.");
        }

        public void Dispose()
        {
            // Removes this instance's handlers from long-lived services so they stop calling into
            // a disposed view model.
            _logger.LogInformation("Disposing MainViewModel and unhooking events.");

            _accountManager.Accounts.CollectionChanged -= OnAccountsChanged;
            FolderListVM.FolderSelected -= OnFolderSelected;
            SettingsVM.OnConfigurationSaved -= HandleSettingsSaved;
            _backgroundSyncService.FoldersUpdated -= OnFoldersUpdatedFromServer;
            _emailSyncService.OnNewEmailReceived -= OnNewEmailReceived_ShowNotification;
            _emailSyncService.SyncCompleted -= OnSyncCompleted_UpdateUnreadCounts;
            EmailListVM.PropertyChanged -= EmailListVM_PropertyChanged;
            EmailListVM.RequestEditSavedDraft -= OnRequestEditSavedDraft;
            UnsubscribeNetworkAndPowerEvents();

            // The timer is stopped before disposal so that no further Elapsed search is started.
            if (_debounceTimer != null)
            {
                _debounceTimer.Stop();
                _debounceTimer.Dispose();
            }
        }

        /// <summary>Network re-connect / system resume — restart push + polling defensively.</summary>
        private void SubscribeNetworkAndPowerEvents()
        {
            // A failure to subscribe is logged rather than thrown, so the constructor still
            // completes.
            try
            {
                SubscribePowerEvents();
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            }
            catch (Exception ex) { _logger.LogWarning($"Network/Power subscription failed: {ex.Message}"); }
        }

        private void UnsubscribeNetworkAndPowerEvents()
        {
            try
            {
                UnsubscribePowerEvents();
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }
            catch { }
        }

        /// <summary>
        /// Defensive only: restarts background
        /// sync on every wake.
        /// </summary>
        private void OnSystemResumed()
        {
            _logger.LogInformation($"[SystemResume] Power resumed — restarting IMAP IDLE & background sync...");
            // Start runs on every wake whether or not sync was already running.
            _backgroundSyncService.Start();
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // Runs only when a network is available; address changes that leave the machine
            // offline do nothing.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                // Defensive: a connection that lived across this transition
                // may now be dead without ever actually reconnecting —
                // restart background sync regardless, after clearing any
                // connect backoff.
                _logger.LogInformation($"[NetworkChanged] Network re-connected — restarting IMAP IDLE & background sync...");
                // Connect backoff is reset for every account before sync restarts.
                _accountManager.ResetConnectBackoffForAll(); _backgroundSyncService.Start();
                // A returned network connection re-arms an account-status re-check.
                _accessRecheck?.RecheckNowAsync();
            }
        }

        private void OnSyncCompleted_UpdateUnreadCounts(string folderPath)
        {
            // An empty path is ignored. Otherwise the unread count for that path is refreshed for
            // every account, over a ToList snapshot so changes to the collection cannot disturb
            // the loop.
            if (string.IsNullOrEmpty(folderPath)) return;
            foreach (var acc in _accountManager.Accounts.ToList())
                FolderListVM.UpdateUnreadCountAsync(acc.Id, folderPath);
        }

        private void OnNewEmailReceived_ShowNotification(EmailMessage email)
        {
            // The unread count updates before the focus check, so counts refresh even when the app
            // is in front.
            if (email != null && !string.IsNullOrEmpty(email.AccountId) && !string.IsNullOrEmpty(email.FolderPath))
                FolderListVM.UpdateUnreadCountAsync(email.AccountId, email.FolderPath);

            if (email == null) return;
            // Dispatched to the UI thread, because window focus is read there and the notification
            // is raised from there.
            _dispatcherService.InvokeAsync(() =>
            {
                // One popup PER NEW MESSAGE from its own actual sender, only while
                // no window of the app is focused.
                if (IsAppFocused()) return;

                // Popups appear only for mail in a folder named Inbox in any letter case, not
                // deleted, from a sender the list would not block, and not carrying the
                // placeholder sender or subject.
                if ((email.FolderPath ?? string.Empty).Equals("Inbox", StringComparison.OrdinalIgnoreCase)
                    && !email.IsDeleted
                    && !EmailListVM.WillBlock(email.AccountId, email.From)
                    && email.From != "(No Sender)" && email.Subject != "(No Subject)")
                {
                    _notificationHelper.ShowNewMailNotification(email.From, email.Subject, email.AccountId, email.FolderPath ?? string.Empty, email.Uid);
                }
            });
        }

        /// <summary>
        /// CurrentAccount and the manager's active id are set before loading, so bindings switch at
        /// once. Folders load first, then the account's "INBOX", then the reading pane is cleared.
        /// </summary>
        private async Task SwitchAccountAsync(object? parameter)
        {
            if (parameter is EmailAccount targetAccount)
            {
                _logger.LogInformation($"Switching to account: {targetAccount.EmailAddress}");
                IsLoading = true;
                CurrentAccount = targetAccount;
                _accountManager.ActiveAccountId = targetAccount.Id;
                try
                {
                    await FolderListVM.LoadFoldersForAccountAsync(targetAccount.Id);
                    await EmailListVM.LoadEmailsForFolder("INBOX", targetAccount.Id);
                    ReadingPaneVM.DisplayedEmail = null;
                }
                catch (Exception ex) { _logger.LogError($"Error switching to account {targetAccount.EmailAddress}", ex); }
                // Reached after the catch as well, since that catch handles the exception, so
                // IsLoading is cleared on both paths.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Whatever the manager returns, null included, becomes the bound photo path.
        /// </summary>
        private async Task LoadProfilePhotoAsync() => ProfilePhotoPath = await _profilePhotoManager.LoadAsync();

        private async Task SetProfilePhotoAsync()
        {
            var result = await _profilePhotoManager.SetAsync();
            // A null result from the manager leaves the current photo path unchanged.
            if (result != null) ProfilePhotoPath = result;
        }

        private async Task RemoveProfilePhotoAsync()
        {
            await _profilePhotoManager.DeleteAsync();
            ProfilePhotoPath = null;
        }

        /// <summary>
        /// Opens the signature editor in its own window.
        /// </summary>
        private void ExecuteOpenSignatureSettings(object? obj)
        {
            // Each call creates a new editor view model and window; nothing is reused from an
            // earlier call.
            var vm = new SignatureEditorViewModel(_accountManager, new SignatureService(null));
            ShowSignatureEditor(vm);
        }

        private async Task ExecuteNavigateView(object? parameter)
        {
            if (parameter is string viewName)
            {
                // ActiveView takes the string as given, so an unknown name changes ActiveView but
                // leaves the content unchanged.
                ActiveView = viewName;
                switch (viewName)
                {
                    case "Mail":
                        CurrentContentViewModel = MailWorkspaceVM;
                        break;
                    case "Calendar":
                        CurrentContentViewModel = CalendarVM;
                        break;
                    case "Contacts":
                        CurrentContentViewModel = ContactsVM;
                        break;
                    case "Vault":
                        CurrentContentViewModel = VaultGridVM;
                        // The vault grid's activation task is started but not awaited, so
                        // navigation completes before the vault finishes loading.
                        VaultGridVM.OnActivatedAsync();
                        break;
                    case "Settings":
                        SettingsVM.SelectedTabIndex = 0;
                        CurrentContentViewModel = SettingsVM;
                        break;
                    case "AddAccount":
                        // "AddAccount" is shown as the Settings view, but with tab 1 selected
                        // instead of tab 0.
                        ActiveView = "Settings";
                        SettingsVM.SelectedTabIndex = 1;
                        CurrentContentViewModel = SettingsVM;
                        break;
                }
            }
            else if (parameter is EmailAccount acc)
            {
                // An account parameter switches account without changing the active view.
                await SwitchAccountAsync(acc);
            }
        }

        private void ApplyTheme(bool isDark) => ApplyThemeByName(isDark ? "Dark" : "Light");

        private void ApplyThemeByName(string? themeName)
        {
            // A null or empty name is ignored, leaving the current theme.
            if (string.IsNullOrEmpty(themeName)) return;
            SelectedThemeName = themeName;
            // "Dark", "Ocean", "Sunset" and "Midnight" count as dark themes; every other name,
            // such as "Light", is treated as light.
            IsDarkTheme = themeName == "Dark" || themeName == "Ocean" || themeName == "Sunset" || themeName == "Midnight";
            ApplyHostTheme(themeName, IsDarkTheme);
        }

        private void ApplyHostTheme(string themeName, bool isDark)
        {
            HostWindows.ApplyTheme(themeName, isDark);
        }

        /// <summary>
        /// Reports progress at 10, 20, 30 and 100 percent. With no accounts it stops after 20 and
        /// does not start background sync. IsLoading is cleared in the finally on every path.
        /// </summary>
        public async Task LoadInitialDataAsync(IProgress<(string Status, int Percent)>? progress = null)
        {
            IsLoading = true;
            try
            {
                _logger.LogInformation("Starting LoadInitialDataAsync...");
                progress?.Report(("Loading accounts...", 10));

                await _accountManager.LoadAccountsAsync();
                progress?.Report(("Cleaning up pending items...", 20));
                // Pending deletes are queued only after accounts are loaded, since the jobs are
                // per account.
                _jobManager.EnqueuePendingDeletes();
                _logger.LogInformation($"Loaded {_accountManager.Accounts.Count} accounts.");

                if (_accountManager.Accounts.Any())
                {
                    CurrentAccount = _accountManager.GetDefaultAccount();
                    _logger.LogInformation($"Default account selected: {CurrentAccount.EmailAddress}");

                    progress?.Report(("Connecting...", 30));
                    // SwitchAccountAsync catches its own errors, so a failed folder or inbox load
                    // does not reach the catch below.
                    await SwitchAccountAsync(CurrentAccount);

                    _logger.LogInformation("Starting Background Sync Service...");
                    _backgroundSyncService.Start();
                    progress?.Report(("Ready!", 100));
                }
                else
                {
                    _logger.LogWarning("No accounts found. Redirecting to Settings.");
                    // The settings view is shown with its current tab, while ActiveView stays
                    // "Mail".
                    CurrentContentViewModel = SettingsVM;
                }
            }
            catch (Exception ex)
            {
                // The startup load itself failed —
                // surface it, so a bad credential / network down at launch doesn't look
                // like a silent empty-looking inbox with no explanation.
                _logger.LogError("Error during LoadInitialDataAsync", ex);
                _dialogService.ShowError("Couldn't load your mail", UserFacingError.Explain(ex, "Your mail couldn't be loaded."));
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void OnFoldersUpdatedFromServer(string accountId)
        {
            // Only the current account's folder list reloads; the task is not awaited.
            if (CurrentAccount != null && accountId == CurrentAccount.Id)
            {
                FolderListVM.LoadFoldersForAccountAsync(accountId);
            }
        }

        /// <summary>
        /// The event handler is synchronous, so the async work is fire-and-forget with its failures
        /// logged.
        /// </summary>
        private void OnFolderSelected(object? sender, Folder selectedFolder)
            => TaskExtensions.SafeFireAndForget(OnFolderSelectedAsync(selectedFolder), _logger, nameof(OnFolderSelected));

        private async Task OnFolderSelectedAsync(Folder selectedFolder)
        {
            try
            {
                // Does nothing for a null folder, a folder with no path, or when the email list is
                // missing.
                if (selectedFolder != null && !string.IsNullOrEmpty(selectedFolder.Path) && EmailListVM != null)
                {
                    string accountIdToUse = selectedFolder.AccountId;
                    var account = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountIdToUse);
                    // The folder's own account becomes current when it differs, so clicking a
                    // folder of another account in the tree follows that account.
                    if (account != null && CurrentAccount != account) CurrentAccount = account;
                    // Clearing the search text closes the popup and ends any active list search
                    // before the folder's messages load.
                    if (!string.IsNullOrEmpty(SearchText)) SearchText = string.Empty;

                    await EmailListVM.LoadEmailsForFolder(selectedFolder.Path, accountIdToUse);
                    // The cached messages are shown first, then a sync of that folder is queued in
                    // the background.
                    _jobManager.EnqueueFolderSync(accountIdToUse, selectedFolder.Path, true);
                }
            }
            catch (Exception ex) { _logger?.LogError("Error selecting folder", ex); }
        }

        /// <summary>
        /// An unknown account returns silently. A uid not found in the loaded folder leaves nothing
        /// selected, and errors are only logged.
        /// </summary>
        public async Task NavigateToEmailAsync(string accountId, string folderPath, uint uid)
        {
            try
            {
                var account = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId);
                if (account == null) return;
                if (CurrentAccount?.Id != accountId) CurrentAccount = account;
                CurrentContentViewModel = MailWorkspaceVM;
                ActiveView = "Mail";
                await EmailListVM.LoadEmailsForFolder(folderPath, accountId);
                var target = EmailListVM.Emails.FirstOrDefault(m => m.Uid == uid);
                if (target != null) EmailListVM.SelectedSummary = target;
            }
            catch (Exception ex) { _logger?.LogError("Error navigating to email from notification", ex); }
        }

        /// <summary>
        /// The settings event handler is synchronous, so the async work is fire-and-forget with its
        /// failures logged.
        /// </summary>
        private void HandleSettingsSaved(object? sender, EventArgs e)
            => TaskExtensions.SafeFireAndForget(HandleSettingsSavedAsync(), _logger, nameof(HandleSettingsSaved));

        private async Task HandleSettingsSavedAsync()
        {
            try
            {
                _logger.LogInformation("Settings saved. Reloading accounts...");
                await _accountManager.LoadAccountsAsync();

                if (_accountManager.Accounts.Any())
                {
                    // The last account in the collection is treated as the new one, so any
                    // settings save that leaves accounts switches to that last account.
                    var newAccount = _accountManager.Accounts.Last();
                    _logger.LogInformation($"New account detected: {newAccount.EmailAddress}. Switching context.");

                    await SwitchAccountAsync(newAccount);
                    CurrentContentViewModel = MailWorkspaceVM;
                    ActiveView = "Mail";

                    // Set again because SwitchAccountAsync cleared it on return, while the folder
                    // fetch below still runs.
                    IsLoading = true;
                    // The server folder fetch and the local save run on the thread pool. The
                    // folder list is reloaded only afterwards, so it reads the freshly saved
                    // folders.
                    await Task.Run(async () =>
                    {
                        var service = _accountManager.GetServiceForAccount(newAccount.Id);
                        if (service != null)
                        {
                            var folders = await service.GetFoldersAsync();
                            await _dataStore.SaveFoldersAsync(folders, newAccount.Id);
                        }
                    });

                    await FolderListVM.LoadFoldersForAccountAsync(newAccount.Id);
                    IsLoading = false;

                    // Background sync is restarted so that it also covers the newly added account.
                    _backgroundSyncService.Start();
                }
            }
            catch (Exception ex)
            {
                // Same user-facing surfacing as
                // LoadInitialDataAsync's own catch.
                _logger.LogError("Error applying settings after save", ex);
                _dialogService.ShowError("Couldn't apply settings", UserFacingError.Explain(ex, "Your settings couldn't be applied."));
            }
            finally
            {
                IsLoading = false;
                // The saved account's access restriction may have just been
                // lifted; recompute the UI and the send commands.
                _dispatcherService.RefreshUI();
                NotifySendCommands();
            }
        }

        /// <summary>
        /// Composing needs both a current account and send permission from the identity session.
        /// </summary>
        private bool CanCompose(object? parameter)
            => CurrentAccount != null && _identitySession.CanSendMail;

        /// <summary>Opens a new composer addressed to the given recipient.</summary>
        public void OpenComposerForVoice(string toAddress)
        {
            if (!this.CanCompose(null)) return;
            var composer = this.CreateComposer(null, toAddress, "", null);
            if (composer != null) this.OpenNewComposer(composer);
        }

        /// <summary>Opens an empty composer; the command parameter is not used.</summary>
        private void OpenNewComposer(object? parameter)
        {
            // The command parameter is ignored. The non-null composer resolves to the
            // ComposeViewModel overload, which opens it.
            var composer = CreateComposer(null, "", "", null);
            if (composer != null) OpenNewComposer(composer);
        }

        private void OpenNewComposer(ComposeViewModel newComposer)
        {
            // The three handlers let the embedded stack respond to close, minimize and pop-out
            // requests raised by the composer itself.
            newComposer.RequestClose += OnComposerCloseRequested;
            newComposer.RequestMinimize += OnComposerMinimizeRequested;
            newComposer.RequestPopOut += OnComposerPopOutRequested;
            // The Add also fires CollectionChanged, which raises the same two properties; the
            // explicit calls below repeat them.
            OpenComposers.Add(newComposer);
            OnPropertyChanged(nameof(IsReadingPaneVisible));
            OnPropertyChanged(nameof(IsModalOverlayVisible));
        }

        /// <summary>
        /// Pops a composer out of the embedded modal stack (or the minimized stack)
        /// into its own OS window — removes it from whichever collection it lives in,
        /// drops the VM's own event subscriptions (its new host drives its own
        /// close/minimize semantics from here on), then opens it through
        /// ShowComposeWindow.
        /// </summary>
        private void OnComposerPopOutRequested(ComposeViewModel composer)
        {
            // Removing from both collections covers a pop-out from either the open or the
            // minimized stack.
            if (OpenComposers.Contains(composer)) OpenComposers.Remove(composer);
            if (MinimizedComposers.Contains(composer)) MinimizedComposers.Remove(composer);
            composer.RequestPopOut -= OnComposerPopOutRequested;
            composer.RequestMinimize -= OnComposerMinimizeRequested;
            composer.RequestClose -= OnComposerCloseRequested;
            // After unhooking, the window host alone handles that composer's close and minimize.
            ShowComposeWindow(composer);
            OnPropertyChanged(nameof(IsReadingPaneVisible));
            OnPropertyChanged(nameof(IsModalOverlayVisible));
        }

        private void OnComposerCloseRequested(ComposeViewModel composer)
        {
            // A composer could be closed from either stack, so both are checked before the
            // handlers are detached.
            if (OpenComposers.Contains(composer)) OpenComposers.Remove(composer);
            if (MinimizedComposers.Contains(composer)) MinimizedComposers.Remove(composer);
            composer.RequestClose -= OnComposerCloseRequested;
            composer.RequestMinimize -= OnComposerMinimizeRequested;
            OnPropertyChanged(nameof(IsReadingPaneVisible));
            OnPropertyChanged(nameof(IsModalOverlayVisible));
        }

        private void CloseComposer(object? parameter)
        {
            if (parameter is ComposeViewModel composer)
            {
                // With unsaved work, the close is handed to the composer's CloseAsync and neither
                // collection is changed here. Removal happens only if the composer later raises
                // RequestClose.
                if (composer.HasUnsavedWork)
                    TaskExtensions.SafeFireAndForget(composer.CloseAsync(), _logger, nameof(CloseComposer));
                else
                    OnComposerCloseRequested(composer);
            }
        }

        private void OnComposerMinimizeRequested(ComposeViewModel composer) => MinimizeComposer(composer);

        private void MinimizeComposer(object? parameter)
        {
            if (parameter is ComposeViewModel composer)
            {
                // Moves the composer to the minimized stack and skips the add if it is already
                // there, so it never appears twice.
                if (OpenComposers.Contains(composer)) OpenComposers.Remove(composer);
                if (!MinimizedComposers.Contains(composer)) MinimizedComposers.Add(composer);
                OnPropertyChanged(nameof(IsReadingPaneVisible));
            }
        }

        private void RestoreComposer(object? parameter)
        {
            if (parameter is ComposeViewModel composer)
            {
                // The reverse of MinimizeComposer, also guarded against duplicates;
                // OpenSavedDraftAsync uses it to bring an existing draft back.
                if (MinimizedComposers.Contains(composer)) MinimizedComposers.Remove(composer);
                if (!OpenComposers.Contains(composer)) OpenComposers.Add(composer);
                OnPropertyChanged(nameof(IsReadingPaneVisible));
            }
        }

        private async Task DownloadAttachment(object? parameter)
        {
            // Needs an attachment parameter, a selected full message and a current account;
            // otherwise nothing happens.
            if (parameter is AttachmentInfo attachmentInfo &&
                EmailListVM.SelectedEmail is EmailMessage selectedEmail &&
                CurrentAccount != null)
            {
                var service = _accountManager.GetServiceForAccount(CurrentAccount.Id);
                if (service == null) return;
                // The picker runs before the try, so a cancelled picker returns without touching
                // the cursor.
                var savePath = await PickAttachmentSavePathAsync(attachmentInfo.FileName);
                if (savePath != null)
                {
                    // Failures are shown to the user,
                    // matching the rest of this file's user-facing mail failures.
                    try
                    {
                        // Only the file extension is logged, never the attachment's file name.
                        _logger!.LogInformation($"Downloading an attachment ({Path.GetExtension(attachmentInfo.FileName)})");
                        SetBusyCursor(true);
                        // Use the normalized folder name
                        var normalizedFolderName = NormalizeFolderName(selectedEmail.FolderPath ?? EmailListVM.CurrentFolderName, CurrentAccount?.ImapServer);
                        // The attachment index is passed together with the file name.
                        await service.DownloadAttachmentAsync(normalizedFolderName, selectedEmail.Uid, attachmentInfo.FileName, savePath, attachmentInfo.Index);
                        _dialogService.ShowMessage("Success", $"Saved to {savePath}");
                        _logger!.LogInformation("Download success.");
                    }
                    catch (Exception ex)
                    {
                        _logger!.LogError($"Attachment download failed ({Path.GetExtension(attachmentInfo.FileName)})", ex);
                        _dialogService.ShowError("Download failed", UserFacingError.Explain(ex, "The download didn't finish."));
                    }
                    finally { SetBusyCursor(false); }
                }
            }
        }

        /// <summary>
        /// Only IMAP hosts containing "gmail" in any case are mapped; any other host returns the
        /// name unchanged. For example, "Sent" becomes "[Gmail]/Sent Mail", and both "spam" and
        /// "junk" become "[Gmail]/Spam".
        /// </summary>
        private string NormalizeFolderName(string folderName, string? imapServer)
        {
            if (string.IsNullOrEmpty(folderName)) return folderName;
            if (!string.IsNullOrEmpty(imapServer) && imapServer.Contains("gmail", StringComparison.OrdinalIgnoreCase))
            {
                switch (folderName.ToLowerInvariant())
                {
                    case "inbox": return "INBOX"; case "sent": return "[Gmail]/Sent Mail";
                    case "drafts": return "[Gmail]/Drafts"; case "spam": case "junk": return "[Gmail]/Spam";
                    case "trash": return "[Gmail]/Trash"; case "all mail": return "[Gmail]/All Mail";
                    case "starred": return "[Gmail]/Starred"; case "important": return "[Gmail]/Important";
                }
            }
            // Names not in the table, and any name on another host, pass through unchanged.
            return folderName;
        }

        private void ReplyAllToEmail()
        {
            var original = EmailListVM.SelectedEmail;
            if (original == null) return;
            // The "Re:" check is case-sensitive, so "Re: Hi" is kept as it is while "re: Hi"
            // becomes "Re: re: Hi".
            var subject = original.Subject.StartsWith("Re:") ? original.Subject : "Re: " + original.Subject;
            var replyBody = _composeLaunch.BuildQuotedBodyAsHtml(original, "reply");

            // Own address from the message's account, else the current one.
            var myAddress = _accountManager.Accounts.FirstOrDefault(a => a.Id == original.AccountId)?.EmailAddress
                            ?? CurrentAccount?.EmailAddress;
            // The own address falls back to the current account's address when the message's
            // account is not found.
            var recipients = ReplyRecipients.ForReplyAll(original, myAddress);
            var composer = _composeLaunch.CreateComposer(original, recipients.To, subject, replyBody, cc: recipients.Cc);
            if (composer != null) OpenNewComposer(composer);
        }

        private void ReplyToEmail()
        {
            var original = EmailListVM.SelectedEmail;
            if (original == null) return;
            var subject = original.Subject.StartsWith("Re:") ? original.Subject : "Re: " + original.Subject;
            var replyBody = _composeLaunch.BuildQuotedBodyAsHtml(original, "reply");
            // The reply is addressed to the recipients ReplyRecipients.ForReply picks from the
            // original, with no Cc.
            var composer = _composeLaunch.CreateComposer(original, ReplyRecipients.ForReply(original).To, subject, replyBody);
            if (composer != null) OpenNewComposer(composer);
        }

        public void ReplyToEmailWithContent(EmailMessage? originalEmail, string replyBody)
        {
            if (originalEmail == null) return;
            var subject = originalEmail.Subject.StartsWith("Re:") ? originalEmail.Subject : "Re: " + originalEmail.Subject;

            // The reply text goes above the wrapped citation box.
            var combinedBody = $"<p>{replyBody}</p><br/><br/>" + _composeLaunch.BuildQuotedBodyAsHtml(originalEmail, "reply");
            var composer = _composeLaunch.CreateComposer(originalEmail, ReplyRecipients.ForReply(originalEmail).To, subject, combinedBody);
            if (composer != null) OpenNewComposer(composer);
        }

        private void ForwardEmail()
        {
            var originalEmail = EmailListVM.SelectedEmail;
            if (originalEmail == null) return;

            // Forwards get a "Fwd:" prefix unless the subject already starts with it,
            // case-sensitive, and open with no recipients.
            var subject = originalEmail.Subject.StartsWith("Fwd:") ? originalEmail.Subject : "Fwd: " + originalEmail.Subject;
            var body = _composeLaunch.BuildQuotedBodyAsHtml(originalEmail, "forward");
            var composer = _composeLaunch.CreateComposer(originalEmail, "", subject, body);
            if (composer == null) return;
            OpenNewComposer(composer);

            // Original attachments are added after the composer is already visible,
            // asynchronously, with failures logged.
            TaskExtensions.SafeFireAndForget(composer.AttachForwardedFilesAsync(originalEmail), _logger, nameof(composer.AttachForwardedFilesAsync));
        }

        private ComposeViewModel? CreateComposer(EmailMessage? originalEmail, string to, string subject, string? body)
            => _composeLaunch.CreateComposer(originalEmail, to, subject, body, CurrentAccount);

        private async Task ShareEmailAsync()
        {
            var original = EmailListVM.SelectedEmail;
            if (original == null) return;

            // Unlike forwarding, the share subject gets "Fwd: " unconditionally, and the body
            // starts empty.
            var composer = CreateComposer(original, "", "Fwd: " + original.Subject, "");
            if (composer == null) return;

            // A failed raw-message fetch must not veto the share.
            // Non-fatal: share the text alone, rather than blocking the whole
            // action on one failed sub-fetch.
            try
            {
                var service = _accountManager.GetServiceForAccount(original.AccountId);
                // With no service for the message's account, no raw bytes are fetched and the
                // share carries no .eml attachment.
                var bytes = service != null ? await service.GetRawMessageAsync(original.FolderPath, original.Uid) : null;
                if (bytes != null && bytes.Length > 0)
                {
                    // The file name comes from the sanitised subject with an .eml extension.
                    var tempPath = TempMailFiles.NewPath(SafeFileName(original.Subject) + ".eml", "message.eml");
                    await System.IO.File.WriteAllBytesAsync(tempPath, bytes);
                    DownloadMark.Apply(tempPath);
                    composer.Attachments.Add(tempPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Share: could not attach the .eml, sharing without it: {ex.Message}");
            }

            // The composer opens only after the attach attempt finishes or fails, so it appears
            // once, with or without the .eml.
            OpenNewComposer(composer);
        }

        /// <summary>
        /// Each character the platform forbids in file names is replaced with an underscore, so
        /// "a/b" becomes "a_b". A blank or whitespace-only result becomes "message".
        /// </summary>
        private static string SafeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "message" : name;
        }

        public async Task ShutdownAsync()
        {
            // Awaits the background sync shutdown; no other service is stopped here.
            if (_backgroundSyncService != null)
                await _backgroundSyncService.StopAsync();
        }

        /// <summary>
        /// Re-evaluates every command whose CanExecute reads CanSendMail; the other selection
        /// commands do not depend on it.
        /// </summary>
        private void NotifySendCommands()
        {
            (NewMessageCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
            (ReplyCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
            (ReplyAllCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
            (ForwardCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
            (ShareCommand as AsyncRelayCommand<object>)?.NotifyCanExecuteChanged();
        }

        private void EmailListVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to SelectedEmail matters here: it re-evaluates the seven commands that
            // need a selected message.
            if (e.PropertyName == nameof(EmailListVM.SelectedEmail))
            {
                (ReplyCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
                (ReplyAllCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
                (ForwardCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
                (ShareCommand as AsyncRelayCommand<object>)?.NotifyCanExecuteChanged();
                (DeleteCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
                (ArchiveCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
                (MoveToInboxCommand as RelayCommand<object>)?.NotifyCanExecuteChanged();
                return;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// True only when an undo-send service exists and reports a pending send.
        /// </summary>
        public bool IsUndoSendVisible => _undoSendService?.HasPending == true;

        public string UndoSendText
        {
            get
            {
                var pending = _undoSendService?.Current;
                if (pending == null) return string.Empty;
                var secRemaining = pending.SecondsRemaining;
                // For example, 4 seconds remaining shows "Sending in 4s"; at 0 or below it shows
                // "Sending...".
                return secRemaining > 0 ? $"Sending in {secRemaining}s" : "Sending...";
            }
        }

        public ICommand UndoSendCommand { get; private set; }

        private void OnUndoPendingChanged()
        {
            // Runs on the UI dispatcher, since the service may report changes from another thread.
            _dispatcherService.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsUndoSendVisible));
                OnPropertyChanged(nameof(UndoSendText));
                // Refresh the countdown text while a send is pending.
                if (_undoSendService.HasPending)
                {
                    if (_undoCountdownTimer == null)
                    {
                        // Ticks every 500 ms so the countdown text changes about twice per second;
                        // the timer is created once and reused.
                        _undoCountdownTimer = new System.Timers.Timer(500) { AutoReset = true };
                        _undoCountdownTimer.Elapsed += (_, _) => _dispatcherService.Invoke(() => OnPropertyChanged(nameof(UndoSendText)));
                    }
                    _undoCountdownTimer.Start();
                }
                else
                {
                    // Stopping the timer when nothing is pending stops the text refreshes; the
                    // visibility property has already been raised above.
                    _undoCountdownTimer?.Stop();
                }
            });
        }

        private async Task ExecuteUndoSendAsync()
        {
            var pending = _undoSendService?.Current;
            if (pending == null) return;
            // TryUndoAsync returning false means the message had already left, so the user is told
            // it could not be undone.
            var tooLate = !await _undoSendService!.TryUndoAsync(pending.EmailId);
            if (tooLate)
            {
                _dialogService.ShowError("Already sent", "That message had already gone to the mail server, so it could not be undone.");
                return;
            }

            var row = await _dataStore.GetEmailByIdAsync(pending.EmailId);
            if (row == null) return;
            // The composer is rebuilt from the stored row: recipients, subject, body, then Cc,
            // Bcc, thread, and attachments that have a file path.
            var cv = CreateComposer(null, row.To ?? "", row.Subject ?? "", row.Body ?? "");
            if (cv == null) return;
            cv.Cc = row.Cc ?? ""; cv.Bcc = row.Bcc ?? "";
            cv.ContinueThread(row);
            if (row.Attachments != null)
                foreach (var att in row.Attachments)
                    if (!string.IsNullOrEmpty(att.FilePath)) cv.Attachments.Add(att.FilePath);
            OpenNewComposer(cv);
        }

        // The list's right-click "Edit" on a saved draft —
        // reuses the composer if this exact draft is already open (or minimized),
        // otherwise opens a new one and resumes the draft in it.
        private void OnRequestEditSavedDraft(EmailMessage draft)
        {
            // Dispatched to the UI thread first, then run fire-and-forget with logging, because
            // the list raises the request synchronously.
            _dispatcherService.InvokeAsync(() =>
                TaskExtensions.SafeFireAndForget(OpenSavedDraftAsync(draft), _logger, nameof(OnRequestEditSavedDraft)));
        }

        private async Task OpenSavedDraftAsync(EmailMessage draft)
        {
            // Searches both stacks, so a draft already being edited, even minimized, is restored
            // instead of opened twice.
            var existing = OpenComposers.Concat(MinimizedComposers).FirstOrDefault(c => c.IsEditingDraft(draft));
            if (existing != null) { RestoreComposer(existing); return; }

            // The draft's own account is used, falling back to the current one when it is not
            // found.
            var account = _accountManager.Accounts.FirstOrDefault(a => a.Id == draft.AccountId) ?? CurrentAccount;
            var composer = _composeLaunch.CreateComposer(null, "", "", null, account);
            if (composer == null) return;
            OpenNewComposer(composer);
            // The composer is shown before the draft content is resumed into it.
            await composer.ResumeSavedDraftAsync(draft, false);
        }

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            // CallerMemberName fills in the property name when called from a setter without an
            // argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private async Task ExecuteSearch()
        {
            // A blank query or a missing account clears the results on the dispatcher and returns.
            if (string.IsNullOrWhiteSpace(SearchText) || CurrentAccount == null)
            {
                _dispatcherService.Invoke(() => SearchResults.Clear());
                return;
            }
            // The query is snapshotted so that a result can be compared with the box's text once
            // the search returns.
            var asked = SearchText;
            // In the unified view the search spans every account's id; otherwise it covers only
            // the current account.
            var results = EmailListVM.IsUnifiedView
                ? await _searchService.SearchAcrossAsync(asked, _accountManager.Accounts.Select(account => account.Id).ToList())
                : await _searchService.SearchAsync(asked, CurrentAccount.Id);

            _dispatcherService.Invoke(() =>
            {
                SearchResults = new ObservableCollection<SearchResultItem>(results);
                // "No results" only for a search that matched nothing AND hasn't
                // been cleared or superseded.
                ShowNoSearchResults = results.Count == 0 && asked == SearchText && !string.IsNullOrWhiteSpace(asked);
                // The text is always refreshed from the snapshot, though it shows only when the
                // flag above is true.
                NoSearchResultsText = $"No mail matches “{asked.Trim()}”.";
            });
        }

        /// <summary>
        /// The collection event is synchronous, so the async work is fire-and-forget with its
        /// failures logged.
        /// </summary>
        private void OnAccountsChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => TaskExtensions.SafeFireAndForget(OnAccountsChangedAsync(e), _logger, nameof(OnAccountsChanged));

        private async Task OnAccountsChangedAsync(NotifyCollectionChangedEventArgs e)
        {
            // Only removals are handled; added or reset accounts are picked up elsewhere, for
            // example by HandleSettingsSavedAsync.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // When the last account is removed, folders, messages and the reading pane are
                // cleared and the add-account settings tab is shown.
                if (_accountManager.Accounts.Count == 0)
                {
                    _logger.LogInformation("Last account removed. Clearing UI...");
                    FolderListVM.ClearFolders();
                    EmailListVM.ClearEmails();
                    ReadingPaneVM.DisplayedEmail = null;
                    CurrentAccount = null;
                    NavigateCommand.Execute("AddAccount");
                }
                else
                {
                    await FolderListVM.LoadAllAccountsAsync();
                    // The default account is switched to only when the current account was removed
                    // or there is no current account.
                    if (CurrentAccount == null || !_accountManager.Accounts.Any(a => a.Id == CurrentAccount.Id))
                    {
                        var fallback = _accountManager.GetDefaultAccount();
                        await SwitchAccountAsync(fallback);
                    }
                }
            }
        }

        private async Task ExecuteOpenSearchResult(object? parameter)
        {
            // Header rows in the results popup are ignored.
            if (parameter is SearchResultItem result && !result.IsHeader)
            {
                SearchText = result.Title;
                IsSearchPopupOpen = false;
                // The "Mail" branch of ExecuteNavigateView runs without awaiting, so the content
                // is the mail workspace by the next check.
                NavigateCommand.Execute("Mail");

                if (CurrentContentViewModel is MailWorkspaceViewModel mailVM)
                {
                    var listVM = mailVM.EmailListVM;
                    if (CurrentAccount == null) return;

                    if (result.Type == "Contact")
                    {
                        // Uses the contact address when present, else the result title, and shows
                        // the matching messages under a "From:" header.
                        var emails = await _dataStore.GetEmailSummariesFromContactAsync(result.ContactAddress ?? result.Title, CurrentAccount.Id);
                        listVM.LoadSearchResults(emails, $"From: {result.Title}");
                    }
                    else if (result.Type == "Email" && result.DataObject is EmailMessage email)
                    {
                        // An email hit loads as a one-item result list and is also shown directly
                        // in the reading pane.
                        listVM.LoadSearchResults(new List<EmailMessage> { email }, "Search Result");
                        ReadingPaneVM.DisplayedEmail = email;
                    }
                }
            }
        }
    }
}
