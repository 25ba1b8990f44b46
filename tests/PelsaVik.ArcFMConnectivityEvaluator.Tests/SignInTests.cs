/*
 * Tests sign-in against a local token server: client-credentials tokens and their reuse or
 * renewal, API-key sign-in to a tenant with its roles and token refresh, the login log on failure,
 * and sign-in settings kept on disk. Settings storage pairs an encrypted cache file with a plain
 * one in a given folder, so a test that reuses the folder reads back what an earlier storage
 * wrote.
 */
using Akavache;
using Akavache.Sqlite3;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Services.Common.SDK.Exceptions;
using Xunit;

namespace PelsaVik.ArcFMConnectivityEvaluator.Tests;

/// <summary>Encrypts by XOR, in place of the user's Windows data protection.</summary>
public sealed class XorEncryption : IEncryptionProvider
{
    public IObservable<byte[]> EncryptBlock(byte[] block) => System.Reactive.Linq.Observable.Return(block.Select(b => (byte)(b ^ 0x5A)).ToArray());
    /// <summary>
    /// Applying the same XOR twice gives back the input, so decryption is the same operation as
    /// encryption.
    /// </summary>
    public IObservable<byte[]> DecryptBlock(byte[] block) => EncryptBlock(block);
}

public class SignInTests
{
    /// <summary>
    /// Secrets go to secret.db through the XOR provider and other settings to user.db, both in the
    /// given folder; calling this again with the same folder reopens the same two files.
    /// </summary>
    internal static AuthenticationSettingsStorage Storage(string folder) =>
        new(new SQLiteEncryptedBlobCache(Path.Combine(folder, "secret.db"), new XorEncryption()), new SqlRawPersistentBlobCache(Path.Combine(folder, "user.db")));

    [Fact]
    public async Task Client_credentials_get_a_token_and_reuse_it_while_it_is_valid()
    {
        using var server = new LocalServer();
        var authenticator = new ClientCredentialsAuthenticator("client-id", "client-secret", "https://access.example/api", server.BaseUrl);

        var header = await authenticator.AuthenticateAsync();

        Assert.StartsWith("Bearer ey", header);
        // The second call returns the same header while the server still counts one request, so a
        // valid token is kept and reused by the authenticator.
        Assert.Equal(header, await authenticator.AuthenticateAsync());
        Assert.Equal(1, server.TokenRequests);
        Assert.Contains("\"grant_type\":\"client_credentials\"", server.LastTokenRequest);
        Assert.Contains("\"audience\":\"https://access.example/api\"", server.LastTokenRequest);
    }

    [Fact]
    public async Task An_expired_token_is_renewed_on_each_use()
    {
        // A negative lifetime makes every issued token already expired.
        using var server = new LocalServer { TokenLifetime = TimeSpan.FromMinutes(-1) };
        var authenticator = new ClientCredentialsAuthenticator("client-id", "client-secret", "https://access.example/api", server.BaseUrl);

        // One asynchronous call leads to two token requests here and the synchronous call to one
        // more, so the expired token is not reused.
        await authenticator.AuthenticateAsync();
        Assert.Equal(2, server.TokenRequests);
        authenticator.Authenticate();
        Assert.Equal(3, server.TokenRequests);
    }

    [Fact]
    public async Task An_api_key_signs_in_as_the_tenant_with_the_token_roles_and_refreshes_its_token()
    {
        using var server = new LocalServer { Roles = ["Admin", "Editor.Admin"], TokenLifetime = TimeSpan.FromMinutes(-1) };
        Local.Tenant("apikey-tenant", server.BaseUrl);
        var storage = Storage(Directory.CreateTempSubdirectory().FullName);
        var provider = new ApiKeyUserInfoProvider("client-id", "client-secret", "apikey-tenant", storage);

        await provider.LoginAsync();

        Assert.Equal("apikey-tenant", provider.User.TenantId);
        // An API-key sign-in reports the client id with an "@clients" suffix as the user id.
        Assert.Equal("client@clients", provider.User.UserId);
        Assert.Equal(new[] { "Admin", "Editor.Admin" }, provider.User.Roles);
        // The token cache is keyed by audience URL.
        Assert.StartsWith("ey", provider.User.TokenCache["https://access.example/api"].AccessToken);
        Assert.Equal("apikey-tenant", (await storage.GetTenantInfoAsync()).TenantId);

        // Raising the lifetime first lets the refreshed token carry an expiration in the future,
        // which is checked at the end.
        server.TokenLifetime = TimeSpan.FromHours(1);
        var refreshed = false;
        // The flag is set only if the event names this provider.
        provider.TokenRefreshed += (_, e) => refreshed = e.UserInfoProvider == provider;
        await provider.RequestTokenRefreshAsync();

        Assert.True(refreshed);
        Assert.True(provider.User.TokenCache["https://access.example/api"].AccessTokenExpiration > DateTime.UtcNow);
    }

    [Fact]
    public async Task A_failed_api_key_sign_in_is_written_to_the_login_log()
    {
        var logs = Directory.CreateTempSubdirectory().FullName;
        var provider = new ApiKeyUserInfoProvider("client-id", "client-secret", "no-such-tenant",
            Storage(Directory.CreateTempSubdirectory().FullName), logsOutputFolder: logs);

        // An unknown tenant makes the sign-in throw, leaves User null and writes one LoginLog file
        // into the given folder with the error and the tenant id.
        await Assert.ThrowsAsync<DetailedHttpRequestException>(provider.LoginAsync);

        Assert.Null(provider.User);
        var log = Assert.Single(Directory.GetFiles(logs, "LoginLog*.log"));
        Assert.Contains("Error logging in", File.ReadAllText(log));
        Assert.Contains("no-such-tenant", File.ReadAllText(log));
    }

    [Fact]
    public async Task Sign_in_settings_are_kept_across_instances()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var storage = Storage(folder);
        Assert.Equal("https://tenancy.platform.example", await storage.GetTenancyServiceUri());
        Assert.Equal("", await storage.GetOrganizationNameAsync());

        await storage.SetTenancyServiceUri("https://tenancy-dev.platform.example");
        await storage.SetOrganizationNameAsync("acme");
        await storage.SetTenantInfo(Local.Tenant("kept-tenant"));
        BlobCache.Secure.Dispose();

        var reopened = Storage(folder);
        Assert.Equal("https://tenancy-dev.platform.example", await reopened.GetTenancyServiceUri());
        Assert.Equal("acme", await reopened.GetOrganizationNameAsync());
        // Reading the second region's IP shows the whole tenant record, regions included, survives
        // reopening.
        Assert.Equal("10.0.0.2", (await reopened.GetTenantInfoAsync()).Regions[1].IPAddress);
        // The organization name must not appear as plain text in the encrypted file.
        Assert.DoesNotContain("acme", File.ReadAllText(Path.Combine(folder, "secret.db")));
    }
}
