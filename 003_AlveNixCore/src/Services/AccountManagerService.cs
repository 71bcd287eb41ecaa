using System.Collections.ObjectModel;
using System.Text.Json;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security;
using AlveNix.Core.enums;
using AlveNix.Core.Services.Gmail;

namespace AlveNix.Core.Services;

public class AccountManagerService
{
    private readonly IImapClientFactory _clientFactory;
    private string _accountsFilePath;
    private readonly ILoggerService _logger;
    private readonly IDataStore _dataStore;
    private readonly GmailAuthService? _gmailAuth;
    private readonly Auth.IMailOAuthTokenSource? _oauth;
    private Dictionary<string, IEmailService> _activeServices = new();

    public string? ActiveAccountId { get; set; }

    // Observable collection for automatic UI updates (MAUI/WPF)
    public ObservableCollection<EmailAccount> Accounts { get; private set; } = new ObservableCollection<EmailAccount>();

    /// <summary>
    /// When <paramref name="oauth"/> is supplied (MAUI), IMAP/SMTP accounts without a manual
    /// password authenticate with the chameleon OAuth token of their actual mail system — so the
    /// same code path serves Gmail/Outlook/Yahoo/iCloud/Zoho. Desktop passes null and keeps the
    /// manual-password flow.
    /// </summary>
    public AccountManagerService(IImapClientFactory clientFactory, ILoggerService logger, IDataStore dataStore, GmailAuthService? gmailAuth = null, string? dataFolder = null, Auth.IMailOAuthTokenSource? oauth = null)
    {
        _clientFactory = clientFactory;
        _logger = logger;
        _dataStore = dataStore;
        _gmailAuth = gmailAuth;
        _oauth = oauth;

        // Whenever the microsoft account is authenticated (in any case) it will
        // call back, and the service will save the account immediately.
        if (oauth is Auth.MicrosoftMailAuth microsoft)
            microsoft.RefreshTokenChanged += _ => SaveAccounts();

        try
        {
            // Get appdata folder
            var appDataFolder = dataFolder ?? string.Empty;

            // An explicit dataFolder skips platform detection. MyDocuments is used only when the
            // platform folder comes back empty.
            if (string.IsNullOrEmpty(appDataFolder))
            {
                if (OperatingSystem.IsWindows())
                {
                    appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                else
                {
                    appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                
                if (string.IsNullOrEmpty(appDataFolder))
                {
                    appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
            }

            // Windows gets an extra branded subfolder. Other platforms place "accounts" directly
            // under the data folder.
            var accountsFolder = OperatingSystem.IsWindows()
                ? Path.Combine(appDataFolder, AppBranding.RoamingFolderName, "accounts")
                : Path.Combine(appDataFolder, "accounts");
            Directory.CreateDirectory(accountsFolder);
            _accountsFilePath = Path.Combine(accountsFolder, "accounts.json");
        }
        catch (Exception ex)
        {
            // If creating the temp fallback folder also fails, the exception leaves the
            // constructor.
            _logger.LogError($"Error creating accounts directory: {ex.Message}");
            // Last-ditch fallback: keep the accounts file under TempPath.
            var fallbackFolder = Path.Combine(Path.GetTempPath(), AppBranding.RoamingFolderName, "accounts");
            Directory.CreateDirectory(fallbackFolder);
            _accountsFilePath = Path.Combine(fallbackFolder, "accounts.json");
        }
    }

    /// <summary>
    /// Check if there are saved accounts on disk
    /// </summary>
    public bool HasSavedAccounts()
    {
        try
        {
            if (!File.Exists(_accountsFilePath))
                return false;

            var json = File.ReadAllText(_accountsFilePath);
            using var accounts = JsonDocument.Parse(json);
            // A missing file, unreadable JSON, a non-array root or an empty array all count as no
            // saved accounts.
            return accounts.RootElement.ValueKind == JsonValueKind.Array 
                   && accounts.RootElement.GetArrayLength() > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The accounts file has been read (or there is none yet); until then Accounts is not the saved list.</summary>
    public bool IsLoaded { get; private set; }
    private bool _loadFailed;

    public async Task LoadAccountsAsync()
    {
        try
        {
            if (!File.Exists(_accountsFilePath))
            {
                IsLoaded = true;
                return;
            }

            // File reading, credential upgrades and decryption run off the calling thread. Only
            // the resulting list comes back, and Accounts is touched afterwards.
            var (loadedAccounts, isUpgraded) = await Task.Run(async () =>
            {
                bool isUpgraded = false;
                var json = await File.ReadAllTextAsync(_accountsFilePath);
                var deserialized = JsonSerializer.Deserialize<List<EmailAccount>>(json);

                if (deserialized != null)
                {
                    foreach (var acc in deserialized)
                    {
                        // Upgrade away all legacy static blocks keys if needed across all encrypted fields
                        if (SecureCredentialHelper.TryUpgradeLegacy(acc.EncryptedPassword, out string? newPass))
                        {
                            acc.EncryptedPassword = newPass ?? string.Empty;
                            isUpgraded = true;
                        }
                        if (SecureCredentialHelper.TryUpgradeLegacy(acc.EncryptedAiKey, out string? newAi))
                        {
                            acc.EncryptedAiKey = newAi ?? string.Empty;
                            isUpgraded = true;
                        }
                        if (SecureCredentialHelper.TryUpgradeLegacy(acc.EncryptedMicrosoftRefreshToken, out string? newMs))
                        {
                            acc.EncryptedMicrosoftRefreshToken = newMs ?? string.Empty;
                            isUpgraded = true;
                        }
                        if (SecureCredentialHelper.TryUpgradeLegacy(acc.EncryptedGmailRefreshToken, out string? newGm))
                        {
                            acc.EncryptedGmailRefreshToken = newGm ?? string.Empty;
                            isUpgraded = true;
                        }

                        // Decrypt Gmail refresh token from encrypted storage
                        if (string.IsNullOrEmpty(acc.GmailRefreshToken) && !string.IsNullOrEmpty(acc.EncryptedGmailRefreshToken))
                        {
                            acc.GmailRefreshToken = SecureCredentialHelper.DecryptPassword(acc.EncryptedGmailRefreshToken) ?? string.Empty;
                        }

                        // Microsoft refresh token decryption
                        if (string.IsNullOrEmpty(acc.MicrosoftRefreshToken) && !string.IsNullOrEmpty(acc.EncryptedMicrosoftRefreshToken))
                        {
                            acc.MicrosoftRefreshToken = SecureCredentialHelper.DecryptPassword(acc.EncryptedMicrosoftRefreshToken) ?? string.Empty;
                        }

                        // Decrypt AI API Key from encrypted storage
                        if (string.IsNullOrEmpty(acc.AiApiKey) && !string.IsNullOrEmpty(acc.EncryptedAiKey))
                        {
                            acc.AiApiKey = SecureCredentialHelper.DecryptPassword(acc.EncryptedAiKey) ?? string.Empty;
                        }

                        // Auto-detect account type if not set (for backward compatibility)
                        if (acc.AccountType == EmailAccountType.Unknown)
                        {
                            // originalType is always Unknown inside this branch. Any type
                            // detection therefore sets isUpgraded, and the detected type is then
                            // written back to the file.
                            var originalType = acc.AccountType;
                            acc.AutoDetectAccountType();
                            // Demote unconfigured Gmail accounts to Generic IMAP so they authenticate via Password
                            if (acc.AccountType == EmailAccountType.Gmail && !CanUseGmailApi(acc))
                            {
                                acc.AccountType = EmailAccountType.Generic;
                                _logger.LogWarning($"Domain detected as Gmail for {acc.EmailAddress} but OAuth is not configured — keeping Generic IMAP.");
                            }
                            if (acc.AccountType != originalType)
                            {
                                isUpgraded = true;
                                _logger.LogInformation($"Auto-detected account type for {acc.EmailAddress}: {acc.AccountType}");
                            }
                        }

                        // Ensure services are initialized (SetCredentials creates them)
                        GetOrCreateService(acc);
                    }
                }

                return (deserialized, isUpgraded);
            });

            if (loadedAccounts != null)
            {
                var existingIds = Accounts.Select(a => a.Id).ToList();
                var loadedIds = loadedAccounts.Select(a => a.Id).ToList();

                // The collection is rebuilt only when it is empty or the id sequence differs.
                // Order counts, so ids [a,b] against [b,a] trigger a rebuild.
                if (Accounts.Count == 0 || !existingIds.SequenceEqual(loadedIds))
                {
                    // Update ObservableCollection on the UI thread
                    Action updateAction = () =>
                    {
                        Accounts.Clear();
                        foreach (var acc in loadedAccounts)
                            Accounts.Add(acc);
                    };

                    // Send is synchronous, so Accounts is filled before the save below serializes
                    // it. With no context, the update runs on the current thread.
                    if (System.Threading.SynchronizationContext.Current != null)
                    {
                        System.Threading.SynchronizationContext.Current.Send(_ => updateAction(), null);
                    }
                    else
                    {
                        updateAction();
                    }
                }

                // The file is rewritten only when an upgrade or type detection changed something,
                // so a plain load leaves it untouched.
                if (isUpgraded)
                {
                    // Save the re-encrypted tokens safely back to disk
                    SaveAccountsToDisk();
                }
            }
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            _logger.LogError($"Error loading accounts: {ex.Message}");
        }
    }

    public bool AddAccount(EmailAccount newAccount)
    {
        // Auto-detect account type if not set
        if (newAccount.AccountType == EmailAccountType.Unknown)
        {
            newAccount.AutoDetectAccountType();
            // Keep Gmail domains as Generic IMAP if OAuth isn't configured yet
            if (newAccount.AccountType == EmailAccountType.Gmail && !CanUseGmailApi(newAccount))
            {
                newAccount.AccountType = EmailAccountType.Generic;
                _logger.LogWarning($"Domain detected as Gmail for {newAccount.EmailAddress} but OAuth is not configured — using Generic IMAP.");
            }
        }

        Accounts.Add(newAccount);
        GetOrCreateService(newAccount);
        return SaveAccountsToDisk();
    }

    /// <summary>
    /// Gates background network activity (IDLE, retry, notify polling) on the OS.
    /// Off = no traffic; on = the long-lived IMAP connections reconnect immediately.
    /// </summary>
    public void SetBackgroundActivityAllowed(bool allowed)
    {
        foreach (var service in _activeServices.Values.OfType<ImapEmailService>())
            service.KeepAliveEnabled = allowed;
    }

    /// <summary>
    /// Drops the connect-failure back-off on every IMAP account so a change of network state
    /// retries immediately.
    /// </summary>
    public void ResetConnectBackoffForAll()
    {
        // The list is copied first, so the loop walks a fixed snapshot of the services.
        foreach (var service in _activeServices.Values.OfType<ImapEmailService>().ToList())
            service.ResetConnectBackoff();
    }

    public IEmailService? GetServiceForAccount(string accountId)
    {
        if (_activeServices.ContainsKey(accountId))
            return _activeServices[accountId];
        return null;
    }

    private IEmailService GetOrCreateService(EmailAccount account)
    {
        if (_activeServices.ContainsKey(account.Id))
            return _activeServices[account.Id];

        IEmailService service;
        switch (account.AccountType)
        {
            // The guarded case has to come before the plain Gmail case. If they were swapped,
            // every Gmail account would fall back to IMAP.
            case EmailAccountType.Gmail when CanUseGmailApi(account):
                // Use Gmail REST API if OAuth is configured
                service = new Gmail.GmailEmailService(_gmailAuth!, _logger, Path.GetDirectoryName(_accountsFilePath));
                break;
            case EmailAccountType.Gmail:
                // OAuth not available — fall back to IMAP with password
                _logger.LogWarning($"Account {account.EmailAddress} is typed as Gmail but OAuth is not ready — falling back to IMAP.");
                service = new ImapEmailService(_clientFactory, _oauth);
                break;
            default:
                service = new ImapEmailService(_clientFactory, _oauth);
                break;
        }

        service.SetCredentials(account);
        _activeServices[account.Id] = service;
        return service;
    }

    private bool CanUseGmailApi(EmailAccount account)
    {
        // Both conditions are required. A refresh token without a registered auth service still
        // counts as not ready.
        return _gmailAuth != null && !string.IsNullOrEmpty(account.GmailRefreshToken);
    }

    private bool SaveAccountsToDisk()
    {
        // An accounts file that could not be read is not overwritten with what is in memory.
        if (_loadFailed && !IsLoaded)
        {
            _logger.LogError("Accounts were not saved because the stored accounts file could not be loaded.");
            return false;
        }
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };

            // Ensure passwords and refresh tokens are encrypted before serialization
            foreach (var acc in Accounts)
            {
                // Microsoft/desktop password - encrypt and clear
                if (!string.IsNullOrEmpty(acc.Password))
                {
                    acc.EncryptedPassword = SecureCredentialHelper.EncryptPassword(acc.Password) ?? string.Empty;
                    acc.Password = string.Empty;
                }

                // AI API key - encrypt and clear
                if (!string.IsNullOrEmpty(acc.AiApiKey))
                {
                    // The AI key keeps its plaintext after encryption, unlike the password.
                    acc.EncryptedAiKey = SecureCredentialHelper.EncryptPassword(acc.AiApiKey) ?? string.Empty;
                }

                // Gmail refresh token - encrypt and keep persistent
                acc.EncryptedGmailRefreshToken = !string.IsNullOrEmpty(acc.GmailRefreshToken)
                    ? SecureCredentialHelper.EncryptPassword(acc.GmailRefreshToken) ?? string.Empty
                    : acc.EncryptedGmailRefreshToken;

                // Microsoft refresh token - encrypt and keep persistent
                acc.EncryptedMicrosoftRefreshToken = !string.IsNullOrEmpty(acc.MicrosoftRefreshToken)
                    ? SecureCredentialHelper.EncryptPassword(acc.MicrosoftRefreshToken) ?? string.Empty
                    : acc.EncryptedMicrosoftRefreshToken;
            }

            // The whole collection is written in one call, so every account is re-serialized on
            // every save.
            var json = JsonSerializer.Serialize(Accounts, options);
            File.WriteAllText(_accountsFilePath, json);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error saving accounts: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Update an existing account with new settings
    /// </summary>
    public void UpdateAccount(EmailAccount updatedAccount)
    {
        // A null argument or an unknown id does nothing and writes nothing.
        if (updatedAccount == null)
            return;

        var existing = Accounts.FirstOrDefault(a => a.Id == updatedAccount.Id);
        if (existing != null)
        {
            // Update the AI API key specifically (extensible to other fields as needed)
            // A key that was set and is now cleared drops its stored copy too; a key that could
            // not be decrypted at load (empty here) keeps it.
            if (!string.IsNullOrEmpty(existing.AiApiKey) && string.IsNullOrEmpty(updatedAccount.AiApiKey))
                existing.EncryptedAiKey = string.Empty;
            existing.AiApiKey = updatedAccount.AiApiKey;

            SaveAccountsToDisk();
            // Reset back-off so the next attempt reconnects with the updated/refreshed credentials.
            if (GetServiceForAccount(existing.Id) is ImapEmailService imapService)
                imapService.ResetConnectBackoff();
            _logger.LogInformation($"Account updated: {existing.EmailAddress}");
        }
    }

    public void SaveAccounts()
    {
        SaveAccountsToDisk();
    }

    public EmailAccount? GetDefaultAccount()
    {
        var defaultAccount = Accounts.FirstOrDefault(a => a.IsDefault);
        // With no account flagged, the first account is the default. An empty list returns null.
        return defaultAccount ?? Accounts.FirstOrDefault();
    }

    public void SetDefaultAccount(string accountId)
    {
        var target = Accounts.FirstOrDefault(a => a.Id == accountId);
        // An unknown id leaves the flags and the file unchanged.
        if (target == null) return;

        foreach (var acc in Accounts)
        {
            // Exactly one account ends up flagged, because every other account is cleared in the
            // same pass.
            acc.IsDefault = acc == target;
        }

        SaveAccountsToDisk();
        _logger.LogInformation($"Default account set: {target.EmailAddress}");
    }

    /// <summary>
    /// Removes an account and everything stored for it: the in-memory mail service, its
    /// per-account local data, its Gmail UID cache, and its row in the accounts file.
    /// </summary>
    public async Task<bool> RemoveAccount(EmailAccount account)
    {
        // Null and unknown accounts return false before anything is removed or deleted.
        if (account == null)
            return false;

        var existing = Accounts.FirstOrDefault(a => a.Id == account.Id);
        if (existing == null)
            return false;

        var removed = Accounts.Remove(existing);
        if (removed)
        {
            // Stop and dispose the account's mail service
            if (_activeServices.TryGetValue(account.Id, out var service))
            {
                _activeServices.Remove(account.Id);
                if (service is IAsyncDisposable asyncDisposable)
                {
                    try { await asyncDisposable.DisposeAsync(); }
                    catch (Exception ex) { _logger.LogWarning($"Removed account's mail service didn't close cleanly: {ex.Message}"); }
                }
            }

            // The file is saved before local data is wiped, so the account is gone from disk even
            // if a later step throws.
            SaveAccountsToDisk();

            // Wipe per-account local data
            await _dataStore.DeleteAccountDataAsync(account.Id);

            // Wipe the Gmail UID persistence file (lives next to accounts.json)
            try
            {
                var dir = Path.GetDirectoryName(_accountsFilePath);
                if (dir != null)
                {
                    // The name is built from the account id, matching the UID file the Gmail
                    // service keeps in the accounts folder.
                    var path = Path.Combine(dir, $"gmail-uids-{account.Id}.json");
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch (Exception ex) { _logger.LogWarning($"Removed account's Gmail UID map couldn't be deleted: {ex.GetType().Name}"); }
        }
        // The result reflects only the removal from the collection. A failure while deleting the
        // files does not change it.
        return removed;
    }
}
