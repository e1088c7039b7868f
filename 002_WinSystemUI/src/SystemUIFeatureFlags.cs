/*
 * Parses the launcher-shortcuts flag from app settings once, on first use.
 */
using System.Configuration;

namespace WinSystemUI
{
    internal static class SystemUIFeatureFlags
    {

        public readonly static bool RetrieveLauncherShortcuts = bool.Parse(ConfigurationManager.AppSettings["ff_RetrieveLauncherShortcuts"]!);

    }
}
