using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AlveNix.Core.Security;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Serilog;

namespace AlveNix.Core.Helper;

/// <summary>
/// Turns an exception into a sentence a person can act on — and never into the exception itself.
///
/// A user reads "Send failed.", never an HRESULT, a stack frame, or a file path. The exception type and
/// its wording are internal, and some of those wordings embed paths or hosts of the user's
/// machine/network.
///
/// So the mapping is deliberately CLOSED: known exception TYPES each get a sentence here; anything
/// unrecognised gets <see cref="Generic"/>, unless its message passes <see cref="IsSafeToShow"/>.
/// The full exception is logged first (see <see cref="Explain"/>).
/// </summary>
public static class UserFacingError
{
    /// <summary>The floor. A sentence is never empty and never technical.</summary>
    public const string Generic = "Something went wrong. Please try again.";

    /// <summary>
    /// Logs <paramref name="ex"/> in full, then returns a sentence the user can act on.
    /// Call this at the point a failure is converted to user-visible copy — it is the place the
    /// exception type behind that sentence is still known.
    ///
    /// <paramref name="whatFailed"/> ("Couldn't open the file.") is prefixed to the sentence when given;
    /// pass a trusted literal, never the exception's own text.
    /// </summary>
    public static string Explain(Exception ex, string? whatFailed = null)
    {
        // Logged before mapping, so the log keeps the full exception even though the user only
        // sees a sentence.
        Log.Warning(ex, "[UserFacingError] {Context}", whatFailed ?? "(no context)");

        var reason = Describe(ex);
        // The context sentence comes first and the reason follows after a space.
        return string.IsNullOrWhiteSpace(whatFailed) ? reason : whatFailed + " " + reason;
    }

    /// <summary>
    /// The sentence alone. Prefer this for anything that already formats a full message around a
    /// failure and must log on its own (so it could not call <see cref="Explain"/>).
    /// </summary>
    public static string Describe(Exception ex)
    {
        // A transport failure is often several exceptions deep; walk from the outermost inward and take
        // the first one with a known sentence.
        for (var e = ex; e is not null; e = e.InnerException)
            if (Known(e) is { } known) return known;

        // An InvalidOperationException / NotSupportedException message is shown as-is only when it
        // carries nothing that looks like a path, address, host or stack frame.
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is InvalidOperationException or PlatformNotSupportedException or NotSupportedException
                && IsSafeToShow(e.Message))
                return e.Message.Trim();

        // Reached when nothing in the chain is known and no exception message passes the safety
        // check.
        return Generic;
    }

    // ─── the closed, documented mapping ─────────────────────────────────────────

    private static string? Known(Exception e) => e switch
    {
        // A connection without encryption on which the password was not sent
        // (see Security/MailTransportSecurity.cs) — the setting itself is the block, not the network.
        NotSupportedException when MailTransportSecurity.IsNoEncryption(e) =>
            "This mail server didn't offer an encrypted connection, so Telnotor didn't send your password. " +
            "Use the secure port (993 for incoming, 465 for outgoing mail) or ask your administrator. " +
            "If your company's server has no encryption at all, your administrator can allow it in the " +
            "Telnotor Portal.",

        // Cancellation and timeout usually mean "the network is down/slow"; the same sentence is
        // shown for either cause.
        OperationCanceledException or TimeoutException =>
            "It took too long to respond. Check your internet connection and try again.",

        AuthenticationException =>
            "The mail server didn't accept your email address or password. Check them in Settings.",

        // Not network, not auth — the TLS handshake failed, which points at the server settings.
        SslHandshakeException =>
            "A secure connection to the mail server couldn't be made. Check the server settings, or try again later.",

        // The server answered, but refused the command.
        ImapCommandException or SmtpCommandException =>
            "The mail server refused this request. Please try again later.",
        // Specific mailbox-state cases, listed BEFORE the shared connectivity case below.
        FolderNotFoundException =>
            "That folder no longer exists on the mail server. Refresh the folder list and try again.",
        MessageNotFoundException =>
            "That email is no longer on the mail server. Refresh and try again.",

        ServiceNotConnectedException or ServiceNotAuthenticatedException or ProtocolException or
            HttpRequestException or SocketException or System.Net.WebException =>
            "Couldn't reach the server. Check your internet connection and try again.",

        // ── LOCAL file system I/O, never a mail-server condition ─────────────────────────────────
        // None of these wordings ever includes the path itself.
        UnauthorizedAccessException =>
            "Windows didn't allow access to that file or folder. Choose a different location and try again.",
        FileNotFoundException or DirectoryNotFoundException =>
            "The file could not be found. It may have been moved or deleted.",
        // PathTooLongException is an IOException subclass, so it is listed BEFORE the IOException cases.
        PathTooLongException =>
            "That file name or folder path is too long. Choose a shorter location.",
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 =>
            "The file is open in another program. Close it and try again.",
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 =>
            "There isn't enough free disk space. Free up some space and try again.",

        UriFormatException =>
            "That isn't a valid web address.",

        _ => null,
    };

    /// <summary>
    /// Messages over 200 characters are never shown, even when nothing in them looks sensitive.
    /// </summary>
    internal static bool IsSafeToShow(string? message)
        => !string.IsNullOrWhiteSpace(message) && message.Length <= 200 && !Sensitive.IsMatch(message);

    // Anything that could be a drive or UNC path, URL, IPv4 address, stack frame or slash-separated path.
    private static readonly Regex Sensitive = new(
        @"[A-Za-z]:\\|\\\\|://|\b\d{1,3}(\.\d{1,3}){3}\b|\bat [\w.]+\(|/[\w.-]+/",
        RegexOptions.Compiled);
}
