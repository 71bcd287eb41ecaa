/*
 * Stores a single HTML signature in a file beside the executable. Saving overwrites the whole
 * file, and reading returns an empty string when no file exists yet.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SyvaNix.Services
{
    public class SignatureServiceWPF
    {
        private readonly string _signatureFilePath = System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "user_signature.html");
        public async Task SaveSignatureAsync(string htmlContent)
        {
            await File.WriteAllTextAsync(_signatureFilePath, htmlContent);
        }

        public async Task<string> GetSignatureAsync()
        {
            if (!File.Exists(_signatureFilePath)) return string.Empty;
            return await File.ReadAllTextAsync(_signatureFilePath);
        }
    }
}
