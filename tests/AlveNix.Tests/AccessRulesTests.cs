/*
 * Tests how the portal's access answer becomes permissions, how a saved access level weakens with
 * age or expiry, how fields are encrypted under the process-wide credential protector, and how API
 * endpoints are read from configuration. IdentitySession, AccessStateStore, FieldCipher and
 * ApiEndpoints are each driven directly, with no app running. The cipher test swaps the static
 * SecureCredentialHelper settings and puts them back in a finally block, so a failed assertion
 * still leaves the next test with the old protector.
 */
using System.Security.Cryptography;
using AlveNix.Core.AppData;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace AlveNix.Tests;

/// <summary>The access level the portal answers, how it is kept between starts, and the settings the apps start from.</summary>
public class AccessRulesTests
{
    [Fact]
    public void UnpaidAnswer_IsReadOnly_AndStopsSendingEventsAndAi()
    {
        var session = new IdentitySession();
        session.SetRegistrationStatus(new PortalRegistrationStatus
        {
            IsRegistered = true, IsActive = true, EffectiveAccessLevel = PortalAccessLevel.ReadOnly,
        });
        // A ReadOnly effective level still lets mail sync, while sending, calendar events and AI
        // are turned off.
        Assert.True(session.CanSyncMail);
        Assert.False(session.CanSendMail);
        Assert.False(session.CanCreateCalendarEvent);
        Assert.False(session.IsAiEnabled);

        // With no status at all the session falls to Blocked, which also stops sync.
        session.SetRegistrationStatus(null);
        Assert.Equal(PortalAccessLevel.Blocked, session.AccessLevel);
        Assert.False(session.CanSyncMail);
    }

    [Fact]
    public void AccessStateStore_StaleOrExpiredLevelsDegrade()
    {
        var store = new AccessStateStore();
        var user = Guid.NewGuid();

        store.Save(user, PortalAccessLevel.Full, null);
        Assert.Equal(PortalAccessLevel.Full, store.Load(user)!.Level);
        // A user with nothing saved loads as null, not as a default level.
        Assert.Null(store.Load(Guid.NewGuid()));

        // With zero days of tolerance and a 20 ms wait, the saved Full entry is already stale and
        // reads back one step lower, as ReadOnly.
        store.StaleToleranceDays = 0;
        Thread.Sleep(20);
        Assert.Equal(PortalAccessLevel.ReadOnly, store.Load(user)!.Level);

        store.StaleToleranceDays = 7;
        // An expiry one minute in the past gives Blocked even within the seven-day tolerance.
        store.Save(user, PortalAccessLevel.ReadOnly, DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.Equal(PortalAccessLevel.Blocked, store.Load(user)!.Level);
        store.Clear();
        Assert.Null(store.Load(user));
    }

    [Fact]
    public void FieldCipher_RoundTripsUnderTheDeviceKey_AndRefusesWithoutOne()
    {
        var saved = SecureCredentialHelper.Protector;
        try
        {
            SecureCredentialHelper.Protector = new AesGcmCredentialProtector(RandomNumberGenerator.GetBytes(32));
            var stored = FieldCipher.Encrypt("body text");
            Assert.StartsWith(FieldCipher.Prefix, stored);
            Assert.DoesNotContain("body text", stored);
            Assert.Equal("body text", FieldCipher.Decrypt(stored));
            // A value without FieldCipher.Prefix comes back unchanged, with encrypted false.
            Assert.Equal("plain old value", FieldCipher.Decrypt("plain old value", out var encrypted));
            Assert.False(encrypted);

            SecureCredentialHelper.Protector = new AesGcmCredentialProtector(RandomNumberGenerator.GetBytes(32));
            // A different random key cannot open the old text; Decrypt returns an empty string
            // instead of throwing.
            Assert.Equal(string.Empty, FieldCipher.Decrypt(stored));

            SecureCredentialHelper.Protector = null;
            // With no protector and RequireProtector set, Encrypt throws rather than store the
            // text.
            SecureCredentialHelper.RequireProtector = true;
            Assert.ThrowsAny<Exception>(() => FieldCipher.Encrypt("secret"));
        }
        finally
        {
            SecureCredentialHelper.Protector = saved;
            SecureCredentialHelper.RequireProtector = false;
        }
    }

    [Fact]
    public void ApiEndpoints_ReadTheirKeys_WithTheIdentityFallback()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiEndpoints:PortalApiUrl"] = " http://127.0.0.1:5080 ",
            ["Identity:Authority"] = "http://127.0.0.1:5090",
        }).Build();
        // PortalApiUrl is trimmed, IdentityAuthority falls back to Identity:Authority, and an
        // absent CalendarApiUrl reads as empty.
        ApiEndpoints.Configure(config);
        Assert.Equal("http://127.0.0.1:5080", ApiEndpoints.PortalApiUrl);
        Assert.Equal("http://127.0.0.1:5090", ApiEndpoints.IdentityAuthority);
        Assert.Equal(string.Empty, ApiEndpoints.CalendarApiUrl);
    }
}
