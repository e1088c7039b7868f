/*
 * Sends requests to the backend API and resolves the settings behind them: the endpoint
 * configuration, the HTTP client and its proxy, and the credential for the current auth mode.
 * GetBackendConfig builds defaults, patches them from per-user registry values, validates the
 * result and caches it for the process. BackendClientHttpClient builds one shared HttpClient on
 * first use, and the handler it stores is read again by the send methods to log which proxy
 * applies. SendAuthenticatedApiRequest reads the auth-mode file on every call and picks either the
 * stored license text or an OAuth access token for the Authorization header. CheckForUpdate builds
 * on that path, and small helpers persist the glasses model and client version and report OS
 * details.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using System.Net;
using System.IO;
using Microsoft.Win32;

namespace Backend
{
    public class BackendClient
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(BackendClient));

        // State marker: no Bearer token resolvable for the current auth mode.
        public const string NotLoggedInError = "Not logged in. Please login and try again.";

        /// <summary>
        /// Backend configuration
        /// </summary>
        public class BackendConfig
        {
            /// <summary>
            /// validateDomain accepts an entry exactly or as a dot-separated suffix;
            /// AuthServerDomain is never checked against this list.
            /// </summary>
            static private readonly string[] allowedDomains = new string[] { "maker-home.example", "product-cloud.example", "demo-tenant.example" };
            public string EnvName { get; private set; }
            public string ClientId { get; private set; }
            public string AuthServerDomain { get; private set; }
            public string LoginPageUrl { get; private set; }
            public string BackendApiDomain { get; private set; }
            /// <summary>
            /// Always https with no trailing slash; the send methods append "/" and the path, so
            /// callers pass paths without a leading slash.
            /// </summary>
            public string BackendApiBaseUrl { get => "https://" + BackendApiDomain; }

            /// <summary>
            /// Stores values as given with no checks; ValidateValues is a separate step that
            /// GetBackendConfig runs before caching.
            /// </summary>
            public BackendConfig(string envName, string clientId, string authServerDomain, string loginPageUrl, string backendApiDomain)
            {
                this.EnvName = envName;
                this.ClientId = clientId;
                this.AuthServerDomain = authServerDomain;
                this.LoginPageUrl = loginPageUrl;
                this.BackendApiDomain = backendApiDomain;
            }

            /// <summary>
            /// Copies field by field so that patching the copy leaves the static defaults
            /// untouched.
            /// </summary>
            public BackendConfig(BackendConfig cfg)
            {
                this.EnvName = cfg.EnvName;
                this.ClientId = cfg.ClientId;
                this.AuthServerDomain = cfg.AuthServerDomain;
                this.LoginPageUrl = cfg.LoginPageUrl;
                this.BackendApiDomain = cfg.BackendApiDomain;
            }

            /// <summary>
            /// A null argument keeps the current value, but an empty string overwrites it and then
            /// fails the non-empty checks in ValidateValues.
            /// </summary>
            public void Patch(string envName, string clientId, string authServerDomain, string loginPageUrl, string backendApiDomain)
            {
                if (envName != null) EnvName = envName;
                if (clientId != null) ClientId = clientId;
                if (authServerDomain != null) AuthServerDomain = authServerDomain;
                if (loginPageUrl != null) LoginPageUrl = loginPageUrl;
                if (backendApiDomain != null) BackendApiDomain = backendApiDomain;
            }

            /// <summary>
            /// An allowed name or a subdomain of one passes. Throws on a null domain, because
            /// EndsWith is called on it.
            /// </summary>
            private static bool validateDomain(string domain)
            {
                foreach (var allowed in allowedDomains)
                {
                    // The dot in the suffix check matters: for an entry "d", "api.d" passes but
                    // "xd" fails, because "xd" is neither "d" nor ends with ".d".
                    if (domain == allowed || domain.EndsWith("." + allowed)) return true;
                }
                return false;
            }

            /// <summary>
            /// Checks the API domain first, then the login page host, then that all five values are
            /// non-empty; any failed step returns false.
            /// </summary>
            public bool ValidateValues()
            {
                if (!validateDomain(this.BackendApiDomain))
                {
                    return false;
                }
                try
                {
                    // A relative or malformed login URL throws UriFormatException, which is turned
                    // into false below instead of propagating.
                    if (!validateDomain(new Uri(this.LoginPageUrl).Host))
                    {
                        return false;
                    }
                }
                catch (UriFormatException)
                {
                    return false;
                }
                // Runs after the domain checks, so this only rejects empty EnvName, ClientId or
                // AuthServerDomain; the other two already had to match an allowed domain.
                return !string.IsNullOrEmpty(EnvName) && !string.IsNullOrEmpty(ClientId) &&
                       !string.IsNullOrEmpty(AuthServerDomain) && !string.IsNullOrEmpty(LoginPageUrl) &&
                       !string.IsNullOrEmpty(BackendApiDomain);
            }
        }

        /// <summary>
        /// Proxy settings from Windows registry
        /// </summary>
        private class ProxySettings
        {
            /// <summary>
            /// ProxyEnabled, ProxyServer and ProxyBypass are filled only from a registry hive that
            /// has no AutoConfigURL, so a PAC URL leaves them at their defaults for that hive.
            /// </summary>
            public bool ProxyEnabled { get; set; }
            public string PacUrl { get; set; }
            public string ProxyServer { get; set; }
            public string ProxyBypass { get; set; }
        }

        /// <summary>
        /// Serves as the base for every registry read; readConfigFromRegistry copies it before
        /// patching, so this instance keeps these values for the life of the process.
        /// </summary>
        private static readonly BackendConfig defaultConfig = new BackendConfig(
            envName: "prod",
            clientId: "YOUR_CLIENT_ID",
            authServerDomain: "auth.v1.cloud.product-cloud.example",
            loginPageUrl: "https://web.cloud.product-cloud.example/v1/login",
            backendApiDomain: "api.cloud.product-cloud.example"
        );

        /// <summary>
        /// Set once under lockObj by GetBackendConfig and then reused, so registry changes made
        /// later in the process are not picked up.
        /// </summary>
        private static BackendConfig cachedConfig = null;
        private static readonly object lockObj = new object();

        // Proxy support components
        private static HttpClientHandler _httpClientHandler;
        /// <summary>
        /// Built lazily by BackendClientHttpClient and shared by all requests; _httpClientHandler
        /// is set as a side effect of building it.
        /// </summary>
        private static HttpClient _backendHttpClient;
        private static readonly object _httpClientLock = new object();

        /// <summary>
        /// Read from HKEY_CURRENT_USER only; each value under it overrides the matching default
        /// field.
        /// </summary>
        private const string BackendConfigKey = "Software\\Melvodex\\Config\\Backend";

        // Auth mode: how the client authenticates to the backend. "bearer" (default)
        // drives the OAuth access token path; "license" sends the Melvodex license key
        // and needs no sign-in. Persisted in the Melvodex local-app-data store.
        public const string AuthModeBearer = "bearer";
        public const string AuthModeLicense = "license";
        private const string MelvodexStoreDir = "Melvodex";
        public const string AuthModeFileName = "auth-mode.txt";
        /// <summary>
        /// Read as raw text by LoadStoredLicense and sent unchanged as the License credential.
        /// </summary>
        public const string LicenseFileName = "li-data.txt";

        // Device Config
        private const string DeviceConfigKey = "Software\\Melvodex\\Config\\Device";
        /// <summary>
        /// Stored under DeviceConfigKey in HKEY_CURRENT_USER by SaveGlassesModel and read back by
        /// GetSavedGlassesModel.
        /// </summary>
        private const string GlassesModelValueName = "GlassesModel";

        // Client version set via SetClientVersion; empty until it is set.
        private static volatile string _clientVersion = "";

        /// <summary>
        /// Every member is static, so the class is never instantiated.
        /// </summary>
        private BackendClient()
        {
        }

        /// <summary>
        /// Runs before any static member is used, so the auth logger is set up before the first
        /// config read or request.
        /// </summary>
        static BackendClient()
        {
            SpaceOsAuthentication.InitLogger();
        }

        // Path of the Melvodex local-app-data store (holds auth-mode.txt and li-data.txt).
        // Prefers an override so tests can point it at a temp directory instead of
        // touching the real local-app-data dir.
        internal static string GetMelvodexStorageDir()
        {
            // Checked on every call, so EmailProfile and the auth-mode and license readers all
            // follow the override together.
            var overridden = TestHooks.StorageDirOverride;
            if (overridden != null) return overridden;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MelvodexStoreDir);
        }

        /// <summary>
        /// Reads the persisted auth mode from auth-mode.txt. Defaults to AuthModeBearer when the file is missing or unreadable.
        /// </summary>
        public static string GetAuthMode()
        {
            try
            {
                string path = Path.Combine(GetMelvodexStorageDir(), AuthModeFileName);
                // A missing file is the normal first-run case and falls straight through to the
                // bearer default without a warning.
                if (File.Exists(path))
                {
                    // Trim lets a trailing newline or spaces pass; the comparison is
                    // case-sensitive, so "License" falls back to bearer.
                    string content = File.ReadAllText(path).Trim();
                    if (content == AuthModeLicense || content == AuthModeBearer)
                    {
                        return content;
                    }
                    _log.Warn("auth-mode.txt has unexpected contents, defaulting to 'bearer'");
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to read auth-mode.txt, defaulting to 'bearer': " + ex.Message);
            }
            return AuthModeBearer;
        }

        /// <summary>
        /// Writes the auth mode to auth-mode.txt in the Melvodex local-app-data store, creating the directory if needed. Ignores any value that is not AuthModeBearer or AuthModeLicense.
        /// </summary>
        public static void SetAuthMode(string mode)
        {
            // Validation happens before any file access, so an invalid mode never creates the
            // directory or overwrites the existing file.
            if (mode != AuthModeBearer && mode != AuthModeLicense)
            {
                _log.Warn("Ignoring invalid auth mode: " + mode);
                return;
            }
            try
            {
                string dir = GetMelvodexStorageDir();
                Directory.CreateDirectory(dir);
                // Overwrites the whole file with the bare mode string, which GetAuthMode reads
                // back after trimming.
                File.WriteAllText(Path.Combine(dir, AuthModeFileName), mode);
                _log.Info("Auth mode set to '" + mode + "'");
            }
            catch (Exception ex)
            {
                _log.Error("Failed to write auth-mode.txt: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the stored license value from li-data.txt in the Melvodex local-app-data store. Returns null when the file is missing or unreadable.
        /// </summary>
        private static string LoadStoredLicense()
        {
            try
            {
                string path = Path.Combine(GetMelvodexStorageDir(), LicenseFileName);
                if (!File.Exists(path)) return null;
                // Content is returned untrimmed, and an empty file yields "", which the caller
                // treats the same as no license.
                return File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to read stored license: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets HttpClient with system proxy settings
        /// </summary>
        public static HttpClient BackendClientHttpClient
        {
            get
            {
                // Test hook: route backend calls through a stub handler.
                var handlerOverride = TestHooks.HttpHandlerOverride;
                // A stub handler gets a fresh HttpClient on each access; disposeHandler false
                // keeps the shared stub usable after a client is disposed.
                if (handlerOverride != null)
                {
                    return new HttpClient(handlerOverride, disposeHandler: false);
                }
                // Double-checked creation: the unlocked check makes later reads cheap, and the
                // check inside the lock stops two threads from both building a client.
                if (_backendHttpClient != null) return _backendHttpClient;

                lock (_httpClientLock)
                {
                    if (_backendHttpClient == null)
                    {
                        _backendHttpClient = CreateHttpClientWithSystemProxy();
                    }
                }
                return _backendHttpClient;
            }
        }

        private static string MaskSensitiveInfo(string input)
        {
            // Null or empty input is returned as is, so callers pass "null" text for missing
            // values before logging.
            if (string.IsNullOrEmpty(input)) return input;
            string ipPattern = @"\b(?:\d{1,3}\.){3}\d{1,3}\b";
            string maskedInput = System.Text.RegularExpressions.Regex.Replace(input, ipPattern, "xxx.xxx.xxx.xxx");
            // The port goes next, turning that example into "xxx.xxx.xxx.xxx:xxxx"; any colon
            // followed by digits is affected, not just ports after an address.
            maskedInput = System.Text.RegularExpressions.Regex.Replace(maskedInput, @":\d+", ":xxxx");
            // Any run of 20 or more letters and digits is replaced as a whole, hiding long tokens
            // or ids inside the text.
            maskedInput = System.Text.RegularExpressions.Regex.Replace(maskedInput, @"[a-zA-Z0-9]{20,}", "***MASKED***");
            return maskedInput;
        }

        private static ProxySettings GetProxySettingsFromRegistry()
        {
            var settings = new ProxySettings();
            // Both hives are opened at once; either key may be null when the path does not exist,
            // and each use below checks for that.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            using (var hkLmKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (key != null)
                {
                    // An AutoConfigURL takes precedence: when it is present the manual proxy
                    // values of this hive are not read at all.
                    settings.PacUrl = key.GetValue("AutoConfigURL") as string;
                    if (string.IsNullOrEmpty(settings.PacUrl))
                    {
                        // ProxyEnable is a DWORD; a missing value defaults to 0, so the proxy
                        // counts as enabled only when the value is exactly 1.
                        settings.ProxyEnabled = Convert.ToInt32(key.GetValue("ProxyEnable", 0)) == 1;
                        settings.ProxyServer = key.GetValue("ProxyServer") as string;
                        settings.ProxyBypass = key.GetValue("ProxyOverride") as string;
                    }
                }
                // The machine-wide hive is used only when the user hive gave neither a PAC URL nor
                // a server; a user ProxyEnable of 1 with no server is then overwritten by the
                // machine value.
                if (string.IsNullOrEmpty(settings.PacUrl) && string.IsNullOrEmpty(settings.ProxyServer) && hkLmKey != null)
                {
                    settings.PacUrl = hkLmKey.GetValue("AutoConfigURL") as string;
                    if (string.IsNullOrEmpty(settings.PacUrl))
                    {
                        settings.ProxyEnabled = Convert.ToInt32(hkLmKey.GetValue("ProxyEnable", 0)) == 1;
                        settings.ProxyServer = hkLmKey.GetValue("ProxyServer") as string;
                        settings.ProxyBypass = hkLmKey.GetValue("ProxyOverride") as string;
                    }
                }
            }

            // Every value goes through MaskSensitiveInfo before logging so addresses, ports and
            // long tokens are not written in clear.
            _log.Info($"Windows proxy settings - Proxy Enabled: {settings.ProxyEnabled}, PAC URL: {MaskSensitiveInfo(settings.PacUrl ?? "null")}, Server: {MaskSensitiveInfo(settings.ProxyServer ?? "null")}, Bypass: {MaskSensitiveInfo(settings.ProxyBypass ?? "null")}");
            return settings;
        }

        private static HttpClientHandler CreateHttpClientHandler()
        {
            // The handler is configured up front but is discarded when the registry shows no proxy
            // at all.
            var handler = new HttpClientHandler() { UseProxy = true, UseDefaultCredentials = true, AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip };
            var settings = GetProxySettingsFromRegistry();

            // A null result tells CreateHttpClientWithSystemProxy to build a plain HttpClient
            // instead.
            if (!settings.ProxyEnabled && string.IsNullOrEmpty(settings.PacUrl))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(settings.PacUrl))
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        // Waits at most 5000 ms for the PAC download; on timeout an exception is
                        // thrown and caught below, and no explicit proxy is set.
                        int timeoutMs = 5000;
                        string script = null;
                        var cts = new System.Threading.CancellationTokenSource();
                        try
                        {
                            var downloadTask = System.Threading.Tasks.Task.Run(() =>
                                client.DownloadString(settings.PacUrl), cts.Token);
                            if (downloadTask.Wait(timeoutMs))
                            {
                                script = downloadTask.Result;
                            }
                            else
                            {
                                cts.Cancel();
                                throw new TimeoutException($"PAC script download timed out after {timeoutMs} ms");
                            }
                            var match = System.Text.RegularExpressions.Regex.Match(script, @"PROXY\s+([^:]+):(\d+)");
                            if (match.Success)
                            {
                                string host = match.Groups[1].Value;
                                string port = match.Groups[2].Value;
                                string proxy = "http://" + host + ":" + port;
                                _log.Info("Using proxy server from PAC script: " + MaskSensitiveInfo(proxy));
                                handler.Proxy = new System.Net.WebProxy(proxy)
                                {
                                    BypassProxyOnLocal = true,
                                    UseDefaultCredentials = true
                                };
                            }
                            else
                            {
                                _log.Warn("No proxy configuration found in PAC script");
                            }
                        }
                        catch (WebException webEx)
                        {
                            // PAC download or parse failures are only logged, so the handler is
                            // still returned with UseProxy set but no explicit proxy.
                            _log.Warn($"WEB EXCEPTION: {webEx.Message}");
                        }
                        catch (Exception ex)
                        {
                            _log.Warn($"EXCEPTION: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("Failed to configure proxy from PAC script: " + ex.Message, ex);
                }
            }
            else if (settings.ProxyEnabled && !string.IsNullOrEmpty(settings.ProxyServer))
            {
                _log.Info("Using direct proxy server: " + MaskSensitiveInfo(settings.ProxyServer));
                handler.Proxy = CreateWebProxy(settings.ProxyServer, settings.ProxyBypass);
            }

            if (handler.Proxy != null)
            {
                // Sends the signed-in user's Windows credentials to whichever proxy was chosen
                // above.
                handler.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            return handler;
        }

        private static System.Net.WebProxy CreateWebProxy(string proxyServer, string proxyBypass)
        {
            var webProxy = new System.Net.WebProxy(proxyServer) { BypassProxyOnLocal = true, UseDefaultCredentials = true };
            if (!string.IsNullOrEmpty(proxyBypass))
            {
                // Splits the semicolon-separated override list, dropping blank entries and
                // trimming the rest; "*.local; 10.*;;" becomes "*.local" and "10.*".
                var bypassList = proxyBypass
                    .Split(';')
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .ToArray();
                // An override made only of separators leaves the default empty bypass list in
                // place.
                if (bypassList.Length > 0)
                {
                    webProxy.BypassList = bypassList;
                    _log.Info("Configured proxy bypass list: " + string.Join(", ", bypassList.Select(MaskSensitiveInfo)));
                }
            }
            return webProxy;
        }

        private static HttpClient CreateHttpClientWithSystemProxy()
        {
            try
            {
                // The registry is read here and again inside CreateHttpClientHandler; this first
                // read only decides whether a handler is built at all.
                var settings = GetProxySettingsFromRegistry();
                if (settings.ProxyEnabled || !string.IsNullOrEmpty(settings.PacUrl))
                {
                    // Storing the handler in the static field lets both send methods ask it later
                    // which proxy a request URL will use.
                    _httpClientHandler = CreateHttpClientHandler();
                }

                // The field can stay null either because no proxy is configured or because
                // CreateHttpClientHandler returned null.
                if (_httpClientHandler != null)
                {
                    _log.Info("Successfully created HttpClient with system proxy settings");
                    return new HttpClient(_httpClientHandler);
                }
                return new HttpClient();
            }
            catch (Exception ex)
            {
                // Any failure while building falls back to a client without proxy settings, so the
                // getter always returns a client.
                _log.Error("Failed to create HttpClient with proxy settings: " + ex.Message, ex);
                if (ex.InnerException != null) _log.Error("Inner exception: " + ex.InnerException.Message, ex.InnerException);
                _log.Warn("Falling back to non-proxy client");
                return new HttpClient();
            }
        }

        // Backend Config



        /// <summary>
        ///  Read and validate the current backend configuration.
        /// </summary>
        /// <returns>
        /// Backend configuration
        /// </returns>
        private static BackendConfig readConfigFromRegistry()
        {
            _log.Debug("Reading backend configuration from registry");
            // Starts from a copy of the defaults so that registry values only replace the fields
            // they name.
            BackendConfig cfg = new BackendConfig(defaultConfig);
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BackendConfigKey))
            {
                if (regKey == null)
                {
                    _log.Debug("No custom configuration found in registry, using default config");
                    // With no registry key the defaults are used unchanged, including EnvName.
                    return cfg;
                }
                else
                {
                    bool hasCustomConfig = false;
                    // Values stored with a non-string registry type become null through the as
                    // cast and are treated as absent.
                    string envName = regKey.GetValue("EnvName") as string;
                    string clientId = regKey.GetValue("ClientId") as string;
                    string authServerDomain = regKey.GetValue("AuthServerDomain") as string;
                    string loginPageUrl = regKey.GetValue("LoginPageUrl") as string;
                    string backendApiDomain = regKey.GetValue("BackendApiDomain") as string;

                    _log.Debug($"Registry values - EnvName: {envName}, ClientId: {MaskSensitiveInfo(clientId ?? "null")}, AuthServerDomain: {authServerDomain}, LoginPageUrl: {loginPageUrl}, BackendApiDomain: {backendApiDomain}");

                    // A single non-null value marks the configuration as custom, for example only
                    // BackendApiDomain set.
                    if (envName != null || clientId != null || authServerDomain != null || loginPageUrl != null || backendApiDomain != null)
                    {
                        hasCustomConfig = true;
                    }

                    if (envName == null && hasCustomConfig)
                    {
                        // In that example EnvName becomes "custom" while the other fields keep
                        // their defaults; an explicit EnvName value is kept as written.
                        envName = "custom";
                        _log.Debug("Setting environment name to 'custom' as custom configuration was found");
                    }

                    if (hasCustomConfig)
                    {
                        cfg.Patch(envName, clientId, authServerDomain, loginPageUrl, backendApiDomain);
                        _log.Info("Configuration patched with values from registry");
                    }
                }
            }
            return cfg;
        }

        public static BackendConfig GetBackendConfig()
        {
            _log.Debug("Getting backend configuration");
            // An override skips both validation and the cache and is returned on every call while
            // it is set.
            var overridden = TestHooks.ConfigOverride;
            if (overridden != null)
            {
                return overridden;
            }
            if (cachedConfig == null)
            {
                _log.Debug("No cached config found, reading from registry");
                // The read and validation happen outside the lock, so concurrent first callers may
                // each read the registry; only the first to take the lock stores its result.
                var readCfg = readConfigFromRegistry();
                if (!readCfg.ValidateValues())
                {
                    _log.Error("Invalid backend configuration detected");
                    // An invalid configuration ends the whole process with exit code 1 instead of
                    // returning an error to the caller.
                    System.Environment.Exit(1);
                }

                lock (lockObj)
                {
                    if (cachedConfig == null)
                    {
                        cachedConfig = readCfg;
                        _log.Info($"Backend configuration loaded successfully. Environment: {readCfg.EnvName}, API domain: {readCfg.BackendApiDomain}, login page: {readCfg.LoginPageUrl}");
                    }
                }
            }
            else
            {
                _log.Debug("Using cached backend configuration");
            }
            return cachedConfig;
        }

        // Melvodex Api

        /// <summary>
        /// Entry method for all generic API requests that require authentication
        /// </summary>
        /// <param name="path">API path to be appended to the base URL</param>
        /// <param name="request">HTTP request message</param>
        /// <returns>A tuple containing:
        /// - HttpResponseMessage: The response if successful, null if there was an error
        /// - string: Error message with details if request failed, null if successful</returns>
        public static async Task<(HttpResponseMessage response, string err)> SendAuthenticatedApiRequest(string path, HttpRequestMessage request)
        {
            try
            {
                // Resolve the token for the current auth mode. License mode uses the
                // stored Melvodex license key with no sign-in; bearer mode goes through the
                // OAuth AuthClient.
                string token;
                string tokenType;
                // The mode is read from disk on every request, so switching it through SetAuthMode
                // takes effect on the next call.
                if (GetAuthMode() == AuthModeLicense)
                {
                    token = LoadStoredLicense();
                    // A missing, unreadable or empty license file produces the same
                    // NotLoggedInError as a missing bearer token.
                    if (string.IsNullOrEmpty(token))
                    {
                        _log.Warn("Auth mode is 'license' but no stored license found - user must re-register");
                        return (null, NotLoggedInError);
                    }
                    tokenType = "License";
                }
                else
                {
                    // A new AuthClient is built per request from the current backend
                    // configuration.
                    var authClient = new SpaceOsAuthentication.AuthClient(new SpaceOsAuthentication.AuthClientConfig()
                    {
                        CustomProtocolScheme = "jalrira",
                        BackendConfig = GetBackendConfig(),
                    });
                    token = await authClient.GetAccessToken(600);

                    // A null token means no usable sign-in; the request is not sent and the caller
                    // gets NotLoggedInError.
                    if (token == null)
                    {
                        _log.Warn("Failed to get access token - user not logged in");
                        return (null, NotLoggedInError);
                    }
                    tokenType = "Bearer";
                }

                var config = GetBackendConfig();
                string apiBaseUrl = config.BackendApiBaseUrl;

                // _httpClientHandler is only set once the shared client has been built, so the
                // first request may log no proxy even when one will be used.
                string proxyInfo = _httpClientHandler?.Proxy != null ? "Using proxy" : "No proxy configured";
                if (_httpClientHandler?.Proxy != null)
                {
                    var proxyUri = _httpClientHandler.Proxy.GetProxy(new Uri(apiBaseUrl));
                    proxyInfo = "Using proxy: " + MaskSensitiveInfo(proxyUri.ToString());
                    _log.Info(proxyInfo);
                }
                else
                {
                    _log.Info(proxyInfo);
                }

                string fullApiPath = $"{apiBaseUrl}/{path}";
                // Overwrites whatever URI the caller put on the request; CheckForUpdate relies on
                // this by passing an empty one.
                request.RequestUri = new Uri(fullApiPath);
                // The scheme is "License" or "Bearer" from the branch above, followed by the raw
                // token text.
                request.Headers.Authorization = new AuthenticationHeaderValue(tokenType, token);

                _log.Info($"{request.Method} {fullApiPath} (env={GetBackendConfig().EnvName}, auth={tokenType})");
                // Non-success status codes come back as a normal response with err null; only
                // thrown exceptions become an error string.
                return (await BackendClientHttpClient.SendAsync(request), null);
            }
            catch (HttpRequestException httpEx)
            {
                // Network and transport failures land here; the inner message is appended because
                // it often holds the actual cause.
                string errorMessage = "Failed to get response from server: " + httpEx.Message;
                if (httpEx.InnerException != null)
                {
                    errorMessage += "\nInner Exception: " + httpEx.InnerException.Message;
                }
                _log.Error("HTTP Request Error: " + errorMessage, httpEx);
                return (null, errorMessage);
            }
            catch (Exception ex)
            {
                // Any other exception, including URI errors from a malformed path, becomes a null
                // response and an error string instead of propagating.
                string errorMessage = "Unexpected error: " + ex.Message;
                if (ex.InnerException != null)
                {
                    errorMessage += "\nInner Exception: " + ex.InnerException.Message;
                }
                _log.Error("Unexpected Error: " + errorMessage, ex);
                return (null, errorMessage);
            }
        }

        /// <summary>
        /// Sends a POST request to the backend API without Authorization header.
        /// </summary>
        /// <param name="path">API path relative to the backend base URL</param>
        /// <param name="content">Request content</param>
        /// <returns>A tuple containing:
        /// - HttpResponseMessage: The response if successful, null if there was an error
        /// - string: Error message with details if request failed, null if successful</returns>
        public static async Task<(HttpResponseMessage response, string err)> SendUnauthenticatedApiRequest(string path, HttpContent content)
        {
            try
            {
                var config = GetBackendConfig();
                string apiBaseUrl = config.BackendApiBaseUrl;

                // Logging only: GetProxy shows which proxy the handler will pick for the API base
                // URL.
                if (_httpClientHandler?.Proxy != null)
                {
                    var proxyUri = _httpClientHandler.Proxy.GetProxy(new Uri(apiBaseUrl));
                    _log.Info("Using proxy: " + MaskSensitiveInfo(proxyUri.ToString()));
                }

                string fullApiPath = $"{apiBaseUrl}/{path}";
                _log.Info($"POST {fullApiPath} (env={GetBackendConfig().EnvName}, unauthenticated)");

                // Always a POST with no Authorization header, independent of the auth mode.
                var request = new HttpRequestMessage(HttpMethod.Post, fullApiPath);
                request.Content = content;

                // Disposing the request after sending also disposes the content passed in, so
                // callers must not reuse it.
                using (request)
                {
                    return (await BackendClientHttpClient.SendAsync(request), null);
                }
            }
            catch (HttpRequestException httpEx)
            {
                string errorMessage = "Failed to get response from server: " + httpEx.Message;
                if (httpEx.InnerException != null)
                {
                    errorMessage += "\nInner Exception: " + httpEx.InnerException.Message;
                }
                _log.Error("HTTP Request Error (unauthenticated): " + errorMessage, httpEx);
                return (null, errorMessage);
            }
            catch (Exception ex)
            {
                string errorMessage = "Unexpected error: " + ex.Message;
                if (ex.InnerException != null)
                {
                    errorMessage += "\nInner Exception: " + ex.InnerException.Message;
                }
                _log.Error("Unexpected Error (unauthenticated): " + errorMessage, ex);
                return (null, errorMessage);
            }
        }

        public static void SaveGlassesModel(string glassesModel)
        {
            // Null or empty values are ignored, so an earlier saved model is never cleared through
            // this method.
            if (string.IsNullOrEmpty(glassesModel))
            {
                return;
            }

            try
            {
                // CreateSubKey opens the key or creates the whole path when it is missing.
                using (var key = Registry.CurrentUser.CreateSubKey(DeviceConfigKey))
                {
                    key?.SetValue(GlassesModelValueName, glassesModel, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to persist glasses model: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the last persisted glasses model from the per-user registry, or "" when
        /// nothing has been saved yet or the lookup fails.
        /// </summary>
        public static string GetSavedGlassesModel()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(DeviceConfigKey))
                {
                    // A missing key or a value of another registry type both yield "".
                    return key?.GetValue(GlassesModelValueName) as string ?? "";
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to read glasses model: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sets the client version; a null value resets it to empty.
        /// </summary>
        public static void SetClientVersion(string version)
        {
            // Volatile write, so other threads see the new version without a lock.
            _clientVersion = version ?? "";
        }

        /// <summary>
        /// The client version set via SetClientVersion, or "" when none has been set yet.
        /// </summary>
        internal static string GetClientVersion()
        {
            return _clientVersion;
        }

        public static string GetOsName()
        {
            return "Windows";
        }

        public static string GetOsVersion()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var buildNumber = key?.GetValue("CurrentBuildNumber") as string;
                    var majorValue = key?.GetValue("CurrentMajorVersionNumber");
                    // The registry path is used only when both a major version and a build number
                    // are present; a missing minor version counts as 0.
                    if (majorValue != null && !string.IsNullOrEmpty(buildNumber))
                    {
                        var minorValue = key.GetValue("CurrentMinorVersionNumber");
                        int minor = minorValue != null ? Convert.ToInt32(minorValue) : 0;
                        // For major 10, minor 0 and build "19045" this returns "10.0.19045".
                        return $"{Convert.ToInt32(majorValue)}.{minor}.{buildNumber}";
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to read OS version from registry: " + ex.Message);
            }

            // Fallback when the registry read fails or lacks values; the numbers reported here can
            // differ from those in the registry.
            var v = Environment.OSVersion.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }

        public static async Task<string> CheckForUpdate(string currentVersion, string glassesModel, string osName, string osVersion, string cpuType)
        {
            // Success and failure both return a plain string, so callers cannot tell a response
            // body from an error message by type.
            _log.Debug("Checking for updates. Current version: " + currentVersion + ", glasses: " + glassesModel + ", OS: " + osName + " " + osVersion + ", CPU: " + cpuType);
            try
            {
                // A user without a Melvodex id cannot be identified, so the check fails
                // before any request is made.
                _log.Debug("Resolving Melvodex id for update check");
                // Checks for a Melvodex id before building the request; a null or empty id ends the
                // check here.
                var melvodexId = Licensing.GetMelvodexId();
                // The id only gates the request and is not part of the payload; a null or empty id
                // stops here with no network call.
                if (string.IsNullOrEmpty(melvodexId))
                {
                    _log.Warn("Update check failed - User is not logged in");
                    return "Can't get Melvodex Id - User is not logged in";
                }
                _log.Debug($"Melvodex id resolved successfully. MelvodexId: {melvodexId}");

                string path = "api/v3/sw/updates/check";
                // The anonymous type's property names become the JSON field names the endpoint
                // receives.
                var anonObj = new {
                    version = currentVersion,
                    model = glassesModel,
                    osName = osName,
                    osVersion = osVersion,
                    cpuType = cpuType,
                };
                var json = JsonSerializer.Serialize(anonObj);
                _log.Debug($"Preparing update check request with content: {json}");

                // The empty URI is a placeholder; SendAuthenticatedApiRequest sets the full URI
                // before sending.
                var request = new HttpRequestMessage(HttpMethod.Post, "")
                {
                    Content = new StringContent(json),
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                _log.Debug("Sending update check request");

                var (response, err) = await BackendClient.SendAuthenticatedApiRequest(path, request);
                // Disposes the response when the method exits on any path; a null response is
                // allowed here.
                using var disposedResponse = response;
                if (err != null)
                {
                    // Compared with the shared constant so that no sign-in or license gets its own
                    // message instead of the generic failure text.
                    if (err == NotLoggedInError)
                    {
                        _log.Warn("Update check failed - User is not logged in");
                        return "User is not logged in";
                    }
                    _log.Error($"Update check failed: {err}");
                    return $"Failed to query new version from the backend: {err}";
                }

                if (response == null)
                {
                    _log.Error("Update check failed - HTTP response is null");
                    return "Internal Error: Http response is null";
                }

                // 404 is checked before the general status test so it gets its own message.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    _log.Warn("Update check failed - No update handler found");
                    return "Could not find any update handler";
                }

                if (!response.IsSuccessStatusCode)
                {
                    _log.Error($"Update check failed with status code: {response.StatusCode}, reason: {response.ReasonPhrase}");
                    // Returns only the reason phrase, which can be empty or null depending on the
                    // server.
                    return response.ReasonPhrase;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                _log.Debug($"Update check response received: {responseBody}");

                return responseBody;
            }
            catch (Exception e)
            {
                _log.Error($"Unexpected error during update check: {e.Message}", e);
                return "Unexpected error " + e.Message;
            }
        }
    }
}
