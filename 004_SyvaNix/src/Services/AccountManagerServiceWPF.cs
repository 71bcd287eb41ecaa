/*
 * Keeps the app's email accounts in an observable collection, saved as JSON, plus one
 * ImapEmailService per account Id. LoadAccountsAsync rebuilds the collection from the file and
 * creates a service for each account. AddAccount appends one account, creates its service and
 * rewrites the whole file. A failed load sets a flag that blocks every later save, so a file that
 * could not be read is not replaced. Services are cached by account Id, so GetServiceForAccount
 * returns null until that account has been loaded or added.
 */
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace SyvaNix.Services
{
    public class AccountManagerServiceWPF
    {
        public ObservableCollection<EmailAccount> Accounts { get; private set; } = new();
        /// <summary>
        /// Keyed by EmailAccount.Id. Entries are only added in this class, never removed.
        /// </summary>
        private Dictionary<string, ImapEmailService> _activeServices = new();
        private readonly IImapClientFactory _clientFactory;
        /// <summary>
        /// Set only in the load catch block and never cleared, so one failed load refuses every
        /// save for the lifetime of this instance.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// A relative path, so it resolves against the process's current working directory.
        /// </summary>
        private const string AccountsFile = "accounts.json";

        public AccountManagerServiceWPF(IImapClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }

        public async Task LoadAccountsAsync()
        {
            // A missing file, a null result or any read or parse error leaves Accounts as it was.
            // A read or parse error is shown and blocks later saves so the file is not overwritten.
            try
            {
                if (File.Exists(AccountsFile))
                {
                    var json = await File.ReadAllTextAsync(AccountsFile);
                    var loadedAccounts = JsonSerializer.Deserialize<List<EmailAccount>>(json);
                    if (loadedAccounts != null)
                    {
                        // The collection is cleared only after a non-null parse, so a bad or
                        // missing file leaves the accounts already held in place.
                        Accounts.Clear();
                        foreach (var account in loadedAccounts)
                        {
                            Accounts.Add(account);
                            // An Id that already has a service keeps it, so reloading does not
                            // re-apply credentials to an existing service.
                            GetOrCreateService(account);
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                MessageBox.Show("Failed to load accounts from disk: " + ex.Message);
            }
        }

        public void AddAccount(EmailAccount newAccount)
        {
            Accounts.Add(newAccount);
            GetOrCreateService(newAccount);
            // Writes the whole collection. If the save is refused or fails, the account stays in
            // memory with a live service but is not on disk.
            SaveAccountsToDisk();
        }

        public ImapEmailService? GetServiceForAccount(string accountId)
        {
            if (_activeServices.ContainsKey(accountId))
                return _activeServices[accountId];
            return null;
        }

        private ImapEmailService GetOrCreateService(EmailAccount account)
        {
            // Accounts with duplicate Ids share one service, and the credentials of the first one
            // seen stay in effect.
            if (_activeServices.ContainsKey(account.Id))
                return _activeServices[account.Id];
            var newService = new ImapEmailService(_clientFactory);
            newService.SetCredentials(account);
            _activeServices[account.Id] = newService;
            return newService;
        }

        private void SaveAccountsToDisk()
        {
            if (_loadFailed)
            {
                MessageBox.Show("Accounts were not saved because the stored accounts file could not be loaded.");
                return;
            }
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(Accounts, options);
                File.WriteAllText(AccountsFile, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save account to disk: " + ex.Message);
            }
        }
    }
}
