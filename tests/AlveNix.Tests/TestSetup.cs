using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveNix.Tests;

/// <summary>Points every per-user folder the program writes to at a fresh temporary home, once per run.</summary>
internal static class TestSetup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "alvenix-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // As Program.Main does: the folders exist, or .NET reads them as unset and the stores write
        // to a relative path.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);

        // The mail stand-in's STARTTLS certificate, trusted as stubs/mailserver/start.sh trusts it for its user.
        var cert = Path.Combine(Environment.GetEnvironmentVariable("MAIL_STATE") ?? "/tmp/alvenix-mail", "cert.pem");
        if (File.Exists(cert))
        {
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(X509CertificateLoader.LoadCertificateFromFile(cert));
        }
    }
}
