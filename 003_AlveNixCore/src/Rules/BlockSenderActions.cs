using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Helper;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using CoreViewModelBase = AlveNix.Core.ViewModels.ViewModelBase;

namespace AlveNix.Core.Rules;

/// <summary>
/// The whole job of blocking a sender: present one <see cref="IBlockSenderDialog"/> for an
/// account and sender, check who is already in the company and which mail is already in the
/// Inbox, and move mail to Junk or offer to unblock afterwards.
/// </summary>
public sealed class BlockSenderActions
{
    // The directory lookup that marks someone already in the company. Long enough for the network,
    // short enough that the dialog never waits on Block.
    private static readonly TimeSpan DirectoryWait = TimeSpan.FromSeconds(3);

    private readonly AccountManagerService _accounts;
    private readonly IDataStore _data;
    private readonly BlockedSendersService _blocks;
    private readonly MailRuleStore _store;
    private readonly IDialogService _dialogs;
    private readonly ILoggerService _logger;
    private readonly ServerRulesService _server;
    private readonly IdentitySession _identity;
    private readonly DirectoryApiService _directory;
    private readonly EmailSyncService _sync;
    private readonly IBlockSenderDialog _dialog;

    public BlockSenderActions(AccountManagerService accounts, IDataStore data, BlockedSendersService blocks,
                              MailRuleStore store, IDialogService dialogs, ILoggerService logger,
                              ServerRulesService server = null, IdentitySession identity = null,
                              DirectoryApiService directory = null, EmailSyncService sync = null,
                              IBlockSenderDialog dialog = null)
    {
        _accounts = accounts;
        _data = data;
        _blocks = blocks;
        _store = store;
        _dialogs = dialogs;
        _logger = logger;
        _server = server;
        _identity = identity;
        _directory = directory;
        _sync = sync;
        _dialog = dialog;
    }

    /// <summary>The service every caller shares, so every block lands in the same cache that
    /// <see cref="WillBlock"/> reads.</summary>
    public BlockedSendersService Blocks => _blocks;

    /// <summary>The rules for adding to the user's own list, built from the mailboxes in Settings
    /// and the signed-in identity.</summary>
    public BlockGuard Guard()
        => BlockGuard.For(_accounts.Accounts.Select(a => a.EmailAddress), _identity?.Email);

    private EmailAccount AccountOf(string accountId) => _accounts.Accounts.FirstOrDefault(a => a.Id == accountId);

    /// <summary>The dialog's view model for one account and sender, or null when the account is gone.</summary>
    public BlockSenderViewModel CreateViewModel(string accountId, string from)
    {
        var account = AccountOf(accountId);
        return account is null ? null : new BlockSenderViewModel(this, _blocks, _store, account, from, Guard(), _server);
    }

    /// <summary>Block an address, asking first: the dialog says where the rule runs and how many
    /// messages are already in the Inbox from them, with one optional box to move those to Junk.</summary>
    public async Task BlockSenderAsync(string accountId, string from)
    {
        // With no dialog to present, the whole action does nothing.
        var viewModel = _dialog is null ? null : CreateViewModel(accountId, from);
        if (viewModel is null)
            return;

        // The lookups fill the dialog in after it opens; a lookup that fails leaves the dialog as it was.
        var lookups = viewModel.LoadAsync();

        await _dialog.ShowBlockSenderAsync(viewModel);

        // Awaiting after the dialog closes keeps a failed lookup from going unobserved. Its
        // exception is swallowed because the dialog already ran without it.
        try { await lookups; } catch { }
    }

