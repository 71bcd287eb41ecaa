using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Contacts;
using AlveNix.Core.Interfaces;
using AlveNix.Core.DependencyInjection;
using AlveNix.Core.LargeFiles;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Services;
using AlveNix.Core.Templates;
using AlveNix.Core.Voice;
using FolderKindHelper = AlveNix.Core.Helper.FolderKindHelper;
using HtmlTextHelper = AlveNix.Core.Helper.HtmlTextHelper;
using OutgoingMail = AlveNix.Core.Helper.OutgoingMail;
using QuotedTrail = AlveNix.Core.Helper.QuotedTrail;
using RecipientCheck = AlveNix.Core.Helper.RecipientCheck;
using ReplyThreading = AlveNix.Core.Helper.ReplyThreading;
using UserFacingError = AlveNix.Core.Helper.UserFacingError;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// One message being written: recipients, subject, body, attachments and options; the draft on
/// the server (save, autosave, resume); and sending, which checks the message and the session's
/// right to send, then puts the message in the Outbox behind the undo-send delay
/// (<see cref="UndoSendService"/>). Dictation and the writing aids work on the same body.
/// </summary>
public class ComposeViewModel : ViewModelBase, IComposeVoiceTarget
{
    /// <summary>The largest single attachment mail servers take (25 MB).</summary>
    public const long MaxAttachmentBytes = 25L * 1024 * 1024;

    /// <summary>How long typing goes on before the draft is saved on its own.</summary>
    public static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates the dictation loop for a composer; registered by the app at start. Null where
    /// dictation isn't available (then <see cref="CanDictate"/> is false).
    /// </summary>
    public static Func<ComposeViewModel, DictationController>? DictationFactory { get; set; }

    /// <summary>Raised with the account id after a draft was saved to the server's Drafts folder.</summary>
    public static event Action<string>? DraftSavedToServer;

    private readonly IDataStore _dataStore;
    private readonly IEmailService _accountService;
    private readonly AiAssistantService _aiService;
    private readonly SignatureService _signatureService;
    private readonly IDialogService _dialogService;
    private readonly ISmtpService _smtpService;
    private readonly EmailAccount _account;
    private readonly BackgroundJobManager _jobManager;
    private readonly IFileService _fileService;
    private readonly IDispatcherService _dispatcher;
    private readonly SettingsViewModel _settingsVM;
    private readonly MlEngineApiService _mlEngineApi;
    private readonly DirectoryApiService _directoryApi;
    private readonly UndoSendService _undoSendService;
    private readonly RecordsSession? _recordsSession;
    private readonly FilingService? _filingService;
    private readonly IdentitySession? _identitySession;

    private DictationController? _dictation;
    private CancellationTokenSource? _aiCts;
    private Task<string>? _signature;
    private bool _signatureApplied;
    // The part of the body from the quoted history on, kept while the writing aids work on the
    // person's own words.
    private string _quotedTrail = string.Empty;
    // Threading of a message that continues an earlier one (undo send), when there is no original.
    private string? _threadInReplyTo;
    private string? _threadReferences;
    // The Outbox row an undone send left behind; it goes when this message is sent or saved.
    private string? _continuedRowId;
    // The saved draft this composer edits (resumed from the Drafts folder), and the Message-ID
    // its saved copies carry, so a new save replaces the old copy.
    private EmailMessage? _editingDraft;
    private string? _draftMessageId;
    private DateTime _lastSavedUtc = DateTime.MinValue;
    private bool _closed;

    public ComposeViewModel(
        IDataStore dataStore,
        IEmailService accountService,
        AiAssistantService aiService,
        SignatureService signatureService,
        IDialogService dialogService,
        ISmtpService smtpService,
        EmailAccount account,
        BackgroundJobManager jobManager,
        IFileService fileService,
        IDispatcherService dispatcherService,
        SettingsViewModel settingsVM,
        MlEngineApiService mlEngineApi,
        DirectoryApiService directoryApi,
        UndoSendService undoSendService,
        RecordsSession? recordsSession = null,
        FilingService? filingService = null,
        IdentitySession? identitySession = null)
    {
        _dataStore = dataStore;
        _accountService = accountService;
        _aiService = aiService;
        _signatureService = signatureService;
        _dialogService = dialogService;
        _smtpService = smtpService;
        _account = account;
        _jobManager = jobManager;
        _fileService = fileService;
        _dispatcher = dispatcherService;
        _settingsVM = settingsVM;
        _mlEngineApi = mlEngineApi;
        _directoryApi = directoryApi;
        _undoSendService = undoSendService;
        _recordsSession = recordsSession;
        _filingService = filingService;
        _identitySession = identitySession;

        Attachments.CollectionChanged += OnAttachmentsChanged;

        SendEmailCommand = new AsyncRelayCommand(() => SendAsync(), () => !IsSending);
        ScheduleSendCommand = new AsyncRelayCommand(ScheduleSendAsync, () => !IsSending);
        SaveDraftCommand = new AsyncRelayCommand(() => SaveDraftAsync(false), () => !IsSending);
        RemoveAttachmentCommand = new RelayCommand<AttachmentItem?>(item => { if (item != null) Attachments.Remove(item); });
        AttachFilesCommand = new AsyncRelayCommand(PickAttachmentsAsync);
        AddLargeFileCommand = new AsyncRelayCommand(PickLargeFileAsync, () => CanShareLargeFiles && !IsUploading);
        PopOutCommand = new RelayCommand(() => RequestPopOut?.Invoke(this));
        MinimizeCommand = new RelayCommand(() => RequestMinimize?.Invoke(this));
        CloseCommand = new AsyncRelayCommand(CloseAsync);
        DictateCommand = new AsyncRelayCommand(ToggleDictationAsync, () => CanDictate);
        RefineDraftCommand = new AsyncRelayCommand(() => RefineAsync(true), () => !IsAiBusy);
        GenerateComposeDraftsCommand = new AsyncRelayCommand(GenerateDraftsAsync, () => !IsAiBusy);
        UseComposeDraftCommand = new RelayCommand<GeneratedDraft?>(UseComposeDraft);

        // The personal signature is read now and put in once the body is known.
        _signature = LoadSignatureAsync();
    }

