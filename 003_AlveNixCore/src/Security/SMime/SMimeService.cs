/*
 * Wraps MimeKit's S/MIME contexts around one SMimeStore that holds personal certificates, kept as
 * encrypted .pfx bytes with their pass-phrases, and contact certificates, kept as base64 DER.
 * Import methods check a certificate before writing it to the store. Secure looks up the sender's
 * key and each recipient's certificate, falling back to the Windows Current-User stores when
 * nothing stored matches, and builds a signed and/or encrypted entity. Open loads every stored
 * personal key into a throwaway context, peels up to four signed, encrypted or compressed layers,
 * and records each signer, saving the certificates of valid, chained signers as contacts.
 * OpenForDisplay turns the opened body into HTML plus an attachment list.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AlveNix.Core.Models;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using X509KeyUsageFlags = System.Security.Cryptography.X509Certificates.X509KeyUsageFlags;

namespace AlveNix.Core.Security.SMime;

/// <summary>
/// Signs, encrypts, verifies and decrypts mail with S/MIME.
/// <para>It is built on MimeKit's S/MIME support — CMS (RFC 5652), the same certificate standard
/// other mail clients use — so a mail signed here opens in those, and theirs opens here.</para>
/// <para><b>How the keys are used.</b> Your own certificates are kept as encrypted .pfx bytes and
/// decrypted just before they are needed. On Windows, a signing certificate that already lives in
/// the Current-User store is used through Windows itself.</para>
/// </summary>
public class SMimeService
{
    /// <summary>
    /// The only state the service keeps; each member reads or updates through it on every call, so
    /// nothing is cached between calls.
    /// </summary>
    private readonly SMimeStore _store;

    /// <summary>
    /// Without a store argument a default SMimeStore is created, so callers can pass a shared or
    /// test store instead.
    /// </summary>
    public SMimeService(SMimeStore? store = null) => _store = store ?? new SMimeStore();

    public SMimeData Data => _store.Read();

    public bool SignByDefault
    {
        get => _store.Read().SignByDefault;
        // The change goes through Update with a lambda, so the flag is set on the stored data and
        // not on a copy returned by Read.
        set => _store.Update(d => d.SignByDefault = value);
    }

    // ---- mine ----

    /// <summary>Adds a .pfx that has a private key. Returns the error, or null when it is in.</summary>
    public string? ImportPersonal(byte[] pfx, string? password)
    {
        Pkcs12Store store;
        try
        {
            // An empty BouncyCastle PKCS#12 store is built and then loaded. A null password
            // becomes an empty char array, so a .pfx without a password still opens.
            store = new Pkcs12StoreBuilder().Build();
            store.Load(new MemoryStream(pfx), (password ?? "").ToCharArray());
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or Org.BouncyCastle.Security.SecurityUtilityException)
        {
            return "That password does not open the certificate file, or the file is not a .pfx/.p12 certificate.";
        }

        // A .pfx can hold several certificates; only one with a private key is of use here.
        var alias = store.Aliases.FirstOrDefault(store.IsKeyEntry);
        if (alias is null)
        {
            return "This file has no private key. Export your certificate again with \"Export the private key\" ticked.";
        }
        var bc = store.GetCertificate(alias).Certificate;
        // The BouncyCastle certificate is re-loaded from its DER encoding as an X509Certificate2,
        // so both the .NET and the MimeKit checks below can read it.
        var x509 = ToDotNet(bc);

        var emails = EmailsOf(x509, bc);
        if (emails.Count == 0)
        {
            return "This certificate is not for an email address, so it cannot sign mail.";
        }
        // NotAfter is compared in UTC, so a certificate whose expiry moment has passed, even
        // earlier today, is refused.
        if (x509.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
        {
            return $"This certificate expired on {x509.NotAfter:d MMM yyyy}.";
        }
        var keyUse = x509.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        // A certificate without a key-usage extension passes. One that has the extension needs
        // DigitalSignature or NonRepudiation, so a certificate limited to KeyEncipherment is
        // refused.
        if (keyUse is not null
            && (keyUse.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
        {
            return "This certificate is not allowed to sign mail.";
        }

        var entry = new SMimePersonalEntry
        {
            Emails = emails,
            Name = x509.GetNameInfo(X509NameType.SimpleName, false) ?? "",
            Issuer = x509.GetNameInfo(X509NameType.SimpleName, true) ?? "",
            NotAfter = x509.NotAfter.ToUniversalTime(),
            Thumbprint = x509.Thumbprint,
            // The .pfx holds the private key, so both the file and the pass-phrase are locked.
            ProtectedPfx = FieldCipher.Encrypt(Convert.ToBase64String(pfx)),
            ProtectedPassword = FieldCipher.Encrypt(password ?? ""),
        };
        _store.Update(d =>
        {
            // The old entry with the same thumbprint is removed before the new one is added, so
            // importing the same file twice leaves one entry holding the newer password.
            d.Personal.RemoveAll(p => p.Thumbprint == entry.Thumbprint);
            d.Personal.Add(entry);
        });
        // Adding your own certificate also lets you encrypt to yourself.
        AddContact(x509, entry.Name);
        return null;
    }

    /// <summary>
    /// Only the personal entry goes; the contact added at import time for the same certificate
    /// stays, so encrypting to yourself still works.
    /// </summary>
    public void RemovePersonal(string thumbprint) => _store.Update(d => d.Personal.RemoveAll(p => p.Thumbprint == thumbprint));

    // ---- people's ----

    /// <summary>Adds someone's certificate (.cer / .crt / .der). Returns the error, or null when in.</summary>
    public string? ImportContact(byte[] certificateFile)
    {
        X509Certificate2 x509;
        // The binary (DER) form is tried first; any failure falls through to reading the bytes as
        // ASCII PEM text.
        try
        {
            x509 = X509CertificateLoader.LoadCertificate(certificateFile);
        }
        catch
        {
            try
            {
                x509 = X509Certificate2.CreateFromPem(System.Text.Encoding.ASCII.GetString(certificateFile));
            }
            catch
            {
                return "That file is not a certificate (.cer).";
            }
        }
        // EmailsOf is given null here, so it derives the MimeKit view from the .NET certificate
        // itself.
        if (EmailsOf(x509, null).Count == 0)
        {
            return "This certificate is not for an email address.";
        }
        AddContact(x509, x509.GetNameInfo(X509NameType.SimpleName, false));
        return null;
    }

    public void RemoveContact(string thumbprint) => _store.Update(d => d.Contacts.RemoveAll(c => c.Thumbprint == thumbprint));

    /// <summary>
    /// Adds one contact entry per address in the certificate. The duplicate check is on the
    /// thumbprint and address pair, so re-adding a certificate adds nothing, while a renewed
    /// certificate with a new thumbprint adds a second entry. ContactCertificate later prefers
    /// whichever entry expires latest.
    /// </summary>
    private void AddContact(X509Certificate2 x509, string? name)
    {
        var emails = EmailsOf(x509, null);
        if (emails.Count == 0)
        {
            // A certificate without an address is ignored quietly; callers that must report this
            // check before calling.
            return;
        }
        _store.Update(d =>
        {
            foreach (var email in emails)
            {
                if (d.Contacts.Any(c => c.Thumbprint == x509.Thumbprint && c.Email == email))
                {
                    continue;
                }
                d.Contacts.Add(new SMimeContactEntry
                {
                    Email = email,
                    Name = name,
                    NotAfter = x509.NotAfter.ToUniversalTime(),
                    Thumbprint = x509.Thumbprint,
                    Der = Convert.ToBase64String(x509.RawData),
                });
            }
        });
    }

    /// <summary>Whether you can sign & decrypt as this address.</summary>
    public bool HasPersonal(string address) => PersonalFor(address) is not null || WindowsSigningCertificate(address) is not null;

    /// <summary>
    /// Picks the unexpired entry for the address, compared case-insensitively, that expires last
    /// and whose .pfx can still be decrypted. An entry that decrypts to empty is skipped, so an
    /// older certificate is used next. For example, with two matching entries where the
    /// later-expiring one fails to decrypt, the earlier-expiring one is returned.
    /// </summary>
    private (SMimePersonalEntry Entry, byte[] Pfx, string Password)? PersonalFor(string address)
    {
        foreach (var entry in _store.Read().Personal.Where(p => !p.IsExpired
            && p.Emails.Contains(address, StringComparer.OrdinalIgnoreCase)).OrderByDescending(p => p.NotAfter))
        {
            var b64 = FieldCipher.Decrypt(entry.ProtectedPfx);
            if (string.IsNullOrEmpty(b64))
            {
                continue;
            }
            // Returns the raw .pfx bytes and the decrypted pass-phrase, ready for CmsSigner.
            return (entry, Convert.FromBase64String(b64), FieldCipher.Decrypt(entry.ProtectedPassword));
        }
        return null;
    }

    // ---- sending ----

    /// <summary>The addresses you cannot encrypt to yet — no certificate for them.</summary>
    public List<string> MissingCertificates(IEnumerable<string> addresses) =>
        addresses.Where(a => ContactCertificate(a) is null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Stored contacts come first: the unexpired one with the latest NotAfter is parsed from its
    /// DER. Only when none exists are the Windows stores searched. The result is a BouncyCastle
    /// certificate because CmsRecipient below takes that type.
    /// </summary>
    private Org.BouncyCastle.X509.X509Certificate? ContactCertificate(string address)
    {
        var contact = _store.Read().Contacts
            .Where(c => string.Equals(c.Email, address, StringComparison.OrdinalIgnoreCase) && c.NotAfter > DateTimeOffset.UtcNow)
            .OrderByDescending(c => c.NotAfter).FirstOrDefault();
        if (contact is not null)
        {
            return new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Convert.FromBase64String(contact.Der));
        }
        // A certificate installed on Windows (e.g. your own, imported elsewhere) can be used too.
        var inWindows = WindowsPublicCertificate(address);
        return inWindows is not null ? Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(inWindows) : null;
    }

    /// <summary>Signs and/or encrypts a message body. Throws if a recipient has no certificate.</summary>
    public MimeEntity Secure(MimeEntity body, MailboxAddress from, IEnumerable<MailboxAddress> recipients, bool sign, bool encrypt)
    {
        // With neither option the same entity is returned untouched, and no context is created.
        if (!sign && !encrypt)
        {
            return body;
        }
        // A throwaway context disposed when the method returns; keys come from the store, not from
        // the context.
        using var ctx = new TemporarySecureMimeContext();
        var result = body;
        // Signing runs before encryption, so the signature ends up inside the encrypted envelope
        // and recipients verify it after decrypting.
        if (sign)
        {
            result = SignBody(ctx, result, from);
        }
        if (encrypt)
        {
            // The sender is added so the sent copy can be decrypted by its author. Duplicates are
            // removed case-insensitively: recipients Ann@x and ann@x plus sender me@y give two
            // people.
            var people = recipients.Select(r => r.Address).Append(from.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var missing = MissingCertificates(people);
            if (missing.Count > 0)
            {
                // When the sender is among the missing, the sender's own certificate is asked for.
                // Otherwise every missing address is listed.
                throw new InvalidOperationException(missing.FirstOrDefault(m => string.Equals(m, from.Address, StringComparison.OrdinalIgnoreCase)) is not null
                    ? "To encrypt, import your own certificate in Settings → Secure mail first."
                    : "You can't encrypt to " + string.Join(", ", missing) + " yet — TelnoTor needs a signed mail from them first, or their certificate (.cer) in Settings → Secure mail.");
            }
            var cmsRecipients = new CmsRecipientCollection();
            foreach (var address in people)
            {
                // Each recipient is identified by the issuer and serial number of the certificate
                // found by the same lookup MissingCertificates used above.
                cmsRecipients.Add(new CmsRecipient(ContactCertificate(address), SubjectIdentifierType.IssuerAndSerialNumber));
            }
            result = ApplicationPkcs7Mime.Encrypt(ctx, cmsRecipients, result);
        }
        return result;
    }

    private MimeEntity SignBody(TemporarySecureMimeContext ctx, MimeEntity body, MailboxAddress from)
    {
        // A stored .pfx for the sender's address takes priority over any Windows certificate.
        var own = PersonalFor(from.Address);
        if (own is not null)
        {
            // The signer is loaded straight from the decrypted .pfx bytes and password, with
            // SHA-256 as the digest.
            var signer = new CmsSigner(new MemoryStream(own.Value.Pfx), own.Value.Password, SubjectIdentifierType.IssuerAndSerialNumber)
            {
                DigestAlgorithm = DigestAlgorithm.Sha256,
            };
            // multipart/signed keeps the body as a readable first part with the signature beside
            // it.
            return MultipartSigned.Create(ctx, signer, body);
        }
        if (OperatingSystem.IsWindows() && WindowsSigningCertificate(from.Address) is not null)
        {
            // Windows keeps this private key to itself, so the Windows context signs with the
            // certificate it holds for the sender's address.
            using var windows = new WindowsSecureMimeContext();
            return MultipartSigned.Create(windows, from, DigestAlgorithm.Sha256, body);
        }
        // Reached when neither a stored nor a Windows signing certificate matches the sender.
        throw new InvalidOperationException("To sign, import your certificate for " + from.Address + " in Settings → Secure mail.");
    }

    // ---- opening ----

    public static bool IsSMime(ContentType? type) =>
        type is not null && (type.IsMimeType("multipart", "signed") || type.IsMimeType("application", "pkcs7-mime") || type.IsMimeType("application", "x-pkcs7-mime"));

    /// <summary>Opens a body if it is signed and/or encrypted and says what it finds out.</summary>
    public (MimeEntity? Body, SMimeStatus Status) Open(MimeEntity body, string? fromAddress)
    {
        // One status collects everything the layers reveal; signers are appended in the order the
        // layers are peeled.
        var status = new SMimeStatus();
        using var ctx = new TemporarySecureMimeContext();
        // Give the context your own keys, so it can open what is encrypted to them.
        foreach (var entry in _store.Read().Personal)
        {
            var b64 = FieldCipher.Decrypt(entry.ProtectedPfx);
            if (string.IsNullOrEmpty(b64))
            {
                continue;
            }
            try
            {
                ctx.Import(new MemoryStream(Convert.FromBase64String(b64)), FieldCipher.Decrypt(entry.ProtectedPassword));
            }
            catch
            {
                // an entry that cannot be read is skipped
            }
        }

        var result = body;
        // At most four layers are peeled. Encrypted over signed goes like this: pass 0 decrypts to
        // a multipart/signed, pass 1 verifies it and takes its first part, and pass 2 finds plain
        // content and stops.
        for (var pass = 0; pass < 4; pass++)
        {
            if (result is ApplicationPkcs7Mime p7)
            {
                switch (p7.SecureMimeType)
                {
                    case SecureMimeType.EnvelopedData:
                        // Set before decryption is tried, so the status says "encrypted" even when
                        // opening fails.
                        status.WasEncrypted = true;
                        var opened = TryDecrypt(ctx, p7);
                        if (opened is null)
                        {
                            status.CouldNotDecrypt = true;
                            // A null body tells callers nothing readable came out; OpenForDisplay
                            // shows a placeholder for this case.
                            return (null, status);
                        }
                        result = opened;
                        break;
                    case SecureMimeType.SignedData:
                        try
                        {
                            // In opaque signed data the content sits inside the signature, so
                            // Verify hands back the inner entity through the out parameter.
                            var signatures = p7.Verify(ctx, out var inside);
                            Record(status, signatures, fromAddress);
                            result = inside;
                        }
                        catch (Exception)
                        {
                            // A failure records an invalid signer under the sender's address and
                            // returns the still-wrapped entity, ending the peeling.
                            status.Signers.Add(new SMimeSigner { Email = fromAddress ?? "", Name = "", Valid = false, Trusted = false });
                            return (result, status);
                        }
                        break;
                    case SecureMimeType.CompressedData:
                        result = p7.Decompress(ctx);
                        break;
                    default:
                        // Any other pkcs7 type is returned as it is.
                        return (result, status);
                }
            }
            else
            {
                // A signed mail is just the message with its signature attached — the body keeps
                // its real type and stays readable, so check it rather than skip it.
                if (result is not MultipartSigned signed)
                {
                    // This break leaves the for loop, not a switch, and ends peeling at the first
                    // plain entity.
                    break;
                }
                try
                {
                    // Verification failure is recorded, but peeling continues, because the content
                    // stays readable.
                    Record(status, signed.Verify(ctx), fromAddress);
                }
                catch (Exception)
                {
                    status.Signers.Add(new SMimeSigner { Email = fromAddress ?? "", Name = "", Valid = false, Trusted = false });
                }
                // Part 0 is the signed content and part 1 the signature. The loop continues in
                // case the content is itself encrypted or signed.
                result = signed[0];
            }
        }
        return (result, status);
    }

    /// <summary>Renders a parsed message for display and works out which parts are the real attachments.</summary>
    public (string Html, List<AttachmentInfo> Attachments, List<MimeEntity> Parts) OpenForDisplay(MimeMessage message)
    {
        if (message.Body is null)
        {
            return (string.Empty, [], []);
        }
        // The first From mailbox serves as the sender for the DifferentFromSender comparison.
        var (opened, status) = Open(message.Body, message.From.Mailboxes.FirstOrDefault()?.Address);
        if (opened is null)
        {
            return (SMimeMarker.Wrap(status, "<p style=\"color:#5f6368\">This mail is encrypted.</p>"), [], []);
        }

        // The opened entity is wrapped in a new message only to use MimeKit's HtmlBody, TextBody,
        // BodyParts and Attachments helpers.
        var view = new MimeMessage { Body = opened };
        var html = view.HtmlBody;
        if (string.IsNullOrEmpty(html))
        {
            // Plain text is HTML-encoded and kept in pre-wrap, so line breaks survive and markup
            // in the text is not rendered.
            html = "<pre style=\"white-space:pre-wrap;font-family:inherit\">" + System.Net.WebUtility.HtmlEncode(view.TextBody ?? string.Empty) + "</pre>";
        }
        // Inline images are inlined: each cid: reference to a part's Content-Id becomes a base64
        // data: URI of the decoded image bytes, matched case-insensitively.
        foreach (var image in view.BodyParts.OfType<MimePart>().Where(m => !string.IsNullOrEmpty(m.ContentId) && m.ContentType.MediaType == "image"))
        {
            using var data = new MemoryStream();
            image.Content?.DecodeTo(data);
            html = html.Replace("cid:" + image.ContentId, "data:" + image.ContentType.MimeType + ";base64," + Convert.ToBase64String(data.ToArray()), StringComparison.OrdinalIgnoreCase);
        }

        var parts = view.Attachments.ToList();
        // Index is the position in the returned Parts list, so a caller can map an info back to
        // its entity by index. FileSize is 0 when the part has no content stream.
        var infos = parts.Select((a, i) => new AttachmentInfo
        {
            FileName = a.ContentDisposition?.FileName ?? (a as MimePart)?.FileName ?? "Unknown",
            Index = i,
            FileSize = (a as MimePart)?.Content?.Stream?.Length ?? 0,
        }).ToList();
        return (SMimeMarker.Wrap(status, html), infos, parts);
    }

    /// <summary>
    /// The temporary context is tried first. On Windows any failure retries with the Windows
    /// context, whose certificates may hold the key; otherwise, or if that also fails, null is
    /// returned.
    /// </summary>
    private static MimeEntity? TryDecrypt(TemporarySecureMimeContext ctx, ApplicationPkcs7Mime p7)
    {
        try
        {
            return p7.Decrypt(ctx);
        }
        catch (Exception) when (OperatingSystem.IsWindows())
        {
            try
            {
                // The certificate it was sent to may live only in Windows.
                using var windows = new WindowsSecureMimeContext();
                return p7.Decrypt(windows);
            }
            catch
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    private void Record(SMimeStatus status, DigitalSignatureCollection signatures, string? fromAddress)
    {
        foreach (var signature in signatures)
        {
            // Name and address come from the signer's certificate, and are empty when the mail
            // carries none.
            var record = new SMimeSigner { Name = signature.SignerCertificate?.Name ?? "", Email = signature.SignerCertificate?.Email ?? "" };
            try
            {
                // The true argument asks MimeKit to check the signature alone; the certificate
                // chain is judged separately by CheckTrust below.
                record.Valid = signature.Verify(true);
            }
            catch (DigitalSignatureVerifyException)
            {
                record.Valid = false;
            }

            if (signature.SignerCertificate is SecureMimeDigitalCertificate certificate)
            {
                var x509 = ToDotNet(certificate.Certificate);
                (record.Trusted, record.Problem) = CheckTrust(x509);
                if (string.IsNullOrEmpty(record.Email))
                {
                    // When MimeKit reports no address, the first one EmailsOf finds in the
                    // certificate is used.
                    record.Email = EmailsOf(x509, certificate.Certificate).FirstOrDefault() ?? "";
                }
                // Keep the certificate of a valid signer whose certificate chains to a known
                // authority, so you can encrypt to them later.
                if (record.Valid && record.Trusted)
                {
                    AddContact(x509, record.Name);
                }
            }
            else
            {
                record.Problem = "no certificate in the mail";
            }
            // True only when both addresses are known and differ: From a@x signed by b@x gives
            // true, while a signer with no address gives false.
            record.DifferentFromSender = !string.IsNullOrEmpty(fromAddress) && !string.IsNullOrEmpty(record.Email)
                && !string.Equals(fromAddress, record.Email, StringComparison.OrdinalIgnoreCase);
            status.Signers.Add(record);
        }
    }

    public static (bool Trusted, string Problem) CheckTrust(X509Certificate2 cert)
    {
        // Expiry is checked first, so an expired certificate is reported as expired even if it is
        // also self-signed.
        if (cert.NotAfter.ToUniversalTime() < DateTime.UtcNow)
        {
            return (false, $"expired {cert.NotAfter:d MMM yyyy}");
        }
        // A certificate issued by itself is reported as such rather than as an unknown authority.
        if (cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
        {
            return (false, "self-signed");
        }
        using var chain = new X509Chain();
        // Revocation is not consulted, and URL retrieval during the build is limited to ten
        // seconds.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
        // Adding this application policy makes a certificate whose extended key usage lacks it
        // fail with NotValidForUsage.
        chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.4"));
        try
        {
            if (chain.Build(cert))
            {
                return (true, "");
            }
        }
        catch
        {
            return (false, "it could not be checked");
        }
        // All chain status flags are OR-ed together, and the checks below set the priority.
        // NotTimeValid together with UntrustedRoot reports "expired"; anything not matched falls
        // to the unknown-authority message.
        var status = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (a, s) => a | s.Status);
        if (status.HasFlag(X509ChainStatusFlags.NotTimeValid))
        {
            return (false, "expired");
        }
        if (status.HasFlag(X509ChainStatusFlags.NotValidForUsage))
        {
            return (false, "not issued for email");
        }
        return (false, "issued by an authority this device does not know");
    }

    // ---- small helpers ----

    private static X509Certificate2 ToDotNet(Org.BouncyCastle.X509.X509Certificate cert) => X509CertificateLoader.LoadCertificate(cert.GetEncoded());

    /// <summary>
    /// Gathers addresses from the .NET EmailName and from MimeKit's view of the certificate,
    /// trimmed and lower-cased. A value without '@' is dropped, and duplicates are dropped
    /// case-insensitively. A failure in the MimeKit part is swallowed, so the .NET result still
    /// comes back. When bc is null, it is converted from x509.
    /// </summary>
    private static List<string> EmailsOf(X509Certificate2 x509, Org.BouncyCastle.X509.X509Certificate? bc)
    {
        var list = new List<string>();
        void add(string? e)
        {
            if (!string.IsNullOrWhiteSpace(e) && e.Contains('@') && !list.Contains(e, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(e.Trim().ToLowerInvariant());
            }
        }
        add(x509.GetNameInfo(X509NameType.EmailName, false));
        try
        {
            add(new SecureMimeDigitalCertificate(bc ?? Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509)).Email);
        }
        catch
        {
        }
        return list;
    }

    /// <summary>A signing certificate for this address that already lives in Windows, if there is one.</summary>
    private static X509Certificate2? WindowsSigningCertificate(string address)
    {
        // Off Windows there is no certificate store to consult, so nothing is found.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Only certificates valid at the current local time, holding a private key and whose
            // EmailName matches case-insensitively qualify; the first one in store order wins.
            return store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false).OfType<X509Certificate2>()
                .FirstOrDefault(c => c.HasPrivateKey && string.Equals(c.GetNameInfo(X509NameType.EmailName, false), address, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Any store error reads as "no certificate", so signing falls through to the error in
            // SignBody.
            return null;
        }
    }

    private static X509Certificate2? WindowsPublicCertificate(string address)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        // AddressBook is searched before My, and no private key is needed, because encrypting uses
        // only the public key.
        foreach (var name in new[] { StoreName.AddressBook, StoreName.My })
        {
            try
            {
                using var store = new X509Store(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false).OfType<X509Certificate2>()
                    .FirstOrDefault(c => string.Equals(c.GetNameInfo(X509NameType.EmailName, false), address, StringComparison.OrdinalIgnoreCase));
                if (found is not null)
                {
                    return found;
                }
            }
            catch
            {
                // one store that cannot be read does not rule the rest out
            }
        }
        return null;
    }
}
