using log4net;

namespace NativeCode;

// This is a class that will be exposed to the JavaScript layer.
// It must be public, and decorate with these attributes.
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
[System.Runtime.InteropServices.ComVisible(true)]
public class LogService : NativeServices.ILogService
{
    /// <summary>
    /// Every service in this window logs through the same named logger, so page messages and native
    /// messages share one log.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");

    /// <summary>
    /// Page-side log calls arrive here. The tag is folded into the text as "[tag]: message",
    /// because log4net has no separate tag field.
    /// </summary>
    public void LogDebug(string tag, string message)
    {
        message = $"[{tag}]: {message}";
        _log.Debug(message);
    }

    public void LogError(string tag, string message)
    {
        message = $"[{tag}]: {message}";
        _log.Error(message);
    }

    public void LogInfo(string tag, string message)
    {
        message = $"[{tag}]: {message}";
        _log.Info(message);
    }
    /// <summary>
    /// Same "[tag]: message" format as the other levels, so log lines from the page stay greppable
    /// by tag.
    /// </summary>
    public void LogWarn(string tag, string message)
    {
        message = $"[{tag}]: {message}";
        _log.Warn(message);
    }
}
