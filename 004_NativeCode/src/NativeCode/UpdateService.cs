/*
 * Checks a backend for a newer build of the running program and turns the reply into one string
 * for COM callers. It collects the local version, host info, saved glasses model and OS name and
 * version, then sends them to BackendClient.CheckForUpdate. The reply is read as UpdateInfo JSON,
 * giving the download URL when an update is needed or a fixed message when it is not. When the
 * JSON cannot be read or deserializes to null, the raw reply is returned instead.
 */
using Backend;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using NativeServices;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NativeCode
{
    /// <summary>
    /// AutoDual exposes the class's public methods to COM clients through both IDispatch and vtable
    /// binding.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class UpdateService : IUpdateService
    {
        private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");
        public async Task<string> CheckForUpdates()
        {
            var version = JalriraUtils.GetVersion();
            var hostInfo = JalriraUtils.GetHostInfo();
            var glasses_model = BackendClient.GetSavedGlassesModel();
            var os = BackendClient.GetOsName();
            var os_version = BackendClient.GetOsVersion();

            // This await sits outside the try block, so any exception from the backend call
            // reaches the caller rather than being logged here.
            var updateResponse = await BackendClient.CheckForUpdate(version, glasses_model, os, os_version, hostInfo);
            try
            {
                // For example, {"needUpdate":true,"downloadUrl":"U"} makes this method return "U",
                // and {"needUpdate":false} returns "No updates available".
                var result = JsonConvert.DeserializeObject<UpdateInfo>(updateResponse);
                if (result != null)
                {
                    if (result.NeedUpdate)
                    {
                        return result.DownloadUrl;
                    }
                    else
                    {
                        return "No updates available";
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                _log.Warn("Error parsing JSON response: " + ex.Message);
            }
            // This is reached only after a parse error or a null result, so the caller receives
            // the backend text unchanged.
            return updateResponse;
        }
    }

    /// <summary>
    /// Maps the backend's camelCase JSON fields; only NeedUpdate and DownloadUrl are read by
    /// CheckForUpdates.
    /// </summary>
    public class UpdateInfo
    {
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("needUpdate")]
        public bool NeedUpdate { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("releaseNotesUrl")]
        public string ReleaseNotesUrl { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }
    }
}
