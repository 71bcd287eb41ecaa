/*
 * Builds ComposeViewModel instances for replies, forwards and new mail, and builds the quoted HTML
 * placed under a reply or forward. CreateComposer resolves the account from the original message
 * or an explicit account, then returns null if the account or its service cannot be found.
 * BuildQuotedHtml removes the invite marker from the original body and checks it with IsHtmlBody.
 * HTML is then sanitised and plain text is encoded. It adds a forward header block or a one-line
 * reply header and wraps the content in a styled blockquote.
 */
using System;
using System.Linq;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Services;

/// <summary>
/// Creates compose view models pre-filled from an existing message.
/// </summary>
public class ComposeLaunchService : IComposeLaunchService
{
    /// <summary>
    /// Most of these are passed straight into every ComposeViewModel; only _accountManager is used
    /// here, to resolve the account and its service.
    /// </summary>
    private readonly IDataStore _dataStore;
    private readonly AccountManagerService _accountManager;
    private readonly AiAssistantService _aiService;
    private readonly IDialogService _dialogService;
    private readonly ISmtpService _smtpService;
    private readonly BackgroundJobManager _jobManager;
    private readonly IFileService _fileService;
    private readonly IDispatcherService _dispatcherService;
    private readonly SettingsViewModel _settingsVM;
    private readonly MlEngineApiService _mlEngineApi;
    private readonly DirectoryApiService _directoryApi;
    private readonly UndoSendService _undoSendService;
    private readonly AlveNix.Core.Records.RecordsSession _recordsSession;
    private readonly AlveNix.Core.Records.FilingService _filingService;
    private readonly SignatureService _signatureService;
    private readonly AlveNix.Core.LargeFiles.LargeFileService _largeFiles;
    private readonly IdentitySession _identitySession;

    /// <summary>
    /// The last three parameters default to null. A null signatureService is replaced on each
    /// CreateComposer call, while a null largeFiles or identitySession is passed on to the composer
    /// as null.
    /// </summary>
    public ComposeLaunchService(
        IDataStore dataStore,
        AccountManagerService accountManager,
        AiAssistantService aiService,
        IDialogService dialogService,
        ISmtpService smtpService,
        BackgroundJobManager jobManager,
        IFileService fileService,
        IDispatcherService dispatcherService,
        SettingsViewModel settingsVM,
        MlEngineApiService mlEngineApi,
        DirectoryApiService directoryApi,
        UndoSendService undoSendService,
        AlveNix.Core.Records.RecordsSession recordsSession,
        AlveNix.Core.Records.FilingService filingService,
        SignatureService signatureService = null,
        AlveNix.Core.LargeFiles.LargeFileService largeFiles = null,
        IdentitySession identitySession = null)
    {
        _identitySession = identitySession;
        _signatureService = signatureService;
        _largeFiles = largeFiles;
        _dataStore = dataStore;
        _accountManager = accountManager;
        _aiService = aiService;
        _dialogService = dialogService;
        _smtpService = smtpService;
        _jobManager = jobManager;
        _fileService = fileService;
        _dispatcherService = dispatcherService;
        _settingsVM = settingsVM;
        _mlEngineApi = mlEngineApi;
        _directoryApi = directoryApi;
        _undoSendService = undoSendService;
        _recordsSession = recordsSession;
        _filingService = filingService;
    }

    /// <inheritdoc />
    public ComposeViewModel CreateComposer(EmailMessage originalEmail, string to, string subject,
        string body, EmailAccount explicitAccount = null, string cc = null)
    {
        // `_signatureService` is optional so existing callers need not pass one;
        // without it a fresh instance is used.
        var signatureService = _signatureService ?? new SignatureService(null);
        // The original message's account takes precedence over explicitAccount; with neither there
        // is no account id and no composer.
        var accountId = originalEmail?.AccountId ?? explicitAccount?.Id;
        if (accountId == null) return null;

        // An account from the manager's list is preferred, so explicitAccount is used only when
        // its id is not in Accounts.
        var account = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId) ?? explicitAccount;
        if (account == null) return null;

        // Even with a resolved account, a missing service for the id returns null, so callers must
        // handle a null composer.
        var accountService = _accountManager.GetServiceForAccount(accountId);
        if (accountService == null) return null;

        // Null Cc and Body become empty strings, while To and Subject are set as given. With no
        // original message, OriginalEmailBodyContext is empty and OriginalEmail is null.
        var composer = new ComposeViewModel(_dataStore, accountService, _aiService, signatureService,
            _dialogService, _smtpService, account, _jobManager, _fileService,
            _dispatcherService, _settingsVM, _mlEngineApi, _directoryApi, _undoSendService,
            _recordsSession, _filingService, _identitySession)
        {
            To = to,
            Cc = cc ?? string.Empty,
            Subject = subject,
            Body = body ?? string.Empty,
            OriginalEmailBodyContext = originalEmail?.Body ?? string.Empty,
            OriginalEmail = originalEmail,
            LargeFiles = _largeFiles
        };

