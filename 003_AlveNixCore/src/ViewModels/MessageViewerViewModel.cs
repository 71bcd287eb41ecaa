/*
 * Backs a standalone window for one EmailMessage, with its own reading pane and filing panel built
 * around it. The body is fetched over IMAP unless the message came from the Vault. Reply,
 * reply-all, forward and share each build a ComposeViewModel and hand it out through
 * RequestOpenComposer. Archive, delete and move-to-inbox pass straight through to the reading
 * pane. Move to… acts on the Vault record the message came from, and that record is swapped for
 * the new one after each filing. Attachment downloads use the bytes already on the attachment,
 * otherwise fetch them from the account's mail service, then save them through the file service.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.AppData;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Services;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace AlveNix.Core.ViewModels;
public class MessageViewerViewModel
{
    public ReadingPaneViewModel ReadingPaneVM { get; }

    /// <summary>
    /// Always true, since the window only exists to show its one message.
    /// </summary>
    public bool IsReadingPaneVisible => true;

    public FilingPanelViewModel FilingPanelVM { get; }

    /// <summary>Whether this message came from the Records Vault rather than over IMAP.</summary>
    public bool IsFromVault { get; }

    public ICommand ReplyCommand { get; }
    public ICommand ReplyAllCommand { get; }
    public ICommand ForwardCommand { get; }
    /// <summary>Forward as an .eml attachment — structure and headers intact.</summary>
    public ICommand ShareCommand { get; }
    public ICommand ArchiveCommand => ReadingPaneVM.ArchiveCommand;
    public ICommand DeleteCommand => ReadingPaneVM.DeleteCommand;
    public ICommand MoveToInboxCommand => ReadingPaneVM.MoveToInboxCommand;
    public ICommand StartMoveCommand { get; }
    public ICommand DownloadAttachmentCommand { get; }

    private readonly AccountManagerService _accountManager;
    private readonly IComposeLaunchService _composeLaunch;
    private readonly ILoggerService _logger;
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// The Vault record that Move to… acts on. It is null for a pure preview, which disables
    /// StartMoveCommand, and it is replaced by the Filed handler after each move.
    /// </summary>
    private VaultRecordDto? _sourceRecord;
    /// <summary>
    /// Passed to every composer. Reply-all also uses its address as the user's own when no
    /// configured account has the message's AccountId.
    /// </summary>
    private readonly EmailAccount? _fallbackAccount;

    public event Action<ComposeViewModel>? RequestOpenComposer;
    public event Action? RequestClose;

    public MessageViewerViewModel(
        EmailMessage email,
        VaultRecordDto? sourceRecord,
        bool isFromVault,
        EmailAccount? fallbackAccount,
        AiAssistantService aiService,
        IDataStore dataStore,
        IDispatcherService dispatcherService,
        IDialogService dialogService,
        MlEngineApiService mlEngineApi,
        AccountManagerService accountManager,
        IComposeLaunchService composeLaunch,
        RecordsSession recordsSession,
        RecommendationEngine recommendationEngine,
        FilingService filingService,
        ConversationGrouper conversationGrouper,
        IdentitySession identitySession,
        ILinkService linkService,
        IFileService fileService,
        RecordsApiClient recordsApiClient,
        ILoggerService logger,
        Action<MeetingDetails>? onAddMeetingToCalendar = null,
        SharedMailboxService? sharedMailboxes = null,
        AlveNix.Core.Rules.BlockSenderActions? blockSender = null)
    {
        _sourceRecord = sourceRecord;
        _accountManager = accountManager;
        _composeLaunch = composeLaunch;
        _logger = logger;
        _fileService = fileService;
        _dialogService = dialogService;
        _fallbackAccount = fallbackAccount;
        IsFromVault = isFromVault;

        // DisplayedEmail is set in the initializer, so the pane already holds the message before
        // the body load and the filing-panel sync below.
        ReadingPaneVM = new ReadingPaneViewModel(aiService, dataStore, dispatcherService, dialogService, mlEngineApi, accountManager, sharedMailboxes, blockSender: blockSender)
        {
            DisplayedEmail = email
        };

        // Only messages opened over IMAP get their body fetched here; Vault copies are shown as loaded.
        if (!isFromVault)
            ReadingPaneVM.EnsureBodyLoadedAsync(email, false, logger);

        // Replies the reading pane builds itself, with ready-made text, open through this window's
        // RequestOpenComposer.
        ReadingPaneVM.AssignReplyAction((original, content) => ReplyWithContent(original, content));
        // Closing the pane closes the whole window.
        ReadingPaneVM.RequestClosePane += () => RequestClose?.Invoke();

        if (onAddMeetingToCalendar is not null)
            ReadingPaneVM.RequestAddMeetingToCalendar += onAddMeetingToCalendar;

        // The popup's filing panel runs the same flow as the main window (create folder & file,
        // pick a folder, etc.).
        var popupVault = new VaultBrowserViewModel(recordsSession, recordsApiClient, logger);
        FilingPanelVM = new FilingPanelViewModel(
            recordsSession, recommendationEngine, filingService, ReadingPaneVM, dispatcherService,
            dialogService, logger, conversationGrouper, identitySession, linkService, fileService, popupVault, dataStore);
        // Filing requests from this window's pane go to this window's own filing panel.
        ReadingPaneVM.RequestFile += e => FilingPanelVM.RequestFile(e);
        // Must run after the panel exists and the pane already shows the message.
        FilingPanelVM.SyncWithReadingPane();

        ReplyCommand = new RelayCommand(Reply);
        ReplyAllCommand = new RelayCommand(ReplyAll);
        ForwardCommand = new RelayCommand(Forward);
        ShareCommand = new AsyncRelayCommand(ShareAsync);
        // Move needs a real source to move from — a pure preview has none.
        StartMoveCommand = new RelayCommand(
            () =>
            {
                // The current source record is handed to the panel before it opens. The Filed
                // handler below matches its id to recognise the move that results.
                FilingPanelVM.MoveFromRecord = _sourceRecord;
                FilingPanelVM.IsPanelOpen = true;
            },
            () => _sourceRecord != null);
        // After a move, the next Move to… moves the record that move made (same type and sensitivity).
        filingService.Filed += (item, recordId) =>
        {
            // Only a filing whose MoveFromRecordId equals the current record's id counts. The new
            // record keeps the old document type and sensitivity, so the next Move to… starts from
            // where the record now lives. recordId is parsed as a Guid.
            if (_sourceRecord is { } moved && item.MoveFromRecordId == moved.Id.ToString())
                _sourceRecord = new VaultRecordDto { Id = Guid.Parse(recordId), DocumentTypeId = moved.DocumentTypeId, Sensitivity = moved.Sensitivity };
        };
        DownloadAttachmentCommand = new AsyncRelayCommand<AttachmentInfo>(DownloadAttachmentAsync);
    }

    private void Reply()
    {
        var original = ReadingPaneVM.DisplayedEmail;
        if (original == null) return;

        // An existing "Re:" prefix is kept, so repeated replies don't stack prefixes. The check is
        // case-sensitive, so "RE: Hi" becomes "Re: RE: Hi".
        var subject = original.Subject.StartsWith("Re:") ? original.Subject : $"Re: {original.Subject}";
        // Only the To part of the reply recipients is used, so a plain reply has no Cc.
        var recipientEmail = ReplyRecipients.ForReply(original).To;
        
        // Standard quoting
        var quoted = _composeLaunch.BuildQuotedBodyAsHtml(original, "reply");

        var composer = _composeLaunch.CreateComposer(original, recipientEmail, subject, quoted, _fallbackAccount);
        if (composer != null) RequestOpenComposer?.Invoke(composer);
    }

    private void ReplyAll()
    {
        var original = ReadingPaneVM.DisplayedEmail;
        if (original == null) return;

        var subject = original.Subject.StartsWith("Re:") ? original.Subject : $"Re: {original.Subject}";
        var quoted = _composeLaunch.BuildQuotedBodyAsHtml(original, "reply");

        // The account's own address goes to the pure helper explicitly.
        var ownAddress = (_accountManager.Accounts.FirstOrDefault(a => a.Id == original.AccountId)
                          ?? _fallbackAccount)?.EmailAddress;
        // The own address comes from the account matching the message's AccountId, then the
        // fallback account, and is null if neither exists.
        var rr = ReplyRecipients.ForReplyAll(original, ownAddress);

        // Reply-all passes both To and Cc, where plain reply passes only To.
        var composer = _composeLaunch.CreateComposer(original, rr.To, subject, quoted, _fallbackAccount, rr.Cc);
        if (composer != null) RequestOpenComposer?.Invoke(composer);
    }

    private void ReplyWithContent(EmailMessage originalEmail, string replyBody)
    {
        var subject = originalEmail.Subject.StartsWith("Re:") ? originalEmail.Subject : $"Re: {originalEmail.Subject}";
        var recipientEmail = ReplyRecipients.ForReply(originalEmail).To;
        // The supplied text is wrapped in a paragraph and placed above the quoted original.
        var body = $"<p>{replyBody}</p><br/><br/>{_composeLaunch.BuildQuotedBodyAsHtml(originalEmail, "reply")}";
        
        var composer = _composeLaunch.CreateComposer(originalEmail, recipientEmail, subject, body, _fallbackAccount);
        if (composer != null) RequestOpenComposer?.Invoke(composer);
    }
    
    private void Forward()
    {
        var original = ReadingPaneVM.DisplayedEmail;
        if (original == null) return;

        // Same prefix rule as replies, using "Fwd:".
        var subject = original.Subject.StartsWith("Fwd:") ? original.Subject : $"Fwd: {original.Subject}";
        var quoted = _composeLaunch.BuildQuotedBodyAsHtml(original, "forward");

        // To is left empty so the user chooses who receives the forward.
        var composer = _composeLaunch.CreateComposer(original, "", subject, quoted, _fallbackAccount);
        if (composer == null) return;
        // The composer opens first, and attachments are added to it afterwards.
        RequestOpenComposer?.Invoke(composer);

        // Fetch the original's attachments and attach them to the forward. Async — the window is
        // usually open before the bytes arrive, so it attaches as they download.
        composer.AttachForwardedFilesAsync(original).SafeFireAndForget();
    }
    
    private async Task ShareAsync()
    {
        var original = ReadingPaneVM.DisplayedEmail;
        if (original == null) return;

        // Share always prefixes "Fwd:", even when the subject already has one, and starts with an
        // empty body; its content is the attached .eml.
        var composer = _composeLaunch.CreateComposer(original, "", $"Fwd: {original.Subject}", "", _fallbackAccount);
        if (composer == null) return;

        try
        {
            var service = _accountManager.GetServiceForAccount(original.AccountId);
            // When the account has no service or the download is empty, the message is shared
            // without the .eml instead of failing.
            var raw = service != null
                ? await service.GetRawMessageAsync(original.FolderPath, original.Uid)
                : null;

            if (raw is { Length: > 0 })
            {
                // The subject becomes the file name with invalid characters replaced. On Windows,
                // "Q3: plan?" becomes "Q3_ plan_.eml".
                var tempPath = TempMailFiles.NewPath(SafeFileName(original.Subject) + ".eml");
                await File.WriteAllBytesAsync(tempPath, raw);
                DownloadMark.Apply(tempPath);
                composer.Attachments.Add(tempPath);
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and the composer still opens below, without the attachment.
            _logger.LogError("Share: could not attach the .eml, sharing without it: " + ex.Message);
        }

        RequestOpenComposer?.Invoke(composer);
    }

    private static string SafeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // A blank or whitespace-only subject gives "message.eml".
        return string.IsNullOrWhiteSpace(name) ? "message" : name;
    }

    private async Task DownloadAttachmentAsync(AttachmentInfo? attachment)
    {
        if (attachment == null) return;
        var displayed = ReadingPaneVM.DisplayedEmail;
        if (displayed == null) return;

        try
        {
            // Bytes already held on the attachment are saved directly, with no server call.
            var bytes = attachment.Content;

            // No bytes (and nothing cached) — fetch them from the server.
            if (bytes == null)
            {
                // A Vault copy has no server message to fetch from, so missing content ends the
                // download here.
                if (IsFromVault)
                {
                    _dialogService.ShowError("Can't download",
                        "This attachment's content wasn't included when the message was loaded from the Vault.");
                    return;
                }

                var service = _accountManager.GetServiceForAccount(displayed.AccountId);
                if (service == null)
                {
                    _dialogService.ShowError("Can't download", "This account is not connected.");
                    return;
                }

                // Looks up the attachment by folder, UID, file name and index; a null result is
                // reported below as not found.
                bytes = await service.DownloadAttachmentBytesAsync(displayed.FolderPath, displayed.Uid, attachment.FileName, attachment.Index);
            }

            if (bytes == null)
            {
                _dialogService.ShowError("Can't download",
                    $"Couldn't find \"{attachment.FileName}\" on the server.");
                return;
            }

            await _fileService.SaveBytesAsync(attachment.FileName, bytes, attachment.ContentType);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Download attachment failed: {ex.Message}");
            // Errors from either the fetch or the save end up here. The user sees
            // UserFacingError's explanation of the exception, built with the given sentence.
            _dialogService.ShowError("Can't download", UserFacingError.Explain(ex, "The attachment wasn't downloaded."));
        }
    }
}
