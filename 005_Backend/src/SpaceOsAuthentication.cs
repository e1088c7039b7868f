/*
 * Signs a user in through a browser-based authorization code flow with PKCE, keeps the resulting
 * tokens in DPAPI-encrypted per-user storage, and hands out access tokens, refreshing them when
 * they are close to expiry. StartLogin creates the verifier and challenge and opens the login
 * page. The app must then pass the redirect URL to ProcessLoginCallback on the same AuthClient
 * instance, because the token exchange needs the verifier held in that object. After that,
 * GetAccessToken, HasValidAccessToken and GetUserProfile work from the stored tokens, and Logout
 * deletes them along with two other files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using log4net;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Log4NetLevel = log4net.Core.Level;
using log4net.Appender;
using log4net.Layout;
using log4net.Util;

namespace Backend
{
    /**
 * SpaceOsAuthentication implements the OAuth 2.0 Authorization Code flow
 * with Proof Key for Code Exchange (PKCE) to authenticate users.
 */
public class SpaceOsAuthentication
{
    /// <summary>
    /// Created in the static constructor before InitLogger runs, so every member, including
    /// InitLogger itself, can log.
    /// </summary>
    private static readonly ILog _log;
    /// <summary>
    /// Set once InitLogger has added appenders or found appenders already present, so repeat calls
    /// add no duplicate appenders.
    /// </summary>
    private static bool _logInitialized;

    /// <summary>
    /// Runs once, before the type is first used. Calling InitLogger here means the appenders exist
    /// before the Debug message that follows.
    /// </summary>
    static SpaceOsAuthentication()
    {
        _log = LogManager.GetLogger("SpaceOsAuthentication");
        _logInitialized = false;
        InitLogger();
        _log.Debug("Initializing SpaceOsAuthentication");
    }


    

    /// <summary>
    /// Settings passed to AuthClient. BackendConfig must supply ClientId and AuthServerDomain, and
    /// CustomProtocolScheme is sent to the login page as its source parameter.
    /// </summary>
    public class AuthClientConfig
    {
        public string? CustomProtocolScheme;
        public BackendClient.BackendConfig BackendConfig = null!;
    }
    
    /// <summary>
    /// Values read from ID token claims. Each one is null when its claim is absent.
    /// </summary>
    public class AuthUserProfile
    {
        public string? GivenName;
        public string? FamilyName;
        public string? Name;
        public string? Email;
        public string? MelvodexId;
    }

    /// <summary>
    /// A login must run from StartLogin to ProcessLoginCallback on one instance, because the PKCE
    /// verifier lives only in this object's memory. A new instance loses the verifier, and a second
    /// StartLogin replaces it.
    /// </summary>
    public class AuthClient
    {
        private AuthClientConfig authClientConfig;
        /// <summary>
        /// Set by StartLogin and null until then.
        /// </summary>
        private string codeVerifier = null!;
        private string codeChallenge = null!;
        /// <summary>
        /// The tokens are kept as one encrypted JSON file in this folder under
        /// LocalApplicationData.
        /// </summary>
        private const string securedStoreDir = "Melvodex";
        private const string securedStoreFileName = "to-data.bin";

        /**
         * Constructor
         */
        public AuthClient(AuthClientConfig cfg)
        {
            _log.Debug("Initializing AuthClient");
            InitLogger();
            // Checked up front, so URL and request building later never runs without a client id
            // or domain.
            if (cfg.BackendConfig.ClientId == null || cfg.BackendConfig.AuthServerDomain == null)
            {
                _log.Error("Invalid AuthClientConfig.BackendConfig ClientId and Auth0Domain are required");
                throw new Exception("Invalid AuthClientConfig.BackendConfig ClientId and AuthServerDomain are required");
            }
            this.authClientConfig = cfg;
            _log.Info("AuthClient initialized successfully");
        }

        /**
         * Start login stage, should be called when the user clicks on the login button
         * The function will launch the login page in the browser, passing the code challenge
         */
        public void StartLogin()
        {
            _log.Info("Starting Login process");
            // Each call makes a fresh verifier, so an earlier unfinished login can no longer
            // complete on this instance.
            this.codeVerifier = generateCodeVerifier();
            // Only the challenge, the base64url SHA-256 of the verifier, leaves the process at
            // this point. The verifier itself is sent later, together with the code.
            this.codeChallenge = generateSha256Challenge(this.codeVerifier);

            // The challenge contains only base64url characters, so it needs no escaping. The
            // scheme is appended exactly as given.
            var url = this.authClientConfig.BackendConfig.LoginPageUrl + "?challenge=" + this.codeChallenge +  "&source=" + this.authClientConfig.CustomProtocolScheme;
            _log.Debug($"Generated login URL with challenge: {MaskSensitiveInfo(this.codeChallenge)}");
            
            // UseShellExecute lets the OS open the URL with the default browser instead of
            // treating it as the path of an executable.
            var startInfo = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(startInfo);
            _log.Info("Login page opened in browser");
        }