        return composer;
    }
    /// <inheritdoc />
    public string BuildQuotedBodyAsHtml(EmailMessage original, string type)
        => BuildQuotedHtml(original, type);

    /// <summary>
    /// Does this body contain real HTML markup?
    ///
    /// <list type="number">
    /// <item>skip leading BOM/whitespace before checking for a leading tag;</item>
    /// <item>reuse <see cref="AlveNix.Core.Helper.HtmlTextHelper.LooksLikeHtml"/>;</item>
    /// <item>and additionally match a known tag that appears <em>after</em> leading prose.</item>
    /// </list>
    /// </summary>
    internal static bool IsHtmlBody(string body)
    {
        // Null, empty and whitespace-only bodies are never HTML.
        if (string.IsNullOrWhiteSpace(body)) return false;

        // Strip a leading BOM plus spaces/tabs/newlines BEFORE deciding.
        if (body.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<")) return true;

        // The regex below requires a word boundary after the tag name. For example, "<s>" or
        // "<hr/>" matches, but "<sample>" does not match the "s" entry.
        if (AlveNix.Core.Helper.HtmlTextHelper.LooksLikeHtml(body)) return true;

        // Leading prose case: a known tag somewhere in the body. Restricted to
        // tag names, so `5 < 7` in plain text does not count.
        return System.Text.RegularExpressions.Regex.IsMatch(body,
            @"<\s*(!doctype|html|head|body|style|meta|section|article|center|hr|tbody|thead|th|code|sup|sub|small|big|s|strike|del|ins|mark|q|label|caption|colgroup|col)\b[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// original must not be null, because its Body, From, To and Subject are read without checks.
    /// </summary>
    public static string BuildQuotedHtml(EmailMessage original, string type)
    {
        // Remove only our invite marker from the quoted content.
        var cleanContent = AlveNix.Core.Helper.IcsInvite.StripMarker(original.Body);

        // HTML bodies are sanitised and kept as markup; plain text is
        // HTML-encoded with line breaks preserved.
        string quotedContentHtml;
        // Example: "Hi Bob\n<hr>old text" does not start with "<", but the regex finds "<hr>", so
        // the body is treated as HTML.
        if (IsHtmlBody(cleanContent))
        {
            quotedContentHtml = AlveNix.Core.Helper.EmailHtmlSafety.CleanQuotedHtml(cleanContent);
        }
        else
        {
            // The text is encoded before the breaks are inserted, so the added <br/> tags are not
            // themselves encoded. "\r\n" is replaced first so that a CRLF becomes one break with
            // no stray carriage return.
            quotedContentHtml = System.Net.WebUtility.HtmlEncode(cleanContent)
                .Replace("\r\n", "<br/>")
                .Replace("\n", "<br/>");
        }

        string quoteHeader;
        // Only the exact lowercase "forward" gets the header block; any other value, including
        // null or "Forward", gets the reply line.
        if (type == "forward")
        {
            // From, To and Subject are HTML-encoded. ReceivedDate uses the "f" format (long date,
            // short time) in the current culture.
            quoteHeader = $@"
            <br/><br/>
            <div style='border:none; border-top:solid #E1E1E1 1.0pt; padding:3.0pt 0in 0in 0in'>
                <p><b>From:</b> {QuotedHtmlSafety(original.From)}<br/>
                <b>Sent:</b> {original.ReceivedDate:f}<br/>
                <b>To:</b> {QuotedHtmlSafety(original.To)}<br/>
                <b>Subject:</b> {QuotedHtmlSafety(original.Subject)}</p>
            </div>
            <br/>";
        }
        else
        {
            var displayFrom = AlveNix.Core.Helper.EmailAddressDisplayHelper.GetDisplayName(original.From);
            // The reply line shows only the sender's display name, HTML-encoded, and the date in
            // the short "g" format.
            quoteHeader = $"<br/><br/>On {original.ReceivedDate:g}, {QuotedHtmlSafety(displayFrom)} wrote:<br/>";
        }

        // quotedContentHtml is inserted without further encoding because both branches above have
        // already sanitised or encoded it.
        var quoteBlockquote = "<blockquote style='margin-top:0px; margin-bottom:0px; margin-left:0.8ex; border-left:1px solid rgb(204,204,204); padding-left:1ex;'>" + quotedContentHtml + "</blockquote>";

        return quoteHeader + quoteBlockquote;
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so a missing header field shows as blank.
    /// </summary>
    internal static string QuotedHtmlSafety(string s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}
