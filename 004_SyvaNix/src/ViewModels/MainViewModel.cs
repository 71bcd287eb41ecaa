/*
 * Main-window view model that receives its services and child view models through the constructor,
 * wires their events together and routes user actions to them: navigation, account switching,
 * folder selection, search, theming, composing, replying, forwarding, attachment download,
 * calendar event editing and undo-send. CurrentAccount is the shared state most handlers read to
 * decide which account's folders, mail, search and composer to use. OpenComposers and
 * EventEditorVM together decide whether the reading pane or a modal overlay is shown.
 * LoadInitialDataAsync loads the accounts, opens the default one and starts background sync.
 * ShutdownAsync stops that sync, and Dispose detaches the handlers the constructor attached.
 */
using CommunityToolkit.Mvvm.Input;
using Telnotor.Logging;
using AlveNix.Core;
using AlveNix.Core.enums;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using SyvaNix.Helper;
using SyvaNix.ViewModels;
using SyvaNix.Views;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace SyvaNix.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged through OnPropertyChanged for every bindable value. Disposal is
    /// needed because the constructor subscribes to long-lived services and to static system
    /// events.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // ==========================================
        // 1. Services (clean DI with injected logger)
        // ==========================================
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
        /// Search debounce timer, set to 300 ms with AutoReset off. Each SearchText change stops
        /// and restarts it, so only a pause in typing fires ExecuteSearch. Elapsed is raised on a
        /// thread-pool thread, which is why ExecuteSearch marshals its result updates through the
        /// dispatcher.
        /// </summary>
        private Timer _debounceTimer;
        private readonly MlEngineApiService _mlEngineApi;
        private readonly DirectoryApiService _directoryApi;
        private readonly UndoSendService _undoSendService;

        // ==========================================
        // 2. child view Model
        // ==========================================
        public MailWorkspaceViewModel MailWorkspaceVM { get; private set; }
        public CalendarViewModel CalendarVM { get; private set; }
        public ContactsViewModel ContactsVM { get; private set; }
        public FolderListViewModel FolderListVM { get; private set; }
        public ReadingPaneViewModel ReadingPaneVM { get; private set; }
        public EmailListViewModel EmailListVM { get; private set; }
        /// <summary>
        /// CreateComposer throws InvalidOperationException if this is null, because every composer
        /// is handed the settings view model.
        /// </summary>
        public SettingsViewModel SettingsVM { get; private set; }

        // ==========================================
        // 3. Properties & State
        // ==========================================
        private readonly ChatMeetingLinkService _chatMeetingLink;
        private readonly CalendarApiService _calendarApi;
        private readonly ProfilePhotoManager _profilePhotoManager;
        private readonly IdentitySession _identitySession;
        /// <summary>
        /// Holds whichever child view model the navigation chose. The constructor starts it at
        /// MailWorkspaceVM, and LoadInitialDataAsync switches it to SettingsVM when no accounts
        /// exist.
        /// </summary>
        private object _currentContentViewModel;
        private string _windowTitle;
        private bool _isLoading;
        private EmailAccount _currentAccount;
        private string _profilePhotoPath;
        /// <summary>
        /// View name shown as active. It is set before the content switch, so an unrecognised name
        /// still changes it while the content stays as it was.
        /// </summary>
        private string _activeView = string.Empty;
        private string _searchText = string.Empty;
        private ObservableCollection<SearchResultItem> _searchResults = new ObservableCollection<SearchResultItem>();
        private EventComposeViewModel _eventEditorVM;
        private bool _isSearchPopupOpen;
        private bool _isDarkTheme;
        /// <summary>
        /// Starts at "Light" to match IsDarkTheme being false. It changes only through
        /// ApplyThemeByName.
        /// </summary>
        private string _selectedThemeName = "Light";

        /// <summary>
        /// The setter has no equality check, so every assignment raises a change. It also
        /// re-evaluates NewMessageCommand, because CanCompose depends on an account being selected.
        /// </summary>
        public EmailAccount CurrentAccount
        {
            get => _currentAccount;
            set
            {
                _currentAccount = value;
                OnPropertyChanged(nameof(CurrentAccount));
                // The pattern match only succeeds once the constructor has created
                // NewMessageCommand as a RelayCommand<object>. Before that it is skipped.
                if (NewMessageCommand is RelayCommand<object> compose) compose.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Exposes the account manager itself so bindings can reach its account list.
        /// </summary>
        public AccountManagerService AccountManager => _accountManager;
        public ICommand NavigateCommand { get; }
        public ICommand NewMessageCommand { get; }
        public ICommand MinimizeCommand { get; private set; }
        public ICommand RestoreCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        public ICommand DownloadAttachmentCommand { get; private set; }
        public ICommand ReplyCommand { get; set; }
        public ICommand ReplyAllCommand { get; private set; }
        public ICommand ForwardCommand { get; private set; }
        public ICommand SwitchAccountCommand { get; }
        public ICommand AddAccountCommand { get; }
        public ICommand ArchiveCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand OpenSignatureSettingsCommand { get; private set; }
        public ICommand AddProfilePhotoCommand { get; private set; }
        public ICommand RemoveProfilePhotoCommand { get; private set; }

        public string ProfilePhotoPath
        {
            get => _profilePhotoPath;
            set
            {
                _profilePhotoPath = value;
                OnPropertyChanged(nameof(ProfilePhotoPath));
            }
        }

        /// <summary>
        /// Null when no one is signed in, so bindings can hide the user id.
        /// </summary>
        public string RegisteredPortalUserId => _identitySession.IsSignedIn ? _identitySession.Email : null;

        /// <summary>
        /// The checks run in order and the first match wins. A session that is signed in,
        /// registered, Blocked and also read-only shows "Subscription ended", because Blocked is
        /// tested before read-only. A signed-out session yields null.
        /// </summary>
        public string PortalSubscriptionStatusText
        {
            get
            {
                if (!_identitySession.IsSignedIn) return null;
                if (!_identitySession.IsRegistered) return "Not registered in Telnotor Portal";
                if (_identitySession.AccessLevel == PortalAccessLevel.Blocked) return "Registered · Subscription ended";
                if (_identitySession.IsReadOnly) return "Registered · Read-only (subscription expired)";
                if (!_identitySession.IsPortalSeatActive) return "Registered · Seat inactive";
                return "Registered · Active";
            }
        }

        /// <summary>
        /// Uses only the signed-in, registered, read-only and seat flags. Failing sign-in or
        /// registration gives red, read-only or an inactive seat gives amber, and anything else
        /// gives green. Each get creates a new brush.
        /// </summary>
        public Brush PortalSubscriptionStatusBrush
        {
            get
            {
                if (!_identitySession.IsSignedIn || !_identitySession.IsRegistered)
                    return new SolidColorBrush(Color.FromRgb(224, 67, 67));   // red  #E04343
                if (_identitySession.IsReadOnly || !_identitySession.IsPortalSeatActive)
                    return new SolidColorBrush(Color.FromRgb(224, 159, 26));  // amber #E09F1A
                return new SolidColorBrush(Color.FromRgb(46, 160, 74));       // green #2EA04A
            }
        }

        public bool ShowReadOnlyBanner => _identitySession.IsReadOnly;

        /// <summary>
        /// Empty unless read-only. When ReadOnlyUntil has a value, a sentence with that date in
        /// local time is appended, formatted as day, abbreviated month and year. When the access
        /// level is stale, a note says the shown state is the last one known.
        /// </summary>
        public string ReadOnlyBannerText
        {
            get
            {
                if (!_identitySession.IsReadOnly) return string.Empty;
                var until = _identitySession.ReadOnlyUntil;
                string untilText = until.HasValue ? $" You can read existing mail until {until.Value.ToLocalTime():d MMM yyyy}." : string.Empty;
                string staleHint = _identitySession.AccessLevelIsStale
                    ? " (subscription status could not be confirmed — showing last known state)"
                    : string.Empty;
                return $"Subscription expired — read-only mode.{untilText} Sending, calendar changes and AI features are disabled.{staleHint}";
            }
        }

        /// <summary>
        /// Composers shown inline. A composer is kept in at most one of the two lists:
        /// MinimizeComposer and RestoreComposer move it between them, and pop-out or close removes
        /// it from both.
        /// </summary>
        public ObservableCollection<ComposeViewModel> OpenComposers { get; set; }
        public ObservableCollection<ComposeViewModel> MinimizedComposers { get; set; }

        public string ActiveView
        {
            get => _activeView;
            set
            {
                _activeView = value;
                OnPropertyChanged(nameof(ActiveView));
            }
        }

        public object CurrentContentViewModel
        {
            get => _currentContentViewModel;
            set
            {
                _currentContentViewModel = value;
                OnPropertyChanged(nameof(CurrentContentViewModel));
            }
        }

        /// <summary>
        /// Raises a change only when the value actually differs, unlike most setters here.
        /// </summary>
        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Minimized composers do not count. With one composer minimized and none open, and no
        /// event editor, the reading pane is visible.
        /// </summary>
        public bool IsReadingPaneVisible => OpenComposers.Count == 0 && EventEditorVM == null;

        /// <summary>
        /// Always the opposite of IsReadingPaneVisible. Both are raised together wherever
        /// OpenComposers or EventEditorVM changes.
        /// </summary>
        public bool IsModalOverlayVisible => OpenComposers.Count > 0 || EventEditorVM != null;

        /// <summary>
        /// Setting an editor shows the overlay, and null closes it. The three computed visibility
        /// properties are raised here because they depend on this value.
        /// </summary>
        public EventComposeViewModel EventEditorVM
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

        /// <summary>
        /// Any assignment, including the ones made in code when a folder or search result is
        /// opened, restarts the debounce timer. The popup is opened whenever the text is non-empty.
        /// The timer must already exist, so this cannot be set before the constructor creates it.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Stopping and then starting resets the 300 ms countdown, so a keystroke at 250 ms
                // delays the search until 300 ms after that keystroke.
                _debounceTimer.Stop();
                _debounceTimer.Start();
                IsSearchPopupOpen = !string.IsNullOrEmpty(value);
            }
        }

        /// <summary>
        /// ExecuteSearch replaces this collection as a whole on a hit and clears it in place when
        /// the query is empty, so bindings see either a property change or a collection change.
        /// </summary>
        public ObservableCollection<SearchResultItem> SearchResults
        {
            get => _searchResults;
            set
            {
                _searchResults = value;
                OnPropertyChanged(nameof(SearchResults));
            }
        }

        public bool IsSearchPopupOpen
        {
            get => _isSearchPopupOpen;
            set
            {
                _isSearchPopupOpen = value;
                OnPropertyChanged(nameof(IsSearchPopupOpen));
            }
        }

        /// <summary>
        /// Only reports the state. The actual palette is changed in ApplyThemeByName, which is the
        /// only place that sets this after construction.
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

        public string SelectedThemeName
        {
            get => _selectedThemeName;
            set
            {
                if (_selectedThemeName != value)
                {
                    _selectedThemeName = value;
                    OnPropertyChanged(nameof(SelectedThemeName));
                }
            }
        }

        /// <summary>
        /// Takes a bool, where true means dark. It forwards to ApplyThemeByName.
        /// </summary>
        public ICommand ToggleThemeCommand { get; private set; }
        public ICommand ApplyThemeByNameCommand { get; private set; }

        public ICommand OpenSearchResultCommand { get; }

        // ==========================================
        // Advanced search (Gmail-style mockup parity)
        // ==========================================
        private bool _isAdvancedSearchOpen;
        /// <summary>
        /// Toggled by ToggleAdvancedSearchCommand. It is closed once ExecuteAdvancedSearch builds a
        /// non-empty query.
        /// </summary>
        public bool IsAdvancedSearchOpen
        {
            get => _isAdvancedSearchOpen;
            set { _isAdvancedSearchOpen = value; OnPropertyChanged(nameof(IsAdvancedSearchOpen)); }
        }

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

        /// <summary>
        /// Starts at 2, and ClearAdvancedSearchCommand resets it to the same value.
        /// </summary>
        private int _advDateWithinIndex = 2;
        public int AdvDateWithinIndex { get => _advDateWithinIndex; set { _advDateWithinIndex = value; OnPropertyChanged(nameof(AdvDateWithinIndex)); } }

        /// <summary>
        /// Index 0 adds no folder filter. Indexes 1, 2 and 3 add in:inbox, in:sent and in:drafts in
        /// ExecuteAdvancedSearch.
        /// </summary>
        private int _advSearchInIndex;
        public int AdvSearchInIndex { get => _advSearchInIndex; set { _advSearchInIndex = value; OnPropertyChanged(nameof(AdvSearchInIndex)); } }

        public ICommand ToggleAdvancedSearchCommand { get; }
        public ICommand ApplyAdvancedSearchCommand { get; }
        public ICommand ClearAdvancedSearchCommand { get; }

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
            UndoSendService undoSendService)
        {
            _identitySession = identitySession;
            // Access changes can arrive at any time, so the banner, the status text and the brush
            // are raised again. InvalidateRequerySuggested asks WPF to re-query CanExecute for
            // commands that listen to CommandManager.
            _identitySession.AccessChanged += () =>
            {
                OnPropertyChanged(nameof(ShowReadOnlyBanner));
                OnPropertyChanged(nameof(ReadOnlyBannerText));
                OnPropertyChanged(nameof(PortalSubscriptionStatusText));
                OnPropertyChanged(nameof(PortalSubscriptionStatusBrush));
                CommandManager.InvalidateRequerySuggested();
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
            FolderListVM = folderListVM;
            ReadingPaneVM = readingPaneVM;
            EmailListVM = emailListVM;
            SettingsVM = settingsVM;
            _mlEngineApi = mlEngineApi;
            _directoryApi = directoryApi;
            _undoSendService = undoSendService;
            // Undo-send state changes drive the undo bar and its countdown timer through
            // OnUndoPendingChanged.
            _undoSendService.PendingChanged += OnUndoPendingChanged;
            _chatMeetingLink = chatMeetingLink;
            _calendarApi = calendarApi;
            _profilePhotoManager = profilePhotoManager;

            WindowTitle = "SyvaNix";
            OpenComposers = new ObservableCollection<ComposeViewModel>();
            // Keeps both visibility flags in step with adding and removing inline composers,
            // wherever that happens.
            OpenComposers.CollectionChanged += (s, e) => { OnPropertyChanged(nameof(IsReadingPaneVisible)); OnPropertyChanged(nameof(IsModalOverlayVisible)); };
            MinimizedComposers = new ObservableCollection<ComposeViewModel>();

            IsDarkTheme = false;

            // Load profile photo
            AddProfilePhotoCommand = new RelayCommand(() => SetProfilePhotoAsync().SafeFireAndForget(_logger, "SetProfilePhotoAsync"));
            RemoveProfilePhotoCommand = new RelayCommand(() => RemoveProfilePhotoAsync().SafeFireAndForget(_logger, "RemoveProfilePhotoAsync"));
            // Starts loading the saved photo without blocking construction. ProfilePhotoPath is
            // set when the load finishes.
            LoadProfilePhotoAsync().SafeFireAndForget(_logger, "LoadProfilePhotoAsync");

            // Gives the reading pane a callback that opens a reply composer with the given text
            // placed above the quoted original.
            ReadingPaneVM.AssignReplyAction((email, content) => ReplyToEmailWithContent(email, content));

            // Parameters that are not EmailAccount are ignored.
            SwitchAccountCommand = new AsyncRelayCommand<object>(async (p) =>
            {
                if (p is EmailAccount acc)
                {
                    await SwitchAccountAsync(acc);
                }
            });

            // Accepts either a view name string or an EmailAccount; see ExecuteNavigateView.
            NavigateCommand = new AsyncRelayCommand<object>(ExecuteNavigateView);
            NewMessageCommand = new RelayCommand<object>(OpenNewComposer, CanCompose);
            UndoSendCommand = new RelayCommand(() => ExecuteUndoSendAsync().SafeFireAndForget(_logger, "ExecuteUndoSendAsync"));
            MinimizeCommand = new RelayCommand<object>(MinimizeComposer);
            RestoreCommand = new RelayCommand<object>((p) => RestoreComposer(p));
            CloseCommand = new RelayCommand<object>((p) => CloseComposer(p));

            // Reply, reply-all and forward need a selected email and a session allowed to send.
            // EmailListVM_PropertyChanged re-evaluates them when the selection changes.
            ReplyCommand = new RelayCommand<object>((p) => ReplyToEmail(), (p) => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            ReplyAllCommand = new RelayCommand<object>((p) => ReplyAllToEmail(), (p) => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            ForwardCommand = new RelayCommand<object>((p) => ForwardEmail(), (p) => EmailListVM.SelectedEmail != null && _identitySession.CanSendMail);
            DownloadAttachmentCommand = new RelayCommand<object>(async (param) => await DownloadAttachment(param));
            OpenSearchResultCommand = new AsyncRelayCommand<object>(ExecuteOpenSearchResult);
            // Goes to the Settings view with tab 0, not the "AddAccount" route, which would pick
            // tab 1.
            AddAccountCommand = new RelayCommand<object>((p) => NavigateCommand.Execute("Settings"));

            // Delete passes the selected email, while Archive passes null to its list command.
            // Both are enabled only while an email is selected.
            DeleteCommand = new RelayCommand<object>(
                (p) => EmailListVM.DeleteEmailCommand.Execute(EmailListVM.SelectedEmail),
                (p) => EmailListVM.SelectedEmail != null);

            ArchiveCommand = new RelayCommand<object>(
                (p) => EmailListVM.ArchiveEmailCommand.Execute(null),
                (p) => EmailListVM.SelectedEmail != null);

            ToggleThemeCommand = new RelayCommand<bool>(ApplyTheme);
            ApplyThemeByNameCommand = new RelayCommand<string>(ApplyThemeByName);
            OpenSignatureSettingsCommand = new RelayCommand<object>(ExecuteOpenSignatureSettings);

            // Advanced search commands — defined earlier (assigned here instead of inline property initializers)
            ToggleAdvancedSearchCommand = new RelayCommand<object>(p => { IsAdvancedSearchOpen = !IsAdvancedSearchOpen; });
            ApplyAdvancedSearchCommand = new RelayCommand<object>(p => ExecuteAdvancedSearch().SafeFireAndForget(_logger, "ExecuteAdvancedSearch"));
            // Resets every advanced field to the same defaults its field initializer uses.
            ClearAdvancedSearchCommand = new RelayCommand<object>(p =>
            {
                AdvFrom = ""; AdvTo = ""; AdvSubject = ""; AdvHasWords = "";
                AdvDoesntHave = ""; AdvHasAttachment = false;
                AdvDateWithinIndex = 2; AdvSearchInIndex = 0;
            });

            // Opens an event editor for a new event on the given date, sending as CurrentAccount.
            // Save adds the event to the calendar and then closes the editor. Cancel just closes
            // it, because clearing EventEditorVM hides the overlay.
            CalendarVM.OpenEventEditorAction = (date) =>
            {
                var editor = new EventComposeViewModel(date, _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount, _chatMeetingLink);
                editor.OnSave = (newEvent) =>
                {
                    CalendarVM.AddEventToCalendar(newEvent);
                    EventEditorVM = null;
                };
                editor.OnCancel = () => { EventEditorVM = null; };
                EventEditorVM = editor;
            };
            // Same as the new-event case, but it edits an existing event. Saving updates it in
            // place, and deleting removes it by Id. Each of the three outcomes clears
            // EventEditorVM.
            CalendarVM.OpenEventEditorForEditAction = (evt) =>
            {
                var editor = new EventComposeViewModel(evt, _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount, _chatMeetingLink);
                editor.OnSave = (updated) =>
                {
                    CalendarVM.UpdateEventInCalendar(updated);
                    EventEditorVM = null;
                };
                editor.OnCancel = () => { EventEditorVM = null; };
                editor.OnDelete = (deleted) =>
                {
                    CalendarVM.RemoveEventFromCalendar(deleted.Id);
                    EventEditorVM = null;
                };
                EventEditorVM = editor;
            };

            // Add Calendar
            ReadingPaneVM.RequestAddMeetingToCalendar += (details) =>
            {
                var editor = new EventComposeViewModel(
                    details.StartTimeUtc!.Value.ToLocalTime(),
                    _dialogService, _calendarApi, _logger, _directoryApi, _smtpService, CurrentAccount,
                    _chatMeetingLink)
                {
                    Subject = details.Title,
                    StartTime = details.StartTimeUtc.Value.ToLocalTime(),
                    EndTime = (details.EndTimeUtc ?? details.StartTimeUtc.Value.AddHours(1)).ToLocalTime(),
                    Location = details.Location ?? string.Empty,
                    Description = string.IsNullOrWhiteSpace(details.MeetingLink) ? string.Empty : $"Join: {details.MeetingLink}"
                };
                editor.OnSave = (newEvent) =>
                {
                    CalendarVM.AddEventToCalendar(newEvent);
                    EventEditorVM = null;
                };
                editor.OnCancel = () => { EventEditorVM = null; };
                EventEditorVM = editor;
            };

            // These subscriptions are matched one for one by the removals in Dispose.
            _accountManager.Accounts.CollectionChanged += OnAccountsChanged;
            FolderListVM.FolderSelected += OnFolderSelected;
            SettingsVM.OnConfigurationSaved += HandleSettingsSaved;
            _backgroundSyncService.FoldersUpdated += OnFoldersUpdatedFromServer;
            _emailSyncService.OnNewEmailReceived += OnNewEmailReceived_ShowNotification;
            _emailSyncService.SyncCompleted += OnSyncCompleted_UpdateUnreadCounts;
            EmailListVM.PropertyChanged += EmailListVM_PropertyChanged;
            SubscribeNetworkAndPowerEvents();

            // Setup debounce timer for search (300 ms delay)
            _debounceTimer = new Timer(300);
            _debounceTimer.AutoReset = false;
            _debounceTimer.Elapsed += (s, e) => ExecuteSearch().SafeFireAndForget(_logger, "ExecuteSearch");

            // The app opens on the mail workspace.
            ActiveView = "Mail";
            CurrentContentViewModel = MailWorkspaceVM;
            _logger.LogInformation("MainViewModel initialized via DI.");
        }


        // ==========================================
        // Dispose & Cleanup
        // ==========================================
        public void Dispose()
        {
            // Removes the same handlers the constructor attached, so long-lived services and the
            // static system events stop calling into this instance. It then stops and disposes the
            // search timer.
            _logger.LogInformation("Disposing MainViewModel and unhooking events.");

            _accountManager.Accounts.CollectionChanged -= OnAccountsChanged;
            FolderListVM.FolderSelected -= OnFolderSelected;
            SettingsVM.OnConfigurationSaved -= HandleSettingsSaved;
            _backgroundSyncService.FoldersUpdated -= OnFoldersUpdatedFromServer;
            _emailSyncService.OnNewEmailReceived -= OnNewEmailReceived_ShowNotification;
            _emailSyncService.SyncCompleted -= OnSyncCompleted_UpdateUnreadCounts;
            EmailListVM.PropertyChanged -= EmailListVM_PropertyChanged;
            UnsubscribeNetworkAndPowerEvents();

            if (_debounceTimer != null)
            {
                _debounceTimer.Stop();
                _debounceTimer.Dispose();
            }
        }

        /// <summary>
        /// Turns the advanced fields into one query string of tokens. For example, From "sales",
        /// Subject "Q3 report", attachment ticked and SearchIn index 2 gives from:sales subject:"Q3
        /// report" has:attachment in:sent. Blank fields add nothing. If every field is blank,
        /// nothing runs and the panel stays open.
        /// </summary>
        private async Task ExecuteAdvancedSearch()
        {
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(AdvFrom)) sb.Append($"from:{AdvFrom.Trim()} ");
            if (!string.IsNullOrWhiteSpace(AdvTo)) sb.Append($"to:{AdvTo.Trim()} ");
            if (!string.IsNullOrWhiteSpace(AdvSubject)) sb.Append($"subject:\"{AdvSubject.Trim()}\" ");
            if (!string.IsNullOrWhiteSpace(AdvHasWords)) sb.Append($"{AdvHasWords.Trim()} ");
            // The minus is put in front of the whole trimmed text as entered.
            if (!string.IsNullOrWhiteSpace(AdvDoesntHave)) sb.Append($"-{AdvDoesntHave.Trim()} ");
            if (AdvHasAttachment) sb.Append("has:attachment ");
            switch (AdvSearchInIndex)
            {
                case 1: sb.Append("in:inbox "); break;
                case 2: sb.Append("in:sent "); break;
                case 3: sb.Append("in:drafts "); break;
                default: break;
            }
            string built = sb.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(built))
            {
                IsAdvancedSearchOpen = false;
                _debounceTimer.Stop();
                SearchText = built;
                // Runs the search at once instead of waiting for the debounce delay.
                await ExecuteSearch();
            }
        }

        // ==========================================
        // System Resume & Network Change Events
        // ==========================================
        private void SubscribeNetworkAndPowerEvents()
        {
            // Both are static events, which keep a reference to this instance until
            // UnsubscribeNetworkAndPowerEvents runs. A failure here is logged as a warning and
            // does not stop construction.
            try
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Network/Power subscription failed: {ex.Message}");
            }
        }

        private void UnsubscribeNetworkAndPowerEvents()
        {
            // Errors during removal are swallowed, so Dispose always continues.
            try
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }
            catch { }
        }

        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Only Resume restarts background sync. Suspend and other mode changes are ignored.
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                _logger.LogInformation("[SystemResume] Power resumed — restarting IMAP IDLE & background sync...");
                _backgroundSyncService.Start();
            }
        }
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // NetworkAddressChanged fires for any address change, so sync is restarted only when
            // some network interface reports being available.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                _logger.LogInformation("[NetworkChanged] Network re-connected — restarting IMAP IDLE & background sync...");
                _backgroundSyncService.Start();
            }
        }

        private void OnSyncCompleted_UpdateUnreadCounts(string folderPath)
        {
            // Needs a current account and a folder path. The count is updated under
            // CurrentAccount.Id even though only the folder path comes with the event.
            if (CurrentAccount != null && !string.IsNullOrEmpty(folderPath))
            {
                // Fire and forget is acceptable for UI background updates
                FolderListVM.UpdateUnreadCountAsync(CurrentAccount.Id, folderPath);
            }
        }

        // ==========================================
        // Event Handlers
        // ==========================================
        private void OnNewEmailReceived_ShowNotification(EmailMessage email)
        {
            // Always update unread counts when a message arrives via IMAP, regardless of folder/app visibility.
            if (email != null && !string.IsNullOrEmpty(email.AccountId) && !string.IsNullOrEmpty(email.FolderPath))
            {
                // Unread counts are refreshed for any account. Only the notification below is
                // limited to the current account.
                FolderListVM.UpdateUnreadCountAsync(email.AccountId, email.FolderPath);
            }

            if (CurrentAccount == null || email == null) return;

            // Application windows must be read on the UI thread, and this event can arrive from a
            // sync thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Only a focused window counts. A visible but unfocused window still lets the
                // toast appear.
                bool appIsVisible = Application.Current.Windows.OfType<Window>().Any(w => w.IsActive);
                if (appIsVisible)
                    return;

                bool isInboxFolder = (email.FolderPath ?? string.Empty).Equals("Inbox", StringComparison.OrdinalIgnoreCase);

                // A toast needs all of these: the current account, a folder named Inbox in any
                // letter case, a message not marked deleted, and neither of the placeholder sender
                // or subject strings.
                if (email.AccountId == CurrentAccount.Id &&
                    isInboxFolder &&
                    !email.IsDeleted &&
                    email.From != "(No Sender)" && email.Subject != "(No Subject)")
                {
                    _notificationHelper.ShowNewMailNotification(
                        email.From,
                        email.Subject,
                        email.AccountId,
                        email.FolderPath ?? string.Empty,
                        email.Uid);
                }
            });
        }

        /// <summary>
        /// CurrentAccount and the manager's active id are set first, then folders and the inbox are
        /// loaded and the reading pane is cleared. Load errors are logged only, and IsLoading is
        /// cleared after the catch either way. Parameters that are not EmailAccount do nothing.
        /// </summary>
        private async Task SwitchAccountAsync(object parameter)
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
                    // The inbox is always requested by the upper-case name "INBOX".
                    await EmailListVM.LoadEmailsForFolder("INBOX", targetAccount.Id);
                    ReadingPaneVM.DisplayedEmail = null;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error switching to account {targetAccount.EmailAddress}", ex);
                }
                IsLoading = false;
            }
        }

        private async Task LoadProfilePhotoAsync()
        {
            // Whatever LoadAsync returns, including null, becomes the bound path.
            ProfilePhotoPath = await _profilePhotoManager.LoadAsync();
        }

        private async Task SetProfilePhotoAsync()
        {
            var path = await _profilePhotoManager.SetAsync();
            // A null result keeps the current photo.
            if (path != null) ProfilePhotoPath = path;
        }

        private async Task RemoveProfilePhotoAsync()
        {
            await _profilePhotoManager.DeleteAsync();
            // The path is cleared after the delete, so the binding shows no photo.
            ProfilePhotoPath = null;
        }
        private void ExecuteOpenSignatureSettings(object obj)
        {
            // A borderless, transparent, fixed-size window, so the signature view draws its own
            // chrome. ShowDialog blocks the caller until the view model's RequestClose closes it.
            var editorWindow = new System.Windows.Window
            {
                Title = "Edit Signature",
                Width = 600,
                Height = 500,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = System.Windows.ResizeMode.NoResize
            };

            var viewModel = new SignatureEditorViewModel(_accountManager, new SignatureService());
            viewModel.RequestClose += () => editorWindow.Close();

            var view = new Views.SignatureEditorView { DataContext = viewModel };
            editorWindow.Content = view;

            editorWindow.ShowDialog();
        }

        /// <summary>
        /// A string selects a view, and an EmailAccount switches accounts. Any other parameter does
        /// nothing. The string branch never awaits, so the content has already changed when Execute
        /// returns.
        /// </summary>
        private async Task ExecuteNavigateView(object parameter)
        {
            if (parameter is string viewName)
            {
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
                    case "Settings":
                        SettingsVM.SelectedTabIndex = 0;
                        CurrentContentViewModel = SettingsVM;
                        break;
                    // ActiveView is overwritten to "Settings" so the navigation highlight matches,
                    // and tab 1 is opened instead of tab 0.
                    case "AddAccount":
                        ActiveView = "Settings";
                        SettingsVM.SelectedTabIndex = 1;
                        CurrentContentViewModel = SettingsVM;
                        break;
                }
            }
            else if (parameter is EmailAccount accountToSwitch)
            {
                await SwitchAccountAsync(accountToSwitch);
            }
        }

        private void ApplyTheme(bool isDark)
        {
            ApplyThemeByName(isDark ? "Dark" : "Light");
        }

        /// <summary>
        /// Dark, Ocean and Sunset use the dark base. Forest and Light use the light base. "Forest"
        /// gives IsDarkTheme false, the Light base and ThemeType.Forest. An unknown name such as
        /// "Mint" is still stored in SelectedThemeName but falls back to the Light overlay. Null or
        /// empty does nothing.
        /// </summary>
        private void ApplyThemeByName(string themeName)
        {
            if (string.IsNullOrEmpty(themeName)) return;

            SelectedThemeName = themeName;
            IsDarkTheme = themeName == "Dark" || themeName == "Ocean" || themeName == "Sunset";

            // Apply Material Design backgrounds
            var paletteHelper = new PaletteHelper();
            var theme = paletteHelper.GetTheme();
            theme.SetBaseTheme(IsDarkTheme ? BaseTheme.Dark : BaseTheme.Light);
            // The base palette is set first, and the custom overlay is then applied on top of it.
            paletteHelper.SetTheme(theme);

            // Apply our custom dynamic highlight dictionary overlay
            ThemeManager.ThemeType type = themeName switch
            {
                "Dark" => ThemeManager.ThemeType.Dark,
                "Ocean" => ThemeManager.ThemeType.Ocean,
                "Forest" => ThemeManager.ThemeType.Forest,
                "Sunset" => ThemeManager.ThemeType.Sunset,
                _ => ThemeManager.ThemeType.Light
            };
            ThemeManager.ApplyTheme(type);
        }

        /// <summary>
        /// Startup sequence: queue pending deletes, load accounts, open the default account, then
        /// start background sync. With no accounts, the content becomes Settings while ActiveView
        /// stays "Mail". Any exception is logged and shown in an error dialog, and IsLoading is
        /// always cleared.
        /// </summary>
        public async Task LoadInitialDataAsync(IProgress<(string message, int percent)> progress = null)
        {
            IsLoading = true;
            try
            {
                _logger.LogInformation("Starting LoadInitialDataAsync...");
                progress?.Report(("Cleaning up pending items...", 20));
                // Runs EnqueuePendingDeletes on the thread pool so it does not hold the UI thread.
                await Task.Run(async () =>
                {
                    _jobManager.EnqueuePendingDeletes();
                });

                progress?.Report(("Loading accounts...", 10));
                await _accountManager.LoadAccountsAsync();
                _logger.LogInformation($"Loaded {_accountManager.Accounts.Count} accounts.");

                if (_accountManager.Accounts.Any())
                {
                    // Sets the default account first so it can be logged. SwitchAccountAsync then
                    // assigns it again and loads its folders and inbox.
                    CurrentAccount = _accountManager.GetDefaultAccount();
                    _logger.LogInformation($"Default account selected: {CurrentAccount.EmailAddress}");

                    progress?.Report(("Connecting...", 30));
                    await SwitchAccountAsync(CurrentAccount);

                    _logger.LogInformation("Starting Background Sync Service...");
                    _backgroundSyncService.Start();

                    progress?.Report(("Ready!", 100));
                }
                else
                {
                    _logger.LogWarning("No accounts found. Redirecting to Settings.");
                    CurrentContentViewModel = SettingsVM;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error during LoadInitialDataAsync", ex);
                _dialogService.ShowError("Error", $"Failed to load data: {ex.Message}");
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Server folder updates for other accounts are ignored. The reload is started and not
        /// awaited.
        /// </summary>
        private void OnFoldersUpdatedFromServer(string accountId)
        {
            if (CurrentAccount != null && accountId == CurrentAccount.Id)
            {
                _ = FolderListVM.LoadFoldersForAccountAsync(accountId);
            }
        }

        private void OnFolderSelected(object sender, Folder selectedFolder)
        {
            OnFolderSelectedAsync(selectedFolder).SafeFireAndForget(_logger, "OnFolderSelected");
        }
        /// <summary>
        /// The folder decides the account. If the folder belongs to a different account,
        /// CurrentAccount changes without a full switch. Search text is cleared, and through the
        /// debounce that clears the results too. After the list loads, a high-priority sync of that
        /// folder is queued. Errors are logged only.
        /// </summary>
        private async Task OnFolderSelectedAsync(Folder selectedFolder)
        {
            try
            {
                if (selectedFolder != null && !string.IsNullOrEmpty(selectedFolder.Path) && EmailListVM != null)
                {
                    var accountIdToUse = selectedFolder.AccountId;
                    var selectedAccount = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountIdToUse);
                    // Compared by reference against the instance in the manager's list.
                    if (selectedAccount != null && CurrentAccount != selectedAccount)
                    {
                        CurrentAccount = selectedAccount;
                    }
                    if (!string.IsNullOrEmpty(SearchText))
                    {
                        SearchText = string.Empty;
                    }

                    await EmailListVM.LoadEmailsForFolder(selectedFolder.Path, accountIdToUse);
                    _jobManager.EnqueueFolderSync(accountIdToUse, selectedFolder.Path, isHighPriority: true);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("Error selecting folder", ex);
            }
        }

        
        /// <summary>
        /// Opens a specific message, as from a new-mail notification. An unknown account returns
        /// silently. The folder is loaded, then the message whose Uid matches is selected. If no
        /// loaded summary matches, the folder stays shown with nothing selected.
        /// </summary>
        public async Task NavigateToEmailAsync(string accountId, string folderPath, uint uid)
        {
            try
            {
               
                var targetAccount = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId);
                if (targetAccount == null) return;

              
                if (CurrentAccount?.Id != accountId)
                    CurrentAccount = targetAccount;

                
                CurrentContentViewModel = MailWorkspaceVM;
                ActiveView = "Mail";

              
                await EmailListVM.LoadEmailsForFolder(folderPath, accountId);

               
                var emailSummary = EmailListVM.Emails.FirstOrDefault(m => m.Uid == uid);
                if (emailSummary != null)
                {
                    EmailListVM.SelectedSummary = emailSummary;
                    
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("Error navigating to email from notification", ex);
            }
        }

        private void HandleSettingsSaved(object sender, EventArgs e)
        {
            HandleSettingsSavedAsync().SafeFireAndForget(_logger, "HandleSettingsSaved");
        }
        /// <summary>
        /// After settings are saved, accounts are reloaded and the app switches to the last account
        /// in the list whenever any exist. It fetches that account's folders from the server on the
        /// thread pool, stores them, reloads the folder pane and restarts background sync. Errors
        /// show a dialog. The finally block clears IsLoading and asks commands to re-query.
        /// </summary>
        private async Task HandleSettingsSavedAsync()
        {
            try
            {
                _logger.LogInformation("Settings saved. Reloading accounts...");
                await _accountManager.LoadAccountsAsync();

                if (_accountManager.Accounts.Any())
                {
                    var newAccount = _accountManager.Accounts.Last();
                    _logger.LogInformation($"New account detected: {newAccount.EmailAddress}. Switching context.");
                    await SwitchAccountAsync(newAccount);

                    CurrentContentViewModel = MailWorkspaceVM;
                    ActiveView = "Mail";

                    IsLoading = true;
                    await Task.Run(async () =>
                    {
                        var svc = _accountManager.GetServiceForAccount(newAccount.Id);
                        if (svc != null)
                        {
                            var allFolders = await svc.GetFoldersAsync();
                            await _dataStore.SaveFoldersAsync(allFolders, newAccount.Id);
                        }
                    });
                    await FolderListVM.LoadFoldersForAccountAsync(newAccount.Id);
                    IsLoading = false;

                    _backgroundSyncService.Start();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error applying settings after save", ex);
                _dialogService.ShowError("Error", $"Error applying settings: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Needs both an account and a session allowed to send. CurrentAccount's setter
        /// re-evaluates this.
        /// </summary>
        private bool CanCompose(object parameter) => CurrentAccount != null && _identitySession.CanSendMail;

        private void OpenNewComposer(object parameter)
        {
            // CreateComposer returns null when no account or mail service can be resolved, and
            // then nothing opens.
            var composer = CreateComposer(null, "", "", null);
            if (composer != null) OpenNewComposer(composer);
        }

        /// <summary>
        /// The composer raises close, minimize and pop-out requests through these events. Each path
        /// that ends a composer's inline life detaches them again.
        /// </summary>
        private void OpenNewComposer(ComposeViewModel newComposer)
        {
            newComposer.RequestClose += OnComposerCloseRequested;
            newComposer.RequestMinimize += OnComposerMinimizeRequested;
            newComposer.RequestPopOut += OnComposerPopOutRequested;

            OpenComposers.Add(newComposer);
            OnPropertyChanged(nameof(IsReadingPaneVisible));
            OnPropertyChanged(nameof(IsModalOverlayVisible));
        }

        /// <summary>
        /// Takes the composer out of both lists and detaches all three handlers, so a popped-out
        /// composer no longer affects this view model. It then shows it in its own non-modal window
        /// with the same composer as DataContext.
        /// </summary>
        private void OnComposerPopOutRequested(ComposeViewModel composer)
        {
            if (OpenComposers.Contains(composer))
                OpenComposers.Remove(composer);
            if (MinimizedComposers.Contains(composer))
                MinimizedComposers.Remove(composer);

            composer.RequestPopOut -= OnComposerPopOutRequested;
            composer.RequestMinimize -= OnComposerMinimizeRequested;
            composer.RequestClose -= OnComposerCloseRequested;

            var window = new ComposeWindow
            {
                DataContext = composer
            };
            window.Show();

            OnPropertyChanged(nameof(IsReadingPaneVisible));
            OnPropertyChanged(nameof(IsModalOverlayVisible));
        }

        /// <summary>
        /// Removes the composer from whichever list holds it and drops the close and minimize
        /// handlers.
        /// </summary>
        private void OnComposerCloseRequested(ComposeViewModel composer)
        {
            if (OpenComposers.Contains(composer))
                OpenComposers.Remove(composer);
            if (MinimizedComposers.Contains(composer))
                MinimizedComposers.Remove(composer);

            composer.RequestClose -= OnComposerCloseRequested;
            composer.RequestMinimize -= OnComposerMinimizeRequested;
            OnPropertyChanged(nameof(IsReadingPaneVisible));
            OnPropertyChanged(nameof(IsModalOverlayVisible));
        }

        private void CloseComposer(object parameter)
        {
            if (parameter is ComposeViewModel composer)
            {
                OnComposerCloseRequested(composer);
            }
        }

        private void OnComposerMinimizeRequested(ComposeViewModel composer)
        {
            MinimizeComposer(composer);
        }

        /// <summary>
        /// Moves the composer from open to minimized. The Contains checks keep duplicates out, so
        /// minimizing twice leaves one entry.
        /// </summary>
        private void MinimizeComposer(object parameter)
        {
            if (parameter is ComposeViewModel composer)
            {
                if (OpenComposers.Contains(composer))
                    OpenComposers.Remove(composer);

                if (!MinimizedComposers.Contains(composer))
                    MinimizedComposers.Add(composer);

                OnPropertyChanged(nameof(IsReadingPaneVisible));
            }
        }

        /// <summary>
        /// Reverses MinimizeComposer, again guarding against duplicate entries.
        /// </summary>
        private void RestoreComposer(object parameter)
        {
            if (parameter is ComposeViewModel composer)
            {
                if (MinimizedComposers.Contains(composer))
                    MinimizedComposers.Remove(composer);

                if (!OpenComposers.Contains(composer))
                    OpenComposers.Add(composer);

                OnPropertyChanged(nameof(IsReadingPaneVisible));
            }
        }

        /// <summary>
        /// Downloads an attachment of the email selected in the list, not the one in the reading
        /// pane. It returns silently without a selection, an account or a mail service. Cancelling
        /// the save dialog does nothing. The wait cursor is restored in finally even when the
        /// download fails.
        /// </summary>
        private async Task DownloadAttachment(object parameter)
        {
            if (parameter is AttachmentInfo attachmentInfo)
            {
                var currentEmail = EmailListVM.SelectedEmail;
                if (currentEmail == null || CurrentAccount == null) return;

                var emailService = _accountManager.GetServiceForAccount(CurrentAccount.Id);
                if (emailService == null) return;

                SaveFileDialog dlg = new SaveFileDialog
                {
                    FileName = attachmentInfo.FileName,
                    Title = "Save Attachment"
                };

                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        _logger.LogInformation($"Downloading attachment: {attachmentInfo.FileName}");
                        Mouse.OverrideCursor = Cursors.Wait;

                        // The email's own folder is preferred. The list's current folder name is
                        // used only when FolderPath is null.
                        var folderName = NormalizeFolderName(
                            currentEmail.FolderPath ?? EmailListVM.CurrentFolderName,
                            CurrentAccount?.ImapServer);

                        await emailService.DownloadAttachmentAsync(
                            folderName,
                            currentEmail.Uid,
                            attachmentInfo.FileName,
                            dlg.FileName);

                        _dialogService.ShowMessage("Sucess", $"Saved to {dlg.FileName}");
                        _logger.LogInformation("Download success.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Download failed for {attachmentInfo.FileName}", ex);
                        _dialogService.ShowError("Error", $"Download failed: {ex.Message}");
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                }
            }
        }
        /// <summary>
        /// Only for servers whose name contains "gmail", in any case, display names are mapped to
        /// bracketed IMAP paths. "Sent" becomes "[Gmail]/Sent Mail", and both "spam" and "junk"
        /// become "[Gmail]/Spam". Other names, and every name on other servers, are returned
        /// unchanged. Null or empty input is returned as is.
        /// </summary>
        private string NormalizeFolderName(string folderName, string imapServer)
        {
            if (string.IsNullOrEmpty(folderName)) return folderName;

            // Gmail special bracketed prefix
            if (!string.IsNullOrEmpty(imapServer) && imapServer.Contains("gmail", StringComparison.OrdinalIgnoreCase))
            {
                switch (folderName.ToLowerInvariant())
                {
                    case "inbox": return "INBOX";
                    case "sent": return "[Gmail]/Sent Mail";
                    case "drafts": return "[Gmail]/Drafts";
                    case "spam":
                    case "junk": return "[Gmail]/Spam";
                    case "trash": return "[Gmail]/Trash";
                    case "all mail": return "[Gmail]/All Mail";
                    case "starred": return "[Gmail]/Starred";
                    case "important": return "[Gmail]/Important";
                }
            }
            return folderName;
        }
        /// <summary>
        /// Delegates to ReplyToEmail, so the composer is the same as a plain reply.
        /// </summary>
        private void ReplyAllToEmail() => ReplyToEmail();
        /// <summary>
        /// Addresses the reply to the original sender. The "Re:" check is case-sensitive, so "RE:
        /// Plan" becomes "Re: RE: Plan" while "Re: Plan" stays as it is.
        /// </summary>
        private void ReplyToEmail()
        {
            var email = EmailListVM.SelectedEmail;
            if (email == null) return;

            var subject = email.Subject.StartsWith("Re:") ? email.Subject : $"Re: {email.Subject}";
            string contentHtml = BuildQuotedBodyAsHtml(email, "reply");
            var composer = CreateComposer(email, email.From, subject, contentHtml);
            if (composer != null) OpenNewComposer(composer);
        }

        public void ReplyToEmailWithContent(EmailMessage originalEmail, string replyBody)
        {
            if (originalEmail == null) return;
            var subject = originalEmail.Subject.StartsWith("Re:") ? originalEmail.Subject : $"Re: {originalEmail.Subject}";
            // The given reply text goes in a paragraph followed by two line breaks, then the
            // quoted original.
            string contentHtml = $"<p>{replyBody}</p><br/><br/>" + BuildQuotedBodyAsHtml(originalEmail, "reply");
            var composer = CreateComposer(originalEmail, originalEmail.From, subject, contentHtml);
            if (composer != null) OpenNewComposer(composer);
        }

        private void ForwardEmail()
        {
            var email = EmailListVM.SelectedEmail;
            if (email == null) return;

            // Forwards get an empty To line and a "Fwd:" prefix unless the subject already starts
            // with exactly "Fwd:".
            var subject = email.Subject.StartsWith("Fwd:") ? email.Subject : $"Fwd: {email.Subject}";
            string contentHtml = BuildQuotedBodyAsHtml(email, "forward");
            var composer = CreateComposer(email, "", subject, contentHtml);
            if (composer != null) OpenNewComposer(composer);
        }

        /// <summary>
        /// The account comes from the original email, or from CurrentAccount for a new message. The
        /// matching account object is looked up in the manager, falling back to CurrentAccount.
        /// Null is returned when there is no id, no account or no mail service. Each composer gets
        /// its own SignatureService, and the raw original body is kept as context.
        /// </summary>
        private ComposeViewModel CreateComposer(EmailMessage originalEmail, string to, string subject, string body)
        {
            var sigService = new SignatureService();
            string? accountId = originalEmail?.AccountId ?? CurrentAccount?.Id;
            if (accountId == null) return null;

            var sendingAccount = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId) ?? CurrentAccount;
            if (sendingAccount == null) return null;

            var sendService = _accountManager.GetServiceForAccount(accountId);
            if (sendService == null) return null;

            if (SettingsVM == null)
            {
                throw new InvalidOperationException("SettingsVM must not be null when creating a composer.");
            }

            return new ComposeViewModel(
                _dataStore, sendService, _aiService, sigService, _dialogService, _smtpService, sendingAccount, _jobManager, _fileService, _dispatcherService, SettingsVM, _mlEngineApi, _directoryApi, _undoSendService, identitySession: _identitySession)
            {
                To = to,
                Subject = subject,
                Body = body ?? string.Empty,
                OriginalEmailBodyContext = originalEmail?.Body ?? string.Empty,
                OriginalEmail = originalEmail
            };
        }

        /// <summary>
        /// A body whose first non-space character is '&lt;' is treated as HTML and kept as is.
        /// Anything else is encoded with newlines turned into breaks, so "a &lt; b\nok" becomes "a
        /// &amp;lt; b&lt;br/&gt;ok". Forwards get a From/Sent/To/Subject block with a top border,
        /// and replies get one "On &lt;date&gt;, &lt;sender&gt; wrote:" line. Both then wrap the
        /// body in a left-bordered blockquote.
        /// </summary>
        private string BuildQuotedBodyAsHtml(EmailMessage original, string type)
        {
            string cleanOriginalBody = original.Body ?? string.Empty;
            if (!cleanOriginalBody.TrimStart().StartsWith("<"))
            {
                cleanOriginalBody = System.Net.WebUtility.HtmlEncode(cleanOriginalBody).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
            }

            string headerHtml;
            if (type == "forward")
            {
                headerHtml = $@"
            <br/><br/>
            <div style='border:none; border-top:solid #E1E1E1 1.0pt; padding:3.0pt 0in 0in 0in'>
                <p><b>From:</b> {System.Net.WebUtility.HtmlEncode(original.From)}<br/>
                <b>Sent:</b> {original.ReceivedDate:f}<br/>
                <b>To:</b> {System.Net.WebUtility.HtmlEncode(original.To)}<br/>
                <b>Subject:</b> {System.Net.WebUtility.HtmlEncode(original.Subject)}</p>
            </div>
            <br/>";
            }
            else
            {
                // "g" gives short date and short time, and the forward header's "f" gives long
                // date and short time, both in the current culture.
                headerHtml = $@"<br/><br/>On {original.ReceivedDate:g}, {System.Net.WebUtility.HtmlEncode(original.From)} wrote:<br/>";
            }

            string quotedSection = $"<blockquote style='margin-top:0px; margin-bottom:0px; margin-left:0.8ex; border-left:1px solid rgb(204,204,204); padding-left:1ex;'>{cleanOriginalBody}</blockquote>";

            return headerHtml + quotedSection;
        }
        public async Task ShutdownAsync()
        {
            // Awaits the sync stop so background work ends before the app exits.
            if (_backgroundSyncService != null)
                await _backgroundSyncService.StopAsync();
        }
        /// <summary>
        /// Only a change of the selected email matters here. It re-evaluates the five commands
        /// whose CanExecute tests SelectedEmail.
        /// </summary>
        private void EmailListVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EmailListViewModel.SelectedEmail))
            {
                if (ReplyCommand is RelayCommand<object> reply) reply.NotifyCanExecuteChanged();
                if (ReplyAllCommand is RelayCommand<object> replyAll) replyAll.NotifyCanExecuteChanged();
                if (ForwardCommand is RelayCommand<object> forward) forward.NotifyCanExecuteChanged();
                if (DeleteCommand is RelayCommand<object> delete) delete.NotifyCanExecuteChanged();
                if (ArchiveCommand is RelayCommand<object> archive) archive.NotifyCanExecuteChanged();
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        // ==========================================
        // Undo send
        // ==========================================
        public bool IsUndoSendVisible => _undoSendService?.HasPending ?? false;

        /// <summary>
        /// Shows the whole seconds left, for example "Sending in 5s", then "Sending..." once the
        /// count reaches zero or below. It is empty when nothing is pending.
        /// </summary>
        public string UndoSendText
        {
            get
            {
                var pending = _undoSendService?.Current;
                if (pending == null) return string.Empty;
                int secs = pending.SecondsRemaining;
                return secs > 0 ? $"Sending in {secs}s" : "Sending...";
            }
        }

        public ICommand UndoSendCommand { get; private set; }

        // Keeps the undo bar's countdown text ticking every half second for as long
        // as a pending send exists (a simple timer binding — not a live binding
        // to elapsed time, which INotifyPropertyChanged can't provide).
        private System.Timers.Timer _undoCountdownTimer;

        /// <summary>
        /// Service events may come from any thread, so the updates run through the dispatcher. The
        /// countdown timer is created once, on the first pending send, and reused. It ticks every
        /// 500 ms to refresh UndoSendText and is stopped when nothing is pending.
        /// </summary>
        private void OnUndoPendingChanged()
        {
            _dispatcherService.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsUndoSendVisible));
                OnPropertyChanged(nameof(UndoSendText));

                if (_undoSendService.HasPending)
                {
                    if (_undoCountdownTimer == null)
                    {
                        _undoCountdownTimer = new System.Timers.Timer(500) { AutoReset = true };
                        _undoCountdownTimer.Elapsed += (_, __) =>
                            _dispatcherService.Invoke(() => OnPropertyChanged(nameof(UndoSendText)));
                    }
                    _undoCountdownTimer.Start();
                }
                else
                {
                    _undoCountdownTimer?.Stop();
                }
            });
        }

        /// <summary>
        /// If the service reports the message was already handed to the server, an error is shown
        /// and nothing reopens. Otherwise the restored draft is loaded by id and reopened with its
        /// recipients, subject, body and every attachment that has a file path. With no original
        /// email passed, CreateComposer sends as CurrentAccount.
        /// </summary>
        private async Task ExecuteUndoSendAsync()
        {
            var pending = _undoSendService?.Current;
            if (pending == null) return;

            bool undone = await _undoSendService.TryUndoAsync(pending.EmailId);
            if (!undone)
            {
                _dialogService.ShowError("Already sent", "That message had already gone to the mail server, so it could not be undone.");
                return;
            }

            // Reopen the restored draft in a new composer.
            var draft = await _dataStore.GetEmailByIdAsync(pending.EmailId);
            if (draft == null) return;

            var composer = CreateComposer(null, draft.To ?? "", draft.Subject ?? "", draft.Body ?? "");
            if (composer == null) return;
            composer.Cc = draft.Cc ?? "";
            composer.Bcc = draft.Bcc ?? "";
            if (draft.Attachments != null)
                foreach (var att in draft.Attachments)
                    if (!string.IsNullOrEmpty(att.FilePath)) composer.Attachments.Add(att.FilePath);

            OpenNewComposer(composer);
        }

        /// <summary>
        /// The caller's member name is the default, but every call in this class passes nameof
        /// explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Runs on the timer thread or from ExecuteAdvancedSearch. An empty query or no account
        /// clears the results. Otherwise it searches the current account and replaces
        /// SearchResults. Both updates use a synchronous dispatcher Invoke because the collections
        /// are bound to the UI.
        /// </summary>
        private async Task ExecuteSearch()
        {
            if (string.IsNullOrWhiteSpace(SearchText) || CurrentAccount == null)
            {
                // Clear results if search text is empty
                Application.Current.Dispatcher.Invoke(() => SearchResults.Clear());
                return;
            }

            // Perform the actual search
            var results = await _searchService.SearchAsync(SearchText, CurrentAccount.Id);

            // Update UI (must be on main thread)
            Application.Current.Dispatcher.Invoke(() =>
            {
                SearchResults = new ObservableCollection<SearchResultItem>(results);
            });
        }

        private void OnAccountsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnAccountsChangedAsync(e).SafeFireAndForget(_logger, "OnAccountsChanged");
        }

        /// <summary>
        /// Only removals are handled, and added or reset collections are ignored. When the last
        /// account goes, the folder, list and reading panes are cleared, CurrentAccount becomes
        /// null and Settings opens on tab 1. Otherwise the manager's default account is opened with
        /// a full switch.
        /// </summary>
        private async Task OnAccountsChangedAsync(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (_accountManager.Accounts.Count == 0)
                {
                    // Scenario: Last account was removed
                    _logger.LogInformation("Last account removed. Clearing UI...");

                    FolderListVM.ClearFolders();
                    EmailListVM.ClearEmails();
                    ReadingPaneVM.DisplayedEmail = null;
                    CurrentAccount = null;
                    NavigateCommand.Execute("AddAccount");
                }
                else
                {
                    // Scenario: Switch to remaining account
                    var nextAccount = _accountManager.GetDefaultAccount();
                    await SwitchAccountAsync(nextAccount);
                }
            }
        }

        /// <summary>
        /// Opens a picked search result. The popup is closed after SearchText is set, because that
        /// setter reopens it for non-empty text. The mail view is selected synchronously, so the
        /// workspace check below holds. A Contact result lists mail from that contact, an Email
        /// result lists only that message and shows it in the reading pane, and other types do
        /// nothing.
        /// </summary>
        private async Task ExecuteOpenSearchResult(object parameter)
        {
            if (parameter is SearchResultItem result)
            {
                SearchText = result.Title;
                IsSearchPopupOpen = false;
                NavigateCommand.Execute("Mail");

                if (CurrentContentViewModel is MailWorkspaceViewModel workspace)
                {
                    var listVM = workspace.EmailListVM;
                    if (CurrentAccount == null)
                    {
                        return;
                    }

                    if (result.Type == "Contact")
                    {
                        var emails = await _dataStore.GetEmailSummariesFromContactAsync(result.Title, CurrentAccount.Id);
                        listVM.LoadSearchResults(emails, $"From: {result.Title}");
                    }
                    else if (result.Type == "Email")
                    {
                        if (result.DataObject is EmailMessage email)
                        {
                            listVM.LoadSearchResults(new List<EmailMessage> { email }, "Search Result");
                            ReadingPaneVM.DisplayedEmail = email;
                        }
                    }
                }
            }
        }

    }
}
