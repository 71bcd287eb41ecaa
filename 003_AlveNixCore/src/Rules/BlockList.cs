using MimeKit;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.Rules;

/// <summary>
/// Blocked senders: one entry is a full address, or a domain block written "@domain". Everything
/// here is pure and does no I/O, so matching works the same way wherever it runs.
/// </summary>
public static class BlockList
{
    /// <summary>The cap on one list (company or person).</summary>
    public const int MaxEntries = 500;

    /// <summary>Public mail services. A domain block on one of these would cover far too many
    /// senders, so it's refused and the address is suggested instead. Compared case-insensitively.</summary>
    public static readonly IReadOnlySet<string> PublicDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "yahoo.com", "yahoo.co.in", "yahoo.in", "ymail.com", "rocketmail.com",
        "outlook.com", "outlook.in", "hotmail.com", "live.com", "msn.com", "icloud.com", "me.com", "mac.com",
        "aol.com", "rediffmail.com", "protonmail.com", "proton.me", "zoho.com", "zohomail.in", "gmx.com",
        "mail.com", "yandex.com"
    };

    public static bool IsPublicDomain(string domain)
        => !string.IsNullOrWhiteSpace(domain) && PublicDomains.Contains(domain.Trim().TrimStart('@'));

    /// <summary>
    /// Only meaningful on a stored entry from Normalize; a raw sender string starting with "@" is
    /// not checked here.
    /// </summary>
    public static bool IsDomainEntry(string value) => value.StartsWith('@');

    /// <summary>
    /// The stored form of an entry, or null when it isn't one: a lower-cased full address, or
    /// "@domain". Accepts what people paste — "Name &lt;address&gt;" exports, display names and
    /// "mailto:" links — so it reads the address out before checking the shape. A bare domain gets the "@".
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Lower-casing first makes every later comparison ordinal, and "MAILTO:" is caught by the
        // check below.
        var s = value.Trim().ToLowerInvariant();

        if (s.StartsWith("mailto:", StringComparison.Ordinal))
            s = s[7..];

        // "Name <address>": the address is the part between the brackets.
        if (s.Contains('<') && s.Contains('>'))
            s = s[(s.LastIndexOf('<') + 1)..s.LastIndexOf('>')].Trim();

        if (s.Length == 0 || s.Any(char.IsWhiteSpace))
            return null;

        if (s.StartsWith('@'))
            return IsDomain(s[1..]) ? s : null;

        var at = s.IndexOf('@');
        // No "@" at all is read as a bare domain, so "example.com" is stored as "@example.com".
        if (at < 0)
            return IsDomain(s) ? "@" + s : null;

        // Exactly one "@", with something before it and a valid domain after it.
        if (at == 0 || at != s.LastIndexOf('@') || !IsDomain(s[(at + 1)..]))
            return null;

        return s;
    }

    /// <summary>
    /// Needs at least one inner dot and only letters, digits, '-' and '.', so "localhost" and "a.b"
    /// with a leading or trailing dot fail. Internationalised letters pass because
    /// char.IsLetterOrDigit is Unicode-aware.
    /// </summary>
    private static bool IsDomain(string d)
        => d.Length is > 2 and <= 253
        && d.Contains('.') && !d.StartsWith('.') && !d.EndsWith('.') && !d.Contains("..")
        && d.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.');

    /// <summary>The address of an incoming message's From header, or null when there is none.</summary>
    public static string SenderAddress(string from)
    {
        if (string.IsNullOrWhiteSpace(from))
            return null;

        string raw = null;
        // The MimeKit parse comes first; the bracket scan and ContactHarvester are fallbacks for
        // headers it rejects or that yield no mailbox.
        if (InternetAddressList.TryParse(from, out var parsed))
            raw = parsed.Mailboxes.FirstOrDefault()?.Address;

        if (string.IsNullOrEmpty(raw))
        {
            var open = from.LastIndexOf('<');
            if (open >= 0)
            {
                var close = from.IndexOf('>', open);
                if (close > 0)
                    raw = from[(open + 1)..close];
            }
        }

        if (string.IsNullOrEmpty(raw))
            raw = ContactHarvester.ParseAddressList(from).FirstOrDefault().Item1;

        // Falling back to the whole header lets a bare address through. Anything that normalizes
        // to a domain entry is rejected, since a sender must be one address.
        var entry = Normalize(raw ?? from);
        return entry is null || IsDomainEntry(entry) ? null : entry;
    }

    /// <summary>The domain a sender address is from, or null.</summary>
    public static string DomainOf(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return null;
        // LastIndexOf matches the domain rule in Normalize; a trailing "@" gives null rather than
        // an empty domain.
        var at = address.LastIndexOf('@');
        return at < 0 || at == address.Length - 1 ? null : address[(at + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// True when <paramref name="domain"/> is <paramref name="parent"/> or a subdomain of it —
    /// what a domain block, and the company domain set, mean everywhere they're used.
    /// </summary>
    public static bool DomainCovers(string parent, string domain)
    {
        if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(parent))
            return false;
        parent = parent.TrimStart('@').ToLowerInvariant();
        domain = domain.ToLowerInvariant();
        // The dot prefix stops "notexample.com" matching "example.com", while "mail.example.com"
        // does.
        return domain == parent || domain.EndsWith("." + parent, StringComparison.Ordinal);
    }

    /// <summary>Whether a stored entry covers an address.</summary>
    public static bool Matches(string entry, string sender)
    {
        // Both sides are normalized on every call, so stored entries and raw From headers can be
        // passed as they are.
        var e = Normalize(entry);
        var addr = SenderAddress(sender);
        if (e is null || addr is null)
            return false;

        return IsDomainEntry(e) ? DomainCovers(e[1..], DomainOf(addr)) : e == addr;
    }

    /// <summary>The entry (and who added it) covering a message, company first, or null.</summary>
    public static BlockMatch Find(IEnumerable<CompanyBlockEntry> company, IEnumerable<BlockedSenderEntry> person, string from)
    {
        // A message with no readable sender address never matches anything, even a domain block.
        if (SenderAddress(from) is null)
            return null;

        // Company entries are checked before personal ones, so the company source and reason win
        // when both match.
        foreach (var c in company ?? Enumerable.Empty<CompanyBlockEntry>())
            if (Matches(c.Value, from))
                return new BlockMatch(BlockSource.Company, Normalize(c.Value), c.Reason);

        foreach (var p in person ?? Enumerable.Empty<BlockedSenderEntry>())
            if (Matches(p.Value, from))
                return new BlockMatch(BlockSource.Person, Normalize(p.Value), null);

        return null;
    }
}

/// <summary>
/// The rules for what a user may add to their own block list: never their own address, never
/// someone in their company, and never a whole public domain.
///
/// What <c>CheckAddress</c> / <c>CheckDomain</c> return reads as an instruction to the user, or
/// null when the entry may be blocked.
/// </summary>
public sealed class BlockGuard
{
    public const string ColleagueReason = "This is someone in your company — ask your admin";
    public const string OwnAddressReason = "This is one of your own addresses.";
    public const string PublicDomainReason = "Everyone at a public mail service can't be blocked — block the address instead.";

    private readonly HashSet<string> _own;
    private readonly HashSet<string> _companyDomains;

    /// <param name="ownAddresses">The user's own mailboxes (addresses or sender strings).</param>
    /// <param name="companyDomains">The domains that count as the user's company; public mail
    /// services are left out.</param>
    public BlockGuard(IEnumerable<string> ownAddresses, IEnumerable<string> companyDomains)
    {
        _own = new HashSet<string>(
            ownAddresses.Select(BlockList.SenderAddress).OfType<string>(),
            StringComparer.Ordinal);
        // Public domains are removed here, so a user on a public mail service has no company
        // domain and no colleague refusals.
        _companyDomains = new HashSet<string>(
            companyDomains
                .Select(d => d?.Trim().TrimStart('@').ToLowerInvariant())
                .Where(d => !string.IsNullOrEmpty(d) && !BlockList.IsPublicDomain(d)),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the guard from the mailboxes in scope and the signed-in identity. The company
    /// domains are the domains of those addresses.
    /// </summary>
    public static BlockGuard For(IEnumerable<string> ownAddresses, string signedInEmail)
    {
        // A null signedInEmail is allowed: SenderAddress returns null for it, and the constructor
        // filters it out.
        var own = ownAddresses.Append(signedInEmail).ToList();
        var domains = own.Select(BlockList.SenderAddress).Select(BlockList.DomainOf);
        return new BlockGuard(own, domains);
    }

    public IReadOnlyCollection<string> CompanyDomains => _companyDomains;

    public bool IsCompanyDomain(string domain)
        => domain != null && _companyDomains.Any(c => BlockList.DomainCovers(c, domain));

    /// <summary>Why a single address must not be blocked, or null when it may be.</summary>
    public string CheckAddress(string sender)
    {
        var address = BlockList.SenderAddress(sender);
        if (address is null)
            return "This message has no sender address to block.";

        // The own-address check runs before the company check so the user gets the more specific
        // reason.
        if (_own.Contains(address))
            return OwnAddressReason;

        return IsCompanyDomain(BlockList.DomainOf(address)) ? ColleagueReason : null;
    }

    /// <summary>Why a whole domain must not be blocked, or null when it may be.</summary>
    public string CheckDomain(string domain)
    {
        var d = domain?.Trim().TrimStart('@').ToLowerInvariant();
        if (string.IsNullOrEmpty(d))
            return "There is no domain to block.";

        if (BlockList.IsPublicDomain(d))
            return PublicDomainReason;

        // The second test refuses a parent domain of the company too. With company
        // "mail.example.com", blocking "@example.com" would cover colleagues.
        if (IsCompanyDomain(d) || _companyDomains.Any(c => BlockList.DomainCovers(d, c)))
            return ColleagueReason;

        return null;
    }
}
