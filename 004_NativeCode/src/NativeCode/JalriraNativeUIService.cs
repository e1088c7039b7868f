/*
 * A static client sends commands and registrations over the named pipe in SERVICE_PIPE. Initialize
 * creates the shared CommunicationService, records this process id and starts registering the app
 * under APP_NAME. Every other method uses that shared client, so Initialize must run first; until
 * then the Send methods return false and the register methods log a warning. Registration sets
 * _isInitialized only when the response has no error, and RegisterNativeUIWindow retries it before
 * registering a window. The async methods catch and log their exceptions, returning false or
 * simply completing.
 */
using NativeServices;
using NativeServices.Communication;
using log4net;
using System.Diagnostics;

namespace NativeCode
{
    public class JalriraNativeUIService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(JalriraNativeUIService));
        private const string SERVICE_PIPE = "JalriraNativeUIPipe";
        private const string APP_NAME = "WinSystemUI";
        /// <summary>
        /// Shared by every method; it is null until Initialize runs, which is the condition the
        /// Send methods check.
        /// </summary>
        private static CommunicationService _client;
        private static int _processId;
        /// <summary>
        /// Becomes true only after the service accepts the registration; it stays false after a
        /// failure, so a later RegisterNativeApp call tries again.
        /// </summary>
        private static bool _isInitialized = false;

        public static void Initialize()
        {
            _client = new CommunicationService(SERVICE_PIPE);
            _processId = Process.GetCurrentProcess().Id;
            // The task is not awaited, so Initialize returns before registration finishes;
            // RegisterNativeUIWindow awaits its own attempt rather than relying on this one.
            RegisterNativeApp();
        }

        public static async Task RegisterNativeApp()
        {
            try
            {
                // Once registered, repeated calls, such as the one in each RegisterNativeUIWindow,
                // send nothing more.
                if (_isInitialized) return;

                // If Initialize has not run, _client is null here and the resulting exception is
                // caught and logged below.
                var response = await _client.SendAsync(new RegisterNativeAppRequest
                {
                    ProcessId = _processId,
                    AppName = APP_NAME
                });

                _isInitialized = !response.HasError;
                if (!_isInitialized)
                {
                    // Thrown only to reach the shared catch, so an error response is logged the
                    // same way as a transport failure; callers never see it.
                    throw new Exception(response.GetErrorMessage());
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to register native app.\n{ex.Message}");
            }
        }

        /// <summary>
        /// Toggles 6DoF tracking on a running root provider. Returns false if the client is
        /// not initialized or the provider returned an error.
        /// </summary>
        public static async Task<bool> SendSetTrackingMode(bool enable6Dof)
        {
            try
            {
                // No client, an error response and an exception all yield false, so callers can
                // treat the result as delivered or not without handling exceptions; the Send
                // methods below follow the same pattern.
                if (_client == null)
                {
                    _log.Warn("Cannot send SetTrackingMode: client not initialized.");
                    return false;
                }
                var response = await _client.SendAsync(new SetTrackingModeRequest
                {
                    Enable6Dof = enable6Dof
                });
                if (response.HasError)
                {
                    _log.Warn($"SetTrackingMode returned error: {response.GetErrorMessage()}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to send SetTrackingMode.\n{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends a SetWindowsScaling command to the running root provider.
        /// </summary>
        public static async Task<bool> SendSetWindowsScaling(int scaling)
        {
            try
            {
                if (_client == null)
                {
                    _log.Warn("Cannot send SetWindowsScaling: client not initialized.");
                    return false;
                }
                var response = await _client.SendAsync(new SetWindowsScalingRequest
                {
                    Scaling = scaling
                });
                if (response.HasError)
                {
                    _log.Warn($"SetWindowsScaling returned error: {response.GetErrorMessage()}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to send SetWindowsScaling.\n{ex.Message}");
                return false;
            }
        }

        /// <summary>Forward Jalrira layouts enable/disable to the running exe agent.</summary>
        public static async Task<bool> SendSetJalriraLayouts(bool enabled)
        {
            try
            {
                if (_client == null)
                {
                    _log.Warn("Cannot send SetJalriraLayouts: client not initialized.");
                    return false;
                }
                var response = await _client.SendAsync(new SetJalriraLayoutsRequest { Enabled = enabled });
                if (response.HasError)
                {
                    _log.Warn($"SetJalriraLayouts returned error: {response.GetErrorMessage()}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to send SetJalriraLayouts.\n{ex.Message}");
                return false;
            }
        }

        /// <summary>Forward the one-shot OpenEditor command to the running exe agent.</summary>
        public static async Task<bool> SendOpenLayoutEditor()
        {
            try
            {
                if (_client == null)
                {
                    _log.Warn("Cannot send OpenLayoutEditor: client not initialized.");
                    return false;
                }
                // The request carries no fields; sending it is the whole command.
                var response = await _client.SendAsync(new OpenLayoutEditorRequest());
                if (response.HasError)
                {
                    _log.Warn($"OpenLayoutEditor returned error: {response.GetErrorMessage()}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to send OpenLayoutEditor.\n{ex.Message}");
                return false;
            }
        }

        public static async Task RegisterNativeUIWindow(string title)
        {
            try
            {
                // Registers the app first, or retries an earlier failed attempt, since the window
                // request names its parent by _processId.
                await RegisterNativeApp();
                if (!_isInitialized)
                {
                    throw new Exception("Native app is not initialized.");
                }

                // The response is not inspected, so an error returned by the service goes
                // unlogged; only exceptions are reported.
                await _client.SendAsync(new RegisterUIWindowRequest
                {
                    ParentAppProcessId = _processId,
                    WindowTitle = title
                });
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to register native UI window.\n{ex.Message}");
            }
        }
    }
}
