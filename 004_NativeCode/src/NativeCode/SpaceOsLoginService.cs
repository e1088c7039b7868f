using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Backend;
using static Backend.SpaceOsAuthentication;
using log4net;
using Microsoft.Win32;
using NativeServices;
using NativeServices.Communication;

namespace NativeCode;

[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
[System.Runtime.InteropServices.ComVisible(true)]
public class SpaceOsLoginService : NativeServices.ISpaceOsLoginService
{
    /// <summary>
    /// Shared with the other window services so login events land in the same log.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");

    /// <summary>
    /// Static but reassigned by every constructor, so the most recently created instance's client
    /// is used by all.
    /// </summary>
    private static CommunicationService _client;

    private const string SERVICE_PIPE = "JalriraLoginPipe";
    public const string ArgsPipeName = "WinFormsLoginApp";
    public const string customProtocolScheme = "jalrira";
    private readonly SpaceOsJsCaller jsCaller;
    private readonly AuthClient authClient;
    private bool _pipeServerRunning;
    /// <summary>
    /// Cleared after the first message, so each server run handles exactly one browser callback and
    /// then ends.
    /// </summary>
    private bool _shouldListenToMyself = true;
    /// <summary>
    /// Guards _pipeServerRunning so concurrent login or registration starts open at most one server
    /// on the single-instance pipe.
    /// </summary>
    private readonly object _pipeServerLock = new object();

    public SpaceOsLoginService(Func<string, Task<string>> executeScriptAsyncMethod, SynchronizationContext uiContext)
    {
        _client = new CommunicationService(SERVICE_PIPE);
        authClient = new AuthClient(new AuthClientConfig
        {
            CustomProtocolScheme = customProtocolScheme,
            BackendConfig = BackendClient.GetBackendConfig()
        });
        jsCaller = new SpaceOsJsCaller(executeScriptAsyncMethod, uiContext);

        // Re-registers the URL scheme on every construction, pointing it at the current executable
        // path.
        RegisterApplication(customProtocolScheme, "Jalrira");
    }

    /// <summary>
    /// Starts a background listener that receives the command-line arguments forwarded from a
    /// second instance launched by the jalrira: URL. Calling it again while a listener runs does
    /// nothing.
    /// </summary>
    public void CreatePipeServer()
    {
        lock (_pipeServerLock)
        {
            if (_pipeServerRunning)
            {
                _log.Debug("Pipe server already running, skipping");
                return;
            }
            _pipeServerRunning = true;
        }

        _log.Debug("Creating pipe server");
        _shouldListenToMyself = true;
        Task.Run(async () =>
        {
            try
            {
                // A max of one instance means a second server with this name cannot be created
                // while this one exists, hence the running flag.
                using var server = new NamedPipeServerStream(ArgsPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                while (_shouldListenToMyself)
                {
                    // Blocks a thread-pool thread until the forwarding instance connects.
                    server.WaitForConnection();

                    // Disposing the reader also disposes the pipe stream; after one pass the loop
                    // has already been told to stop.
                    using var reader = new StreamReader(server);
                    var arg = reader.ReadLine();
                    if (arg == null)
                    {
                        _log.Error("No arguments received from the pipe client");
                        throw new Exception("No arguments received from the pipe client");
                    }

                    _log.Debug($"Received argument: {arg}");
                    _shouldListenToMyself = false;

                    // The forwarding instance sends its args as a single JSON string array on one
                    // line; only the first element is used as the callback URL.
                    var args = JsonSerializer.Deserialize<string[]>(arg);
                    if (args.Length > 0)
                    {
                        var url = args[0];
                        if (IsRegistrationCallback(url))
                        {
                            await HandleRegistrationCallback(url);
                        }
                        else
                        {
                            await HandleOAuthCallback(url);
                        }
                    }
                    else
                    {
                        _log.Error("No arguments received from the browser");
                        throw new Exception("No arguments received from the browser");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including empty input or a callback that throws, tells the listener
                // the login failed before deciding whether to rethrow.
                _log.Error("Error: " + ex.Message);

                // Signal JS that login has failed
                _client.Send(new NativeServices.Communication.LoginIsOver{ IsLoginSuccessful = false });

                // Disposal means the server was torn down and is not treated as an error to
                // rethrow. Other exceptions are rethrown into the unobserved task.
                if (ex is ObjectDisposedException)
                {
                    _log.Error("Pipe server closed");
                    return;
                }
                else
                {
                    _log.Error("Error: " + ex.Message);
                    throw;
                }
            }
            finally
            {
                // Always cleared, so a later login attempt can start a fresh server.
                lock (_pipeServerLock)
                {
                    _pipeServerRunning = false;
                }
            }
        });
    }

    /// <summary>
    /// Matches only on scheme and host, ignoring case; a URL that cannot be parsed is not a
    /// registration callback.
    /// </summary>
    private static bool IsRegistrationCallback(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        try
        {
            var uri = new Uri(url);
            return string.Equals(uri.Scheme, customProtocolScheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, "register", StringComparison.OrdinalIgnoreCase);
        }
        catch (UriFormatException)
        {
            return false;
        }
    }

    private async Task HandleOAuthCallback(string url)
    {
        // Existing tokens are dropped before processing the new callback, so a failed callback
        // leaves the user logged out.
        await authClient.Logout();
        AuthUserProfile userProfile = await authClient.ProcessLoginCallback(url);
        // A null profile sends nothing here; the listener then exits without a success or failure
        // signal.
        if (userProfile != null)
        {
            BackendClient.SetAuthMode("bearer");
            _log.Debug("Calling JS function LoginCompleted");
            // JSON-serializing the name makes it a quoted JS string literal, so quotes in a name
            // cannot break the script.
            await jsCaller.CallJSAsync($"LoginCompleted({JsonSerializer.Serialize(userProfile.Name)})");
            _client.Send(new NativeServices.Communication.LoginIsOver { IsLoginSuccessful = true });
        }
    }

    /// <summary>
    /// Exchanges the magic-link token for a userId and license, stores the license, and switches
    /// auth to license mode. Every failure path reports one reason: invalid-link, network,
    /// rate-limited or server.
    /// </summary>
    private async Task HandleRegistrationCallback(string url)
    {
        _log.Info("Processing magic-link registration callback");

        // Token is carried as a query parameter.
        var token = ExtractQueryParameter(url, "token");
        if (string.IsNullOrEmpty(token))
        {
            _log.Error("Registration callback missing token query parameter");
            NotifyRegistrationFailure("invalid-link");
            return;
        }

        // Sent as {"token": "..."}.
        var payload = JsonSerializer.Serialize(new { token });
        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            var (response, requestError) = await BackendClient.SendUnauthenticatedApiRequest("api/v3/users/registerWithToken", content);
            if (requestError != null || response == null)
            {
                _log.Error($"registerWithToken request failed: {requestError}");
                NotifyRegistrationFailure("network");
                return;
            }

            // Disposes the response on every return path inside this block.
            using (response)
            {
                if (response.StatusCode == (HttpStatusCode)429)
                {
                    LogRetryAfter(response);
                    NotifyRegistrationFailure("rate-limited");
                    return;
                }
                if (!response.IsSuccessStatusCode)
                {
                    _log.Error($"registerWithToken returned {(int)response.StatusCode}: {response.ReasonPhrase}");
                    NotifyRegistrationFailure("server");
                    return;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                RegisterWithTokenResponse parsed;
                try
                {
                    parsed = JsonSerializer.Deserialize<RegisterWithTokenResponse>(responseBody);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to parse registerWithToken response: " + ex.Message);
                    NotifyRegistrationFailure("server");
                    return;
                }
                // Both fields are required. A body of "null" deserializes to null and is treated
                // the same as a missing field.
                if (parsed == null || string.IsNullOrEmpty(parsed.UserId) || string.IsNullOrEmpty(parsed.License))
                {
                    _log.Error("registerWithToken response missing userId or license");
                    NotifyRegistrationFailure("server");
                    return;
                }

                // Ensure no stale OAuth bearer remains — license mode doesn't use it.
                await authClient.Logout();

                // Verification happens before the auth mode switches, so a license that fails to
                // store leaves the mode unchanged. The bearer token has already been cleared at
                // this point.
                var storeError = Licensing.VerifyAndStore(parsed.License, parsed.UserId);
                if (storeError != Licensing.LicensingError.None)
                {
                    _log.Error($"Failed to verify/store license from registerWithToken: {storeError}");
                    NotifyRegistrationFailure("server");
                    return;
                }

                BackendClient.SetAuthMode("license");
                _log.Info("Magic-link registration successful for userId=" + parsed.UserId);

                // Falls back to the userId when no name is saved in the email profile.
                var displayName = EmailProfile.GetDisplayName() ?? parsed.UserId;
                await jsCaller.CallJSAsync($"LoginCompleted({JsonSerializer.Serialize(displayName)})");
                _client.Send(new NativeServices.Communication.LoginIsOver { IsLoginSuccessful = true });
            }
        }
        finally
        {
            content?.Dispose();
        }
    }

    /// <summary>
    /// Signal JS + pipe client that registration failed without leaving a pending spinner.
    /// </summary>
    private void NotifyRegistrationFailure(string reason)
    {
        // Two channels get the failure: the page, so it can clear its pending state, and the pipe
        // client, which also receives the reason code.
        try
        {
            // JSON-encode the reason so it lands in the script as a safe string literal. The script
            // runs later on the UI thread, so its failure is logged when the call completes.
            jsCaller.CallJSAsync($"RegistrationFailed({JsonSerializer.Serialize(reason)})").ContinueWith(
                t => _log.Warn("Failed to notify React of registration failure: " + t.Exception.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            _log.Warn("Failed to notify React of registration failure: " + ex.Message);
        }
        _client.Send(new NativeServices.Communication.LoginIsOver
        {
            IsLoginSuccessful = false,
            ErrorReason = reason,
        });
    }

    /// <summary>
    /// Returns the first parameter whose decoded name matches exactly, case-sensitively. Pairs
    /// without '=', or with an empty name, are skipped. Example: "?a=1&amp;token=x%20y" gives "x y"
    /// for "token".
    /// </summary>
    private static string? ExtractQueryParameter(string url, string name)
    {
        try
        {
            var uri = new Uri(url);
            var query = uri.Query;
            if (string.IsNullOrEmpty(query)) return null;
            // Uri.Query includes the leading '?' — strip it before manual splitting.
            if (query.StartsWith("?")) query = query.Substring(1);
            foreach (var pair in query.Split('&'))
            {
                var eq = pair.IndexOf('=');
                // An eq of 0 means an empty name and -1 means no '='; both are skipped.
                if (eq <= 0) continue;
                var key = Uri.UnescapeDataString(pair.Substring(0, eq));
                if (string.Equals(key, name, StringComparison.Ordinal))
                {
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
        }
        catch (UriFormatException)
        {
            // fall through — null
        }
        return null;
    }

    /// <summary>
    /// Log Retry-After header when present.
    /// </summary>
    private void LogRetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter != null)
        {
            _log.Warn($"Backend returned 429 with Retry-After: {response.Headers.RetryAfter}");
        }
        else
        {
            _log.Warn("Backend returned 429 (no Retry-After header)");
        }
    }

    /// <summary>
    /// In license mode, only the stored license is checked and bearer tokens are ignored. In other
    /// modes, a token expiring within 60 seconds counts as invalid.
    /// </summary>
    private async Task<bool> IsValidAccessToken()
    {
        _log.Debug("Checking if access token is valid");

        // In license mode a stored, verifying license counts as "logged in".
        if (BackendClient.GetAuthMode() == "license")
        {
            var (license, licErr) = await Licensing.GetStoredLicense();
            if (licErr == Licensing.LicensingError.None && license != null)
            {
                _log.Debug("Stored license is valid");
                return true;
            }
            _log.Debug($"License auth mode but no valid stored license ({licErr}); user is not logged in");
            return false;
        }

        if (!await authClient.HasValidAccessToken(minValidityPeriodSec: 60))
        {
            _log.Error("Failed to get access token");
            return false;
        }

        _log.Debug("Access token is valid");
        return true;
    }

    /// <summary>
    /// The listener must be up before the browser opens, so the redirect back through the jalrira:
    /// scheme has somewhere to land.
    /// </summary>
    public async Task StartLogin()
    {
        _log.Debug("Starting login");
        CreatePipeServer();
        await Task.Run(() =>
        {
            authClient.StartLogin();
        });
    }

    /// <summary>
    /// Ask the backend to send a registration magic link to the given email.
    /// </summary>
    public async Task<string> RegisterWithEmail(string email, string firstName, string lastName)
    {
        _log.Debug("Starting email registration");

        // Minimal client-side check so React can show the "Invalid email format" message without a
        // round-trip. The backend is authoritative (it re-validates); this exists purely for UX.
        if (string.IsNullOrWhiteSpace(email))
        {
            return "invalid-email";
        }
        var trimmedEmail = email.Trim();

        // Re-registration shortcut: if the submitted email matches the one already stored in
        // the email profile, skip the name fields.
        var existing = EmailProfile.Load();
        bool isReregistration = existing != null
            && string.Equals(existing.Email, trimmedEmail, StringComparison.OrdinalIgnoreCase);

        if (!isReregistration)
        {
            if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            {
                return "invalid-name";
            }
        }

        // Name fields are only checked here as required; the backend validates them.
        var trimmedFirstName = firstName?.Trim() ?? string.Empty;
        // Null names become empty strings, so a re-registration with no names still posts valid
        // JSON.
        var trimmedLastName = lastName?.Trim() ?? string.Empty;

        // Started before the request so the emailed link's callback can be received even if it is
        // clicked quickly.
        CreatePipeServer();
        try
        {
            var payload = JsonSerializer.Serialize(new { email = trimmedEmail, firstName = trimmedFirstName, lastName = trimmedLastName });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var (response, requestError) = await BackendClient.SendUnauthenticatedApiRequest("api/v3/users/registerWithEmail", content);
            if (requestError != null || response == null)
            {
                _log.Error($"registerWithEmail request failed: {requestError}");
                return "network";
            }

            using (response)
            {
                // 429 short-circuits everything else — if the backend is defending itself the
                // user needs to know to wait, not that something is wrong with their input.
                if (response.StatusCode == (HttpStatusCode)429)
                {
                    LogRetryAfter(response);
                    return "rate-limited";
                }

                if (response.IsSuccessStatusCode)
                {
                    _log.Info("registerWithEmail accepted - waiting for magic link callback");
                    // Cache both email and name fields so the next attempt can skip asking.
                    // Only save on brand-new registrations — re-registration already has the
                    // stored profile.
                    if (!isReregistration)
                    {
                        // Saved only after the backend accepts, so a rejected email never replaces
                        // the stored profile.
                        EmailProfile.Save(trimmedEmail, trimmedFirstName, trimmedLastName);
                    }
                    return "";
                }

                // Bad request (validation) and unprocessable entity map to the same UI treatment.
                if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == (HttpStatusCode)422)
                {
                    _log.Warn($"registerWithEmail rejected email: {(int)response.StatusCode}");
                    return "invalid-email";
                }

                // Everything else (5xx, other 4xx) — log and let the UI show generic "try again"
                _log.Error($"registerWithEmail returned {(int)response.StatusCode}: {response.ReasonPhrase}");
                return "server";
            }
        }
        catch (Exception ex)
        {
            _log.Error("Unexpected error in RegisterWithEmail: " + ex.Message, ex);
            return "server";
        }
    }

    /// <summary>
    /// Writes the per-user URL-protocol entries under HKCU\Software\Classes. The empty "URL
    /// Protocol" value is what Windows uses to mark the key as a URL scheme. The command passes the
    /// full URL as the first argument.
    /// </summary>
    private static void RegisterApplication(string CustomProtocolScheme, string appName)
    {
        string exePath = System.Reflection.Assembly.GetEntryAssembly().Location;

        using RegistryKey root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{CustomProtocolScheme}");
        root.SetValue("", appName, RegistryValueKind.String);
        root.SetValue("URL Protocol", "", RegistryValueKind.String);
        using (var application = root.CreateSubKey("Application")) application.SetValue("ApplicationName", appName, RegistryValueKind.String);
        using (var command = root.CreateSubKey(@"shell\open\command")) command.SetValue("", $"\"{exePath}\" \"%1\"", RegistryValueKind.String);
    }

    /// <summary>
    /// Check if the user is logged in
    /// </summary>
    /// <returns>The user's display name, or null when not logged in</returns>
    public async Task<string> CheckIfLoggedIn()
    {
        _log.Debug("Checking if logged in");
        var userName = await GetAuthenticatedUsername();
        // Notifies the pipe client of the login state on every check, not only when it changes.
        _client.Send(new NativeServices.Communication.CheckLoginRequest {IsLoggedIn = userName != null});
        _log.Debug($"Is logged in: {userName != null}");
        return userName;
    }
    /// <summary>
    /// Returns null when not logged in. In license mode the name comes from the email profile
    /// first, then from the license's IssuedTo; if both are empty the result is null even though
    /// the license is valid.
    /// </summary>
    public async Task<string> GetAuthenticatedUsername()
    {
        // Note that IsValidAccessToken will try to refresh the access token if necessary.
        if (await IsValidAccessToken())
        {
            if (BackendClient.GetAuthMode() == "license")
            {
                var displayName = EmailProfile.GetDisplayName();
                if (!string.IsNullOrEmpty(displayName)) return displayName;
                // Fallback: the name the stored license was issued to.
                var (license, licErr) = await Licensing.GetStoredLicense();
                if (licErr == Licensing.LicensingError.None && license != null && !string.IsNullOrEmpty(license.IssuedTo))
                {
                    return license.IssuedTo;
                }
            }
            else
            {
                var userProfile = authClient.GetUserProfile();
                if (userProfile != null)
                {
                    return userProfile.Name;
                }
            }
        }
        _log.Debug("User is not logged in");
        return null;
    }
    /// <summary>
    /// Refuses while the agent is running and returns "jalrira-running". Otherwise returns ""
    /// whatever the logout response was.
    /// </summary>
    public async Task<string> Logout()
    {
        if(CheckIfJalriraRunning())
        {
            _log.Info("cannot logout, Jalrira is running");
            return "jalrira-running";
        }

        var response=await authClient.Logout();

        _log.Info("logout: "+response);
        return "";
    }

    /// <summary>
    /// Matches any process whose executable name starts with "jalrira" and ends in ".exe",
    /// ignoring case. Processes whose module cannot be read, such as protected or 32/64-bit
    /// mismatched ones, are skipped by the empty catch.
    /// </summary>
    private bool CheckIfJalriraRunning()
    {
        var processes = System.Diagnostics.Process.GetProcesses();
        foreach (var process in processes)
        {
            try
            {                
                var executablePath = System.IO.Path.GetFileName(process.MainModule.FileName);
                if (executablePath.StartsWith(customProtocolScheme, StringComparison.OrdinalIgnoreCase) && executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return true;

            }
            catch
            {

            }
            finally
            {
                process.Dispose();
            }
        }
        return false;
    }

    public async Task<bool> IsJalriraRunning()
    {
        return await Task.Run(() =>
        {
            return CheckIfJalriraRunning();
        });
    }

    public async Task<string> GetUserName()
    {
        return await GetAuthenticatedUsername();
    }

    /// <summary>
    /// Return the email currently stored in the email profile (empty string when absent).
    /// Used by the email entry form to pre-fill the input on returning/reinstall flows.
    /// </summary>
    public Task<string> GetSavedEmail()
    {
        var profile = EmailProfile.Load();
        return Task.FromResult(profile?.Email ?? string.Empty);
    }

    // Response body of POST /api/v3/users/registerWithToken.
    private class RegisterWithTokenResponse
    {
        [JsonPropertyName("userId")]
        public string? UserId { get; set; }

        [JsonPropertyName("license")]
        public string? License { get; set; }
    }
}
