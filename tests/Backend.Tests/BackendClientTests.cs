/*
 * Tests the backend and sign-in clients inside a TestEnv scope. As these tests use it, TestEnv
 * keeps stored files under its own folder, records each sent request and body, and answers with a
 * reply the test sets. Configuration checks work on values alone. The other tests first store
 * tokens, a licence or an auth mode file, then check what requests carry or what calls return.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Backend;
using Xunit;
using static Backend.SpaceOsAuthentication;

public class BackendClientTests
{
    [Fact]
    public void ConfigPassesOnlyWithAllowListedDomainsAndEveryValueSet()
    {
        Assert.True(TestEnv.Config().ValidateValues());
        Assert.False(TestEnv.Config(apiDomain: "api.elsewhere.example").ValidateValues());
        // A host that only ends in the same letters as an allowed domain, with no dot boundary
        // before them, is refused.
        Assert.False(TestEnv.Config(apiDomain: "api.notproduct-cloud.example").ValidateValues());
        Assert.False(TestEnv.Config(loginPageUrl: "https://login.elsewhere.example/v1/login").ValidateValues());
        Assert.False(TestEnv.Config(loginPageUrl: "not a url").ValidateValues());
        Assert.False(TestEnv.Config(clientId: "").ValidateValues());
    }

    [Fact]
    public void RegistryPatchKeepsMissingValuesAndTakesEmptyOnes()
    {
        var cfg = new BackendClient.BackendConfig(TestEnv.Config());
        // Null arguments keep the copied value and the empty string is taken as a value, so
        // ClientId becomes empty, EnvName stays test and the fifth argument replaces the API
        // domain.
        cfg.Patch(null, "", null, null, "api.demo-tenant.example");
        Assert.Equal(("test", "", "api.demo-tenant.example"), (cfg.EnvName, cfg.ClientId, cfg.BackendApiDomain));
    }

    [Fact]
    public void AuthModeIsBearerUnlessLicenseIsStoredExactly()
    {
        using var env = new TestEnv();
        Assert.Equal(BackendClient.AuthModeBearer, BackendClient.GetAuthMode());
        // Only the exact constant is stored: a differently cased value writes no file. Any other
        // file content reads back as bearer.
        BackendClient.SetAuthMode("License");
        Assert.False(File.Exists(env.PathOf(BackendClient.AuthModeFileName)));
        BackendClient.SetAuthMode(BackendClient.AuthModeLicense);
        Assert.Equal(BackendClient.AuthModeLicense, BackendClient.GetAuthMode());
        File.WriteAllText(env.PathOf(BackendClient.AuthModeFileName), "license mode");
        Assert.Equal(BackendClient.AuthModeBearer, BackendClient.GetAuthMode());
    }

    [Fact]
    public async Task AuthenticatedRequestsCarryTheCredentialOfTheAuthMode()
    {
        using var env = new TestEnv();
        // With no stored tokens the call is refused before anything is sent.
        var (_, err) = await BackendClient.SendAuthenticatedApiRequest("api/v3/x", new HttpRequestMessage());
        Assert.Equal(BackendClient.NotLoggedInError, err);

        env.StoreTokens();
        await BackendClient.SendAuthenticatedApiRequest("api/v3/x", new HttpRequestMessage());
        // Requests[0] is the first request actually sent, since the refused call sent none. It
        // carries the access token that a fresh AuthClient reads from the same store, and its path
        // is joined to the configured API domain.
        Assert.Equal("Bearer", env.Requests[0].Headers.Authorization.Scheme);
        Assert.Equal(await new AuthClient(new AuthClientConfig { BackendConfig = TestEnv.Config() }).GetAccessToken(),
            env.Requests[0].Headers.Authorization.Parameter);
        Assert.Equal("https://" + TestEnv.ApiDomain + "/api/v3/x", env.Requests[0].RequestUri.ToString());

        BackendClient.SetAuthMode(BackendClient.AuthModeLicense);
        (_, err) = await BackendClient.SendAuthenticatedApiRequest("api/v3/x", new HttpRequestMessage());
        Assert.Equal(BackendClient.NotLoggedInError, err);
        File.WriteAllText(env.PathOf(BackendClient.LicenseFileName), "stored-licence");
        await BackendClient.SendAuthenticatedApiRequest("api/v3/x", new HttpRequestMessage());
        // The licence file's text goes out unchanged under the License scheme, as the second
        // request sent.
        Assert.Equal(("License", "stored-licence"), (env.Requests[1].Headers.Authorization.Scheme, env.Requests[1].Headers.Authorization.Parameter));
    }
}

public class AuthClientTests
{
    private static AuthClient Client(string clientId = TestEnv.ClientId) =>
        new AuthClient(new AuthClientConfig { CustomProtocolScheme = "jalrira", BackendConfig = TestEnv.Config(clientId) });

    [Fact]
    public async Task StoredTokensServeOnlyTheClientIdTheyWereIssuedFor()
    {
        using var env = new TestEnv();
        Assert.Null(await Client().GetAccessToken());
        env.StoreTokens();
        Assert.NotNull(await Client().GetAccessToken());
        var profile = Client().GetUserProfile();
        Assert.Equal(("Ada Lovelace", "ada@example.com", "user-1"), (profile.Name, profile.Email, profile.MelvodexId));
        // Tokens stored for TestEnv.ClientId give neither a token nor a profile to a client
        // configured with another id.
        Assert.Null(await Client("other-client").GetAccessToken());
        Assert.Null(Client("other-client").GetUserProfile());
    }

    [Fact]
    public async Task LoginCallbackExchangesItsCodeForStoredTokens()
    {
        using var env = new TestEnv();
        var (access, id, _) = TestEnv.Tokens();
        env.Answer = _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { access_token = access, refresh_token = "refresh-1", id_token = id })),
        };
        // The callback's code is decoded to a+b/c= and encoded again in the token form, where its
        // escapes appear in lower case between other fields.
        var profile = await Client().ProcessLoginCallback("jalrira://login?code=a%2Bb%2Fc%3D");
        Assert.Equal("Ada Lovelace", profile.Name);
        Assert.Equal("https://auth.cloud.product-cloud.example/oauth2/token", env.Requests[0].RequestUri.ToString());
        Assert.Contains("&code=a%2bb%2fc%3d&", env.Bodies[0]);
        Assert.Equal(access, await Client().GetAccessToken());
    }

    [Fact]
    public async Task ExpiringTokenIsRefreshedAndAFailedRefreshMeansLoggedOut()
    {
        // The sign-in server refuses the refresh.
        using var env = new TestEnv();
        env.Answer = _ => new HttpResponseMessage(HttpStatusCode.BadRequest);
        env.StoreTokens(expiresIn: 300);
        // The tokens last 300 seconds. A 60-second minimum is met from storage, while a 600-second
        // minimum forces a refresh, and its refusal leaves no usable token.
        Assert.NotNull(await Client().GetAccessToken(minValidityPeriodSec: 60));
        Assert.Null(await Client().GetAccessToken(minValidityPeriodSec: 600));
        Assert.False(await Client().HasValidAccessToken(minValidityPeriodSec: 600));
    }

    [Fact]
    public async Task LogoutRemovesTokensLicenceAndAuthMode()
    {
        using var env = new TestEnv();
        env.StoreTokens();
        BackendClient.SetAuthMode(BackendClient.AuthModeLicense);
        File.WriteAllText(env.PathOf(BackendClient.LicenseFileName), "stored-licence");
        // Logout returns the empty string and deletes every file in the store, licence and auth
        // mode included.
        Assert.Equal("", await Client().Logout());
        Assert.Empty(Directory.GetFiles(env.Dir));
        Assert.Null(await Client().GetAccessToken());
    }
}
