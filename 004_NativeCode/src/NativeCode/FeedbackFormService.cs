using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using static Backend.SpaceOsAuthentication;
using log4net;
using NativeServices;


namespace NativeCode
{    
    //Ignore Spelling: Backend

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class FeedbackFormService : IFeedbackFormService
    {
        private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");

        private AuthClient authClient = new AuthClient(new AuthClientConfig
        {
            CustomProtocolScheme = SpaceOsLoginService.customProtocolScheme,
            BackendConfig = BackendClient.GetBackendConfig()
        });

        private const string AttachmentFileName = "jalrira_log.zip";

        /// <summary>
        /// Set by the constructor from the FeedbackFormSendTimeoutInSeconds setting (40 s when it
        /// is absent). UploadTimeoutFor treats 0 as 40 s, and CheckInternetConnection uses it as
        /// given.
        /// </summary>
        private static int _feedbackFormSendTimeoutInSeconds;

        private string SystemUILogFileNameFullPath;

        private Dictionary<FeedbackFormErrorCodes, string> feedbackFormErrorMessagesEnumToString;

        /// <summary>
        /// This is 256 KB/s, assumed as the slowest upload rate when the PUT timeout is sized; see
        /// UploadTimeoutFor.
        /// </summary>
        private const long AssumedUploadBytesPerSecond = 262144L;

        /// <summary>
        /// This is the upper bound on any attachment upload timeout, however large the zip is.
        /// </summary>
        private static readonly TimeSpan MaxUploadTimeout = TimeSpan.FromMinutes(15);

        /// <summary>
        /// These names are relative to the bundle root. Entries that contain "*" are expanded as
        /// glob patterns. The "exepath" prefix is replaced by a path three levels above the
        /// application base directory.
        /// </summary>
        private static readonly List<string> additionalFilesToSend = new List<string>
        {
            "Player.log",
            "Player-prev.log",
            "WinSystemUI.log",
            "WinSystemUI-gpuUpdate.log",
            "Backend.log",
            "crash.*.log",
            "alienWatchdog.log",
            "alienWatchdog.ndjson",
            "exepath\\nrsdk*.txt"
        };

        /// <summary>
        /// These are absolute source paths paired with flat entry names, so they land at the root
        /// of the archive whatever their folder was. A source that is missing is logged and
        /// skipped.
        /// </summary>
        private static readonly List<(string sourcePath, string archiveName)> externalFilesToSend = new List<(string sourcePath, string archiveName)>
        {
            ("C:\\ProgramData\\Melvodex\\VirtualDisplay\\vdlog.txt", "vdlog.txt"),
            ("C:\\ProgramData\\Melvodex\\VirtualDisplay\\vdlog.ndjson", "vdlog.ndjson"),
            ("C:\\ProgramData\\Melvodex\\Spacedog\\spacedog.log", "spacedog.log"),
            ("C:\\ProgramData\\Melvodex\\Spacedog\\spacedog.ndjson", "spacedog.ndjson"),
            ("C:\\ProgramData\\Melvodex\\Spacedog\\last-exit.json", "last-exit.json"),
            ("C:\\ProgramData\\Melvodex\\Spacedog\\livekernelreports.ndjson", "livekernelreports.ndjson")
        };

        public FeedbackFormService()
        {
            feedbackFormErrorMessagesEnumToString = new Dictionary<FeedbackFormErrorCodes, string>
            {
                { FeedbackFormErrorCodes.Success, "" },
                { FeedbackFormErrorCodes.NotLoggedIn, "You are not logged in. Please log in and try again." },
                { FeedbackFormErrorCodes.NoConnection, "No internet connection. Please check your connection and try again." },
                { FeedbackFormErrorCodes.SocketException, "Could not reach the server. Please try again later." },
                { FeedbackFormErrorCodes.NoAttachmentFile, "The log files could not be collected." },
                { FeedbackFormErrorCodes.AttachmentUploadFailed, "Your feedback was sent, but the log files could not be uploaded." },
                { FeedbackFormErrorCodes.InternalError, "Something went wrong while sending your feedback." },
                { FeedbackFormErrorCodes.Unknown, "An unknown error occurred. Please try again." },
            };
            // The file that log4net writes the WinSystemUI log to.
            SystemUILogFileNameFullPath = LogManager.GetRepository().GetAppenders().OfType<log4net.Appender.FileAppender>()
                .Select(a => a.File).FirstOrDefault(f => Path.GetFileName(f).Equals("WinSystemUI.log", StringComparison.OrdinalIgnoreCase));
            _feedbackFormSendTimeoutInSeconds = int.TryParse(System.Configuration.ConfigurationManager.AppSettings["FeedbackFormSendTimeoutInSeconds"], out var seconds) ? seconds : 40;
        }

        public async Task<bool> IsLoggedin()
        {
            return await IsLoggedInForCurrentAuthMode();
        }

        private async Task<bool> IsLoggedInForCurrentAuthMode()
        {
            // In "license" mode, being logged in means holding a stored license that loads without
            // error. In every other mode it means having a valid access token.
            if (BackendClient.GetAuthMode() == "license")
            {
                var (license, err) = await Licensing.GetStoredLicense();
                return err == Licensing.LicensingError.None && license != null;
            }
            return await authClient.HasValidAccessToken();
        }

        private async Task<(String username, String email)> GetUserIdentityForFeedback()
        {
            if (BackendClient.GetAuthMode() == "license")
            {
                var (license, err) = await Licensing.GetStoredLicense();
                // The licensed identity carries only IssuedTo and never an email. When IssuedTo is
                // empty, both fields are sent empty.
                if (err == Licensing.LicensingError.None && license != null && !string.IsNullOrEmpty(license.IssuedTo))
                {
                    return (license.IssuedTo, "");
                }
                return ("", "");
            }

            var userProfile = authClient.GetUserProfile();
            // A missing profile results in empty strings rather than null in the JSON.
            return (userProfile?.Name ?? "", userProfile?.Email ?? "");
        }

        public async Task<string> SendFeedback(string feedbackType, string feedback, bool hasAttachment, bool attachImage, string imageContent)
        {
            _log.Info($"SendFeedback called. feedbackType='{feedbackType}', hasAttachment={hasAttachment}, attachImage={attachImage}, timeoutSec={_feedbackFormSendTimeoutInSeconds}");

            // The checks run in this order on purpose: login first, then connectivity. That way a
            // logged-out user gets the NotLoggedIn message even when offline.
            if (!await IsLoggedInForCurrentAuthMode())
            {
                _log.Warn("SendFeedback aborted: user is not logged in");
                return feedbackFormErrorMessagesEnumToString[FeedbackFormErrorCodes.NotLoggedIn];
            }

            if (await CheckInternetConnection() == false)
            {
                _log.Warn("SendFeedback aborted: no internet connection");
                return feedbackFormErrorMessagesEnumToString[FeedbackFormErrorCodes.NoConnection];
            }

            // Convert image to file
            string attachedImagePath = "";
            // The screenshot is written to a temp file before the metadata POST. If the save
            // fails, the path is "" and the bundle goes out without the image.
            if (attachImage && !string.IsNullOrEmpty(imageContent))
            {
                attachedImagePath = await SaveBase64EncodedImageToTemp(imageContent, "screenshot");
            }

            FeedbackFormErrorCodes result;
            try
            {
                // The metadata POST always comes first, because its response supplies the
                // presigned URL that the attachment PUT needs.
                var (response, metadataErrorCode) = await PostFeedbackMetadataAsync(feedbackType, feedback, hasAttachment);

                if (metadataErrorCode != FeedbackFormErrorCodes.Success)
                {
                    // On a metadata failure the response is null, so this branch must come before
                    // any use of response.attachmentUrl.
                    result = metadataErrorCode;
                }
                else if (!hasAttachment)
                {
                    _log.Info("SendFeedback: success (no attachment requested)");
                    result = FeedbackFormErrorCodes.Success;
                }
                else if (string.IsNullOrEmpty(response.attachmentUrl))
                {
                    _log.Warn("SendFeedback: backend accepted feedback but returned no attachmentUrl. The Slack notification will reference an S3 object that was never uploaded.");
                    result = FeedbackFormErrorCodes.Unknown;
                }
                else
                {
                    // The upload runs on a worker thread and is tracked so shutdown can wait for it to finish.
                    var uploadTask = Task.Run(() => UploadAttachmentAsync(response.attachmentUrl, attachedImagePath));
                    // The task is registered before it is awaited, so WaitForPendingUploads can
                    // still see it if shutdown begins during the await.
                    TrackPendingUpload(uploadTask);
                    result = await uploadTask;
                }
            }
            catch (WebException webEx)
            {
                _log.Warn("SendFeedback failed with WebException: " + webEx.Message, webEx);
                result = FeedbackFormErrorCodes.NoConnection;
            }
            catch (OperationCanceledException cancelEx)
            {
                _log.Warn($"SendFeedback cancelled after timeout ({_feedbackFormSendTimeoutInSeconds}s): {cancelEx.Message}", cancelEx);
                // A cancellation that reaches this point is reported as SocketException, not as a
                // distinct timeout code.
                result = FeedbackFormErrorCodes.SocketException;
            }
            catch (Exception ex)
            {
                _log.Error("SendFeedback failed with unexpected exception: " + ex.Message, ex);
                result = FeedbackFormErrorCodes.InternalError;
            }

            _log.Info($"SendFeedback returning {result}");
            // Every FeedbackFormErrorCodes value that can be assigned above must have an entry in
            // this dictionary, or this indexer throws KeyNotFoundException.
            return feedbackFormErrorMessagesEnumToString[result];
        }

        /// <summary>
        /// POSTs feedback metadata to the backend. The JSON is built via
        /// <see cref="JsonSerializer"/> so any character in the feedback (newlines,
        /// quotes, backslashes, Unicode) is escaped properly — a hand-built JSON
        /// string would produce parse errors on the backend.
        /// </summary>
        private async Task<(FeedbackFormResponse response, FeedbackFormErrorCodes errorCode)> PostFeedbackMetadataAsync(
            string feedbackType, string feedback, bool hasAttachment)
        {
            var (userName, userEmail) = await GetUserIdentityForFeedback();

            var content = new FeedbackFormContent(
                feedbackType,
                feedbackType,
                feedback,
                userName,
                userEmail,
                JalriraUtils.GetVersion(),
                JalriraUtils.GetHostInfo(),
                Environment.OSVersion.ToString()
            );

            if (hasAttachment)
            {
                // When numOfParts is 1, the backend is told to expect a single attachment named
                // jalrira_log.zip. Without an attachment, numOfParts stays 0 and the name stays
                // "".
                content.numOfParts = 1;
                content.attachmentFileName = AttachmentFileName;
            }

            string jsonBody = JsonSerializer.Serialize<FeedbackFormContent>(content);

            using var request = new HttpRequestMessage(HttpMethod.Post, "")
            {
                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
            };

            _log.Info("POST api/v3/reports/feedback");
            var (response, errMsg) = await BackendClient.SendAuthenticatedApiRequest("api/v3/reports/feedback", request);

            // The response is disposed here because the using block below is never reached on this
            // path.
            if (errMsg != null || response == null)
            {
                _log.Warn($"POST api/v3/reports/feedback failed at transport: errMsg='{errMsg}'");
                response?.Dispose();
                // Only this exact message string from BackendClient maps to NotLoggedIn. Any other
                // transport error becomes SocketException, so changing that text upstream silently
                // changes the code returned here.
                var code = errMsg == "Not logged in. Please login and try again." ? FeedbackFormErrorCodes.NotLoggedIn : FeedbackFormErrorCodes.SocketException;
                return (null, code);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await SafeReadAsStringAsync(response.Content);
                    _log.Warn($"POST api/v3/reports/feedback returned HTTP {(int)response.StatusCode} {response.StatusCode}. Body: {errorBody}");
                    return (null, FeedbackFormErrorCodes.SocketException);
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                _log.Info($"POST api/v3/reports/feedback success. Response length={responseBody.Length}");

                try
                {
                    // A body of JSON null deserializes to null without throwing, and the result is
                    // still reported as Success. The caller then dereferences it when an
                    // attachment was requested.
                    var r = JsonSerializer.Deserialize<FeedbackFormResponse>(responseBody);
                    return (r, FeedbackFormErrorCodes.Success);
                }
                catch (JsonException parseEx)
                {
                    _log.Error($"POST api/v3/reports/feedback: failed to parse backend response: {parseEx.Message}. Body: {responseBody}", parseEx);
                    return (null, FeedbackFormErrorCodes.SocketException);
                }
            }
        }

        /// <summary>
        /// How long we allow the zip transfer itself. The caller-configured send timeout is an
        /// overhead allowance (auth round trip etc.); the transfer time grows with the payload so a
        /// multi-hundred-MB attachment can actually finish. Assume 256 KB/s as a deliberately
        /// pessimistic floor and cap at 15 minutes so a stalled connection cannot hold the app forever.
        /// </summary>
        internal static TimeSpan UploadTimeoutFor(long sizeBytes, int configuredSeconds)
        {
            // A configured timeout of zero or less falls back to a 40 second overhead allowance.
            // The same zero also reaches CheckInternetConnection, where it builds a token source
            // that cancels at once.
            var overhead = configuredSeconds > 0 ? (double)configuredSeconds : 40;
            // Negative sizes count as zero. Worked example: 100 MB is 104857600 bytes, which at
            // 262144 B/s is 400 s of transfer; with 40 s of overhead the timeout is 440 s. At 200
            // MB the total is 840 s, which the cap cuts to 900 s only when the sum goes above it.
            var transfer = Math.Max(0, sizeBytes) / (double)AssumedUploadBytesPerSecond;
            var timeout = TimeSpan.FromSeconds(overhead + transfer);
            // The result is never more than MaxUploadTimeout. From about 225 MB with 40 s of
            // overhead, the cap is the value that applies.
            return timeout > MaxUploadTimeout ? MaxUploadTimeout : timeout;
        }

        /// <summary>
        /// PUTs the zip to the presigned S3 URL. The file is streamed from disk (never read fully
        /// into memory) and the client timeout scales with the file size.
        /// </summary>
        private async Task<FeedbackFormErrorCodes> UploadAttachmentAsync(string attachmentUrl, string attachedImagePath)
        {
            // PrepareFileToUpload swallows its own errors and always returns the staging path. The
            // existence check below is therefore what detects a bundle that failed to build.
            string fileToUpload = PrepareFileToUpload(attachedImagePath);

            if (!File.Exists(fileToUpload))
            {
                _log.Warn($"UploadAttachment: zip not found at '{fileToUpload}' after PrepareFileToUpload. Skipping PUT.");
                return FeedbackFormErrorCodes.NoAttachmentFile;
            }

            long sizeBytes = new FileInfo(fileToUpload).Length;
            string uploadHost = TryGetHost(attachmentUrl);
            var uploadTimeout = UploadTimeoutFor(sizeBytes, _feedbackFormSendTimeoutInSeconds);

            _log.Info($"UploadAttachment: PUT {sizeBytes} bytes from '{fileToUpload}' to host '{uploadHost}'. " +
                      $"Timeout={uploadTimeout.TotalSeconds:F0}s (configured overhead {_feedbackFormSendTimeoutInSeconds}s " +
                      $"+ transfer at {AssumedUploadBytesPerSecond} B/s, capped at {MaxUploadTimeout.TotalSeconds:F0}s)");

            if (sizeBytes == 0)
            {
                // A zero-byte zip is still PUT on purpose, so the failure shows up on the server
                // side.
                _log.Warn($"UploadAttachment: zip at '{fileToUpload}' is 0 bytes. Uploading anyway so the failure is visible server-side.");
            }

            // Stream from disk instead of File.ReadAllBytes so a multi-hundred-MB zip never has to be
            // fully resident in memory.
            using var fileStream = new FileStream(fileToUpload, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            using var attachmentRequest = new HttpRequestMessage(HttpMethod.Put, attachmentUrl)
            {
                Content = new StreamContent(fileStream)
            };
            attachmentRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

            // The timeout is applied through a token rather than HttpClient.Timeout, because the
            // client is shared through BackendClient.
            using var attachmentCts = new CancellationTokenSource(uploadTimeout);
            var sw = Stopwatch.StartNew();
            try
            {
                // The presigned URL is absolute, so it is sent as is, without the backend auth
                // handling used for the metadata POST.
                using var putResponse = await BackendClient.BackendClientHttpClient.SendAsync(attachmentRequest, attachmentCts.Token);
                sw.Stop();

                if (putResponse.IsSuccessStatusCode)
                {
                    var etag = putResponse.Headers.ETag?.Tag ?? "(none)";
                    _log.Info($"UploadAttachment: PUT succeeded in {sw.ElapsedMilliseconds}ms ({sizeBytes} bytes). ETag={etag}");
                    return FeedbackFormErrorCodes.Success;
                }

                var putErrorBody = await SafeReadAsStringAsync(putResponse.Content);
                _log.Warn($"UploadAttachment: PUT returned HTTP {(int)putResponse.StatusCode} {putResponse.StatusCode} after {sw.ElapsedMilliseconds}ms. Body: {putErrorBody}");
                return FeedbackFormErrorCodes.AttachmentUploadFailed;
            }
            catch (OperationCanceledException) when (attachmentCts.IsCancellationRequested)
            {
                sw.Stop();
                _log.Warn($"UploadAttachment: PUT cancelled by client timeout after {sw.ElapsedMilliseconds}ms (limit={_feedbackFormSendTimeoutInSeconds}s, size={sizeBytes} bytes). Backend feedback row exists but S3 object will be missing.");
                return FeedbackFormErrorCodes.AttachmentUploadFailed;
            }
            catch (HttpRequestException reqEx)
            {
                sw.Stop();
                _log.Warn($"UploadAttachment: PUT failed with HttpRequestException after {sw.ElapsedMilliseconds}ms ({sizeBytes} bytes): {reqEx.Message}", reqEx);
                return FeedbackFormErrorCodes.AttachmentUploadFailed;
            }
        }

        private static string TryGetHost(string url)
        {
            try { return new Uri(url).Host; }
            catch { return "(unparseable)"; }
        }

        private static readonly object _pendingUploadsLock = new();

        private static readonly List<Task> _pendingUploads = new();

        /// <summary>
        /// Remember a background attachment upload so the process does not exit while the log zip is
        /// still streaming.
        /// </summary>
        private static void TrackPendingUpload(Task task)
        {
            lock (_pendingUploadsLock)
            {
                // Completed tasks are pruned on each add, so the list only grows with uploads that
                // overlap in time.
                _pendingUploads.RemoveAll(t => t.IsCompleted);
                _pendingUploads.Add(task);
            }
        }

        /// <summary>
        /// Blocks briefly so an in-flight background upload can finish before the process exits.
        /// </summary>
        public static void WaitForPendingUploads(TimeSpan maxWait)
        {
            Task[] pending;
            lock (_pendingUploadsLock)
            {
                // The snapshot is taken under the lock and then waited on outside it, so new
                // uploads can still be tracked while shutdown waits.
                pending = _pendingUploads.Where(t => !t.IsCompleted).ToArray();
            }
            // Returns at once when nothing is pending, which avoids logging on every shutdown.
            if (pending.Length == 0) return;

            _log.Info($"Shutdown drain: waiting up to {maxWait.TotalSeconds}s for {pending.Length} feedback upload(s) to finish");
            var sw = Stopwatch.StartNew();
            bool allDone;
            try
            {
                allDone = Task.WaitAll(pending, maxWait);
            }
            catch (AggregateException ae)
            {
                _log.Warn("Shutdown drain: one or more uploads completed with exceptions: " + ae.Message);
                // WaitAll only throws once every task has finished, so a faulted upload still
                // counts as done here.
                allDone = true;
            }

            if (allDone)
            {
                _log.Info($"Shutdown drain: all feedback uploads finished in {sw.ElapsedMilliseconds}ms");
            }
            else
            {
                int stillRunning = pending.Count(t => !t.IsCompleted);
                _log.Warn($"Shutdown drain: {stillRunning} feedback upload(s) still running after {maxWait.TotalSeconds}s; abandoning. Those S3 objects may be missing.");
            }
        }

        /// <summary>
        /// Used only for diagnostics: it never throws and never returns null, so log lines can
        /// embed the result directly.
        /// </summary>
        private static async Task<string> SafeReadAsStringAsync(HttpContent content)
        {
            if (content == null) return "(no body)";
            try
            {
                return await content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                return "(failed to read body: " + e.Message + ")";
            }
        }


        private string PrepareFileToUpload(string attachedImagePath)
        {

            // find the local low path and append "Melvodex\\Jalrira"
            var bundleRoot = Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) + "\\LocalLow", "Melvodex", "Jalrira");
            var sessionsRoot = Path.Combine(bundleRoot, "sessions");

            // The zip is always staged locally first, under %LocalLow% (bundleRoot), then uploaded
            // via an S3 presigned URL.
            var fileToUpload = Path.Combine(bundleRoot, AttachmentFileName);

            try
            {
                // Clean up any existing file
                if (File.Exists(fileToUpload))
                {
                    // The previous bundle is deleted first, because ZipArchiveMode.Create fails
                    // when the file already exists.
                    File.Delete(fileToUpload);
                }

                // The bundle contains up to four recent session folders, each zipped separately.
                var sessionFolders = GetLatestSessionFolders(sessionsRoot, 4);
                var sessionZips = new List<(string sessionPath, string zipFilePath)>();
                for (int i = 0; i < sessionFolders.Count; i++)
                {
                    var sessionFolder = sessionFolders[i];
                    var zipFilePath = ZipSessionFolder(sessionFolder, bundleRoot, $"session_{i}");
                    // ZipSessionFolder returns the path even after an exception, so the file is
                    // checked here before it is bundled.
                    if (zipFilePath != null && File.Exists(zipFilePath))
                    {
                        sessionZips.Add((sessionFolder, zipFilePath));
                    }
                }

                string manifestPath = null;

                // Read the log files from the local install's bundle folder (%LocalLow%\Sightful\Jalrira),
                // which is where Unity (Player.log, Player-prev.log), the WinSystemUI native DLL
                // (Backend.log, WinSystemUI.log, WinSystemUI-gpuUpdate.log, crash.*.log), and
                // alienWatchdog write their logs.
                var rootForAdditionalFiles = bundleRoot;

                
                // Expand filenames with "*" pattern, to create a list of files to process
                var filesToProcess = new List<string>();
                // expand
                foreach (var filename in additionalFilesToSend)
                {
                    if (filename.Contains("*"))
                    {
                        try
                        {
                            if (filename.Contains("exepath"))
                            {
                                // if filename containts "exepath" then we need to expand it to the exepath
                                var filenameWithExepath = filename.Replace("exepath", "..\\..\\..");
                                // An "exepath" pattern is searched from the application base
                                // directory rather than bundleRoot. The results are full paths,
                                // and Path.Combine keeps them unchanged further down.
                                var files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, filenameWithExepath);
                                filesToProcess.AddRange(files);
                            }
                            else
                            {
                                filesToProcess.AddRange(Directory.GetFiles(rootForAdditionalFiles, filename));
                            }
                            // A pattern with no matches adds nothing. A pattern that cannot be
                            // searched is logged and skipped, never added literally.
                            continue;
                        }
                        catch (Exception e)
                        {
                            _log.Info("Error getting files: " + e.Message + ", Skipping");
                            continue;
                        }
                    }
                    filesToProcess.Add(filename);
                }

                // runt create zip folder
                using (var archive = ZipFile.Open(fileToUpload, ZipArchiveMode.Create))
                {
                    // First create an entry for each session zip so each can be unpacked independently.
                    var zipEntryMap = new List<(string sessionPath, string entryName)>();
                    foreach (var (sessionPath, sessionZip) in sessionZips)
                    {
                        try
                        {
                            if (File.Exists(sessionZip))
                            {
                                _log.Info("Adding " + sessionZip + " to the zip");
                                archive.CreateEntryFromFile(sessionZip, Path.GetFileName(sessionZip));

                                zipEntryMap.Add((sessionPath, Path.GetFileName(sessionZip)));
                            }
                        }
                        catch (Exception e)
                        {
                            _log.Info("Failed to add session zip " + sessionZip + ": " + e.Message);
                        }
                    }

                    // then for each file, add it to the zip
                    foreach (var filename in filesToProcess)
                    {
                        // The program's own log goes in once, from the file log4net writes (below).
                        if (File.Exists(SystemUILogFileNameFullPath) && Path.GetFileName(filename).Equals(Path.GetFileName(SystemUILogFileNameFullPath), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Plain names are joined to bundleRoot. Paths that are already absolute,
                        // from expanded patterns, pass through Path.Combine unchanged.
                        var fullPathFilename = Path.Combine(rootForAdditionalFiles, filename);

                        _log.Info("fileToZip = " + fullPathFilename);
                        if (File.Exists(fullPathFilename))
                        {
                            // try to create a copy of the file with a different name and read access
                            _log.Info("Adding " + fullPathFilename + " to the zip");

                            // the zip copy created adds the name of the directly of the file, so we need to remove it
                            var tempCopyFilename = fullPathFilename + ".bak";
                            // The log is copied before it is zipped, because the source may be
                            // held open for writing by the process that logs to it. The entry
                            // keeps the original file name, not the .bak name.
                            try
                            {
                                File.Copy(fullPathFilename, tempCopyFilename, true);
                                archive.CreateEntryFromFile(tempCopyFilename, Path.GetFileName(filename));
                                File.Delete(tempCopyFilename);
                            }
                            catch (Exception e)
                            {
                                _log.Info("Failed to add " + fullPathFilename + ": " + e.Message);
                            }
                        }
                        else
                        {
                            _log.Info("File " + filename + " does not exist");
                        }
                    }

                    // External logs that live outside the install dir (virtual display and watchdog logs).
                    foreach (var (sourcePath, archiveName) in externalFilesToSend)
                    {
                        try
                        {
                            if (File.Exists(sourcePath))
                            {
                                _log.Info($"Adding external log {sourcePath} to the zip as {archiveName}");
                                // Copy to a temp file first in case the source is open for write
                                var tempCopyFilename = Path.Combine(Path.GetTempPath(), archiveName + ".bak");
                                File.Copy(sourcePath, tempCopyFilename, true);
                                archive.CreateEntryFromFile(tempCopyFilename, archiveName);
                                File.Delete(tempCopyFilename);
                            }
                            else
                            {
                                _log.Info($"External log file {sourcePath} does not exist");
                            }
                        }
                        catch (Exception e)
                        {
                            _log.Info($"Failed to collect external log {sourcePath}: {e.Message}");
                        }
                    }

                    // Add correct SystemUI log file

                    if (File.Exists(SystemUILogFileNameFullPath))
                    {
                        
                        // try to create a copy of the file with a different name and read access
                        var tempCopyFilename = SystemUILogFileNameFullPath + ".bak";
                        File.Copy(SystemUILogFileNameFullPath, tempCopyFilename, true);
                        archive.CreateEntryFromFile(tempCopyFilename, Path.GetFileName(SystemUILogFileNameFullPath));
                        File.Delete(tempCopyFilename);
                        
                    }

                    // Check if we have an attached image and add it to the zip too
                    if (!string.IsNullOrEmpty(attachedImagePath) && File.Exists(attachedImagePath))
                    {
                        _log.Info($"Adding {attachedImagePath} to the zip");
                        var imageFileName = Path.GetFileName(attachedImagePath);
                        // The screenshot file stays in the temp folder after it is bundled;
                        // nothing shown here removes it.
                        archive.CreateEntryFromFile(attachedImagePath, imageFileName);
                    }

                    // Add evidence generated by the system at capture time.
                    AddGeneratedEvidence(archive, "system-events.ndjson",
                        FeedbackEvidenceCollector.TryWriteSystemEventsExtract);
                    AddGeneratedEvidence(archive, "display-topology.txt",
                        FeedbackEvidenceCollector.TryWriteDisplayTopology);
                    AddGeneratedEvidence(archive, "installed-drivers.ndjson",
                        FeedbackEvidenceCollector.TryWriteInstalledDrivers);

                    // Write a bundle manifest: which sessions are included, when they were created,
                    // and the crash files present at collection.
                    manifestPath = WriteBundleManifest(rootForAdditionalFiles, zipEntryMap);
                    if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
                    {
                        archive.CreateEntryFromFile(manifestPath, "feedback.meta.json");
                    }
                }

                // Clean up temp session zips after they've been added to the main zip
                foreach (var (_, zipFilePath) in sessionZips)
                {
                    try
                    {
                        if (File.Exists(zipFilePath))
                        {
                            File.Delete(zipFilePath);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup errors
                    }
                }

                // Clean up the manifest stage file (its content is also embedded in the zip)
                if (!string.IsNullOrEmpty(manifestPath))
                {
                    try
                    {
                        if (File.Exists(manifestPath))
                        {
                            File.Delete(manifestPath);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup errors
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Info("Error preparing file to upload. Exception: " + ex.Message);
            }

            // The path is returned even when building failed part way. The caller must check that
            // the file exists before it uploads.
            return fileToUpload;
        }

        /// <summary>
        /// Generate an evidence file into a temp path, add it to the bundle under
        /// <paramref name="archiveName"/>, and always delete the temp copy. Failure to produce the
        /// file is logged and the bundle is simply shipped without it — this never blocks feedback
        /// submission.
        /// </summary>
        private void AddGeneratedEvidence(ZipArchive archive, string archiveName, Func<string, bool> writer)
        {
            // The temp path is named only by archiveName, so concurrent bundles would collide on
            // the same file.
            var tempPath = Path.Combine(Path.GetTempPath(), archiveName);
            try
            {
                // A writer that returns false, or that leaves no file behind, simply leaves that
                // entry out of the bundle.
                if (writer(tempPath) && File.Exists(tempPath))
                {
                    _log.Info($"Adding generated evidence {archiveName} to the zip");
                    archive.CreateEntryFromFile(tempPath, archiveName);
                }
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to collect {archiveName} (bundle will ship without it): {e.Message}");
            }
            finally
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Writes a <c>feedback.meta.json</c> at the root of the bundle describing the performance-matching
        /// session, every bundled session, the collection time, and any crash files present at collection.
        /// </summary>
        private string WriteBundleManifest(string bundleRoot, List<(string sessionPath, string entryName)> bundledSessions)
        {
            try
            {
                var sessionsManifest = new List<object>();
                foreach (var (sessionPath, entryName) in bundledSessions)
                {
                    sessionsManifest.Add(new
                    {
                        zipEntry = entryName,
                        name = Path.GetFileName(sessionPath),
                        created = Directory.GetCreationTime(sessionPath).ToString("yyyy-MM-dd HH:mm:ss"),
                        createdUtc = Directory.GetCreationTimeUtc(sessionPath).ToString("yyyy-MM-dd HH:mm:ss'Z'")
                    });
                }

                var crashFiles = new List<string>();
                try
                {
                    // The pattern "crash.*" is broader than the bundled "crash.*.log", so the
                    // manifest may list crash files that the archive does not contain.
                    var crash = Directory.GetFiles(bundleRoot, "crash.*");
                    foreach (var c in crash) crashFiles.Add(Path.GetFileName(c));
                }
                catch (Exception e)
                {
                    _log.Info($"WriteBundleManifest: could not enumerate crash files: " + e.Message);
                }

                var manifest = new
                {
                    collectedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    collectedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'"),
                    // Sessions are ordered newest-first.
                    performanceMatchingSession = bundledSessions.Count > 0 ? bundledSessions[0].entryName : null,
                    bundledSessions = sessionsManifest,
                    crashFilesAtCollection = crashFiles
                };

                // The manifest is staged inside the bundle folder. PrepareFileToUpload deletes it
                // once it has been embedded.
                var manifestPath = Path.Combine(bundleRoot, "feedback.meta.json");
                File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
                _log.Info($"Wrote bundle manifest with {sessionsManifest.Count} session(s) and {crashFiles.Count} crash file(s)");
                return manifestPath;
            }
            catch (Exception e)
            {
                _log.Warn($"WriteBundleManifest failed (bundle will ship without a manifest): " + e.Message);
                return null;
            }
        }

        // this function will return the latest session folders
        // based on the creation time
        // sessionsFolder is the folder that contains the session folders
        // excludes any "latest" folder
        private static List<string> GetLatestSessionFolders(string sessionsFolder, int count)
        {
            if (!Directory.Exists(sessionsFolder))
            {
                _log.Info("sessionsFolder does not exist: " + sessionsFolder);
                return new List<string>();
            }

            var sessionFolders = Directory.GetDirectories(sessionsFolder);

            // filter out "latest" folder
            sessionFolders = sessionFolders.Where(f => !Path.GetFileName(f).Equals("latest", StringComparison.OrdinalIgnoreCase)).ToArray();

            // Folders are ordered by creation time, newest first, not by name. The "latest" folder
            // has already been removed, so it can never take a slot.
            Array.Sort(sessionFolders, (a, b) => Directory.GetCreationTime(b).CompareTo(Directory.GetCreationTime(a)));
            var result = sessionFolders.Take(count).ToList();

            _log.Debug($"GetLatestSessionFolders returning {result.Count} folders: {string.Join(", ", result.Select(Path.GetFileName))}");

            return result;
        }

        // this function will zip the session folder 
        private string ZipSessionFolder(string sessionFolder, string outputFolder, string prefix)
        {
            // create zip file for a file transfer
            string zipFilePath = Path.Combine(outputFolder, prefix + "_sessionToUpload.zip");

            _log.Info("Starting to zip folder: " + sessionFolder + " to " + zipFilePath);
            try
            {
                _log.Info("Starting to zip folder: " + sessionFolder + " to " + zipFilePath);
                // A false result returns null. An exception falls through and still returns the
                // path, so callers check whether the file exists.
                var result = CreateZipFromDirectory(sessionFolder, zipFilePath);
                _log.Info($"CreateZipFromDirectory = {result}");
                if (!result)
                {
                    _log.Info("Failed to zip folder: " + sessionFolder + " to " + zipFilePath);
                    return null;
                }
                _log.Info("Successfully zipped folder: " + sessionFolder + " to " + zipFilePath);
            }
            catch (Exception e)
            {
                _log.Info($"Error zipping folder: {sessionFolder} to {zipFilePath}. Exception: {e.Message}");
            }

            _log.Info("zipFilePath = " + zipFilePath);

            return zipFilePath;
        }

        /// <summary>
        /// Copies the directory to a temporary location first and zips that copy into the destination, due to possible issues with zipping files that are in use.
        /// This function skips any files that it fails to add instead of aborting entirely.
        /// </summary>
        /// <param name="sourceDirectory">Directory to ZIP</param>
        /// <param name="destinationZipFilePath">Where to store the final ZIP.</param>
        /// <returns>TRUE on success.</returns>
        private bool CreateZipFromDirectory(string sourceDirectory, string destinationZipFilePath)
        {
            // Reports whether any file was added; a file that fails is skipped. An empty session
            // folder returns false, so that session is dropped.
            bool anyFileAdded = false;
            try
            {
                // Remove any existing zip at the destination
                if (File.Exists(destinationZipFilePath))
                {
                    File.Delete(destinationZipFilePath);
                }

                // Create a temporary directory to store the session folder
                string tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDirectory);

                // The folder is copied first, so files that other processes hold open are read
                // from a static snapshot. A copy failure aborts the whole session zip through the
                // outer catch.
                CopyDirectory(sourceDirectory, tempDirectory);


                // Create the final zip directly at the destination
                using (ZipArchive archive = ZipFile.Open(destinationZipFilePath, ZipArchiveMode.Create))
                {
                    foreach (var sourceFile in Directory.GetFiles(tempDirectory, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            string relativePath = sourceFile.Substring(tempDirectory.Length + 1);
                            archive.CreateEntryFromFile(sourceFile, relativePath);
                            anyFileAdded = true;
                        }
                        catch (IOException ioEx)
                        {
                            _log.Info($"Skipping file {sourceFile} due to an IO exception: {ioEx.Message}");
                        }
                        catch (UnauthorizedAccessException unauthEx)
                        {
                            _log.Info($"Skipping file {sourceFile} due to an unauthorized access exception: {unauthEx.Message}");
                        }
                    }
                }
                // The temp copy is removed only on success. If anything throws first, it stays in
                // the temp folder.
                Directory.Delete(tempDirectory, true);
                _log.Info("Successfully created zip file: " + destinationZipFilePath);
            }
            catch (Exception ex)
            {
                _log.Info("Error creating zip file: " + destinationZipFilePath + ". Exception: " + ex.Message);
                anyFileAdded = false;
            }

            return anyFileAdded;
        }

        private void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            var directories = Directory.GetDirectories(sourceDirectory);

            Directory.CreateDirectory(destinationDirectory);

            foreach (var file in Directory.GetFiles(sourceDirectory))
            {
                string destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(file));
                // This copy does not overwrite, which is safe because the destination is always a
                // new GUID directory.
                File.Copy(file, destinationFile);
            }

            foreach (var directory in directories)
            {
                string destinationSubDir = Path.Combine(destinationDirectory, Path.GetFileName(directory));
                CopyDirectory(directory, destinationSubDir); // Recursive call
            }
        }

        public static async Task<bool> CheckInternetConnection()
        {
            // The same configured timeout bounds the connectivity probe, a plain GET to an
            // external site.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_feedbackFormSendTimeoutInSeconds));

            try
            {
                using var response = await BackendClient.BackendClientHttpClient.GetAsync("https://www.google.com", cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                _log.Warn($"Internet connection check timed out after {_feedbackFormSendTimeoutInSeconds}s");
                return false;
            }
            catch (HttpRequestException ex)
            {
                _log.Warn("No internet connection: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _log.Warn("Error checking internet connection: " + ex.Message, ex);
                return false;
            }
        }
        
        public async Task<string> GetJalriraVersion()
        {
            return JalriraUtils.GetVersion();
        }
        
        public async Task<string> SaveBase64EncodedImageToTemp(string base64Image, string tempFileName)
        {
            try
            {
                _log.Info("SaveBase64EncodedImageToTemp called");
                // Clean the base64 string if it has metadata start
                string imageDataBase64 = base64Image;
                // A data URI prefix such as "data:image/png;base64," is stripped at the first
                // comma. A bare base64 string is used as it is.
                if (base64Image.Contains(","))
                {
                    imageDataBase64 = base64Image.Substring(base64Image.IndexOf(",") + 1);
                }

                // Convert base64 to bytes
                var imageBytes = Convert.FromBase64String(imageDataBase64);

                // We need to detect the file extension from the base64 data
                string fileExtension = "";
                using (MemoryStream ms = new MemoryStream(imageBytes))
                {
                    // The image is decoded only to detect its format. The original bytes are saved
                    // unchanged, and formats not in the table get ".img".
                    using var image = System.Drawing.Image.FromStream(ms);
                    fileExtension = image.RawFormat.ToString().ToLower() switch
                    {
                        "jpeg" => ".jpg",
                        "png" => ".png",
                        "bmp" => ".bmp",
                        "gif" => ".gif",
                        _ => ".img"
                    };
                }

                // Create temp file path
                var tempDir = Path.GetTempPath();
                // The file name is fixed, so each call overwrites the previous screenshot of the
                // same format.
                var tempFilePath = Path.Combine(tempDir, $"{tempFileName}{fileExtension}");

                // Save the file
                await Task.Run(() => File.WriteAllBytes(tempFilePath, imageBytes));

                _log.Info($"Image saved to temp file: {tempFilePath}");
                return tempFilePath;
            }
            catch (FormatException ex)
            {
                // A malformed image is not fatal. The empty path makes the bundle go out without a
                // screenshot.
                _log.Info($"Invalid base64 string. Exception: {ex.Message}");
                return "";
            }
            catch (Exception ex)
            {
                _log.Info($"Failed to save image to temp. Exception: {ex.Message}");
                return "";
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible")]
        public class FeedbackFormContent
        {
            // Serialized with JsonSerializer (not hand-rolled) so any character inside the feedback
            // (newlines, quotes, backslashes, Unicode) is escaped properly.
            [JsonInclude]
            public string feedbackType;

            [JsonInclude]
            public string feedbackSubject;

            [JsonInclude]
            public string feedbackContent;

            [JsonInclude]
            public string userName;

            [JsonInclude]
            public string email;

            [JsonInclude]
            public int numOfParts;

            /// <summary>
            /// These defaults are always replaced by the constructor, which is the only way to
            /// build the object.
            /// </summary>
            [JsonInclude]
            public string productVersion = "1.0.0";

            [JsonInclude]
            public string hostOsVersion = "Win 3.11, build 1234";

            [JsonInclude]
            public string hostInfo = "IBM 8086, 640KB RAM";

            [JsonInclude]
            public string attachmentFileName = "";

            [JsonInclude]
            public string base64Image = "";

            public FeedbackFormContent(string feedbackType, string feedbackSubject, string feedbackContent, string userName, string userEmail, string version, string hostInfo, string hostOsVersion)
            {
                this.feedbackType = feedbackType;
                this.feedbackSubject = feedbackSubject;
                this.feedbackContent = feedbackContent;
                this.userName = userName;
                this.email = userEmail;
                this.productVersion = version;
                this.hostInfo = hostInfo;
                this.hostOsVersion = hostOsVersion;
            }
        }

        public class FeedbackFormResponse
        {
            /// <summary>
            /// This is empty when the backend omits the field. It is then treated as not returned,
            /// and the upload is skipped.
            /// </summary>
            [JsonInclude]
            public string attachmentUrl = "";
        }
    }
}