        /**
         * Process login callback, should be called when login page return user to application  
         * The function will process the login callback, extract the authorization code from the URL and exchange it for access token
         */
        public async Task<AuthUserProfile> ProcessLoginCallback(string url) 
        {
            _log.Debug("Processing login callback");
            // extract authorization code
            var uri = new Uri(url);
            // ParseQueryString joins repeated keys with commas, so ?code=a&code=b yields "a,b",
            // which the next check rejects.
            var authCode = HttpUtility.ParseQueryString(uri.Query).Get("code");
            if (authCode == null)
            {
                _log.Error("No authorization code received in callback");
                throw new Exception("No authorization code received");
            }
            else if(authCode.Contains(","))
            {
                _log.Error("Multiple authorization codes received in callback");
                throw new Exception("Multiple authorization codes received");
            }
            
            _log.Debug("Authorization code received, exchanging for tokens");
            // exchange authorization code for tokens
            var tokens = await exchangeAuthCodeForTokens(authCode);
            _log.Debug("Successfully exchanged authorization code for tokens");
            
            // Reads the exp claim in Unix seconds from the access token. This value later decides
            // when GetAccessToken refreshes.
            var accessTokenExpirationTime = getExpirationTime(tokens.access_token);
            _log.Debug($"Access token expiration time: {accessTokenExpirationTime}");
            
            // save tokens to secure storage
            saveTokensToSecureStorage(new TokensStore() {
                AccessToken = tokens.access_token,
                RefreshToken = tokens.refresh_token,
                IdToken = tokens.id_token,
                AccessTokenExpirationTime = accessTokenExpirationTime}
            );
            _log.Info("Tokens saved to secure storage");

            // The profile comes from the ID token just received. The stored copy is used only
            // later, by GetUserProfile.
            var userProfile = getUserProfileFromToken(tokens.id_token);
            _log.Info("User profile retrieved");

            return userProfile;
        }


        /**
         * Exchange authorization code for tokens
         */
        private async Task<TokenResponse> exchangeAuthCodeForTokens(string authCode)
        {
            // Each value is form-encoded, so "&", "=" or "+" in it stay part of the value.
            var url = $"https://{this.authClientConfig.BackendConfig.AuthServerDomain}/oauth2/token";
            var requestBody = "grant_type=authorization_code" +
                "&code=" + HttpUtility.UrlEncode(authCode) +
                "&client_id=" + HttpUtility.UrlEncode(this.authClientConfig.BackendConfig.ClientId) +
                "&code_verifier=" + HttpUtility.UrlEncode(this.codeVerifier) +
                "&redirect_uri=" + HttpUtility.UrlEncode(this.authClientConfig.BackendConfig.LoginPageUrl);

            var result = await postAuthServerRequest(url, requestBody);
            var tokens = JsonSerializer.Deserialize<TokenResponse>(result);
            // Rejects a body that deserializes to null or any token set to JSON null, before
            // anything is saved.
            if (tokens == null || tokens.access_token == null || tokens.refresh_token == null || tokens.id_token == null)
            {
                throw new Exception("Invalid exchange response");
            }

            return tokens;
        }

        /**
         * Refresh access token using refresh token
         */
        private async Task<TokensStore> refreshAccessToken(TokensStore oldTokens)
        {
            var url = $"https://{this.authClientConfig.BackendConfig.AuthServerDomain}/oauth2/token";
            // Unlike the code exchange, this request sends only the stored refresh token and the
            // client id, with no verifier or redirect URI.
            var requestBody = "grant_type=refresh_token" +
                "&refresh_token=" + HttpUtility.UrlEncode(oldTokens.RefreshToken) +
                "&client_id=" + HttpUtility.UrlEncode(this.authClientConfig.BackendConfig.ClientId);

            var result = await postAuthServerRequest(url, requestBody);
            var refreshResponse = JsonSerializer.Deserialize<TokenResponse>(result);
            // The reply may leave out a refresh token, so only the access and ID tokens are
            // required here.
            if (refreshResponse == null || refreshResponse.access_token == null || refreshResponse.id_token == null)
            {
                throw new Exception("Invalid refresh token response");
            }

            // keep the old refresh token when the server doesn't return a new one
            if (string.IsNullOrEmpty(refreshResponse.refresh_token))
            {
                refreshResponse.refresh_token = oldTokens.RefreshToken;
            }

            var refreshedTokens = new TokensStore
            {
                AccessToken = refreshResponse.access_token,
                RefreshToken = refreshResponse.refresh_token ?? oldTokens.RefreshToken,
                IdToken = refreshResponse.id_token,
                AccessTokenExpirationTime = getExpirationTime(refreshResponse.access_token)
            };
            // Saved at once, so the next call sees the new expiry and does not refresh again.
            saveTokensToSecureStorage(refreshedTokens);
            return refreshedTokens;
        }

