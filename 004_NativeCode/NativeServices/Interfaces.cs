/*
 * Every interface is marked ComVisible(true), so COM exposes it. Members that produce their value
 * at once are plain methods or properties. The rest return a Task or Task<T>, whose result exists
 * only once the task completes, so a caller awaits them, as the example page's Call does before
 * printing.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NativeServices
{
    // The contracts of the host objects that the web UI's page calls. Each declares the public
    // members its class offers the page.

    [ComVisible(true)]
    public interface IAppShortcut
    {
        /// <summary>
        /// All four properties have setters as well as getters, so the page can change a shortcut
        /// it is handed, not only read it.
        /// </summary>
        string Name { get; set; }
        string Target { get; set; }
        string IconPath { get; set; }
        string Arguments { get; set; }
    }

    [ComVisible(true)]
    public interface IAppService
    {
        void Launch(string targetPath);
        /// <summary>
        /// The items are typed by the COM-visible IAppShortcut, so their properties can be read
        /// through that interface.
        /// </summary>
        IAppShortcut[] GetAppShortcuts();
        string ExtractIconFile(string shortcutName, string shortcutTarget, string storageFolder);
        void SaveShortcutsToStorage();
    }

    [ComVisible(true)]
    public interface ISettingsService
    {
        Task<int> GetPlayerPrefInt(string keyName);
        Task<bool> PlayerPrefHasKey(string keyName);
        /// <summary>
        /// createIfMissing may be left out and is then false; the example page's Call, given only a
        /// key and a value, fills it with the parameter's default.
        /// </summary>
        Task<bool> SetPlayerPrefInt(string keyName, int keyValue, bool createIfMissing = false);
        Task<bool> SetTrackingMode(bool enable6Dof);
        Task<bool> SetWindowsScaling(int value);
        Task<bool> GetAutoRunOnGlasses();
        Task<bool> SetAutoRunOnGlasses(bool enabled);
        Task<bool> GetMinimizedWindowsOnQuit();
        Task<bool> SetMinimizedWindowsOnQuit(bool enabled);
        Task<bool> GetJalriraLayoutsAvailable();
        Task<bool> GetJalriraLayoutsEnabled();
        Task<bool> SetJalriraLayoutsEnabled(bool enabled);
        Task<bool> OpenJalriraLayoutEditor();
    }

    [ComVisible(true)]
    public interface ILogService
    {
        void LogDebug(string tag, string message);
        void LogError(string tag, string message);
        void LogInfo(string tag, string message);
        void LogWarn(string tag, string message);
    }

    [ComVisible(true)]
    public interface IPolicyService
    {
        bool IsFeedbackEnabled();
        bool IsUpdateNotificationEnabled();
    }

    [ComVisible(true)]
    public interface ITestService
    {
        Task<string> TestFunction();
        /// <summary>
        /// A plain Task carries no result, so the example page prints done for it rather than a
        /// value.
        /// </summary>
        Task Something();
        int[] GetNumbers();
    }

    [ComVisible(true)]
    public interface IUpdateService
    {
        Task<string> CheckForUpdates();
    }

    [ComVisible(true)]
    public interface IFeedbackFormService
    {
        Task<bool> IsLoggedin();
        Task<string> SendFeedback(string feedbackType, string feedback, bool hasAttachment, bool attachImage, string imageContent);
        Task<string> GetJalriraVersion();
        Task<string> SaveBase64EncodedImageToTemp(string base64Image, string tempFileName);
    }

    [ComVisible(true)]
    public interface ISpaceOsLoginService
    {
        Task StartLogin();
        Task<string> RegisterWithEmail(string email, string firstName, string lastName);
        Task<string> CheckIfLoggedIn();
        Task<string> GetAuthenticatedUsername();
        Task<string> Logout();
        Task<bool> IsJalriraRunning();
        Task<string> GetUserName();
        Task<string> GetSavedEmail();
    }

    [ComVisible(true)]
    public interface ISystemUIManager
    {
        bool IsLaucherVisible();
        void ToggleLaucher(bool isVisible);
    }
}
