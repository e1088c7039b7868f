using System.Runtime.InteropServices;

namespace GlassesUpdater.Native;

/// <summary>
/// Keeps the machine from sleeping while a flash runs: SetThreadExecutionState on Windows. Where the
/// platform has no such call, it logs that no sleep block is held and still returns a disposable.
/// </summary>
public static class PowerGuard
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public static IDisposable Acquire()
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Warn("PowerGuard: no sleep-block call on this platform; no sleep block is held.");
            return new Release(false);
        }
        bool held = SetThreadExecutionState(EsContinuous | EsSystemRequired) != 0;
        Log.Info(held ? "PowerGuard: sleep block acquired." : "PowerGuard: SetThreadExecutionState failed; no sleep block is held.");
        return new Release(held);
    }

    private sealed class Release(bool held) : IDisposable
    {
        private bool _held = held;

        public void Dispose()
        {
            if (!_held) return;
            _held = false;
            SetThreadExecutionState(EsContinuous);
            Log.Info("PowerGuard: sleep block released.");
        }
    }
}
