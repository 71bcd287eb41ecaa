/*
 * Backs a page that lists the user's own S/MIME certificates and contacts' certificates held by
 * SMimeService, and lets the user import or remove them. Certificate bytes are picked from disk or
 * supplied by the platform and held until Import passes them, with the password, to the service.
 * Import service calls return null on success, and any other string is shown as Error. Each import
 * or remove calls Load, which rebuilds both lists and raises change notices for the derived
 * properties.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Security.SMime;

/// <summary>
/// The sign/encrypt page: your certificates and everyone else's.
/// </summary>
public class SecureMailViewModel : ViewModelBase
{
    private readonly SMimeService _service;
    private readonly IFileService _files;
    /// <summary>
    /// Bytes of the chosen personal certificate file. They stay null until a file is picked or
    /// supplied, and are cleared after a successful import.
    /// </summary>
    private byte[]? _chosen;

    public SecureMailViewModel(SMimeService service, IFileService files)
    {
        _service = service;
        _files = files;

        ChooseFileCommand = new AsyncRelayCommand(ChooseFileAsync);
        ImportCommand = new RelayCommand(Import);
        RemoveCommand = new RelayCommand<SMimePersonalEntry>(e =>
        {
            if (e == null)
                return;
            _service.RemovePersonal(e.Thumbprint);
            Message = "Certificate removed from this device.";
            Load();
        });
        ImportContactCommand = new AsyncRelayCommand(ImportContactAsync);
        RemoveContactCommand = new RelayCommand<SMimeContactEntry>(c =>
        {
            if (c == null)
                return;
            _service.RemoveContact(c.Thumbprint);
            Load();
        });
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());

        // Fills the lists and the sign-by-default flag before the page first binds.
        Load();
    }

    public event Action? RequestClose;

    public ObservableCollection<SMimePersonalEntry> Personal { get; } = new();
    public ObservableCollection<SMimeContactEntry> Contacts { get; } = new();

    public bool HasPersonal => Personal.Count > 0;
    public bool HasNoPersonal => Personal.Count == 0;

    public string ContactsTitle => Contacts.Count == 0
        ? "No contacts' certificates yet. They are collected from signed mail you receive."
        : $"{Contacts.Count} contact certificate{(Contacts.Count == 1 ? "" : "s")} — used to encrypt mail to these people.";

    public ICommand ChooseFileCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ImportContactCommand { get; }
    public ICommand RemoveContactCommand { get; }
    public ICommand CloseCommand { get; }

    private bool _signByDefault;
    public bool SignByDefault
    {
        get => _signByDefault;
        set
        {
            if (_signByDefault == value)
                return;
            _signByDefault = value;
            // Writes through to the service, so toggling the switch changes the stored setting
            // immediately.
            _service.SignByDefault = value;
            OnPropertyChanged(nameof(SignByDefault));
        }
    }

    // Import ---------------------------------------------------------------

    private string _fileName = "";
    public string FileName
    {
        get => _fileName;
        private set
        {
            Set(ref _fileName, value);
            // HasFile is derived from the file name, so it needs its own change notice.
            OnPropertyChanged(nameof(HasFile));
        }
    }
    public bool HasFile => _fileName.Length > 0;

    private string _password = "";
    public string Password
    {
        get => _password;
        set => Set(ref _password, value ?? "");
    }

    private string? _error;
    public string? Error
    {
        get => _error;
        private set
        {
            Set(ref _error, value);
            OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);

    private string? _message;
    public string? Message
    {
        get => _message;
        private set
        {
            Set(ref _message, value);
            OnPropertyChanged(nameof(HasMessage));
        }
    }
    public bool HasMessage => !string.IsNullOrEmpty(_message);

    public void Load()
    {
        var data = _service.Data;

        Personal.Clear();
        foreach (var p in data.Personal.OrderBy(p => p.Email))
            Personal.Add(p);

        Contacts.Clear();
        // A certificate that is also one of the user's own is left out of Contacts, so it does not
        // appear in both lists.
        foreach (var c in data.Contacts.Where(c => !Personal.Any(p => p.Thumbprint == c.Thumbprint))
                                       .OrderBy(c => c.Email))
            Contacts.Add(c);

        // Sets the field directly rather than the property, so reloading does not write the value
        // back to the service.
        _signByDefault = data.SignByDefault;
        OnPropertyChanged(nameof(SignByDefault));
        OnPropertyChanged(nameof(HasPersonal));
        OnPropertyChanged(nameof(HasNoPersonal));
        OnPropertyChanged(nameof(ContactsTitle));
    }

    private async Task ChooseFileAsync()
    {
        Error = null;
        Message = null;

        var path = await _files.PickFileAsync();
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            // Files over 1,048,576 bytes are refused before being read into memory.
            if (new FileInfo(path).Length > 1024 * 1024)
            {
                Error = "That file is too large to be a certificate.";
                return;
            }
            _chosen = await File.ReadAllBytesAsync(path);
            FileName = Path.GetFileName(path);
        }
        catch
        {
            Error = "That file could not be read.";
        }
    }

    /// <summary>
    /// Supplies a file the platform chooser has already read.
    /// </summary>
    public void UseFile(string name, byte[] bytes)
    {
        // Takes the same path as picking a file, so Import works unchanged afterwards.
        _chosen = bytes;
        FileName = name;
    }

    private void Import()
    {
        Error = null;
        Message = null;

        if (_chosen == null)
        {
            Error = "Choose your certificate file (.pfx or .p12) first.";
            return;
        }

        var outcome = _service.ImportPersonal(_chosen, Password);
        // The password is cleared whether or not the import succeeded.
        Password = "";

        if (outcome != null)
        {
            Error = outcome;
            return;
        }

        // The certificate reported as added is the personal one with the latest NotAfter date.
        var added = _service.Data.Personal.OrderByDescending(p => p.NotAfter).FirstOrDefault();
        _chosen = null;
        FileName = "";

        // Goes through the property so that both the service and the bound switch update.
        if (!_service.SignByDefault)
            SignByDefault = true;

        Message = added != null
            ? $"Imported. Mail from {added.Email} can now be signed, and encrypted mail to it opened."
            : "Certificate imported.";
        Load();
    }

    private async Task ImportContactAsync()
    {
        Error = null;
        Message = null;

        var path = await _files.PickFileAsync();
        if (string.IsNullOrEmpty(path))
            return;

        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch { Error = "That file could not be read."; return; }

        var outcome = _service.ImportContact(bytes);
        if (outcome != null)
        {
            Error = outcome;
            return;
        }
        Message = "Contact certificate added.";
        Load();
    }

    /// <summary>
    /// Raises a change notice only when the value actually differs. The caller's member name
    /// becomes the property name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(name);
    }
}