    /// <summary>
    /// Whether an address is someone in the user's company, by the directory lookup. False when
    /// there is no directory client or the lookup doesn't answer in time.
    /// </summary>
    public async Task<bool> IsDirectoryMemberAsync(string address, string accountId)
    {
        if (_directory is null || string.IsNullOrWhiteSpace(address))
            return false;

        try
        {
            // Task.WhenAny does not cancel the lookup; after the timeout it keeps running and its
            // result is ignored.
            var lookup = _directory.TypeaheadAsync(address, accountId);
            var finished = await Task.WhenAny(lookup, Task.Delay(DirectoryWait));
            if (finished != lookup)
                return false;

            // A typeahead can return near-matches, so only an exact address match counts as a
            // member.
            return (await lookup).Any(c => string.Equals(c.EmailAddress?.Trim(), address, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Mail already in this account's Inbox from a sender or domain, read from the
    /// local cache.</summary>
    public async Task<List<EmailSummary>> InboxMailFromAsync(EmailAccount account, string entry)
    {
        var stored = BlockList.Normalize(entry);
        if (stored is null)
            return new List<EmailSummary>();

        // The cache query takes the bare domain for a domain entry. Matches then filters the rows
        // again, to the Inbox and to senders the entry really covers.
        var address = BlockList.IsDomainEntry(stored) ? stored[1..] : stored;
        var mail = await _data.GetEmailSummariesFromContactAsync(address, account.Id);

        return mail.Where(r =>
                string.Equals(r.FolderPath, "INBOX", StringComparison.OrdinalIgnoreCase)
                && BlockList.Matches(stored, r.From))
            .ToList();
    }

    /// <summary>
    /// Moves every message in the Inbox from a sender or a domain to the mailbox's Junk folder, on
    /// the server and in the local cache. Returns how many moved; throws with a message the user can read.
    /// </summary>
    public async Task<int> MoveInboxMailToJunkAsync(EmailAccount account, string entry)
    {
        var mail = await InboxMailFromAsync(account, entry);
        if (mail.Count == 0)
            return 0;

        var service = _accounts.GetServiceForAccount(account.Id)
            ?? throw new InvalidOperationException("Account is not connected.");
        var junk = await JunkFolderResolver.ResolveAsync(service)
            ?? throw new InvalidOperationException("Could not find or create the Junk folder.");

        var moved = 0;
        // Each message is moved separately, so one failure is logged and skipped and the rest
        // still move. The cache row is deleted only after its server move succeeds.
        foreach (var row in mail)
        {
            try
            {
                await service.MoveMessageAsync(row.Uid, "INBOX", junk);
                await _data.DeleteEmailsByIdAsync(new[] { row.Id });
                moved++;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[Blocked] could not move {row.Id}: {e.GetType().Name}");
            }
        }

        if (moved > 0)
            FoldersChanged(account.Id, "INBOX", junk);

        return moved;
    }

    /// <summary>
    /// Moves one message to the mailbox's Junk folder, on the server and in the local cache. Returns
    /// null on success, or the message the user should read.
    /// </summary>
    public async Task<string> MoveToJunkAsync(string accountId, string folderPath, uint uid, string emailId)
    {
        try
        {
            var service = _accounts.GetServiceForAccount(accountId);
            if (service is null)
                return "Account is not connected.";

            var junk = await JunkFolderResolver.ResolveAsync(service);
            if (string.IsNullOrEmpty(junk))
                return "Could not find or create the Junk folder on the server.";

            // A message already in Junk counts as done, so there is no move onto itself.
            if (string.Equals(junk, folderPath, StringComparison.OrdinalIgnoreCase))
                return null;

            await service.MoveMessageAsync(uid, folderPath, junk);
            await _data.DeleteEmailsByIdAsync(new[] { emailId });
            FoldersChanged(accountId, folderPath, junk);
            return null;
        }
        catch (Exception e)
        {
            _logger.LogWarning($"[Junk] move to Junk failed ({e.GetType().Name})");
            return UserFacingError.Explain(e, "Could not move the email to Junk.");
        }
    }

    /// <summary>
    /// Offers to undo a block right after a "Not junk" move. The move already put the email back
    /// in the Inbox, and a sender that is still blocked drops the next message at once, so the
    /// offer is to unblock rather than a second move.
    /// </summary>
    public async Task OfferUnblockAsync(string accountId, string from)
    {
        var account = AccountOf(accountId);
        if (account is null)
            return;

        // Only a personal entry is offered for removal; a company block cannot be undone from
        // here.
        var entry = _blocks.PersonalEntryFor(account.EmailAddress, from);
        if (entry is null)
            return;

        if (!await _dialogs.AskQuestionAsync("Not junk", $"Also unblock {entry.Value}?"))
            return;

        var error = await _blocks.RemoveAsync(account, entry.Value);
        if (error is not null)
            _dialogs.ShowError("Couldn't unblock", error);
    }

    /// <summary>The folder lists the move touched, so tabs and badge counts catch up without a sync.</summary>
    private void FoldersChanged(string accountId, params string[] folders)
    {
        if (_sync is null)
            return;

        foreach (var folder in folders)
            _sync.NotifyFolderCountsChanged(accountId, folder);

        // Content is refreshed only for the first folder, which every caller passes as the source
        // folder.
        _sync.NotifyFolderContentChanged(folders[0]);
    }

    /// <summary>Whether this device blocks mail from a sender — for the message's blocked cue.</summary>
    public bool WillBlock(string accountId, string from)
    {
        var account = AccountOf(accountId);
        return account is not null && _blocks.Match(account.EmailAddress, from) is not null;
    }
}

/// <summary>
/// The Block dialog's logic. Whether the sender may be blocked is decided before anything is
/// typed, and the directory and Inbox lookups only help — a lookup that doesn't answer leaves
/// the form as it was.
/// </summary>
public class BlockSenderViewModel : CoreViewModelBase
{
    private readonly BlockSenderActions _actions;
    private readonly BlockedSendersService _blocks;
    private readonly MailRuleStore _store;
    private readonly EmailAccount _account;
    private readonly ServerRulesService _server;
    private readonly BlockGuard _guard;

    private bool _blockDomain;
    private int _addressCount;
    private int _domainCount;
    private bool _serverConsent;
    private string _disabledReason;
    private bool _isBusy;
    private string _error;
    private bool _isDone;
    private bool _moveExisting = true;

    /// <param name="server">Where the rule can run. Null is a client without the service — the
    /// block is still added on this device.</param>
    public BlockSenderViewModel(BlockSenderActions actions, BlockedSendersService blocks, MailRuleStore store,
        EmailAccount account, string from, BlockGuard guard, ServerRulesService server = null)
    {
        _actions = actions;
        _blocks = blocks;
        _store = store;
        _account = account;
        _guard = guard;
        _server = server;

        // With no readable sender, Address is empty, CheckAddress gives a reason, and CanBlock
        // stays false.
        Address = BlockList.SenderAddress(from) ?? string.Empty;
        Domain = BlockList.DomainOf(Address) ?? string.Empty;

        // The refusal is settled before the dialog opens; the directory lookup can only add one
        // later, never remove it.
        _disabledReason = guard.CheckAddress(Address);
        if (_disabledReason is null)
        {
            // Already blocked: say by whom, so the user knows where to undo it.
            var match = _blocks.Match(account.EmailAddress, Address);
            if (match is not null)
            {
                _disabledReason = match.Source == BlockSource.Company
                    ? "Your company has already blocked this sender."
                    : $"{match.Value} is already blocked. Unblock it in Settings → Blocked senders.";
            }
        }

        BlockCommand = new AsyncRelayCommand(BlockAsync, () => CanBlock);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    /// <summary>Raised when the dialog should close — a block went through, or Cancel.</summary>
    public event Action RequestClose;

    public System.Windows.Input.ICommand BlockCommand { get; }
    public System.Windows.Input.ICommand CancelCommand { get; }

    public string Title => "Block sender";
    public string Address { get; }
    public string Domain { get; }
    public string Mailbox => _account.EmailAddress;
    public string BlockAddressText => $"Block {Address}";

    /// <summary>"Block everyone at @company.com".</summary>
    public string BlockDomainText => $"Block everyone at @{Domain}";

    public bool ShowDomainChoice => Domain.Length > 0 && _guard.CheckDomain(Domain) is null;

    public bool BlockDomain
    {
        get => _blockDomain;
        set
        {
            // A domain block is forced back to false when the domain choice is hidden, so Entry
            // never becomes a refused domain.
            if (value && !ShowDomainChoice)
                value = false;

            if (!Set(ref _blockDomain, value))
                return;

            OnPropertyChanged(nameof(BlockAddress));
            OnExistingChanged();
        }
    }

    public bool BlockAddress
    {
        get => !_blockDomain;
        set => BlockDomain = !value;
    }

    /// <summary>The rule the Block button adds — the address, or "@" plus its domain.</summary>
    public string Entry => BlockDomain ? "@" + Domain : Address;

    /// <summary>How much mail in the Inbox the chosen block reaches, 0 while still counting.</summary>
    public int ExistingCount => BlockDomain ? _domainCount : _addressCount;

    public bool HasExisting => ExistingCount > 0;

    public string MoveExistingText => ExistingCount == 1
        ? "Also move the 1 message already in my Inbox from them to Junk"
        : $"Also move the {ExistingCount} messages already in my Inbox from them to Junk";

    public bool MoveExisting
    {
        get => _moveExisting;
        set => Set(ref _moveExisting, value);
    }

    private void OnExistingChanged()
    {
        OnPropertyChanged(nameof(Entry));
        OnPropertyChanged(nameof(ExistingCount));
        OnPropertyChanged(nameof(HasExisting));
        OnPropertyChanged(nameof(MoveExistingText));
    }

    /// <summary>
    /// True when this block is shared across the user's devices and this account's rules already
    /// run on the server.
    /// </summary>
    private bool RunsOnServer
        => (_server?.RunsOnServer(_account) ?? false) && _blocks.IsSharedAcrossDevices;

    /// <summary>"Blocking runs on …" — empty when the block runs on the server or the user is
    /// agreeing to that.</summary>
    public string WhereItRuns
    {
        get
        {
            if (!_blocks.IsSharedAcrossDevices)
                return "Blocking runs on this device only, while the app is open.";

            if (RunsOnServer || ServerConsent)
                return string.Empty;

            return "Blocking runs on each of your devices while the app is open.";
        }
    }

    public bool HasWhereItRuns => WhereItRuns.Length > 0;

    /// <summary>The server agreement, shown only where the account can run rules on the server
    /// and does not do so yet.</summary>
    public bool ShowServerConsent
        => _server is not null && _blocks.IsSharedAcrossDevices && _server.CanRunOnServer(_account) && !RunsOnServer;

    public string ConsentText
        => "Run my rules and blocked senders on the TelnoTor server, so they work when my apps are closed and on all my devices. TelnoTor keeps this mailbox's password on its server, encrypted, while I have rules or blocked senders. I agree.";

    public bool ServerConsent
    {
        get => _serverConsent;
        set
        {
            if (!Set(ref _serverConsent, value))
                return;

            OnPropertyChanged(nameof(WhereItRuns));
            OnPropertyChanged(nameof(HasWhereItRuns));
        }
    }

    /// <summary>Why this sender can't be blocked, in words for the dialog message; null when it can.
    /// Read first at construction and refreshed when the directory answers.</summary>
    public string DisabledReason
    {
        get => _disabledReason;
        private set
        {
            if (!Set(ref _disabledReason, value))
                return;

            OnPropertyChanged(nameof(IsDisabled));
            RefreshCanBlock();
        }
    }

    public bool IsDisabled => _disabledReason is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
                RefreshCanBlock();
        }
    }

    public bool CanBlock => !IsDisabled && !IsBusy && !IsDone && Address.Length > 0;

    public string Error
    {
        get => _error;
        private set
        {
            Set(ref _error, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>True once the block was written — the dialog closes then.</summary>
    public bool IsDone
    {
        get => _isDone;
        private set
        {
            if (Set(ref _isDone, value))
                RefreshCanBlock();
        }
    }

    private void RefreshCanBlock()
    {
        OnPropertyChanged(nameof(CanBlock));
        (BlockCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The two questions the dialog fills in after it has opened: who is already in the Inbox and,
    /// when there is an address to ask about, whether it is someone in the user's company. Any
    /// failure leaves the dialog as it was.
    /// </summary>
    public async Task LoadAsync()
    {
        // The refresh starts first and runs alongside the lookups; it is awaited last so
        // WhereItRuns reflects its result.
        var refresh = _blocks.RefreshAsync();

        if (_actions is not null && Address.Length > 0)
        {
            try
            {
                // When the domain choice is shown, one domain query also supplies the address
                // count by filtering. Otherwise the address is queried on its own and the domain
                // count stays 0.
                var forDomain = Domain.Length > 0 && ShowDomainChoice
                    ? await _actions.InboxMailFromAsync(_account, "@" + Domain) : null;
                var forAddress = forDomain?.Where(r => BlockList.Matches(Address, r.From)).ToList()
                    ?? await _actions.InboxMailFromAsync(_account, Address);
                _addressCount = forAddress.Count;
                _domainCount = forDomain?.Count ?? 0;
                OnExistingChanged();
            }
            catch
            {
                // The count is extra information; the dialog works without it.
            }

            // Only an address can be a colleague — a domain entry is the user's own call.
            if (!IsDisabled && await _actions.IsDirectoryMemberAsync(Address, _account.Id))
                DisabledReason = BlockGuard.ColleagueReason;
        }

        try { await refresh; } catch { }

        OnPropertyChanged(nameof(WhereItRuns));
        OnPropertyChanged(nameof(HasWhereItRuns));
        OnPropertyChanged(nameof(ShowServerConsent));
    }

    private async Task BlockAsync()
    {
        if (!CanBlock)
            return;

        var entry = Entry;
        // The guard runs again at click time, because BlockDomain can change after construction
        // and the constructor only checked the address.
        var refusal = BlockDomain ? _guard.CheckDomain(Domain) : _guard.CheckAddress(Address);
        if (refusal is not null)
        {
            Error = refusal;
            return;
        }

        IsBusy = true;
        Error = null;

        try
        {
            var added = await _blocks.AddAsync(_account, entry);
            if (added is not null)
            {
                Error = added;
                return;
            }

            // Consent given but the server couldn't be reached: the block stays on this device for now.
            if (ServerConsent && ShowServerConsent && _server is not null
                && _store.IsBlockedPending(_account.EmailAddress))
            {
                Error = $"{entry} is blocked on this device. TelnoTor couldn't be reached, so it can't run on the server yet; it runs on your devices while the app is open.";
                IsDone = true;
                return;
            }

            if (ServerConsent && ShowServerConsent && _server is not null)
            {
                var saved = await _server.SaveAsync(_account, _store.For(_account.Id), true);
                if (saved is not null)
                {
                    Error = $"{entry} is blocked, but it can't run on the server yet: {saved}";
                    IsDone = true;
                    return;
                }
            }

            // The mail already in the Inbox moves only for a block that was actually written, and
            // only when the box was ticked.
            if (MoveExisting && ExistingCount > 0 && _actions is not null)
            {
                try
                {
                    await _actions.MoveInboxMailToJunkAsync(_account, entry);
                }
                catch (Exception moveError)
                {
                    Error = $"{entry} is blocked, but the mail already in your Inbox couldn't be moved: {UserFacingError.Explain(moveError, "try again later.")}";
                    IsDone = true;
                    return;
                }
            }

            // RequestClose fires only on full success; a partial success sets IsDone and leaves
            // the dialog open to show Error.
            IsDone = true;
            RequestClose?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool Set<T>(ref T storage, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
            return false;

        storage = value;
        OnPropertyChanged(name);
        return true;
    }
}
