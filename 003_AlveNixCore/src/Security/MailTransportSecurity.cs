using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MailKit.Security;

namespace AlveNix.Core.Security;

/// <summary>
/// The one TLS policy for IMAP and SMTP connections.
///
/// The implicit-TLS ports (993, 465) connect encrypted from the first byte; every other port must
/// upgrade with STARTTLS, and a server that doesn't offer it is refused before the password is sent
/// — unless the company allowed unencrypted mail for that account (the per-account
/// AllowUnencryptedImap/Smtp setting), in which case STARTTLS is used when the server offers it.
/// </summary>
public static class MailTransportSecurity
{
    public const int ImapsPort = 993;
    public const int SmtpsPort = 465;

    /// <summary>Certificates are checked against their issuer's revocation list.</summary>
    public static bool CheckRevocation => true;

    public static SecureSocketOptions ForImap(int port, bool allowUnencrypted)
        => For(port, ImapsPort, allowUnencrypted);

    public static SecureSocketOptions ForSmtp(int port, bool allowUnencrypted)
        => For(port, SmtpsPort, allowUnencrypted);

    private static SecureSocketOptions For(int port, int implicitTlsPort, bool allowUnencrypted)
        => port == implicitTlsPort ? SecureSocketOptions.SslOnConnect
            : allowUnencrypted ? SecureSocketOptions.StartTlsWhenAvailable
            : SecureSocketOptions.StartTls;

    /// <summary>
    /// Server certificate check. A certificate with any name or chain fault is refused, a revoked one
    /// included. The one tolerance: a revocation list that can't be reached right now (offline,
    /// or the issuer's server down) doesn't block mail, as that says nothing against the certificate.
    /// </summary>
    public static bool ValidateCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        if (errors == SslPolicyErrors.RemoteCertificateChainErrors && chain != null
            && chain.ChainStatus.Length > 0
            && chain.ChainStatus.All(s => s.Status is X509ChainStatusFlags.NoError
                                          or X509ChainStatusFlags.RevocationStatusUnknown
                                          or X509ChainStatusFlags.OfflineRevocation))
            return true;

        var host = sender switch
        {
            string s => s,
            _ => certificate?.Subject ?? "?",
        };
        var detail = chain?.ChainStatus.Length > 0
            ? string.Join(", ", chain.ChainStatus.Select(s => s.Status).Distinct())
            : errors.ToString();
        Serilog.Log.Warning("[Tls] certificate refused for {Host}: {Errors} ({Detail})", host, errors, detail);
        return false;
    }

    /// <summary>
    /// The exception MailKit throws when STARTTLS is required but the server doesn't offer it — the
    /// connection stopped before anything was sent, because of the encryption setting.
    /// </summary>
    public static bool IsNoEncryption(Exception e)
        => e is NotSupportedException
           && (e.Message.Contains("STARTTLS", StringComparison.Ordinal)
               || e.Message.Contains("STLS", StringComparison.Ordinal));
}
