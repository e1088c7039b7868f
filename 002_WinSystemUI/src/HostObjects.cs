using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NativeCode;

namespace WinSystemUI
{
    /// <summary>
    /// The objects the web UI's page calls, by the names it reaches them under. The Container
    /// hands them to its web view; the example page (examples/ExamplePage) calls them directly.
    /// </summary>
    public static class HostObjects
    {
        /// <param name="executeScriptAsync">runs a script in the page and returns its JSON result</param>
        /// <param name="uiContext">the context of the thread that owns the page</param>
        public static Dictionary<string, object> Create(Func<string, Task<string>> executeScriptAsync, SynchronizationContext uiContext)
        {
            return new Dictionary<string, object>
            {
                { "appService", new AppService(SystemUIFeatureFlags.RetrieveLauncherShortcuts) },
                { "settingsService", new SettingsService() },
                { "logService", new LogService() },
                { "policyService", new PolicyService() },
                { "testService", new TestService() },
                { "updateService", new UpdateService() },
                { "feedbackFormService", new FeedbackFormService() },
                { "spaceOsLoginService", new SpaceOsLoginService(executeScriptAsync, uiContext) },
                { "systemUIManager", SystemUIManager.Instance }
            };
        }
    }
}