    // ------------------------------------------------------------------ events for the host

    /// <summary>The composer is done (sent, discarded or saved and closed).</summary>
    public event Action<ComposeViewModel>? RequestClose;
    public event Action<ComposeViewModel>? RequestMinimize;
    /// <summary>Show this composer in a window of its own.</summary>
    public event Action<ComposeViewModel>? RequestPopOut;
    /// <summary>Fires once, when the composer closes by any means (dictation stops on it).</summary>
    public event Action? Closed;

    // ------------------------------------------------------------------ commands

    public ICommand SendEmailCommand { get; }
    public ICommand ScheduleSendCommand { get; }
    public ICommand SaveDraftCommand { get; }
    /// <summary>Removes the attachment given as parameter.</summary>
    public ICommand RemoveAttachmentCommand { get; }
    public ICommand AttachFilesCommand { get; }
    /// <summary>Uploads a picked file and puts its download link into the body (large files).</summary>
    public ICommand AddLargeFileCommand { get; }
    public ICommand PopOutCommand { get; }
    public ICommand MinimizeCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand DictateCommand { get; }
    /// <summary>Polishes the person's words with the writing assistant.</summary>
    public ICommand RefineDraftCommand { get; }
    /// <summary>Suggests complete versions of the message (<see cref="ComposeDrafts"/>).</summary>
    public ICommand GenerateComposeDraftsCommand { get; }
    /// <summary>Takes the suggested draft given as parameter as the body.</summary>
    public ICommand UseComposeDraftCommand { get; }

    // ------------------------------------------------------------------ message fields

    /// <summary>The sending account's address.</summary>
    public string From => _account.EmailAddress;

    /// <summary>The account this message is sent from.</summary>
    public EmailAccount Account => _account;

    private string _to = string.Empty;
    public string To
    {
        get => _to;
        set { value ??= string.Empty; if (_to == value) return; _to = value; OnPropertyChanged(); Touch(); }
    }

    private string _cc = string.Empty;
    public string Cc
    {
        get => _cc;
        set { value ??= string.Empty; if (_cc == value) return; _cc = value; OnPropertyChanged(); Touch(); }
    }

    private string _bcc = string.Empty;
    public string Bcc
    {
        get => _bcc;
        set { value ??= string.Empty; if (_bcc == value) return; _bcc = value; OnPropertyChanged(); Touch(); }
    }

