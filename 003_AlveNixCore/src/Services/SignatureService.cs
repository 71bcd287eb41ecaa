using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlveNix.Core.AppData;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// The user's own signatures, one set per account, each kept as an HTML file.
    ///
    /// An account's default signature (the one the composer adds) is <c>&lt;address&gt;.html</c> in the
    /// signatures folder; a named, non-default one is <c>&lt;address&gt;.&lt;name&gt;.html</c>. A missing
    /// file reads as no signature. The company-wide signature is separate (CompanySignatureService).
    /// </summary>
    public class SignatureService
    {
        private readonly string _folder;

        /// <param name="signaturesFolder">Where the files live; null for the default in the app's data folder.</param>
        public SignatureService(string? signaturesFolder = null)
        {
            _folder = string.IsNullOrEmpty(signaturesFolder) ? DefaultFolder() : signaturesFolder;
        }

        public static string DefaultFolder()
        {
            // Under the branded data folder, so the remote wipe takes the signatures with the rest.
            var appData = OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(appData, AppBranding.RoamingFolderName, "signatures");
        }

        /// <summary>The account's default signature as HTML; empty when it has none.</summary>
        public async Task<string> GetPersonalSignatureAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return string.Empty;
            var path = PathFor(email, null);
            if (!File.Exists(path)) return string.Empty;
            return await File.ReadAllTextAsync(path);
        }

        /// <summary>
        /// Writes the signature for its account. A default signature replaces the account's current
        /// default; a named one is kept beside it.
        /// </summary>
        public async Task SaveSignatureAsync(UserSignature signature)
        {
            if (signature == null) throw new ArgumentNullException(nameof(signature));
            if (string.IsNullOrWhiteSpace(signature.AccountEmail))
                throw new ArgumentException("The signature names no account.", nameof(signature));

            Directory.CreateDirectory(_folder);
            var path = PathFor(signature.AccountEmail, signature.IsDefault ? null : signature.SignatureName);
            // Written through a temporary file, so a crash never leaves half a signature.
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, signature.HtmlContent ?? string.Empty);
            File.Move(tmp, path, overwrite: true);
        }

        private string PathFor(string email, string? name)
        {
            var key = Clean(email.Trim().ToLowerInvariant());
            var file = string.IsNullOrWhiteSpace(name) ? key + ".html" : key + "." + Clean(name.Trim()) + ".html";
            return Path.Combine(_folder, file);
        }

        // Characters a file name can't hold become '_'; an address normally has none.
        private static string Clean(string s)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(s.Select(c => invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
        }
    }
}
