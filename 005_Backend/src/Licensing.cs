using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using log4net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Backend
{
    public static class Licensing
    {
        // Backend License Data
        // 1. SignedLicenseHeader - The license signature header.
        // 2. UserLicense - The license details.
        // 3. LicensingError - The possible error cases.

        //
        // Backend License Data
        //

        public enum LicensingError
        {
            None,

            // Bad License - The license is invalid 
            InvalidLicense,
            // License has already expired.
            ExpiredLicense,
            // Not issued to the user which is logged in.
            NotIssuedToUser,

            // License is not yet valid.
            NotYetValid,

            // The offline license token has expired.
            OfflineTokenExpired,
            // License was issued by a different (backend) environment.
            InvalidIssuer,
            // There was a backend error - like a timeout or a network failure.
            BackendError,

            // No license present
            NoLicense,
            InternalError,

            // User isn't logged in.
            UserNotLoggedIn,

            // Failed to write the license to storage.
            LicenseStorageWriteError,

            // Failed to read the license from storage.
            LicenseStorageReadError,

            // The backend rejected the renewal request (401).
            RenewalRejected,

            // The backend refused to issue a license (403 / 404).
            SeatUnavailable
        }

        // License file name
        private const string LicenseStoreFileName = "li-data.txt";


        // Get the Melvodex Id
        // In "license" auth mode, try the stored license IssuedTo first.
        // Otherwise retrieve it from the OAuth profile, then fall back to the
        // stored license IssuedTo if the OAuth profile doesn't have it.
        public static string GetMelvodexId()
        {
            _log.Info("GetMelvodexId method called.");

            // In license mode, prefer the stored license before trying OAuth.
            var mode = BackendClient.GetAuthMode();

            // In license mode the stored license wins over OAuth, and below it is not tried a
            // second time when OAuth has no id.
            if (mode == "license")
            {
                var licenseMelvodexId = TryGetMelvodexIdFromStoredLicense();
                if (!string.IsNullOrEmpty(licenseMelvodexId))
                {
                    _log.Info($"MelvodexId retrieved from stored license IssuedTo: {licenseMelvodexId}");
                    return licenseMelvodexId;
                }
                _log.Warn("License mode but no usable license IssuedTo; falling back to OAuth profile.");
            }

            var authConfig = new SpaceOsAuthentication.AuthClientConfig
            {
                CustomProtocolScheme = "jalrira",
                BackendConfig = BackendClient.GetBackendConfig()
            };

            var authClient = new SpaceOsAuthentication.AuthClient(authConfig);
            var userProfile = authClient.GetUserProfile();
            var melvodexId = userProfile?.MelvodexId;

            if (!string.IsNullOrEmpty(melvodexId))
            {
                _log.Info($"MelvodexId retrieved from OAuth profile: {melvodexId}");
                return melvodexId;
            }

            // The OAuth profile didn't have it.
            // Fall back to the stored license's IssuedTo.
            // Skip this in license mode, because the stored license was
            // already tried above.
            if (mode != "license")
            {
            _log.Warn("MelvodexId not in OAuth profile. Falling back to stored-license IssuedTo.");

            var licenseMelvodexId = TryGetMelvodexIdFromStoredLicense();
            if (!string.IsNullOrEmpty(licenseMelvodexId))
            {
                _log.Info($"MelvodexId retrieved from stored license IssuedTo: {licenseMelvodexId}");
                return licenseMelvodexId;
            }
            }

            _log.Warn("No MelvodexId available from OAuth profile or stored license.");
            return null;
        }

        // Reads the IssuedTo out of the currently stored license, if there is one
        // and it parses and verifies.
        private static string TryGetMelvodexIdFromStoredLicense()
        {
            var (rawLicense, readError) = GetLicenseFromStorage();
            if (readError != LicensingError.None || string.IsNullOrEmpty(rawLicense))
                return null;

            // The IssuedTo is used only after the signature verifies, so an edited license file
            // cannot choose the user id; dates and issuer are not checked here.
            var (header, userLicense, verifyErr) = ParseAndVerifyLicense(rawLicense);
            if (!string.IsNullOrEmpty(verifyErr) || userLicense == null)
            {
                _log.Warn($"Stored license could not be verified: {verifyErr}");
                return null;
            }

            return userLicense.IssuedTo;
        }

        // Get the signed-in user's email.
        public static string GetSignedInEmail()
        {
            try
            {
                var authConfig = new SpaceOsAuthentication.AuthClientConfig
                {
                    CustomProtocolScheme = "jalrira",
                    BackendConfig = BackendClient.GetBackendConfig()
                };

                var authClient = new SpaceOsAuthentication.AuthClient(authConfig);
                var userProfile = authClient.GetUserProfile();
                var email = userProfile?.Email;

                if (string.IsNullOrEmpty(email))
                {
                    _log.Warn("Email is null or empty. User might not be logged in.");
                    return null;
                }

                return email;
            }
            catch (Exception e)
            {
                _log.Error($"GetSignedInEmail failed: {e.Message}");
                return null;
            }
        }

        // Get the stored license for the current user without contacting the backend.
        public static Task<(UserLicense license, LicensingError error)> GetStoredLicense()
        {
            _log.Info("GetStoredLicense method called.");

            var melvodexId = GetMelvodexId();
            if (string.IsNullOrEmpty(melvodexId))
            {
                _log.Warn("Can't get Melvodex Id - User is not logged in");
                return Task.FromResult<(UserLicense license, LicensingError error)>((null, LicensingError.UserNotLoggedIn));
            }

            var (rawLicense, licenseError) = GetLicenseFromStorage();
            // Any read failure, including a missing file, is reported as NoLicense; unlike
            // GetLicense, this path never contacts the backend.
            if (licenseError != LicensingError.None || rawLicense == null)
            {
                return Task.FromResult<(UserLicense license, LicensingError error)>((null, LicensingError.NoLicense));
            }

            var (signedHeader, userLicense, parseError) = ParseAndVerifyLicense(rawLicense);
            if (!string.IsNullOrEmpty(parseError))
            {
                _log.Error($"Failed to verify the license: {parseError}");
                return Task.FromResult<(UserLicense license, LicensingError error)>((null, LicensingError.InvalidLicense));
            }

            if (!ValidateLicense(userLicense, melvodexId, out var validationError))
            {
                _log.Error($"Invalid license: {validationError}");
                return Task.FromResult<(UserLicense license, LicensingError error)>((null, validationError));
            }

            return Task.FromResult<(UserLicense license, LicensingError error)>((userLicense, LicensingError.None));
        }


        // Get the license for a specific Melvodex ID.
        // If the flag checkLoginOnly is provided as true, the function will return early with a flag indicating if there's a user logged in.
        public static async Task<(UserLicense license, LicensingError error)> GetLicense(bool checkLoginOnly = false)
        {
            _log.Info("GetLicense method called.");

            var melvodexId = GetMelvodexId();
            if (string.IsNullOrEmpty(melvodexId))
            {
                _log.Warn("Can't get Melvodex Id - User is not logged in.");
                return (null, LicensingError.UserNotLoggedIn);
            }

            if (checkLoginOnly)
            {
                // Fast check for login status.
                _log.Info("CheckLoginOnly flag is true. User is logged in.");
                // With checkLoginOnly set, None means only that a user id was found; no license is
                // returned.
                return (null, LicensingError.None);
            }

            _log.Info("Attempting to retrieve license from storage.");
            var (rawLicense, licenseError) = GetLicenseFromStorage();

            // A missing or empty stored license triggers a synchronous fetch; if that also fails,
            // the classified reason is logged but the caller only gets NoLicense.
            if (licenseError != LicensingError.None || string.IsNullOrEmpty(rawLicense))
            {
                _log.Info("No valid local license found. Attempting to fetch a fresh license.");
                (rawLicense, licenseError) = await GetFreshLicenseAndSaveIt(melvodexId);

                if (licenseError != LicensingError.None || string.IsNullOrEmpty(rawLicense))
                {
                    _log.Error($"Failed to get a license: {licenseError}");
                    return (null, LicensingError.NoLicense);
                }
            }

            _log.Info("Parsing and verifying the license.");
            var (signedHeader, userLicense, parseError) = ParseAndVerifyLicense(rawLicense);
            if (!string.IsNullOrEmpty(parseError))
            {
                _log.Error($"Failed to verify the license: {parseError}");
                return (null, LicensingError.InvalidLicense);
            }

            _log.Info("Validating the license.");
            if (!ValidateLicense(userLicense, melvodexId, out var validationError))
            {
                _log.Error($"Invalid license: {validationError}");

                if (validationError == LicensingError.ExpiredLicense)
                {
                    _log.Warn("License is expired.");
                }
                else if (validationError == LicensingError.OfflineTokenExpired)
                {
                    _log.Warn("License token is expired.");
                }
                else
                {
                    _log.Error($"License validation failed: {validationError}");
                }

                // Saved before the refresh because the refresh overwrites licenseError, and the
                // original reason may still be the one reported.
                var storedErr = validationError;
                (rawLicense, licenseError) = await GetFreshLicenseAndSaveIt(melvodexId);
                if (licenseError == LicensingError.None && !string.IsNullOrEmpty(rawLicense))
                {
                    (signedHeader, userLicense, parseError) = ParseAndVerifyLicense(rawLicense);
                    var freshValidationError = LicensingError.None;
                    if (string.IsNullOrEmpty(parseError) && ValidateLicense(userLicense, melvodexId, out freshValidationError))
                    {
                        _log.Info("Fresh license successfully retrieved and validated.");
                        return (userLicense, LicensingError.None);
                    }

                    _log.Error($"Failed to validate fresh license: {parseError ?? freshValidationError.ToString()}");
                    // A fresh license that fails to parse is reported as InvalidLicense; one that
                    // parses but fails validation reports the specific validation error.
                    return (null, string.IsNullOrEmpty(parseError) ? freshValidationError : LicensingError.InvalidLicense);
                }

                // A refresh that never got a real answer (network error, logged out, unusable
                // response) keeps the cached license's error, so callers still learn why the
                // stored copy was refused; a real backend refusal such as RenewalRejected or
                // SeatUnavailable wins instead.
                return (null, RefreshReachedTheBackend(licenseError) ? licenseError : storedErr);
            }

            // Start fetching a new license in the background to renew the offline token
            // if necessary. The response will be written to storage for the next call.
            _log.Info("Local license valid. Fetching a fresh license in the background.");
            // Not awaited; the valid cached license is returned at once while a renewal is fetched
            // and stored for the next call.
            FetchFreshLicenseInBackground(melvodexId);

            _log.Info("License successfully retrieved and validated.");
            return (userLicense, LicensingError.None);
        }


        // Parses and verifies the signed license and checks that it was issued to the
        // expected user before overwriting the stored license.
        public static LicensingError VerifyAndStore(string signedLicense, string expectedUserId)
        {
            if (string.IsNullOrEmpty(signedLicense))
                return LicensingError.NoLicense;
            if (string.IsNullOrEmpty(expectedUserId))
                return LicensingError.UserNotLoggedIn;

            var (header, userLicense, err) = ParseAndVerifyLicense(signedLicense);
            // Any non-null error string rejects the license; ParseAndVerifyLicense returns null
            // only on success.
            if (err != null)
                return LicensingError.InvalidLicense;

            // Refuses to overwrite the stored license with one issued to someone else, even when
            // its signature is valid.
            if (userLicense == null || userLicense.IssuedTo != expectedUserId)
            {
                _log.Error("Refusing to store license whose IssuedTo does not match returned userId");
                return LicensingError.NotIssuedToUser;
            }

            return SaveLicenseToStorage(signedLicense);
        }

        // Write the raw license response to storage
        private static LicensingError SaveLicenseToStorage(string rawLicense)
        {
            if (string.IsNullOrEmpty(rawLicense))
            {
                return LicensingError.NoLicense;
            }

            var melvodexDir = BackendClient.GetMelvodexStorageDir();
            // The storage directory is created before the write so a first run does not fail for a
            // missing folder; an exception from this call is not caught.
            Directory.CreateDirectory(melvodexDir);

            var path = Path.Combine(melvodexDir, LicenseStoreFileName);
            try
            {
                // Overwrites the previous license in one write with no backup, so a failed write
                // can leave no usable license on disk.
                File.WriteAllText(path, rawLicense);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to save the license to storage: {e.Message}");
                return LicensingError.LicenseStorageWriteError;
            }

            return LicensingError.None;
        }

        // Read the license from storage
        private static (string rawLicense, LicensingError error) GetLicenseFromStorage()
        {
            var storagePath = BackendClient.GetMelvodexStorageDir();
            var licenseFilePath = Path.Combine(storagePath, LicenseStoreFileName);        

            string rawLicense; // JSON text
            try
            {
                // Returns the raw text unchanged; an empty file comes back with error None, so
                // callers also check for an empty string.
                rawLicense = File.ReadAllText(licenseFilePath);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to read the license from storage: {e.Message}");
                return (null, LicensingError.LicenseStorageReadError);
            }
            
            return (rawLicense, LicensingError.None);
        }

        // Verify the license signature and parse it
        // out the license details.
        private static (SignedLicenseHeader header, UserLicense license, string errMsg) ParseAndVerifyLicense(string signedLicense)
        {
            var parts = signedLicense.Split('.');
            if (parts.Length != 3)
            {
                _log.Error("Invalid license format");
                return (null, null, "Invalid license format");
            }

            SignedLicenseHeader header;
            try
            {
                header = JsonSerializer.Deserialize<SignedLicenseHeader>(Base64UrlDecode(parts[0]));
            }
            catch (Exception e)
            {
                _log.Error($"Failed to decode the license header: {e.Message}");
                return (null, null, "Invalid license format");
            }

            if (header == null)
            {
                _log.Error("Failed to parse the license header");
                return (null, null, "Invalid license format");
            }

            if (!header.Validate(out var err))
            {
                _log.Error($"Invalid license header: {err}");
                return (null, null, "Invalid license format");
            }

            UserLicense userLicense;
            try
            {
                userLicense = JsonSerializer.Deserialize<UserLicense>(Base64UrlDecode(parts[1]));
            }
            catch (Exception e)
            {
                _log.Error($"Failed to decode the license details: {e.Message}");
                return (null, null, "Invalid license format");
            }

            if (userLicense == null)
            {
                _log.Error("Failed to parse the license details");
                return (null, null, "Invalid license format");
            }
            
            // Header and body are decoded and checked before the signature, so a malformed token
            // is reported as a format error even when its signature would also fail.
            if (!userLicense.Validate(out err))
            {
                _log.Error($"Invalid license details: {err}");
                return (null, null, "Invalid license format");
            }

            // The signature covers the two encoded parts exactly as they appear in the token,
            // joined by a dot, not the decoded JSON; re-encoding them would break verification.
            var dataToVerify = Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");
            // A signature part that is not valid Base64 throws here, outside any try block, so the
            // exception reaches the caller of ParseAndVerifyLicense.
            var signature = Base64UrlDecode(parts[2]);

            err = VerifySignature(dataToVerify, signature);
            if (err != null)
            {
                _log.Error($"Failed to verify the license signature: {err}");
                return (null, null, "Invalid license signature");
            }

            return (header, userLicense, null);
        }


        // Fetch a fresh license from the backend
        private static async Task<(string response, LicensingError error)> GetFreshLicense(string melvodexId)
        {
            var relativeUrl = "api/v3/users/" + melvodexId + "/license";
            var clientVersion = BackendClient.GetClientVersion();
            if (!string.IsNullOrEmpty(clientVersion))
            {
                relativeUrl += "?clientVersion=" + Uri.EscapeDataString(clientVersion);
            }

            // Reach the backend with an authenticated request, then classify the failure:
            //   request error -> UserNotLoggedIn when not logged in, otherwise BackendError
            //   no response -> InternalError
            //   non-success status -> see ClassifyFetchFailure
            var (response, fetchError) = await BackendClient.SendAuthenticatedApiRequest(
                relativeUrl,
                new HttpRequestMessage(HttpMethod.Get, ""));

            if (fetchError != null)
            {
                _log.Warn($"Failed to get a fresh license from the backend: {fetchError}");
                // Logged-out state is recognised only by this exact message text; any change to
                // that text makes it fall through to BackendError.
                if (fetchError == "Not logged in. Please login and try again.")
                {
                    return (null, LicensingError.UserNotLoggedIn);
                }
                return (null, LicensingError.BackendError);
            }
            if (response == null)
            {
                _log.Error($"Internal Error: Http response is null");
                return (null, LicensingError.InternalError);
            }

            if (!response.IsSuccessStatusCode)
            {
                _log.Error($"Failed to get the license: {(int)response.StatusCode} {response.ReasonPhrase}");
                return (null, ClassifyFetchFailure(response.StatusCode));
            }

            return (await response.Content.ReadAsStringAsync(), LicensingError.None);
        }

        // Did a failed renewal actually reach the backend and get a meaningful answer?
        // False for no error, an unusable response, BackendError (network/timeout) and
        // a logged-out user - in those cases the cached license error is kept instead.
        private static bool RefreshReachedTheBackend(LicensingError refreshErr)
        {
            // Only errors that prove the backend answered return true; InvalidLicense is listed
            // here because an empty or unverifiable response is not treated as a real answer.
            switch (refreshErr)
            {
                case LicensingError.None:
                case LicensingError.InvalidLicense:
                case LicensingError.BackendError:
                case LicensingError.UserNotLoggedIn:
                    return false; // network failure, unusable response or pre-auth state
                default:
                    return true; // backend reached and gave a real answer
            }
        }

        // Classify a non-success backend response into the most precise LicensingError:
        //   401 - the request was rejected upstream -> RenewalRejected
        //   403 / 404 - the server refused license issuance -> SeatUnavailable
        //   other (5xx, etc.) - transient or unexpected -> InternalError
        private static LicensingError ClassifyFetchFailure(HttpStatusCode status)
        {
            // Only 401, 403 and 404 get their own errors; every other non-success status,
            // including 5xx, becomes InternalError, which RefreshReachedTheBackend counts as a
            // real answer.
            switch (status)
            {
                case HttpStatusCode.Unauthorized:
                    return LicensingError.RenewalRejected;
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                    return LicensingError.SeatUnavailable;
                default:
                    return LicensingError.InternalError;
            }
        }

        // Validate the license details
        private static bool ValidateLicense(UserLicense license, string melvodexId, out LicensingError error)
        {
            error = LicensingError.None;

            if (license == null)
            {
                error = LicensingError.NoLicense;
                return false;
            }

            if (!license.IsValid)
            {
                error = LicensingError.InvalidLicense;
                return false;
            }

            // An ordinal, case-sensitive comparison: the stored IssuedTo must match the current id
            // character for character.
            if (license.IssuedTo != melvodexId)
            {
                error = LicensingError.NotIssuedToUser;
                return false;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Times are Unix seconds in UTC, so a device clock set behind IssuedAt makes a fresh
            // license report NotYetValid.
            if (now < license.IssuedAt)
            {
                // Not valid yet.
                error = LicensingError.NotYetValid;
                return false;
            }

            // The offline token deadline is checked before the overall expiry; once the token has
            // lapsed, ExpiredLicense replaces OfflineTokenExpired only if ExpiresAt has also
            // passed. A license past ExpiresAt but still inside its token window passes this
            // check.
            if (now > license.LicenseTokenExpiresAt)
            {
                error = LicensingError.OfflineTokenExpired;

                if (now > license.ExpiresAt)
                {
                    error = LicensingError.ExpiredLicense;
                }

                // License token expired
                return false;
            }

            // Also verify that the license was issued by the configured backend environment.
            if (license.Issuer != BackendClient.GetBackendConfig().BackendApiDomain)
            {
                // Distinct error case - "can't renew from here".
                error = LicensingError.InvalidIssuer;
                _log.Error("Invalid license issuer - wrong environment?");
                return false;
            }

            return true;
        }


        // 
        // License Signature
        //

        // Contains the signature headers from the signed token
        public class SignedLicenseHeader
        {
            [JsonPropertyName("alg")]
            public string Alg { get; set; }

            [JsonPropertyName("kid")]
            public string Kid { get; set; }

            [JsonPropertyName("ver")]
            public string Ver { get; set; }

            // SignedLicenseHeader::Validate is a short function that validates that the signature header is valid
            public bool Validate(out string errMsg)
            {
                errMsg = null;

                // Only RS256, the pinned key id and version "1" are accepted; a header naming any
                // other algorithm is rejected before the signature is checked.
                if (Alg != "RS256")
                {
                    errMsg = "Invalid alg";
                    return false;
                }

                if (Kid != SignatureKeyId)
                {
                    errMsg = "Invalid kid";
                    return false;
                }

                if (Ver != "1")
                {
                    errMsg = "Invalid ver";
                    return false;
                }

                return true;
            }
        }


        // 
        // License Data
        //

        public class UserLicense
        {
            // Backend License fields
            [JsonPropertyName("licenseId")]
            public string LicenseId { get; set; }

            [JsonPropertyName("isValid")]
            public bool IsValid { get; set; }
            [JsonPropertyName("issuedAt")]
            public long IssuedAt { get; set; }

            [JsonPropertyName("expiresAt")]
            public long ExpiresAt { get; set; }

            [JsonPropertyName("licenseTokenExpiresAt")]
            public long LicenseTokenExpiresAt { get; set; }

            [JsonPropertyName("issuedTo")]
            public string IssuedTo { get; set; }
            [JsonPropertyName("organization")]
            public string Organization { get; set; }

            [JsonPropertyName("organizationId")]
            public string OrganizationId { get; set; }

            // Value of the UserLicense::OrganizationTypeEnum enum.
            [JsonPropertyName("organizationType")]
            public string OrganizationType { get; set; }

            [JsonPropertyName("salesChannel")]
            public string SalesChannel { get; set; }

            [JsonPropertyName("accountType")]
            public string AccountType { get; set; }

            [JsonPropertyName("issuer")]
            public string Issuer { get; set; }

            // Solo or Team user
            public enum OrganizationTypeEnum
            {
                Personal,  
                Business
            }

            // Validate license details.
            public bool Validate(out string errMsg)
            {
                errMsg = null;

                if (string.IsNullOrEmpty(LicenseId))
                {
                    errMsg = "Invalid licenseId";
                    return false;
                }

                // Times are Unix seconds; zero or negative means the field was missing or invalid,
                // since a missing number deserializes to 0.
                if (IssuedAt <= 0)
                {
                    errMsg = "Invalid issuedAt";
                    return false;
                }

                if (ExpiresAt <= 0)
                {
                    errMsg = "Invalid expiresAt";
                    return false;
                }

                if (LicenseTokenExpiresAt <= 0)
                {
                    errMsg = "Invalid licenseTokenExpiresAt";
                    return false;
                }

                if (string.IsNullOrEmpty(IssuedTo))
                {
                    errMsg = "Invalid issuedTo";
                    return false;
                }

                if (string.IsNullOrEmpty(Organization))
                {
                    errMsg = "Invalid organization";
                    return false;
                }

                if (string.IsNullOrEmpty(Issuer))
                {
                    errMsg = "Invalid issuer";
                    return false;
                }

                return true;
            }
        }

        // Private utility functions below

        private static async Task<(string response, LicensingError error)> GetFreshLicenseAndSaveIt(string melvodexId)
        {
            var (response, fetchError) = await GetFreshLicense(melvodexId);
            if (fetchError != LicensingError.None || string.IsNullOrEmpty(response))
            {
                // Preserve the classified fetch failure rather than coercing it to NoLicense.
                // An empty response without an error is reported as InvalidLicense.
                if (fetchError == LicensingError.None)
                {
                    fetchError = LicensingError.InvalidLicense;
                }
                _log.Error($"Failed to get a fresh license from the backend: {fetchError}");
                return (response, fetchError);
            }

            // Verified before saving so a response that cannot be verified never overwrites the
            // stored license; only the signature and format are checked here, not the owner or
            // dates.
            var parseResult = ParseAndVerifyLicense(response);
            if (!string.IsNullOrEmpty(parseResult.errMsg))
            {
                _log.Error($"Refusing to store an unverifiable license: {parseResult.errMsg}");
                return (null, LicensingError.InvalidLicense);
            }

            fetchError = SaveLicenseToStorage(response);
            if (fetchError != LicensingError.None)
                _log.Error($"Failed to save fresh license to storage: {fetchError}");

            return (response, fetchError);
        }

        // Trigger an async take for a new license - to be used in the background
        private static async void FetchFreshLicenseInBackground(string melvodexId)
        {
            try
            {
                var (_, saveError) = await GetFreshLicenseAndSaveIt(melvodexId);
                if (saveError != LicensingError.None)
                {
                    _log.Warn($"Failed to fetch a fresh license in the background: {saveError}");
                }
            }
            catch (Exception e)
            {
                _log.Warn($"EXCEPTION: Failed to fetch a fresh license in the background: {e.Message}");
            }
        }

        // Verify the signature of the license.
        private static string VerifySignature(
            byte[] dataToVerify, byte[] signature)
        {
            var publicKeyPEM = LicensePublicKeyPem;
            using (var stringReader = new StringReader(publicKeyPEM))
            {
                var pemReader = new PemReader(stringReader);
                // The result is null when the PEM holds no readable key, and the call returns
                // "Internal error" rather than treating the license as invalid.
                var keyParameters = pemReader.ReadObject() as AsymmetricKeyParameter;

                // Always expecting an RSA key in the PEM format.
                if (keyParameters == null)
                {
                    _log.Error("Failed to read the public key");
                    return "Internal error";
                }

                // Create a Signer that uses the PublicKeyParameter to verify the signature
                var signer = SignerUtilities.GetSigner("SHA256withRSA");
                // false sets up the signer to verify, not to sign, using the public key.
                signer.Init(false, keyParameters);

                // Add the data to the signer
                signer.BlockUpdate(dataToVerify, 0, dataToVerify.Length);

                var sigIsValid = signer.VerifySignature(signature);
                if (!sigIsValid)
                {
                    _log.Error("Failed to verify the signature");
                    return "Invalid signature";
                }

                return null;
            }
        }

        // Decodes Base64Url-encoded token parts, as used by the JWT format.
        private static byte[] Base64UrlDecode(string base64Url)
        {
            // Restores standard Base64 from the URL-safe alphabet and re-pads it; for example a
            // 22-character part has length % 4 == 2 and gets "==" to make 24.
            var base64 = base64Url.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            // A length with remainder 1 gets no padding and this call throws a FormatException.
            return Convert.FromBase64String(base64);
        }

        // Tests may override the verification keys through TestHooks.
        private static string SignatureKeyId => TestHooks.SignatureKeyIdOverride ?? SignatureKeyIdDefault;
        /// <summary>
        /// A non-null TestHooks override replaces the production key, so any code that sets it
        /// changes which signatures are accepted.
        /// </summary>
        private static string LicensePublicKeyPem => TestHooks.PublicKeyPemOverride ?? LicensePublicKeyPemDefault;

        // Production values are defined here.
        private const string SignatureKeyIdDefault = "bb512d6d4096";
        /// <summary>
        /// The key is parsed from this PEM on every signature check; VerifySignature reports
        /// "Internal error" if it does not read back as an asymmetric key.
        /// </summary>
        private const string LicensePublicKeyPemDefault = "-----BEGIN PUBLIC KEY-----MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAraUWZiCxHqVFF/4MRL9ntNLsu3+YaRXi2CxfBXFAz0s2nSVDx4yGOv8XOOFXUVj9VsO7WrtNVSRi7YJUTkUgprJgwjxZSZ25y5M9pEzu2lIANummzKKxXP6u1zSNIIuV52eMxyVb0YjPvUe73aA8bUDcpAEFtyFADcc9qKsuneL4ZjzajXEk7UzqxeFV/DkIVDRo64zTPMwuEHHMz+KU1wYIURzHhbAomN4NMc/RYLfcr/QklWmSlUwDcpkGjJbOKongsS88hwayLrUFR9o5/OzHQzgCscxf8KcpVpFXJTiXyI3/3QHqpfHGb0MiUIefhZM3RLv7Kl530K0fJefjuwIDAQAB-----END PUBLIC KEY-----";

        // Main logger object
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("Licensing");
    }
}
