/*
 * Backs the settings screen. It lists the account manager's accounts, builds and checks new mail
 * accounts from a form, shows plan state from the identity session and Portal billing, and reads
 * and writes the sending, sync, briefing and voice preferences. The add-account form is an
 * EmailSettings loaded from a JSON file in the roaming data folder at construction. The undo-send
 * choice and a successful add write it back, while sync, briefing and voice choices go straight
 * through UserSettingsStore. Adding runs validation, then server auto-fill by known names or TCP
 * probing, then an IMAP sign-in, then AccountManagerService.AddAccount, and clears the form and
 * raises OnConfigurationSaved only when that returns true. Plan text is recomputed on each read
 * and re-announced when the identity session reports an access change or billing loads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using MailKit.Security;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.Voice;
using AlveNix.Core.enums;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// The settings screen: the accounts on this computer (add, make default, remove), the plan, and
/// the sending, sync, briefing and voice preferences.
///
/// <see cref="CurrentSettings"/> is the form behind "Add New": the address and servers typed there
/// and the service addresses a new account is given. Its non-secret part is kept in
/// <c>settings.json</c>; the password never is.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Joined to the roaming data folder in the constructor, and also named in the warnings logged
    /// when the file cannot be read or written.
    /// </summary>
    private const string SettingsFileName = "settings.json";
    /// <summary>
    /// Shared by loading and saving; indentation changes only the layout of the file, not what is
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly AccountManagerService _accountManager;
    private readonly IImapClientFactory _clientFactory;
    private readonly IDialogService _dialogService;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;
    private readonly IdentitySession _identity;
    private readonly PortalApiService _portal;
    /// <summary>
    /// These three services may be null. Each use below checks first, and then shows a message,
    /// skips the step, or falls back to MicrosoftMailAuth's default hosts.
    /// </summary>
    private readonly ILinkService? _linkService;
    private readonly OutOfOfficeService? _outOfOffice;
    private readonly MicrosoftMailAuth? _microsoftAuth;
    private readonly string _settingsPath;

    /// <summary>Raised after an account was added, so the main window reloads the accounts and switches to it.</summary>
    public event EventHandler? OnConfigurationSaved;

    public SettingsViewModel(
        AccountManagerService accountManager,
        IImapClientFactory clientFactory,
        IDialogService dialogService,
        IDispatcherService dispatcher,
        ILoggerService logger,
        IdentitySession identity,
        PortalApiService portal,
        ILinkService? linkService = null,
        OutOfOfficeService? outOfOffice = null,
        MicrosoftMailAuth? microsoftAuth = null)
    {
        _accountManager = accountManager;
        _clientFactory = clientFactory;
        _dialogService = dialogService;
        _dispatcher = dispatcher;
        _logger = logger;
        _identity = identity;
        _portal = portal;
        _linkService = linkService;
        _outOfOffice = outOfOffice;
        _microsoftAuth = microsoftAuth;

        // _logger is assigned above because LoadSettings logs through it when the file is
        // unreadable; calling it earlier would fail on such a file.
        _settingsPath = Path.Combine(DataFolder(), SettingsFileName);
        CurrentSettings = LoadSettings(_settingsPath);

        // The commands wrap the same methods the public SetDefaultAccount and RemoveAccount use,
        // so the view may go either way.
        SetDefaultAccountCommand = new RelayCommand<EmailAccount>(SetDefaultAccount);
        RemoveAccountCommand = new AsyncRelayCommand<EmailAccount>(RemoveAccountAsync);

        // Both are raised from background work; the view is told on the UI thread.
        _identity.AccessChanged += () => _dispatcher.Invoke(RaisePlan);
        // IsOutOfOfficeSupported is the only property here that depends on the out-of-office
        // service, so its Changed event re-announces just that one.
        if (_outOfOffice != null) _outOfOffice.Changed += () => _dispatcher.Invoke(() => OnPropertyChanged(nameof(IsOutOfOfficeSupported)));
    }

    // ---- accounts --------------------------------------------------------------------------------

    /// <summary>The accounts on this computer — the account manager's own list, so every change shows at once.</summary>
    public ObservableCollection<EmailAccount> Accounts => _accountManager.Accounts;

    /// <summary>The settings form and the service addresses new accounts are given.</summary>
    public EmailSettings CurrentSettings { get; }

    /// <summary>0 = accounts, 1 = add new, 2 = plan, 3 = sending.</summary>
    private int _selectedTabIndex;
    /// <summary>
    /// Set raises a change only when the index differs; FinishAdd sets it to 0 to return to the
    /// account list.
    /// </summary>
    public int SelectedTabIndex { get => _selectedTabIndex; set => Set(ref _selectedTabIndex, value); }

    /// <summary>Whether automatic replies can be set from here (the Portal supports it for this sign-in).</summary>
    public bool IsOutOfOfficeSupported => _outOfOffice?.IsSupported == true;

    public ICommand SetDefaultAccountCommand { get; }
    public ICommand RemoveAccountCommand { get; }

    /// <summary>Makes the account the one the app opens with and sends from by default.</summary>
    public void SetDefaultAccount(EmailAccount? account)
    {
        // A null account, for example a command fired with nothing selected, does nothing.
        if (account == null) return;
        _accountManager.SetDefaultAccount(account.Id);
    }

    /// <summary>Removes the account and everything kept for it on this computer, after asking.</summary>
    public Task RemoveAccount(EmailAccount? account) => RemoveAccountAsync(account);

    /// <summary>
    /// Steps run in a fixed order: null check, shared-mailbox refusal, confirmation, then removal.
    /// An exception from the manager or the out-of-office cleanup is logged and shown, not thrown.
    /// </summary>
    private async Task RemoveAccountAsync(EmailAccount? account)
    {
        if (account == null) return;
        // Shared mailboxes come from the Portal; removing one here would only bring it back.
        if (account.IsSharedMailbox)
        {
            _dialogService.ShowMessage("Remove account", "This is a company shared mailbox. Your admin adds and removes it in the Portal.");
            return;
        }
        if (!await _dialogService.AskQuestionAsync("Remove account",
                $"Remove {account.EmailAddress} from this computer? Its mail stays on the server; the copy kept here is deleted."))
            return;

        try
        {
            // A false result shows an error and skips the out-of-office cleanup.
            if (!await _accountManager.RemoveAccount(account))
                _dialogService.ShowError("Remove account", "The account could not be removed.");
            else
            {
                _logger.LogInformation("Account removed from settings.");
                // Runs only after the manager reported success, with the account object it just
                // removed.
                if (_outOfOffice != null) await _outOfOffice.RemoveForAccountAsync(account);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Removing the account failed", ex);
            _dialogService.ShowError("Remove account", UserFacingError.Explain(ex, "The account could not be removed"));
        }
    }

    // ---- add new -------------------------------------------------------------------------------

    public string NewEmail
    {
        get => CurrentSettings.EmailAddress;
        set
        {
            // The comparison trims the new text, so text that differs from the stored address only
            // by spaces around it raises no change. Otherwise the text is stored as typed;
            // AddAccount trims it later.
            if (CurrentSettings.EmailAddress == (value ?? string.Empty).Trim()) return;
            CurrentSettings.EmailAddress = value ?? string.Empty;
            OnPropertyChanged();
            // The Microsoft flag and the password hint are both derived from the address, so they
            // are re-announced with it.
            OnPropertyChanged(nameof(IsMicrosoftAccount));
            RaisePass();
        }
    }

    /// <summary>The app password, typed in a box that cannot be bound; never written to disk by this model.</summary>
    public string Password
    {
        get => CurrentSettings.Password;
        // Null is stored as an empty string.
        set { if (CurrentSettings.Password != value) { CurrentSettings.Password = value ?? string.Empty; OnPropertyChanged(); } }
    }

    public string ImapServer
    {
        get => CurrentSettings.ImapServer;
        set { CurrentSettings.ImapServer = value; OnPropertyChanged(); }
    }

    public string ImapPortStr
    {
        get => CurrentSettings.ImapPort.ToString(CultureInfo.InvariantCulture);
        // NumberStyles.None rejects signs, spaces and separators. Text that is not a whole number
        // from 1 to 65535, such as "70000" or "-1", leaves the port as it was. The change is still
        // raised, so the box shows the kept port again.
        set { if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536) CurrentSettings.ImapPort = p; OnPropertyChanged(); }
    }

    public string SmtpServer
    {
        get => CurrentSettings.SmtpServer;
        set { CurrentSettings.SmtpServer = value; OnPropertyChanged(); }
    }

    public string SmtpPortStr
    {
        get => CurrentSettings.SmtpPort.ToString(CultureInfo.InvariantCulture);
        // Same rule as ImapPortStr: "587" is taken, while "abc" keeps the old SMTP port.
        set { if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536) CurrentSettings.SmtpPort = p; OnPropertyChanged(); }
    }

    /// <summary>Open the server fields when they could not be filled in for the user.</summary>
    private bool _isAdvanced;
    /// <summary>
    /// Turned on when servers could not be found or a sign-in failed, and off again after a
    /// successful add.
    /// </summary>
    public bool IsAdvanced { get => _isAdvanced; private set => Set(ref _isAdvanced, value); }

    private bool _isBusy;
    /// <summary>
    /// Keeps AddAccount and AddOutlookAccount from starting while one is running; both reset it in
    /// their finally blocks.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    /// <summary>Addresses at Microsoft's own domains, which sign in with Microsoft rather than a password.</summary>
    public bool IsMicrosoftAccount => DetectType(NewEmail) == EmailAccountType.Office365;

    /// <summary>What the mailbox provider wants as the password, when it is known.</summary>
    public string PassStatus => DetectType(NewEmail) switch
    {
        EmailAccountType.Gmail =>
            "Gmail needs an app password, not your Google password: turn on 2-Step Verification, then create one under Google Account › Security › App passwords.",
        EmailAccountType.Office365 =>
            "Microsoft mailboxes sign in with Microsoft — use the button below. An app password works only where your admin allows it.",
        _ when NewEmail.Contains('@') =>
            "Use the app password your mail provider gives for mail apps. It is kept in this computer's secure store, never sent to TelnoTor.",
        _ => string.Empty,
    };
    /// <summary>
    /// False when the address is neither Gmail nor Office365 and has no '@' yet, so the hint can be
    /// hidden.
    /// </summary>
    public bool HasPass => PassStatus.Length > 0;

    /// <summary>
    /// Called from the NewEmail setter, because both hint properties are derived from the address.
    /// </summary>
    private void RaisePass()
    {
        OnPropertyChanged(nameof(PassStatus));
        OnPropertyChanged(nameof(HasPass));
    }

    /// <summary>
    /// A throwaway EmailAccount is given the address so AutoDetectAccountType's rules can be
    /// reused; nothing is stored.
    /// </summary>
    private static EmailAccountType DetectType(string address)
    {
        var probe = new EmailAccount { EmailAddress = address };
        probe.AutoDetectAccountType();
        return probe.AccountType;
    }

    private static string DomainOf(string address)
    {
        var at = address.LastIndexOf('@');
        return at < 0 || at == address.Length - 1 ? string.Empty : address[(at + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Fills the address from the TelnoTor sign-in when none was typed, and the IMAP and SMTP servers
    /// for its domain: Gmail's and Microsoft's are known, for any other domain the usual host names
    /// are tried and the first that answers is taken. When nothing answers, the server fields are
    /// opened for the user to fill in.
    /// </summary>
    public async Task TryAutoFillConnectivityAsync()
    {
        // Goes through the NewEmail setter, so the box, the Microsoft flag and the hint update.
        if (string.IsNullOrWhiteSpace(NewEmail) && !string.IsNullOrWhiteSpace(_identity.Email))
            NewEmail = _identity.Email!;

        // Servers the user typed are theirs; only empty ones are filled.
        if (!string.IsNullOrWhiteSpace(ImapServer) && !string.IsNullOrWhiteSpace(SmtpServer)) return;

        // Reached when at least one server is empty. Fill writes only the empty side, so a typed
        // IMAP server is kept even though both protocols are probed.
        var domain = DomainOf(NewEmail);
        if (domain.Length == 0) return;

        // Gmail and Office365 get fixed hosts without probing; all other types fall through to
        // probing.
        switch (DetectType(NewEmail))
        {
            case EmailAccountType.Gmail:
                Fill("imap.gmail.com", 993, "smtp.gmail.com", 587);
                return;
            case EmailAccountType.Office365:
                // Hosts and ports come from the Microsoft sign-in service when it is present,
                // otherwise from its defaults.
                Fill(_microsoftAuth?.ImapHost ?? MicrosoftMailAuth.DefaultImapHost, _microsoftAuth?.ImapPort ?? MicrosoftMailAuth.DefaultImapPort,
                    _microsoftAuth?.SmtpHost ?? MicrosoftMailAuth.DefaultSmtpHost, _microsoftAuth?.SmtpPort ?? MicrosoftMailAuth.DefaultSmtpPort);
                return;
        }

        // For example.org this tries imap.example.org on 993 and then 143, then mail.example.org,
        // then example.org itself. That is up to six attempts of three seconds each: about 18
        // seconds per protocol and 36 in the worst case.
        var imap = await FirstAnsweringAsync(new[] { "imap." + domain, "mail." + domain, domain }, new[] { 993, 143 });
        var smtp = await FirstAnsweringAsync(new[] { "smtp." + domain, "mail." + domain, domain }, new[] { 587, 465 });
        // If either protocol got no answer, nothing is filled, not even the one that answered, and
        // the server fields are opened instead.
        if (imap == null || smtp == null)
        {
            IsAdvanced = true;
            return;
        }
        Fill(imap.Value.Host, imap.Value.Port, smtp.Value.Host, smtp.Value.Port);
    }

    /// <summary>
    /// The port is written straight into CurrentSettings, bypassing the string setter, so its
    /// change is raised by hand.
    /// </summary>
    private void Fill(string imapHost, int imapPort, string smtpHost, int smtpPort)
    {
        if (string.IsNullOrWhiteSpace(ImapServer))
        {
            ImapServer = imapHost;
            CurrentSettings.ImapPort = imapPort;
            OnPropertyChanged(nameof(ImapPortStr));
        }
        if (string.IsNullOrWhiteSpace(SmtpServer))
        {
            SmtpServer = smtpHost;
            CurrentSettings.SmtpPort = smtpPort;
            OnPropertyChanged(nameof(SmtpPortStr));
        }
    }

    /// <summary>The first host and port that accepts a connection within a few seconds, in the order given.</summary>
    private static async Task<(string Host, int Port)?> FirstAnsweringAsync(IEnumerable<string> hosts, IEnumerable<int> ports)
    {
        // Hosts form the outer loop, so every port of one host is tried before the next host.
        foreach (var host in hosts)
        foreach (var port in ports)
        {
            // Each attempt gets a fresh three-second limit; when it runs out, ConnectAsync is
            // cancelled and the next pair is tried.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Disposed at the end of every iteration, including the successful one. The probe only
            // checks that the port accepts a connection and keeps nothing open.
            using var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(host, port, cts.Token);
                return (host, port);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                // Not this one; try the next.
            }
        }
        // Null when no host and port pair accepted a connection; callers then open the server
        // fields.
        return null;
    }

    /// <summary>
    /// Checks the address, password and servers by signing in to the mailbox, then adds the
    /// account and tells the main window. Nothing is saved when the sign-in fails.
    /// </summary>
    public async Task AddAccount()
    {
        // Returns silently while another add is running.
        if (IsBusy) return;
        var email = NewEmail.Trim();
        // Needs an '@' and a non-empty domain after the last one, so "name@" is refused here.
        if (!email.Contains('@') || DomainOf(email).Length == 0)
        {
            _dialogService.ShowError("Add account", "Type the full email address.");
            return;
        }
        if (Accounts.Any(a => string.Equals(a.EmailAddress, email, StringComparison.OrdinalIgnoreCase)))
        {
            _dialogService.ShowError("Add account", $"{email} is already on this computer.");
            return;
        }
        // An empty password is refused here; a whitespace-only one passes on to the sign-in.
        if (string.IsNullOrEmpty(Password))
        {
            _dialogService.ShowError("Add account", "Type the app password for this mailbox.");
            return;
        }

        IsBusy = true;
        try
        {
            // Auto-fill runs inside the busy state. Any exception it raises, other than the probe
            // failures it handles itself, lands in the catch below.
            await TryAutoFillConnectivityAsync();
            // Auto-fill may leave a server empty, for example when probing found no IMAP host.
            if (string.IsNullOrWhiteSpace(ImapServer) || string.IsNullOrWhiteSpace(SmtpServer))
            {
                IsAdvanced = true;
                _dialogService.ShowError("Add account", "The mail servers for this address could not be found. Fill them in under Advanced Server Settings.");
                return;
            }

            var account = NewAccount(email);
            account.Password = Password;
            // Password accounts are stored as Unknown, even when the address looks like Gmail.
            account.AccountType = EmailAccountType.Unknown;

            // The sign-in is tried before anything is kept, so a wrong password or server
            // leaves no half-made account behind.
            await VerifyImapAsync(account);

            FinishAdd(account);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. The user sees UserFacingError's text, and
            // the fields are opened so the servers can be corrected.
            _logger.LogWarning($"Adding an account failed ({ex.GetType().Name})");
            IsAdvanced = true;
            _dialogService.ShowError("Couldn't connect", UserFacingError.Explain(ex, "The mailbox did not accept the sign-in."));
        }
        finally
        {
            // IsBusy is cleared on every path, including the early return after auto-fill.
            IsBusy = false;
        }
    }

    /// <summary>Adds a Microsoft 365 or Outlook.com mailbox through Microsoft's own sign-in.</summary>
    public async Task AddOutlookAccount()
    {
        if (IsBusy) return;
        var email = NewEmail.Trim();
        // Only an '@' is required here, unlike AddAccount, which also needs a domain.
        if (!email.Contains('@'))
        {
            _dialogService.ShowError("Sign in with Microsoft", "Type your Microsoft email address first.");
            return;
        }
        if (Accounts.Any(a => string.Equals(a.EmailAddress, email, StringComparison.OrdinalIgnoreCase)))
        {
            _dialogService.ShowError("Sign in with Microsoft", $"{email} is already on this computer.");
            return;
        }
        // Without the Microsoft sign-in service this path stops before IsBusy is set.
        if (_microsoftAuth == null)
        {
            _dialogService.ShowError("Sign in with Microsoft", "Sign in with Microsoft isn't set up in this version of the app.");
            return;
        }

        IsBusy = true;
        try
        {
            // Only the refresh token and the error from the result are used. A non-null error or
            // an empty token stops the add and shows the error text or a fallback.
            var (refreshToken, _, _, error) = await _microsoftAuth.SignInAsync(email);
            if (error != null || string.IsNullOrEmpty(refreshToken))
            {
                _dialogService.ShowError("Sign in with Microsoft", error ?? "Microsoft did not complete the sign-in.");
                return;
            }

            // The server values NewAccount copies from the form are replaced by the Microsoft
            // service's hosts and ports. No password is set and no IMAP sign-in is tried; the
            // refresh token from the sign-in is stored on the account.
            var account = NewAccount(email);
            account.AccountType = EmailAccountType.Office365;
            account.ImapServer = _microsoftAuth.ImapHost;
            account.ImapPort = _microsoftAuth.ImapPort;
            account.SmtpServer = _microsoftAuth.SmtpHost;
            account.SmtpPort = _microsoftAuth.SmtpPort;
            account.MicrosoftRefreshToken = refreshToken;

            FinishAdd(account);
        }
        catch (Exception ex)
        {
            // Unlike AddAccount, a failure here leaves the server fields as they were.
            _logger.LogWarning($"Adding a Microsoft account failed ({ex.GetType().Name})");
            _dialogService.ShowError("Sign in with Microsoft", UserFacingError.Explain(ex, "The account could not be added"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A new account from the form: its address and servers, and the service addresses kept in the settings.</summary>
    private EmailAccount NewAccount(string email) => new()
    {
        EmailAddress = email,
        ImapServer = ImapServer,
        ImapPort = CurrentSettings.ImapPort,
        SmtpServer = SmtpServer,
        SmtpPort = CurrentSettings.SmtpPort,
        AiProvider = CurrentSettings.AiProvider,
        AiEndpoint = CurrentSettings.AiEndpoint,
        AiModel = CurrentSettings.AiModel,
        UseAiGateway = CurrentSettings.UseAiGateway,
        RnAiGatewayUrl = CurrentSettings.RnAiGatewayUrl,
        UseMlEngineApi = CurrentSettings.UseMlEngineApi,
        MlEngineApiUrl = CurrentSettings.MlEngineApiUrl,
        UseDirectoryApi = CurrentSettings.UseDirectoryApi,
        DirectoryApiUrl = CurrentSettings.DirectoryApiUrl,
        CalendarApiUrl = CurrentSettings.CalendarApiUrl,
        // The first account on the computer becomes the default.
        IsDefault = Accounts.Count == 0,
    };

    /// <summary>
    /// Connect, sign-in and disconnect share one 30-second limit, and any failure throws to
    /// AddAccount, which shows it. Only IMAP is tried, not SMTP. MailTransportSecurity.ForImap
    /// picks the security mode from the port and the account's AllowUnencryptedImap flag.
    /// </summary>
    private async Task VerifyImapAsync(EmailAccount account)
    {
        using var client = _clientFactory.CreateClient(ClientType.Interactive);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await client.ConnectAsync(account.ImapServer, account.ImapPort,
            MailTransportSecurity.ForImap(account.ImapPort, account.AllowUnencryptedImap), cts.Token);
        await client.AuthenticateAsync(account.EmailAddress, account.Password, cts.Token);
        await client.DisconnectAsync(true, cts.Token);
    }

    private void FinishAdd(EmailAccount account)
    {
        // When the manager refuses, the form keeps all its values so the user can try again.
        if (!_accountManager.AddAccount(account))
        {
            _dialogService.ShowError("Add account", "The account could not be saved on this computer.");
            return;
        }
        _logger.LogInformation("Account added from settings.");

        // The form is kept for the next account, without the password.
        SaveSettings();
        // SaveSettings runs before the address and servers are emptied, so the file keeps the last
        // servers used while the open form starts blank. The fields are cleared through their
        // setters, so the view empties its boxes and the Microsoft flag and hint reset.
        Password = string.Empty;
        NewEmail = string.Empty;
        ImapServer = string.Empty;
        SmtpServer = string.Empty;
        IsAdvanced = false;
        SelectedTabIndex = 0;

        // Raised last, after the form is cleared and the accounts tab is selected.
        OnConfigurationSaved?.Invoke(this, EventArgs.Empty);
    }

    // ---- plan ----------------------------------------------------------------------------------

    private PortalBillingSummary? _billing;

    /// <summary>The billing tier, or what the registration allows when the Portal gave none.</summary>
    public string PlanName =>
        !_identity.IsRegistered ? "Not registered"
        : _billing is { Mode: "Trial" } ? "Trial"
        : !string.IsNullOrWhiteSpace(_billing?.BillingTier) ? _billing!.BillingTier!
        : _identity.AccessLevel == PortalAccessLevel.Full ? "Active"
        : "Read-only";

    /// <summary>The subscription state in words, in the same order of precedence as the main window's badge.</summary>
    public string StatusText
    {
        get
        {
            // The first true condition wins. For example, a registered user whose sign-in was lost
            // reads "Signed out · Read-only" even when the seat is also inactive.
            var state =
                !_identity.IsRegistered ? "Not registered in Telnotor Portal" :
                _identity.SignInLost ? "Signed out · Read-only" :
                _identity.IsReadOnly ? "Read-only (subscription expired)" :
                _identity.AccessLevel == PortalAccessLevel.Blocked ? "Mailbox access needs setting up again" :
                !_identity.IsPortalSeatActive ? "Seat inactive" :
                "Active";
            // Added only when the billing summary has a renewal date, shown in local time as day,
            // short month name and year.
            if (_billing?.RenewalDate is { } renews)
                state += $" · renews {renews.ToLocalTime():d MMM yyyy}";
            // The staleness marker goes last, after any renewal text.
            if (_identity.AccessLevelIsStale)
                state += " (last known)";
            return state;
        }
    }

    /// <summary>The billing panel's lines; empty until the Portal answered.</summary>
    private string _usageText = string.Empty;
    /// <summary>
    /// Set announces only real changes, so reloading the same billing text raises nothing.
    /// </summary>
    public string UsageText { get => _usageText; private set => Set(ref _usageText, value); }

    /// <summary>A plan that pays for AI features: registered, seat active and full access.</summary>
    public bool IsPaidPlan => _identity.IsAiEnabled;

    /// <summary>Asks the Portal for the billing summary and fills the plan card.</summary>
    public async Task LoadSubscriptionAsync()
    {
        try
        {
            // An unregistered user gets no Portal call, and the billing summary is dropped, which
            // also empties UsageText. Each formatted line from BillingSummaryFormatter becomes one
            // line of the text.
            _billing = _identity.IsRegistered ? await _portal.GetBillingSummaryAsync() : null;
            UsageText = _billing == null ? string.Empty : string.Join(Environment.NewLine, BillingSummaryFormatter.Lines(_billing));
        }
        catch (Exception ex)
        {
            // On failure the earlier billing summary and usage text stay as they were.
            _logger.LogWarning($"Billing summary not shown ({ex.GetType().Name})");
        }
        // Runs after both success and failure, so the plan text re-reads the current identity
        // state either way.
        RaisePlan();
    }

    /// <summary>Opens the Portal, where the subscription is managed.</summary>
    public async Task ManageSubscription()
    {
        // A null or empty Portal address gives a message without a link; trailing slashes are
        // trimmed before the address is shown or opened.
        var portal = ApiEndpoints.PortalApiUrl?.TrimEnd('/');
        if (string.IsNullOrEmpty(portal))
        {
            _dialogService.ShowMessage("Manage subscription", "Your subscription is managed in the Telnotor Portal.");
            return;
        }
        // Without a link service the address is shown for the user to open.
        if (_linkService == null)
        {
            _dialogService.ShowMessage("Manage subscription", $"Your subscription is managed in the Telnotor Portal: {portal}");
            return;
        }
        await _linkService.OpenAsync(portal);
    }

    /// <summary>
    /// VoiceWakeWordHint follows IsPaidPlan, so it is raised with the plan properties.
    /// </summary>
    private void RaisePlan()
    {
        OnPropertyChanged(nameof(PlanName));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsPaidPlan));
        OnPropertyChanged(nameof(VoiceWakeWordHint));
    }

    // ---- sending and sync ----------------------------------------------------------------------

    private static readonly int[] UndoSendDelays = { 0, 5, 10, 20, 30 };
    /// <summary>
    /// Entries line up with UndoSendDelays by position: index 2 means 10 seconds, and "Off" means
    /// 0.
    /// </summary>
    public IReadOnlyList<string> UndoSendDelayOptions { get; } =
        new[] { "Off", "5 seconds", "10 seconds", "20 seconds", "30 seconds" };

    /// <summary>The hold before a message leaves; saved as soon as it is changed.</summary>
    public int UndoSendDelayIndex
    {
        // A stored value that is not in the list shows the nearest option: 7 seconds shows "5
        // seconds", since 7 is 2 away from 5 but 3 away from 10.
        get => NearestIndex(UndoSendDelays, CurrentSettings.UndoSendSeconds);
        set
        {
            // An out-of-range index or the same number of seconds is ignored. Otherwise the value
            // goes to settings.json at once, and the two derived properties are re-announced.
            if (value < 0 || value >= UndoSendDelays.Length || UndoSendDelays[value] == CurrentSettings.UndoSendSeconds) return;
            CurrentSettings.UndoSendSeconds = UndoSendDelays[value];
            SaveSettings();
            OnPropertyChanged();
            OnPropertyChanged(nameof(UndoSendSeconds));
            OnPropertyChanged(nameof(AttachmentHint));
        }
    }

    /// <summary>The hold, in seconds, a composer gives a sent message; 0 sends at once.</summary>
    public int UndoSendSeconds => Math.Max(0, CurrentSettings.UndoSendSeconds);

    /// <summary>
    /// Reads the stored value directly, so a negative number is treated like 0: messages leave at
    /// once.
    /// </summary>
    public string AttachmentHint => CurrentSettings.UndoSendSeconds <= 0
        ? "Messages leave as soon as you press Send."
        : $"After Send you have {CurrentSettings.UndoSendSeconds} seconds to take a message back. Attachments go with it only when the countdown ends, so a large file does not shorten the time you have.";

    /// <summary>
    /// 0 stands for all mail, which is why it sits last, beside the "All mail" label.
    /// </summary>
    private static readonly int[] SyncWindows = { 30, 90, 180, 365, 0 };
    public IReadOnlyList<string> SyncWindowOptions { get; } =
        new[] { "Last 30 days", "Last 3 months", "Last 6 months", "Last year", "All mail" };

    public int SyncWindowIndex
    {
        // A stored day count that is not in the list, such as 60, shows "Last 3 months", the index
        // of 90, while 60 stays stored.
        get => Array.IndexOf(SyncWindows, UserSettingsStore.GetSyncWindowDays()) is var i and >= 0 ? i : Array.IndexOf(SyncWindows, 90);
        set
        {
            // Picking the index already shown writes nothing, so with 60 stored, choosing "Last 3
            // months" leaves 60 in place.
            if (value < 0 || value >= SyncWindows.Length || value == SyncWindowIndex) return;
            UserSettingsStore.SetSyncWindowDays(SyncWindows[value]);
            OnPropertyChanged();
            OnPropertyChanged(nameof(SyncWindowHint));
        }
    }

    /// <summary>
    /// Uses the stored days directly, so an unlisted value such as 60 appears as is in the text.
    /// </summary>
    public string SyncWindowHint => UserSettingsStore.GetSyncWindowDays() switch
    {
        0 => "Every message in every folder is kept on this computer. The first sync of a large mailbox can take a while.",
        var d => $"Mail from the last {d} days is kept on this computer; older mail is fetched from the server when you search or open it.",
    };

    // ---- daily briefing ------------------------------------------------------------------------

    public bool BriefingEnabled
    {
        // The briefing and voice preferences below live in UserSettingsStore, not settings.json;
        // each setter writes and raises without comparing first.
        get => UserSettingsStore.GetBriefingEnabled();
        set { UserSettingsStore.SetBriefingEnabled(value); OnPropertyChanged(); }
    }

    private static readonly int[] BriefingHours = { 5, 6, 7, 8, 9, 10, 11, 12 };
    /// <summary>
    /// The fixed date only serves to format each hour in the current culture; under en-US, 7
    /// becomes "7:00 AM".
    /// </summary>
    public IReadOnlyList<string> BriefingHourOptions { get; } =
        BriefingHours.Select(h => new DateTime(2000, 1, 1, h, 0, 0).ToString("h:mm tt", CultureInfo.CurrentCulture)).ToList();

    public int BriefingHourIndex
    {
        // ParseTime's result is rounded to whole hours with .NET's default to-even rounding and
        // then matched to the nearest listed hour. So 7:30 shows 8, 6:30 shows 6, and 22:00 lands
        // on 12, the last option.
        get => NearestIndex(BriefingHours, (int)Math.Round(Briefing.BriefingScheduler.ParseTime(UserSettingsStore.GetBriefingTime()).TotalHours));
        set
        {
            if (value < 0 || value >= BriefingHours.Length) return;
            // Stored as a two-digit hour with zero minutes; index 2 writes "07:00".
            UserSettingsStore.SetBriefingTime($"{BriefingHours[value]:00}:00");
            OnPropertyChanged();
        }
    }

    public bool BriefingIncludeCalendar
    {
        get => UserSettingsStore.GetBriefingIncludeCalendar();
        set { UserSettingsStore.SetBriefingIncludeCalendar(value); OnPropertyChanged(); }
    }

    public bool BriefingSpeak
    {
        get => UserSettingsStore.GetBriefingAutoReadAloud();
        set { UserSettingsStore.SetBriefingAutoReadAloud(value); OnPropertyChanged(); }
    }

    // ---- voice ---------------------------------------------------------------------------------

    public bool VoiceEnabled
    {
        get => UserSettingsStore.GetVoiceAssistantEnabled();
        set { UserSettingsStore.SetVoiceAssistantEnabled(value); OnPropertyChanged(); }
    }

    /// <summary>
    /// Index 0 stores "auto"; the others store VoiceLanguage's values, in the same order as the
    /// labels in VoiceLanguageOptions.
    /// </summary>
    private static readonly string[] VoiceLanguages = { "auto", VoiceLanguage.English, VoiceLanguage.Hindi, VoiceLanguage.Marathi };
    public IReadOnlyList<string> VoiceLanguageOptions { get; } =
        new[] { "Follow the language I speak", "English", "हिन्दी (Hindi)", "मराठी (Marathi)" };

    public int VoiceLanguageIndex
    {
        get
        {
            var stored = UserSettingsStore.GetVoiceLanguage();
            // "auto" is matched ignoring case. Any other stored value is normalized before the
            // lookup, and a value not in the list shows index 0.
            if (string.Equals(stored, "auto", StringComparison.OrdinalIgnoreCase)) return 0;
            var i = Array.IndexOf(VoiceLanguages, VoiceLanguage.Normalize(stored));
            return i < 0 ? 0 : i;
        }
        set
        {
            if (value < 0 || value >= VoiceLanguages.Length) return;
            UserSettingsStore.SetVoiceLanguage(VoiceLanguages[value]);
            OnPropertyChanged();
        }
    }

    public bool VoiceSpeakResponses
    {
        get => UserSettingsStore.GetVoiceSpokenResponses();
        set { UserSettingsStore.SetVoiceSpokenResponses(value); OnPropertyChanged(); }
    }

    public bool VoiceWakeWord
    {
        get => UserSettingsStore.GetVoiceWakeWordEnabled();
        set { UserSettingsStore.SetVoiceWakeWordEnabled(value); OnPropertyChanged(); }
    }

    /// <summary>
    /// Re-announced by RaisePlan, because the text depends on IsPaidPlan.
    /// </summary>
    public string VoiceWakeWordHint => IsPaidPlan
        ? "The microphone stays open while the app runs; only what you say after \"Hey Astra\" is sent."
        : "Needs a paid Telnotor plan.";

    public bool VoiceAssistFallback
    {
        get => UserSettingsStore.GetVoiceLlmFallbackEnabled();
        set { UserSettingsStore.SetVoiceLlmFallbackEnabled(value); OnPropertyChanged(); }
    }

    public bool VoiceUseSarvam
    {
        get => UserSettingsStore.GetVoiceUseSarvam();
        set { UserSettingsStore.SetVoiceUseSarvam(value); OnPropertyChanged(); }
    }

    public bool VoiceAllowSending
    {
        get => UserSettingsStore.GetVoiceSendEnabled();
        set { UserSettingsStore.SetVoiceSendEnabled(value); OnPropertyChanged(); }
    }

    /// <summary>
    /// Pause lengths in seconds, lined up by position with VoiceSilenceOptions.
    /// </summary>
    private static readonly double[] VoiceSilences = { 1.0, 1.5, 2.0, 3.0, 5.0 };
    public IReadOnlyList<string> VoiceSilenceOptions { get; } =
        new[] { "1 second", "1.5 seconds", "2 seconds", "3 seconds", "5 seconds" };

    public int VoiceSilenceIndex
    {
        get
        {
            var stored = UserSettingsStore.GetDictationPauseSeconds();
            // Picks the option nearest the stored pause, keeping the earlier one on a tie: 2.4
            // seconds shows "2 seconds", which is 0.4 away against 0.6 for 3.
            var best = 0;
            for (var i = 1; i < VoiceSilences.Length; i++)
                if (Math.Abs(VoiceSilences[i] - stored) < Math.Abs(VoiceSilences[best] - stored)) best = i;
            return best;
        }
        set
        {
            if (value < 0 || value >= VoiceSilences.Length) return;
            // Stores the option's exact value, replacing any in-between value that was stored
            // before.
            UserSettingsStore.SetDictationPauseSeconds(VoiceSilences[value]);
            OnPropertyChanged();
        }
    }

    // ---- storage -------------------------------------------------------------------------------

    private static int NearestIndex(int[] options, int value)
    {
        // The strict comparison keeps the earlier option on a tie, so 15 between 10 and 20 gives
        // the index of 10.
        var best = 0;
        for (var i = 1; i < options.Length; i++)
            if (Math.Abs(options[i] - value) < Math.Abs(options[best] - value)) best = i;
        return best;
    }

    private static string DataFolder()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // An empty ApplicationData path falls back to the temp folder before the branded folder
        // name is joined on.
        if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
        return Path.Combine(root, AppBranding.RoamingFolderName);
    }

    private EmailSettings LoadSettings(string path)
    {
        try
        {
            // A missing file, a file that deserializes to null, or a read, access or JSON error
            // all give a fresh EmailSettings. Other exception types are not caught here.
            if (File.Exists(path))
            {
                var settings = JsonSerializer.Deserialize<EmailSettings>(File.ReadAllText(path), Json);
                if (settings != null)
                {
                    // An older file may still hold the password in plain text; it is not kept in
                    // the form.
                    settings.Password = string.Empty;
                    return settings;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning($"[Settings] {SettingsFileName} unreadable ({ex.GetType().Name}); using defaults");
        }
        return new EmailSettings();
    }

    /// <summary>Writes the non-secret settings; the password is never serialised.</summary>
    private void SaveSettings()
    {
        try
        {
            // Read and access errors are logged and swallowed, so callers such as FinishAdd and
            // the undo-send setter carry on even when nothing was written.
            Helper.AtomicFile.WriteAllText(_settingsPath, JsonSerializer.Serialize(CurrentSettings, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning($"[Settings] {SettingsFileName} not saved ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Returns whether the value changed. CallerMemberName supplies the calling property's name, so
    /// IsBusy's setter raises IsBusy.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
