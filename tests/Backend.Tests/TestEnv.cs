/*
 * Sets up an isolated Backend for each test and builds the tokens and licences it checks. TestEnv
 * resets TestHooks and points storage, config and HTTP at a fresh temp directory and an in-process
 * handler. That handler records each request and body and replies through the replaceable Answer
 * delegate. Dispose resets the hooks again and deletes the directory. TestLicenceKey makes one RSA
 * pair per process, hands its public half to TestHooks in Install, and signs three-part base64url
 * licence tokens; Install must run before those licences can verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using Microsoft.IdentityModel.JsonWebTokens;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

/// <summary>
/// Each test's Backend state: the TestHooks reset, storage in a temp dir, a fixed config and a
/// handler that answers the backend's HTTP requests.
/// </summary>
public sealed class TestEnv : IDisposable
{
    public const string ClientId = "test-client";
    public const string ApiDomain = "api.cloud.product-cloud.example";
    /// <summary>
    /// A GUID in the name keeps concurrent or leftover test directories apart.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
    public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
    public readonly List<string> Bodies = new List<string>();
    /// <summary>
    /// Tests replace Answer to script replies; by default every request gets an empty 200 OK.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Answer = _ => new HttpResponseMessage(System.Net.HttpStatusCode.OK);

    public TestEnv(string authServerDomain = "auth.cloud.product-cloud.example", string clientId = ClientId)
    {
        // Resetting first clears hooks an earlier test may have left set, before the overrides
        // below are applied.
        TestHooks.Reset();
        Directory.CreateDirectory(Dir);
        TestHooks.StorageDirOverride = Dir;
        TestHooks.ConfigOverride = Config(clientId, authServerDomain);
        // The handler writes into this object's Requests and Bodies lists, so tests inspect
        // traffic through the TestEnv.
        TestHooks.HttpHandlerOverride = new Handler(this);
    }

    public static BackendClient.BackendConfig Config(string clientId = ClientId, string authServerDomain = "auth.cloud.product-cloud.example",
        string loginPageUrl = "https://web.cloud.product-cloud.example/v1/login", string apiDomain = ApiDomain) =>
        new BackendClient.BackendConfig("test", clientId, authServerDomain, loginPageUrl, apiDomain);

    public string PathOf(string file) => Path.Combine(Dir, file);

    /// <summary>Stores tokens as a finished sign-in leaves them; the access token expires in expiresIn seconds.</summary>
    public void StoreTokens(long expiresIn = 3600, string aud = ClientId)
    {
        // exp is in Unix seconds and goes into both the tokens and the store; with now at 1000 and
        // expiresIn 3600 it is 4600.
        var (access, id, exp) = Tokens(expiresIn, aud);
        var store = JsonSerializer.Serialize(new { AccessToken = access, RefreshToken = "refresh-1", IdToken = id, AccessTokenExpirationTime = exp });
        // A non-null result from SavePrivateData counts as failure and stops the test during
        // setup.
        Assert(SecuredDataStorage.SavePrivateData("Melvodex", "to-data.bin", store) == null);
    }

    /// <summary>An access and an id token for Ada Lovelace, as the sign-in server issues them.</summary>
    public static (string access, string id, long exp) Tokens(long expiresIn = 3600, string aud = ClientId)
    {
        // A negative expiresIn yields tokens that are already expired.
        long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn;
        var access = Jwt(new { aud, exp, sub = "user-1" });
        var id = Jwt(new Dictionary<string, object>
        {
            ["aud"] = aud, ["exp"] = exp, ["given_name"] = "Ada", ["family_name"] = "Lovelace",
            ["email"] = "ada@example.com", ["https://www.melvodex.com/claims/id"] = "user-1",
        });
        return (access, id, exp);
    }

    /// <summary>
    /// The claims are serialized with System.Text.Json, so anonymous property names such as aud and
    /// exp appear as written.
    /// </summary>
    public static string Jwt(object claims) => new JsonWebTokenHandler().CreateToken(JsonSerializer.Serialize(claims));

    private static void Assert(bool ok) { if (!ok) throw new InvalidOperationException("test setup failed"); }

    public void Dispose()
    {
        TestHooks.Reset();
        // Only IOException is swallowed, so a directory still in use is left behind instead of
        // failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    private sealed class Handler : HttpMessageHandler
    {
        private readonly TestEnv env;
        public Handler(TestEnv env) { this.env = env; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            env.Requests.Add(request);
            // .Result blocks to read the body synchronously; a request without content adds null,
            // so Bodies stays index-aligned with Requests.
            env.Bodies.Add(request.Content?.ReadAsStringAsync().Result);
            return Task.FromResult(env.Answer(request));
        }
    }
}

/// <summary>
/// A licence key pair made for the tests only; its public half and key id are handed to Licensing
/// through TestHooks, so licences it signs verify while the production key stays in the code.
/// </summary>
public static class TestLicenceKey
{
    public const string KeyId = "test-key";
    /// <summary>
    /// 2048-bit generation is slow, so it runs once and every test shares the pair.
    /// </summary>
    private static readonly AsymmetricCipherKeyPair Pair = MakePair();

    private static AsymmetricCipherKeyPair MakePair()
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return gen.GenerateKeyPair();
    }

    public static void Install()
    {
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(Pair.Public);
        TestHooks.PublicKeyPemOverride = pem.ToString();
        TestHooks.SignatureKeyIdOverride = KeyId;
    }

    /// <summary>A signed licence for userId, valid now unless the offsets (seconds from now) say otherwise.</summary>
    public static string Sign(string userId, long tokenExpiresIn = 3600, long expiresIn = 86400, string issuer = TestEnv.ApiDomain)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64(JsonSerializer.Serialize(new { alg = "RS256", kid = KeyId, ver = "1" }));
        // issuedAt sits a minute in the past so the licence is valid at once. expiresAt and
        // licenseTokenExpiresAt are separate offsets: tokenExpiresIn -1 gives an expired token
        // inside a licence that is still valid.
        var body = B64(JsonSerializer.Serialize(new
        {
            licenseId = "lic-1", isValid = true, issuedAt = now - 60, expiresAt = now + expiresIn,
            licenseTokenExpiresAt = now + tokenExpiresIn, issuedTo = userId, organization = "Test org", issuer,
        }));
        var signer = SignerUtilities.GetSigner("SHA256withRSA");
        signer.Init(true, Pair.Private);
        // The signature covers the encoded text "head.body", not the raw JSON.
        var data = Encoding.UTF8.GetBytes(head + "." + body);
        signer.BlockUpdate(data, 0, data.Length);
        return head + "." + body + "." + B64(signer.GenerateSignature());
    }

    private static string B64(string s) => B64(Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Turns standard base64 into the URL-safe form used by JWT segments: padding dropped, +
    /// becomes - and / becomes _.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
