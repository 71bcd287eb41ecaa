using System;
using System.Threading.Tasks;
using Serilog;
using Windows.Security.Credentials.UI;

namespace SyvaNix.Security
{
    /// <summary>
    /// Asks Windows Hello (face, fingerprint or the Windows PIN) to confirm the signed-in Windows user
    /// before the app opens. Any answer other than "verified" - Hello not set up, no device, the user
    /// cancelled, or an error - is false, and the caller falls back to the app's own lock screen.
    /// </summary>
    public static class WindowsHelloAuthService
    {
        public static async Task<bool> VerifyUserAsync(string message)
        {
            try
            {
                var availability = await UserConsentVerifier.CheckAvailabilityAsync();
                if (availability != UserConsentVerifierAvailability.Available)
                {
                    Log.Information("[Lock] Windows Hello not available: {Availability}", availability);
                    return false;
                }

                var result = await UserConsentVerifier.RequestVerificationAsync(message);
                Log.Information("[Lock] Windows Hello result: {Result}", result);
                return result == UserConsentVerificationResult.Verified;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Lock] Windows Hello verification failed");
                return false;
            }
        }
    }
}