        /**
         * Post a form-urlencoded request to the auth server and return the response body.
         */
        private async Task<string> postAuthServerRequest(string uri, string requestBody)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/x-www-form-urlencoded");
                
                // Creates a new HttpClient for every call. In tests the injected handler is
                // reused, and it is not disposed along with the client.
                using var httpClient = TestHooks.HttpHandlerOverride != null
                    ? new HttpClient(TestHooks.HttpHandlerOverride, disposeHandler: false)
                    : new HttpClient();
                // Five seconds bounds each exchange or refresh. A timeout surfaces as an exception
                // and is wrapped below.
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                var result = await httpClient.SendAsync(request);

                var resultString = await result.Content.ReadAsStringAsync();
                // Any non-2xx status throws with the status code, and the body read above is then
                // discarded.
                if (result.IsSuccessStatusCode)
                {
                    return resultString;
                }

                throw new Exception($"POST failed: {result.StatusCode}");
            }
            catch (Exception ex)
            {
                // Every failure, including the status exception above, is rethrown as a new
                // exception that carries only the message.
                throw new Exception($"POST request failed: {ex.Message}");
            }
        }

        /**
         * Save tokens to secure storage
         */
        private void saveTokensToSecureStorage(TokensStore tokensStore)
        {
            // Serialized with TokensStore's PascalCase property names, which are what
            // readTokensFromSecureStorage deserializes.
            var tokensStoreString = JsonSerializer.Serialize(tokensStore);
            var result = SecuredDataStorage.SavePrivateData(securedStoreDir, securedStoreFileName, tokensStoreString);
            if (result != null)
            {
                // Turns the storage layer's error string into an exception, so a failed save
                // aborts ProcessLoginCallback or refreshAccessToken.
                throw new Exception("Failed to save tokens to the secure storage");
            }
        }
        /**
         * Read tokens from secure storage
         */
        private TokensStore readTokensFromSecureStorage()
        {
            // A null result covers both a missing file and a failed decryption.
            var tokensStoreString = SecuredDataStorage.ReadPrivateData(securedStoreDir, securedStoreFileName);
            if (tokensStoreString == null)
            {
                throw new Exception("No tokens found in the secure storage");
            }

            var tokensStore = JsonSerializer.Deserialize<TokensStore>(tokensStoreString);
            if (tokensStore == null)
            {
                throw new Exception("Invalid secure storage");
            }
            if (tokensStore.AccessToken == null || tokensStore.IdToken == null)
            {
                throw new Exception("No access token or ID token found in the secure storage");
            }

            // Both tokens must list this client id among their aud claims. Tokens issued for a
            // different client id, such as another environment's configuration, are refused here,
            // and the public callers then return null.
            var accessTokenClaims = getTokenClaims(tokensStore.AccessToken);
            var accessTokenAudience = accessTokenClaims.FirstOrDefault(c => c.Type == "aud" && c.Value == this.authClientConfig.BackendConfig.ClientId)?.Value;
            if(accessTokenAudience == null)
            {
                throw new Exception("Access token audience mismatch (wrong env?)");
            }
            var idTokenClaims = getTokenClaims(tokensStore.IdToken);
            var idTokenAudience = idTokenClaims.FirstOrDefault(c => c.Type == "aud" && c.Value == this.authClientConfig.BackendConfig.ClientId)?.Value;
            if(idTokenAudience == null)
            {
                throw new Exception("ID token audience mismatch (wrong env?)");
            }

            return tokensStore;
        }

        /**
         * Retrieve claims from access token
         */
        private IEnumerable<Claim> getTokenClaims(string accessToken)
        {
            // ReadJsonWebToken only decodes the header and payload. It checks neither the
            // signature nor the lifetime, and it throws on a malformed token.
            var handler = new JsonWebTokenHandler();
            var token = handler.ReadJsonWebToken(accessToken);
            return token.Claims;
        }

        /**
         * Get the expiration time of the access token
         */
        private long getExpirationTime(string accessToken)
        {
            var claims = getTokenClaims(accessToken);
            var expirationClaim = claims.FirstOrDefault(c => c.Type == "exp");
            if (expirationClaim == null)
            {
                throw new Exception("Expiration time not found in the token");
            }
            // exp holds Unix time in seconds. long.Parse throws if the claim is not an integer
            // string.
            return long.Parse(expirationClaim.Value);
        }

        /**
         * Get user profile from token claims
         */
        private AuthUserProfile getUserProfileFromToken(string idToken)
        {
            var claims = getTokenClaims(idToken);

            var userProfile = new AuthUserProfile
            {
                GivenName = claims.FirstOrDefault(c => c.Type == "given_name")?.Value,
                FamilyName = claims.FirstOrDefault(c => c.Type == "family_name")?.Value,
                Name = claims.FirstOrDefault(c => c.Type == "name")?.Value,
                Email = claims.FirstOrDefault(c => c.Type == "email")?.Value,
                MelvodexId = claims.FirstOrDefault(c => c.Type == "https://www.melvodex.com/claims/id")?.Value
            };
            // Falls back to the given name plus the family name. With both absent, this yields a
            // single space.
            if (string.IsNullOrEmpty(userProfile.Name))
            {
                userProfile.Name = userProfile.GivenName + " " + userProfile.FamilyName;
            }
            return userProfile;
        }

        /**
         * Generate SHA-256 challenge from a given code.
         */
        private static string generateSha256Challenge(string code)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(code));
            // Converts standard base64 to base64url without padding. A 32-byte hash gives 44
            // base64 characters ending in one '=', which leaves 43 after trimming.
            return Convert.ToBase64String(bytes)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");
        }
        private static string generateCodeVerifier()
        {
            // Produces 64 characters drawn from the 66 unreserved characters that a PKCE verifier
            // may contain.
            return generateRandomString(64, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~");
        }

        private static string generateRandomString(int length, string charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789")
        {
            using var rng = RandomNumberGenerator.Create();
            var chars = new char[length];
            var buffer = new byte[4];
            for (int i = 0; i < length; i++)
            {
                rng.GetBytes(buffer);
                // Each character comes from a fresh 32-bit random value taken modulo the charset
                // length. For example, a value of 70 with 66 characters picks index 4.
                chars[i] = charset[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)charset.Length)];
            }
            return new string(chars);
        }

        //
        // interface methods
        //
        /**
         * Get access token, try to refresh if it is about to expire or is expired
         */
        public async Task<string?> GetAccessToken(long minValidityPeriodSec = 600)
        {
            try
            {
                var storedTokens = readTokensFromSecureStorage();
                if (storedTokens == null)
                {
                    return null;
                }

                // try to refresh access token if it is about to expire or is expired
                if (DateTimeOffset.Now.ToUnixTimeSeconds() + minValidityPeriodSec > storedTokens.AccessTokenExpirationTime)
                {
                    storedTokens = await refreshAccessToken(storedTokens);
                }

                return storedTokens.AccessToken;
            }
            catch (Exception)
            {
                // Missing or undecryptable storage, an audience mismatch, a failed refresh or a
                // failed save all end here as null.
                return null;
            }
        }

        /**
         * Check whether a usable access token is available, trying up to three times.
         */
        public async Task<bool> HasValidAccessToken(long minValidityPeriodSec = 60)
        {
            // Makes three GetAccessToken calls at most: this one plus up to two in the loop,
            // because ++retry stops the loop when it reaches 3. Each call uses the 60-second
            // default window rather than GetAccessToken's 600.
            var token = await GetAccessToken(minValidityPeriodSec);
            int retry = 0;
            while (string.IsNullOrEmpty(token) && ++retry < 3)
            {
                token = await GetAccessToken(minValidityPeriodSec);
            }
            return !string.IsNullOrEmpty(token);
        }

        /**
         * Get user profile
         */
        public AuthUserProfile? GetUserProfile()
        {
            try
            {
                // Works from the stored ID token alone, with no refresh, no network call and no
                // expiry check.
                var storedTokens = readTokensFromSecureStorage();
                if (storedTokens == null || storedTokens.IdToken == null)
                {
                    return null;
                }

                return getUserProfileFromToken(storedTokens.IdToken);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /**
         * Logout, clear the stored license, auth mode and tokens
         */
        public async Task<string> Logout()
        {
            // Deleting the license and auth-mode files is best effort and failures are only
            // logged. The returned string is the result of deleting the token file: empty on
            // success or when that file was absent.
            return await Task.Run(() =>
            {
                // remove the stored license
                try
                {
                    var licensePath = Path.Combine(BackendClient.GetMelvodexStorageDir(), "li-data.txt");
                    File.Delete(licensePath);
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to delete license file during logout: {ex.Message}");
                }

                // remove the recorded auth mode
                try
                {
                    var authModePath = Path.Combine(BackendClient.GetMelvodexStorageDir(), "auth-mode.txt");
                    File.Delete(authModePath);
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to delete auth mode file during logout: {ex.Message}");
                }

                return SecuredDataStorage.DeletePrivateDataFile(securedStoreDir, securedStoreFileName);
            });
        }

        /// <summary>
        /// Maps the token endpoint's snake_case JSON. This class reads only the three token fields.
        /// </summary>
        private class TokenResponse
        {
            [JsonPropertyName("access_token")] public string access_token { get; set; } = "";
            [JsonPropertyName("refresh_token")] public string refresh_token { get; set; } = "";
            [JsonPropertyName("id_token")] public string id_token { get; set; } = "";
            [JsonPropertyName("scope")] public string scope { get; set; } = "";
            [JsonPropertyName("expires_in")] public int expires_in { get; set; } = -1;
            [JsonPropertyName("token_type")] public string token_type { get; set; } = "";
        }

        /// <summary>
        /// Shape of the encrypted JSON in the token file. AccessTokenExpirationTime holds the
        /// access token's exp in Unix seconds.
        /// </summary>
        private class TokensStore
        {
            public string? AccessToken { get; set; }
            public string? RefreshToken { get; set; }
            public string? IdToken { get; set; }
            public long AccessTokenExpirationTime { get; set; }
        }
    }
    private static string MaskSensitiveInfo(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }
        
        // Mask IP addresses (e.g., 192.168.1.1 -> xxx.xxx.xxx.xxx)
        var ipRegex = @"\b(?:\d{1,3}\.){3}\d{1,3}\b";
        var masked = Regex.Replace(input, ipRegex, "xxx.xxx.xxx.xxx");

        // Mask port numbers (e.g., :443 -> :xxxx)
        var portRegex = @":(\d+)";
        masked = Regex.Replace(masked, portRegex, ":xxxx");

        return masked;
    }
    /// <summary>
    /// After the first successful call, later calls only log and return. If log4net's root logger
    /// already has appenders, it leaves them in place. Otherwise it adds a rolling file appender
    /// and a console appender and enables all levels.
    /// </summary>
    public static void InitLogger()
    {
        if (_logInitialized)
        {
            _log.Debug("Logger already initialized, skipping initialization");
            return;
        }

        try
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            
            // Check if logger is already configured by another source
            if (hierarchy.Root.Appenders.Count > 0)
            {
                _logInitialized = true;
                _log.Debug("Logger already configured by another source, skipping programmatic configuration");
                return;
            }

            // Configure file appender
            var logFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..", "LocalLow", "Melvodex", "Jalrira");
            Directory.CreateDirectory(logFolderPath);
            var logPath = Path.Combine(logFolderPath, "backend.log");

            // AppendToFile = false starts a fresh log each time these appenders are set up.
            // Size-based rolling keeps up to five 10 MB backups.
            var fileAppender = new RollingFileAppender
            {
                Name = "RollingFileAppender",
                File = logPath,
                AppendToFile = false,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "10MB",
                StaticLogFileName = true,
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };
            fileAppender.ActivateOptions();

            // Configure console appender
            var consoleAppender = new ConsoleAppender
            {
                Name = "ConsoleAppender",
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };
            consoleAppender.ActivateOptions();

            // Add appenders to root logger
            hierarchy.Root.AddAppender(fileAppender);
            hierarchy.Root.AddAppender(consoleAppender);
            
            hierarchy.Root.Level = Log4NetLevel.All;
            // Marks the repository as configured, so log4net treats this programmatic setup as
            // complete.
            hierarchy.Configured = true;

            _logInitialized = true;
            _log.Info("Logger initialization completed successfully");
        }
        catch (Exception ex)
        {
            // Writes to the console because the appenders may not exist when setup fails.
            Console.WriteLine($"Failed to initialize logger: {ex.Message}");
            _log.Error($"Logger initialization failed: {ex.Message}", ex);
        }
    }
}
}
