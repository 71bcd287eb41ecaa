namespace AlveNix.Core.Services;

using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;
using MimeKit;

/// <summary>
/// Records attendee replies to the organiser's events. ImapEmailService
/// recognises the text/calendar;method=REPLY part of a fetched message and
/// raises CalendarPartFetched, and this records the status each attendee
/// gave. The same reply can be seen more than once, for example in more
/// than one folder. The seen set keys on (event, attendee, status,
/// sequence), so a second sighting changes nothing. A genuinely NEW reply
/// has a changed status or a raised ics SEQUENCE, so it is a new key and
/// is recorded.
/// </summary>
public sealed class MeetingResponseImporter : IDisposable
{
    private readonly CalendarApiService            _calendarApi;
    private readonly ILoggerService                _logger;
    private          bool                          _started;
    private static   MeetingResponseImporter?      _instance;
    /// <summary>
    /// Ignoring case means keys that differ only in the case of the attendee address count as one.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string>   _done = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly object                        _gate = new();

    public MeetingResponseImporter(CalendarApiService calendarApi, ILoggerService logger)
    {
        _calendarApi = calendarApi;
        _logger      = logger;
    }

    /// <summary>Starts listening to the service's calendar events. Idempotent -
    /// repeated registration of the same delegate would double the handler.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        ImapEmailService.CalendarPartFetched += OnCalendarPart;
    }

    /// <summary>
    /// The event is static, so the handler stays attached until it is removed here.
    /// </summary>
    public void Dispose() => ImapEmailService.CalendarPartFetched -= OnCalendarPart;

    /// <summary>
    /// Wires the reply import into the running app. It also saves sent copies
    /// for non-Gmail accounts and answers invitations from the reading pane.
    /// The shared importer is created only once.
    /// </summary>
    public static void Configure(ISmtpService smtp,
                                 CalendarApiService calendarApi,
                                 AccountManagerService accounts,
                                 ILoggerService logger)
    {
        // Keeping one importer means a second Configure call cannot attach a second handler.
        _instance ??= new MeetingResponseImporter(calendarApi, logger);
        _instance.Start();
        SmtpService.SaveSentCopy = async (account, message) =>
        {
            // Gmail files sent mail itself, so appending a copy would save it twice.
            if (EmailOutboxService.IsGmailDomain(account)) return;

            var service = accounts.GetServiceForAccount(account.Id);
            if (service != null) await service.AppendSentMessageAsync(message);
        };

        // Answers an invitation from the reading pane. The reply is sent
        // through the account that received the message, or the default
        // account. The user's own status is then recorded on the event.
        ReadingPaneViewModel.RsvpHandler = async (email, invite, partStat) =>
        {
            var account = accounts.Accounts.FirstOrDefault(a => a.Id == email.AccountId)
                          ?? accounts.GetDefaultAccount();
            // Without an organiser there is no one to send the reply to.
            if (account == null || string.IsNullOrWhiteSpace(invite.OrganizerEmail)) return false;

            try
            {
                await MeetingInviteMailer.SendReplyAsync(smtp, account, invite, partStat);
                // The reply is still sent when the UID maps to no event or the status is not an
                // answer, but nothing is recorded.
                if (IcsInvite.EventIdFromUid(invite.Uid) is { } eventId && ToStatus(partStat) is { } status)
                {
                    await calendarApi.RecordResponseAsync(eventId, account.EmailAddress, status, "Email");
                }
                logger.LogInformation($"[Calendar] Answered an invitation: {partStat}.");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError($"[Calendar] Answer to an invitation failed: {ex.Message}", ex);
                return false;
            }
        };
    }

    /// <summary>
    /// Event handlers cannot await, so the import runs on its own and its errors go to the logger.
    /// </summary>
    private void OnCalendarPart(EmailAccount account, string ics)
        => TaskExtensions.SafeFireAndForget(ImportAsync(account, ics), _logger, "ImportAsync");

    /// <summary>
    /// Records the attendee statuses of one text/calendar REPLY that arrived
    /// for the account's events.
    /// </summary>
    /// <returns>The number of responses recorded.</returns>
    public async Task<int> ImportAsync(EmailAccount account, string ics)
    {
        var reply = IcsInvite.Parse(ics);
        // An unparsed part, or a REQUEST or CANCEL, records nothing.
        if (reply is not { Method: "REPLY" }) return 0;

        if (IcsInvite.EventIdFromUid(reply.Uid) is not { } eventId) return 0;

        // A reply that names another organiser belongs to another account's event.
        if (reply.OrganizerEmail is { } organizer &&
            !organizer.Equals(account.EmailAddress, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var recorded = 0;
        foreach (var attendee in reply.Attendees)
        {
            // PARTSTAT values that are not answers, such as NEEDS-ACTION, are skipped.
            if (ToStatus(attendee.PartStat) is not { } status) continue;

            // A copy of the same reply on more than one folder is one status, not one per copy.
            var key = $"{eventId}|{attendee.Email}|{status}|{reply.Sequence}";
            lock (_gate)
            {
                // The key is claimed under the lock before the await, so two copies of one reply
                // handled at the same time cannot both be recorded.
                if (!_done.Add(key)) continue;
            }

            if (await _calendarApi.RecordResponseAsync(eventId, attendee.Email, status, "ImportedReply"))
            {
                recorded++;
                _logger.LogInformation($"[Calendar] Recorded a reply to event {eventId}: {status}.");
            }
            else
            {
                lock (_gate) { _done.Remove(key); } // try again when this comes around again
            }
        }
        return recorded;
    }

    /// <summary>Maps an iCalendar PARTSTAT to the stored response status, or null when it is not an answer.</summary>
    public static string? ToStatus(string partStat)
    {
        return partStat.ToUpperInvariant() switch
        {
            "ACCEPTED"  => "Accepted",
            "TENTATIVE" => "Tentative",
            "DECLINED"  => "Declined",
            _           => null,
        };
    }
}