    private string _subject = string.Empty;
    public string Subject
    {
        get => _subject;
        set
        {
            value ??= string.Empty;
            if (_subject == value) return;
            _subject = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(WindowTitle));
            Touch();
        }
    }

    private string _body = string.Empty;
    /// <summary>The body as HTML (or plain text from a plain editor).</summary>
    public string Body
    {
        get => _body;
        set
        {
            value ??= string.Empty;
            var first = !_bodySet;
            _bodySet = true;
            if (_body != value)
            {
                _body = value;
                OnPropertyChanged();
                // The first body is what the composer was opened with (a reply's quote), not an edit.
                if (!first) Touch();
            }
            // The signature goes into the first body once it is read.
            if (first) ApplySignatureWhenReadyAsync().SafeFireAndForget(null, nameof(ApplySignatureWhenReadyAsync));
        }
    }
    private bool _bodySet;

    /// <summary>The title of the compose window.</summary>
    public string WindowTitle => string.IsNullOrWhiteSpace(Subject) ? "New Message" : Subject;

    /// <summary>The original message's body, as context for the writing assistant.</summary>
    public string OriginalEmailBodyContext { get; set; } = string.Empty;

    /// <summary>The message this one replies to or forwards; null for a new message.</summary>
    public EmailMessage? OriginalEmail { get; set; }

    /// <summary>Where large files go to be shared as a link; null where that isn't set up.</summary>
    public LargeFileService? LargeFiles
    {
        get => _largeFiles;
        set { _largeFiles = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanShareLargeFiles)); NotifyCommands(); }
    }
    private LargeFileService? _largeFiles;

    /// <summary>The files attached to the message.</summary>
    public ObservableCollection<AttachmentItem> Attachments { get; } = new();

    public bool HasAttachments => Attachments.Count > 0;

    private bool _isHighPriority;
    public bool IsHighPriority
    {
        get => _isHighPriority;
        set { if (_isHighPriority == value) return; _isHighPriority = value; OnPropertyChanged(); Touch(); }
    }

    private bool _requestReadReceipt;
    public bool RequestReadReceipt
    {
        get => _requestReadReceipt;
        set { if (_requestReadReceipt == value) return; _requestReadReceipt = value; OnPropertyChanged(); Touch(); }
    }

    private bool _isSigned;
    /// <summary>Sign the message with the person's S/MIME certificate.</summary>
    public bool IsSigned
    {
        get => _isSigned;
        set { if (_isSigned == value) return; _isSigned = value; OnPropertyChanged(); Touch(); }
    }

    private bool _isEncrypted;
    /// <summary>Encrypt the message to the recipients' S/MIME certificates.</summary>
    public bool IsEncrypted
    {
        get => _isEncrypted;
        set { if (_isEncrypted == value) return; _isEncrypted = value; OnPropertyChanged(); Touch(); }
    }

    private bool _isConfidential;
    public bool IsConfidential
    {
        get => _isConfidential;
        set { if (_isConfidential == value) return; _isConfidential = value; OnPropertyChanged(); Touch(); }
    }

    /// <summary>The company asks whether a sent message should be filed to the Vault (Records).</summary>
    public bool AsksToFileOnSend => _recordsSession?.AsksOnSend == true && _filingService != null;

    /// <summary>The company files every sent message: sending needs <see cref="FileOnSendChoice"/>.</summary>
    public bool MustFileOnSend => _recordsSession?.MustFileOnSend == true && _filingService != null;

    private FilingChoice? _fileOnSendChoice;
    /// <summary>Where the message is filed once sent (the Send ribbon's File control); null for not filing.</summary>
    public FilingChoice? FileOnSendChoice
    {
        get => _fileOnSendChoice;
        set { _fileOnSendChoice = value; OnPropertyChanged(); }
    }

    // ------------------------------------------------------------------ state

    private bool _isSending;
    public bool IsSending
    {
        get => _isSending;
        private set { if (_isSending == value) return; _isSending = value; OnPropertyChanged(); NotifyCommands(); }
    }

    private bool _hasUnsavedWork;
    /// <summary>Something was changed since the composer opened or the draft was last saved.</summary>
    public bool HasUnsavedWork
    {
        get => _hasUnsavedWork;
        private set { if (_hasUnsavedWork == value) return; _hasUnsavedWork = value; OnPropertyChanged(); }
    }

    private string _statusText = string.Empty;
    /// <summary>A short line for the composer's footer ("Draft saved 10:24", upload progress, ...).</summary>
    public string StatusText
    {
        get => _statusText;
        private set { if (_statusText == value) return; _statusText = value; OnPropertyChanged(); }
    }

    /// <summary>Dictation can be offered: the app registered a dictation factory.</summary>
    public bool CanDictate => DictationFactory != null;

    /// <summary>The dictation loop, once started.</summary>
    public DictationController? Dictation
    {
        get => _dictation;
        private set { _dictation = value; OnPropertyChanged(); }
    }

    public bool CanShareLargeFiles => LargeFiles?.IsAvailable == true;

    private bool _isUploading;
    public bool IsUploading
    {
        get => _isUploading;
        private set { if (_isUploading == value) return; _isUploading = value; OnPropertyChanged(); NotifyCommands(); }
    }

    private double _uploadProgress;
    /// <summary>Progress of a large-file upload, 0 to 1.</summary>
    public double UploadProgress
    {
        get => _uploadProgress;
        private set { _uploadProgress = value; OnPropertyChanged(); }
    }

    private bool _isAiBusy;
    public bool IsAiBusy
    {
        get => _isAiBusy;
        private set { if (_isAiBusy == value) return; _isAiBusy = value; OnPropertyChanged(); NotifyCommands(); }
    }

    /// <summary>The suggested versions of the message.</summary>
    public ObservableCollection<GeneratedDraft> ComposeDrafts { get; } = new();

    private bool _isComposeDraftsOpen;
    public bool IsComposeDraftsOpen
    {
        get => _isComposeDraftsOpen;
        set { if (_isComposeDraftsOpen == value) return; _isComposeDraftsOpen = value; OnPropertyChanged(); }
    }

    // ------------------------------------------------------------------ recipients, templates, attachments

    /// <summary>Adds a contact list's members to one address line (each address once).</summary>
    public void AddContactList(ContactList list, AddressLine line)
    {
        if (list == null) return;
        var entries = list.Members
            .Where(m => !string.IsNullOrWhiteSpace(m.Email))
            .Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Email.Trim() : ReplyRecipients.Format(new[] { new MimeKit.MailboxAddress(m.Name.Trim(), m.Email.Trim()) }));
        switch (line)
        {
            case AddressLine.Cc: Cc = AppendAddresses(Cc, entries); break;
            case AddressLine.Bcc: Bcc = AppendAddresses(Bcc, entries); break;
            default: To = AppendAddresses(To, entries); break;
        }
    }

    /// <summary>Appends entries to an address line, skipping addresses the line already holds.</summary>
    internal static string AppendAddresses(string line, IEnumerable<string> entries)
    {
        var parts = RecipientCheck.Split(line).ToList();
        var present = new HashSet<string>(parts.Select(AddressOf), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
            if (present.Add(AddressOf(entry))) parts.Add(entry);
        return parts.Count == 0 ? string.Empty : string.Join("; ", parts) + "; ";
    }

    /// <summary>The contacts that match the entry being typed on an address line (nothing for an empty entry).</summary>
    public Task<List<Contact>> SuggestContactsAsync(AddressLine line) =>
        _dataStore.GetContactSuggestionsAsync(TypedEntry(LineText(line)));

    /// <summary>The line a contact gives in place of the entry being typed, keeping the entries before it (each address once).</summary>
    public static string PickContact(Contact contact, string text) =>
        AppendAddresses(text.TrimEnd()[..^TypedEntry(text).Length],
            new[] { ReplyRecipients.Format(new[] { new MimeKit.MailboxAddress(contact.Name, contact.EmailAddress) }) });

    /// <summary>The text of one address line.</summary>
    public string LineText(AddressLine line) => line switch { AddressLine.Cc => Cc, AddressLine.Bcc => Bcc, _ => To };

    // The entry still being typed: the part of the line after its last separator (empty when the line ends with one).
    private static string TypedEntry(string line)
    {
        var last = RecipientCheck.Split(line).LastOrDefault() ?? string.Empty;
        return line.TrimEnd().EndsWith(last, StringComparison.Ordinal) ? last : string.Empty;
    }

    private static string AddressOf(string entry)
    {
        var lt = entry.LastIndexOf('<');
        var gt = entry.LastIndexOf('>');
        return (lt >= 0 && gt > lt ? entry[(lt + 1)..gt] : entry).Trim();
    }

    /// <summary>Puts a reply template above the body (and its subject on an empty subject line).</summary>
    public void InsertTemplate(ReplyTemplate template, string? myName, string? company)
    {
        if (template == null) return;
        var text = ReplyTemplateFiller.Fill(template.Body, To, myName, company);
        Body = ReplyTemplateFiller.PutAbove(Body, text, plainTextEditor: false);
        if (string.IsNullOrWhiteSpace(Subject) && !string.IsNullOrWhiteSpace(template.Subject))
            Subject = ReplyTemplateFiller.Fill(template.Subject, To, myName, company);
    }

    private void OnAttachmentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAttachments));
        Touch();
    }

    private async Task PickAttachmentsAsync()
    {
        var paths = await _dialogService.PickAttachmentFilesAsync();
        if (paths == null) return;
        var tooBig = new List<string>();
        foreach (var path in paths)
        {
            if (!File.Exists(path)) continue;
            if (new FileInfo(path).Length > MaxAttachmentBytes) { tooBig.Add(Path.GetFileName(path)); continue; }
            if (!Attachments.Contains(path)) Attachments.Add(path);
        }
        if (tooBig.Count > 0)
            _dialogService.ShowError("File too large", TooBigMessage(tooBig));
    }

    private static string TooBigMessage(IReadOnlyList<string> names)
        => $"{string.Join(", ", names)} {(names.Count == 1 ? "is" : "are")} over 25 MB. Most mail servers refuse a message that big — share it as a link instead.";

    /// <summary>
    /// Fetches the original message's attachments and attaches them (forward). The files go to
    /// the app's temporary mail folder; one that can't be fetched is skipped.
    /// </summary>
    public async Task AttachForwardedFilesAsync(EmailMessage original)
    {
        if (original == null) return;
        try
        {
            var attachments = original.Attachments?.ToList() ?? new List<AttachmentInfo>();
            if (attachments.Count == 0 && !original.IsBodyDownloaded && original.Uid != 0)
            {
                // The original was never opened: its attachment list comes with its body.
                var (_, fetched) = await _accountService.GetEmailBodyAsync(original.FolderPath, original.Uid);
                attachments = fetched ?? new List<AttachmentInfo>();
            }

            foreach (var attachment in attachments.Where(a => !a.IsInline))
            {
                try
                {
                    var bytes = attachment.Content;
                    if (bytes == null && !string.IsNullOrEmpty(attachment.FilePath) && File.Exists(attachment.FilePath))
                        bytes = await File.ReadAllBytesAsync(attachment.FilePath);
                    bytes ??= await _accountService.DownloadAttachmentBytesAsync(
                        original.FolderPath, original.Uid, attachment.FileName, attachment.Index);
                    if (bytes == null) continue;

                    var path = TempMailFiles.NewPath(DownloadMark.CleanName(attachment.FileName));
                    await File.WriteAllBytesAsync(path, bytes);
                    DownloadMark.Apply(path);
                    await _dispatcher.InvokeAsync(() => { if (!Attachments.Contains(path)) Attachments.Add(path); });
                }
                catch (Exception ex)
                {
                    AppLog($"[Compose] a forwarded attachment was skipped ({ex.GetType().Name})");
                }
            }
        }
        catch (Exception ex)
        {
            AppLog($"[Compose] forwarded attachments not fetched ({ex.GetType().Name})");
            _dialogService.ShowError("Attachments not added",
                UserFacingError.Explain(ex, "The original message's attachments couldn't be added."));
        }
    }

    // ------------------------------------------------------------------ large files

    private async Task PickLargeFileAsync()
    {
        var path = await _fileService.PickFileAsync();
        if (!string.IsNullOrEmpty(path)) await ShareLargeFileAsync(path);
    }

    /// <summary>
    /// Uploads a file to the company server and puts its download link at the top of the body.
    /// Returns false (after telling the person why) when it didn't work.
    /// </summary>
    public async Task<bool> ShareLargeFileAsync(string path)
    {
        if (LargeFiles is not { } service) return false;
        IsUploading = true;
        UploadProgress = 0;
        StatusText = $"Uploading {Path.GetFileName(path)}…";
        try
        {
            var progress = new Progress<double>(p => UploadProgress = p);
            var (link, error) = await service.UploadAsync(path, LargeFileService.DefaultDays, progress);
            if (link == null)
            {
                _dialogService.ShowError("File not shared", error ?? "The file couldn't be uploaded.");
                return false;
            }
            await _dispatcher.InvokeAsync(() => Body = LargeFileLinkText.Insert(Body, link, plainTextEditor: false));
            return true;
        }
        finally
        {
            IsUploading = false;
            StatusText = string.Empty;
        }
    }

    // ------------------------------------------------------------------ signature

    private async Task<string> LoadSignatureAsync()
    {
        try
        {
            var personal = _signatureService == null || string.IsNullOrEmpty(_account?.EmailAddress)
                ? string.Empty
                : await _signatureService.GetPersonalSignatureAsync(_account.EmailAddress) ?? string.Empty;
            // A plain-text signature goes into the HTML body with its line breaks.
            if (!HtmlTextHelper.LooksLikeHtml(personal)) personal = HtmlTextHelper.PlainTextToHtml(personal);
            // Where the company signature applies to this mailbox its block comes first.
            return ServiceLocator.GetOptional<CompanySignatureService>() is { } company && _account != null
                ? company.Combine(_account.EmailAddress, personal)
                : personal;
        }
        catch (Exception ex)
        {
            AppLog($"[Compose] signature not read ({ex.GetType().Name})");
            return string.Empty;
        }
    }

    /// <summary>Puts the signature (the company block where it applies, then the personal one) in once, ahead of any quoted history, without counting as an edit.</summary>
    private async Task ApplySignatureWhenReadyAsync()
    {
        if (_signatureApplied || _signature == null) return;
        var signature = await _signature;
        if (string.IsNullOrWhiteSpace(signature) || _signatureApplied) return;
        _signatureApplied = true;
        await _dispatcher.InvokeAsync(() =>
        {
            var unsaved = HasUnsavedWork;
            _body = QuotedTrail.WithSignature(_body, signature);
            OnPropertyChanged(nameof(Body));
            HasUnsavedWork = unsaved;
        });
    }

    // ------------------------------------------------------------------ sending

    /// <summary>
    /// Checks the message and sends it: into the Outbox, held for the undo-send delay.
    /// Returns whether it was queued.
    /// </summary>
    private async Task<bool> SendAsync(DateTime? scheduledAtUtc = null)
    {
        if (IsSending) return false;
        if (!CheckCanSend() || !await CheckMessageAsync()) return false;

        IsSending = true;
        try
        {
            var row = BuildRow();
            row.ScheduledAt = scheduledAtUtc;
            // A scheduled message waits for its time in the Outbox; there is nothing to undo meanwhile.
            var delay = scheduledAtUtc.HasValue ? 0 : Math.Max(0, _settingsVM?.UndoSendSeconds ?? 0);
            await _undoSendService.QueueAsync(row, delay);
            await FileSentAsync(row);

            await CleanUpAfterSendAsync();
            HasUnsavedWork = false;
            StatusText = scheduledAtUtc.HasValue ? $"Scheduled for {scheduledAtUtc.Value.ToLocalTime():g}" : string.Empty;
            CloseNow();
            return true;
        }
        catch (Exception ex)
        {
            AppLog($"[Compose] queueing the message failed ({ex.GetType().Name})");
            _dialogService.ShowError("Message not sent", UserFacingError.Explain(ex, "Your message couldn't be sent."));
            return false;
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>The session may send mail; otherwise the person is told why not.</summary>
    private bool CheckCanSend()
    {
        if (_identitySession is { CanSendMail: true }) return true;
        _dialogService.ShowError("Sending is paused",
            _identitySession is { SignInLost: true }
                ? "You've been signed out of Telnotor. Your mail stays readable — sign in again to send mail."
                : "Your AlveNix access is read-only right now, so mail can't be sent. Your message is still here — save it as a draft.");
        return false;
    }

    /// <summary>Recipients, addresses and attachments the way the mail server will need them.</summary>
    private async Task<bool> CheckMessageAsync()
    {
        if (string.IsNullOrWhiteSpace(To) && string.IsNullOrWhiteSpace(Cc) && string.IsNullOrWhiteSpace(Bcc))
        {
            _dialogService.ShowError("No recipient", "Add at least one recipient in To, Cc or Bcc before sending.");
            return false;
        }

        var invalid = RecipientCheck.Invalid(To)
            .Concat(RecipientCheck.Invalid(Cc))
            .Concat(RecipientCheck.Invalid(Bcc))
            .ToList();
        if (invalid.Count > 0)
        {
            _dialogService.ShowError("Check the addresses", invalid.Count == 1
                ? $"'{invalid[0]}' doesn't look like an email address."
                : "These don't look like email addresses: " + string.Join(", ", invalid.Select(q => $"'{q}'")) + ".");
            return false;
        }

        var missing = Attachments.Where(a => !File.Exists(a.FileName)).Select(a => Path.GetFileName(a.FileName)).ToList();
        if (missing.Count > 0)
        {
            _dialogService.ShowError("Attachment missing",
                $"{string.Join(", ", missing)} can no longer be found. Remove it or attach it again.");
            return false;
        }

        var tooBig = Attachments.Where(a => new FileInfo(a.FileName).Length > MaxAttachmentBytes)
            .Select(a => Path.GetFileName(a.FileName)).ToList();
        if (tooBig.Count > 0)
        {
            _dialogService.ShowError("File too large", TooBigMessage(tooBig));
            return false;
        }

        if (MustFileOnSend && FileOnSendChoice == null)
        {
            _dialogService.ShowError("Choose where to file",
                "Your company files every message that is sent. Choose where this one goes in the Vault, then send.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(Subject)
            && !await _dialogService.AskQuestionAsync("No subject", "Send this message without a subject?"))
            return false;

        return true;
    }

    /// <summary>The Outbox row for this message.</summary>
    private EmailMessage BuildRow()
    {
        var (inReplyTo, references) = OriginalEmail != null
            ? ReplyThreading.For(OriginalEmail)
            : (_threadInReplyTo, _threadReferences);

        var row = new EmailMessage
        {
            AccountId = _account.Id,
            From = _account.EmailAddress,
            To = To.Trim(),
            Cc = Cc.Trim(),
            Bcc = Bcc.Trim(),
            Subject = Subject.Trim(),
            Body = Body,
            MessageId = OutgoingMail.NewMessageId(_account.EmailAddress),
            InReplyTo = inReplyTo,
            References = references,
            IsHighPriority = IsHighPriority,
            IsConfidential = IsConfidential,
            IsReadReceiptRequested = RequestReadReceipt,
            IsSigned = IsSigned,
            IsEncrypted = IsEncrypted,
            IsRead = true,
            ReceivedDate = DateTime.UtcNow,
            Preview = Preview(Body),
            Attachments = new ObservableCollection<AttachmentInfo>(Attachments.Select(a => new AttachmentInfo
            {
                FileName = Path.GetFileName(a.FileName),
                FilePath = a.FileName,
                FileSize = a.FileSize,
            })),
        };
        return row;
    }

    private static string Preview(string body)
    {
        var text = HtmlTextHelper.LooksLikeHtml(body) ? HtmlTextHelper.HtmlToPlainText(body) : body ?? string.Empty;
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length > 200 ? text[..200] : text;
    }

    /// <summary>Queues the filing the person chose for the sent message (file on send).</summary>
    private async Task FileSentAsync(EmailMessage row)
    {
        if (FileOnSendChoice is not { } choice || _filingService == null || !AsksToFileOnSend) return;
        try
        {
            await _filingService.EnqueueAsync(row, choice, null);
        }
        catch (Exception ex)
        {
            // The message is on its way; the filing is shown as failed in the queue and can be retried.
            AppLog($"[Compose] file on send not queued ({ex.GetType().Name})");
        }
    }

    /// <summary>After a send: the saved draft and the undone Outbox row go, and the original is marked answered.</summary>
    private async Task CleanUpAfterSendAsync()
    {
        try
        {
            await DeleteSavedDraftAsync(_draftMessageId);
            if (_continuedRowId != null)
            {
                await _dataStore.DeleteEmailsByIdAsync(new[] { _continuedRowId });
                _continuedRowId = null;
            }
            if (OriginalEmail is { Uid: > 0 } original && original.AccountId == _account.Id
                && Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase))
                await _accountService.MarkAsAnsweredAsync(original.FolderPath, original.Uid);
        }
        catch (Exception ex)
        {
            // The message is queued; tidying up is not worth failing the send over.
            AppLog($"[Compose] clean-up after send incomplete ({ex.GetType().Name})");
        }
    }

    private async Task ScheduleSendAsync()
    {
        var picked = await _dialogService.PickDateTimeAsync("Schedule send", DateTime.Now.AddHours(1));
        if (picked == null) return;
        var local = picked.Value.Kind == DateTimeKind.Utc ? picked.Value.ToLocalTime() : picked.Value;
        if (local <= DateTime.Now.AddMinutes(1))
        {
            _dialogService.ShowError("Schedule send", "Pick a time in the future.");
            return;
        }
        await SendAsync(DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime());
    }

    /// <summary>Sends on a spoken command, through the same checks as the Send button.</summary>
    public Task<bool> SendByVoiceAsync() => SendAsync();

    // ------------------------------------------------------------------ drafts

    /// <summary>
    /// The editor's content changed (its HTML, or a plain-text editor's text; sent at most every 400 ms
    /// while typing). Marks the work unsaved and saves the draft to the server when the last save is
    /// older than <see cref="AutosaveInterval"/>.
    /// </summary>
    public async Task HandleDraftTextChanged(string currentText)
    {
        if (_closed || IsSending) return;
        _lastEditorText = currentText ?? string.Empty;
        HasUnsavedWork = true;
        if (string.IsNullOrWhiteSpace(HtmlTextHelper.HtmlToPlainText(currentText))) return;
        if (DateTime.UtcNow - _lastSavedUtc < AutosaveInterval) return;
        await SaveDraftAsync(autosave: true);
    }
    private string _lastEditorText = string.Empty;

    /// <summary>
    /// Saves the message to the server's Drafts folder, replacing the copy saved before.
    /// An autosave says nothing when it fails; a save the person asked for does.
    /// </summary>
    private async Task<bool> SaveDraftAsync(bool autosave)
    {
        _lastSavedUtc = DateTime.UtcNow;
        try
        {
            // An autosave keeps what the editor reported last: its HTML, as ⌘S saves it (a plain-text
            // editor's text is turned into HTML).
            var body = autosave && !string.IsNullOrEmpty(_lastEditorText)
                ? HtmlTextHelper.LooksLikeHtml(_lastEditorText) ? _lastEditorText : HtmlTextHelper.PlainTextToHtml(_lastEditorText)
                : Body;

            var messageId = OutgoingMail.NewMessageId(_account.EmailAddress);
            var (inReplyTo, references) = OriginalEmail != null
                ? ReplyThreading.For(OriginalEmail)
                : (_threadInReplyTo, _threadReferences);

            var builder = _smtpService as SmtpService ?? new SmtpService();
            var message = builder.BuildMessage(_account, To, Cc, Bcc, Subject, body,
                Attachments.Select(a => a.FileName).Where(File.Exists).ToList(),
                IsHighPriority, IsConfidential, RequestReadReceipt, isEncrypted: false,
                messageId: messageId, inReplyTo: inReplyTo, references: references, isSigned: false);
            await _accountService.AppendMessageAsync(message);

            // The copy saved before this one (or the draft this composer resumed) is now stale.
            var previous = _draftMessageId;
            _draftMessageId = messageId;
            await DeleteSavedDraftAsync(previous);
            if (_continuedRowId != null)
            {
                await _dataStore.DeleteEmailsByIdAsync(new[] { _continuedRowId });
                _continuedRowId = null;
            }

            // A plain-text editor's text keeps no formatting or links, so that work still counts as unsaved.
            HasUnsavedWork = body != Body && !HtmlTextHelper.LooksLikeHtml(_lastEditorText);
            StatusText = $"Draft saved {DateTime.Now:t}";
            DraftSavedToServer?.Invoke(_account.Id);
            return true;
        }
        catch (Exception ex)
        {
            AppLog($"[Compose] draft not saved ({ex.GetType().Name})");
            if (!autosave)
                _dialogService.ShowError("Draft not saved", UserFacingError.Explain(ex, "Your draft couldn't be saved."));
            else
                StatusText = "Draft not saved — will try again";
            return false;
        }
    }

    /// <summary>
    /// Removes for good the saved draft this composer replaces: the resumed one, and the copy an
    /// earlier save of its own left in Drafts (<paramref name="earlierMessageId"/>). A resumed
    /// message outside Drafts is no saved draft and stays where it is.
    /// </summary>
    private async Task DeleteSavedDraftAsync(string? earlierMessageId = null)
    {
        if (_editingDraft is { } resumed && FolderKindHelper.IsDraftsPath(resumed.FolderPath))
        {
            _editingDraft = null;
            if (resumed.Uid > 0) await _accountService.DeleteDraftAsync(resumed.FolderPath, resumed.Uid);
            if (!string.IsNullOrEmpty(resumed.Id)) await _dataStore.DeleteEmailsByIdAsync(new[] { resumed.Id });
        }

        if (string.IsNullOrEmpty(earlierMessageId)) return;
        // Found on the server by its Message-ID, whether or not the Drafts folder has synced it.
        await _accountService.DeleteDraftAsync(earlierMessageId);
        var stored = await _dataStore.GetEmailByMessageIdAsync(earlierMessageId);
        if (stored is { Uid: > 0 } && stored.AccountId == _account.Id)
            await _dataStore.DeleteEmailsByIdAsync(new[] { stored.Id });
    }

    /// <summary>Whether this composer is editing that saved draft.</summary>
    public bool IsEditingDraft(EmailMessage draft)
    {
        if (draft == null || _editingDraft == null) return false;
        if (!string.IsNullOrEmpty(draft.Id) && draft.Id == _editingDraft.Id) return true;
        return !string.IsNullOrEmpty(draft.MessageId)
               && string.Equals(draft.MessageId, _editingDraft.MessageId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Opens a saved draft for editing: its recipients, subject, body, options and attachments.
    /// Saving or sending replaces the saved copy. <paramref name="countsAsEdit"/> marks the
    /// resumed content as unsaved work (false: it is exactly what is saved).
    /// </summary>
    public async Task ResumeSavedDraftAsync(EmailMessage draft, bool countsAsEdit)
    {
        if (draft == null) return;
        _editingDraft = draft;
        // The saved draft already carries the signature; marked before any wait, so the signature
        // still being read for the composer's first (empty) body is not added to the draft.
        _signatureApplied = true;
        _threadInReplyTo = draft.InReplyTo;
        _threadReferences = draft.References;

        var body = draft.Body;
        var attachments = draft.Attachments?.ToList() ?? new List<AttachmentInfo>();
        try
        {
            if (string.IsNullOrEmpty(body) && draft.Uid > 0)
            {
                body = await _dataStore.GetEmailBodyAsync(draft.AccountId, draft.FolderPath, draft.Uid);
                if (string.IsNullOrEmpty(body))
                {
                    var (serverBody, serverAttachments) = await _accountService.GetEmailBodyAsync(draft.FolderPath, draft.Uid);
                    body = serverBody;
                    if (attachments.Count == 0 && serverAttachments != null) attachments = serverAttachments;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog($"[Compose] saved draft body not loaded ({ex.GetType().Name})");
            _dialogService.ShowError("Draft not opened", UserFacingError.Explain(ex, "The saved draft couldn't be opened."));
        }

        await _dispatcher.InvokeAsync(() =>
        {
            To = draft.To ?? string.Empty;
            Cc = draft.Cc ?? string.Empty;
            Bcc = draft.Bcc ?? string.Empty;
            Subject = draft.Subject ?? string.Empty;
            Body = body ?? string.Empty;
            IsHighPriority = draft.IsHighPriority;
            IsConfidential = draft.IsConfidential;
            RequestReadReceipt = draft.IsReadReceiptRequested;
        });

        foreach (var attachment in attachments.Where(a => !a.IsInline))
        {
            try
            {
                var path = !string.IsNullOrEmpty(attachment.FilePath) && File.Exists(attachment.FilePath)
                    ? attachment.FilePath
                    : null;
                if (path == null)
                {
                    var bytes = attachment.Content ?? await _accountService.DownloadAttachmentBytesAsync(
                        draft.FolderPath, draft.Uid, attachment.FileName, attachment.Index);
                    if (bytes == null) continue;
                    path = TempMailFiles.NewPath(DownloadMark.CleanName(attachment.FileName));
                    await File.WriteAllBytesAsync(path, bytes);
                }
                await _dispatcher.InvokeAsync(() => { if (!Attachments.Contains(path)) Attachments.Add(path); });
            }
            catch (Exception ex)
            {
                AppLog($"[Compose] a draft attachment was skipped ({ex.GetType().Name})");
            }
        }

        HasUnsavedWork = countsAsEdit;
    }

    /// <summary>
    /// Carries on the message an undone send left behind: its thread, its options, and its
    /// Outbox row (which goes once this message is sent or saved).
    /// </summary>
    public void ContinueThread(EmailMessage row)
    {
        if (row == null) return;
        _threadInReplyTo = row.InReplyTo;
        _threadReferences = row.References;
        _continuedRowId = string.IsNullOrEmpty(row.Id) ? null : row.Id;
        IsHighPriority = row.IsHighPriority;
        IsConfidential = row.IsConfidential;
        RequestReadReceipt = row.IsReadReceiptRequested;
        IsSigned = row.IsSigned;
        IsEncrypted = row.IsEncrypted;
        // The signature is already in the undone message's body.
        _signatureApplied = true;
    }

    // ------------------------------------------------------------------ closing

    /// <summary>
    /// Closes the composer. With unsaved work the person chooses: save it as a draft, or
    /// discard it.
    /// </summary>
    public async Task CloseAsync()
    {
        if (_closed) return;
        if (HasUnsavedWork && !IsSending)
        {
            var save = await _dialogService.AskQuestionAsync("Save draft?",
                "This message hasn't been sent. Save it as a draft?");
            if (save && !await SaveDraftAsync(autosave: false)) return;
        }
        CloseNow();
    }

    private void CloseNow()
    {
        if (_closed) return;
        _closed = true;
        _aiCts?.Cancel();
        Closed?.Invoke();
        RequestClose?.Invoke(this);
    }

    // ------------------------------------------------------------------ dictation

    /// <summary>Starts dictating into the body (the mic button or "dictate").</summary>
    public async Task StartDictationAsync()
    {
        if (!CanDictate || _closed) return;
        Dictation ??= DictationFactory!(this);
        await Dictation.StartAsync();
    }

    private async Task ToggleDictationAsync()
    {
        if (Dictation is { IsRunning: true } running) await running.StopAsync();
        else await StartDictationAsync();
    }

    // ------------------------------------------------------------------ writing aids

    /// <summary>The editor's HTML, handed over before a writing aid runs.</summary>
    public void PrepareBodyForAi(string html)
    {
        Body = html ?? string.Empty;
        SaveQuotedTrailFromHtml(Body);
    }

    /// <summary>Keeps the quoted history of the body, so a rewritten body gets it back.</summary>
    public void SaveQuotedTrailFromHtml(string html)
    {
        var start = QuotedTrail.FindStart(html);
        _quotedTrail = start > 0 ? html[start..] : string.Empty;
    }

    /// <summary>The person's own words: the body before the quoted history, as plain text.</summary>
    private string OwnText()
    {
        var body = Body ?? string.Empty;
        if (HtmlTextHelper.LooksLikeHtml(body))
        {
            var start = QuotedTrail.FindStart(body);
            if (start > 0)
            {
                if (string.IsNullOrEmpty(_quotedTrail)) _quotedTrail = body[start..];
                body = body[..start];
            }
            body = HtmlTextHelper.HtmlToPlainText(body);
        }
        return body.Trim();
    }

    /// <summary>
    /// Polishes the person's words with the writing assistant; used by the Polish button and by
    /// dictation ("make it professional"). Returns whether the body was rewritten.
    /// </summary>
    public async Task<bool> PurifyAsync(bool professional, CancellationToken ct)
    {
        var text = OwnText();
        if (text.Length == 0) return false;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, NewAiToken());
        IsAiBusy = true;
        try
        {
            var result = await _aiService.RefineDraftAsync(text, _account.Id, UserSettingsStore.GetAssistantLanguageCode(_account.Id), linked.Token);
            if (!result.Success || string.IsNullOrWhiteSpace(result.Value))
            {
                if (!result.Cancelled)
                    StatusText = string.IsNullOrEmpty(result.Error) ? "The writing assistant isn't available right now." : result.Error;
                return false;
            }
            await _dispatcher.InvokeAsync(() => Body = HtmlTextHelper.PlainTextToHtml(result.Value.Trim()) + _quotedTrail);
            return true;
        }
        finally
        {
            IsAiBusy = false;
        }
    }

    private Task RefineAsync(bool professional) => PurifyAsync(professional, CancellationToken.None);

    private async Task GenerateDraftsAsync()
    {
        var notes = OwnText();
        var context = OriginalEmailBodyContext ?? string.Empty;
        if (HtmlTextHelper.LooksLikeHtml(context)) context = HtmlTextHelper.HtmlToPlainText(context);

        IsAiBusy = true;
        try
        {
            var result = await _aiService.GenerateComposeDraftsAsync(Subject, notes, context, _account.Id, UserSettingsStore.GetAssistantLanguageCode(_account.Id), NewAiToken());
            var drafts = result.Success && result.Value != null
                ? result.Value.Select(d => new GeneratedDraft { Label = d.Label, Text = d.Text }).ToList()
                : new List<GeneratedDraft>();
            await _dispatcher.InvokeAsync(() =>
            {
                ComposeDrafts.Clear();
                foreach (var d in drafts) ComposeDrafts.Add(d);
                IsComposeDraftsOpen = drafts.Count > 0;
                if (drafts.Count == 0 && !result.Cancelled)
                    StatusText = !result.Success && !string.IsNullOrEmpty(result.Error)
                        ? result.Error
                        : "No suggestions right now — the writing assistant isn't available.";
            });
        }
        finally
        {
            IsAiBusy = false;
        }
    }

    private void UseComposeDraft(GeneratedDraft? draft)
    {
        if (draft == null) return;
        Body = HtmlTextHelper.PlainTextToHtml(draft.Text) + _quotedTrail;
        IsComposeDraftsOpen = false;
    }

    private CancellationToken NewAiToken()
    {
        _aiCts?.Cancel();
        _aiCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        return _aiCts.Token;
    }

    // ------------------------------------------------------------------ helpers

    private void Touch()
    {
        if (_bodySet) HasUnsavedWork = true;
    }

    private void NotifyCommands()
    {
        foreach (var command in new[]
                 {
                     SendEmailCommand, ScheduleSendCommand, SaveDraftCommand, AddLargeFileCommand,
                     DictateCommand, RefineDraftCommand, GenerateComposeDraftsCommand,
                 })
        {
            (command as IRelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    private static void AppLog(string message) => Serilog.Log.Warning(message);
}
