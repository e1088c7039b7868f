using System.Runtime.InteropServices;

namespace GlassesUpdater.Native;

/// <summary>
/// The one wrapper over <see cref="NativeMethods"/>. It holds the OTA info and the callback
/// table; the callback delegates live in fields of this object, so they stay referenced for as
/// long as the wrapper is in use and native code may call them.
/// </summary>
internal sealed class NativeOta
{
    /// <summary>Result of <see cref="CheckOta"/>: the native call's success and its counts.</summary>
    public readonly record struct CheckResult(bool Ok, int TotalCount, int NeededCount)
    {
        public bool NeedsUpdate => Ok && NeededCount > 0;
    }

    private const string Key = "";

    private readonly NativeMethods.NRUpdateProgress _onProgress;
    private readonly NativeMethods.NROutputLog _onLog;
    private NativeMethods.NROTACallback _callback;
    private NativeMethods.NROTAInfo _info;
    private volatile int _progress;

    public NativeOta()
    {
        _onProgress = OnProgress;
        _onLog = OnLog;
        _callback = new NativeMethods.NROTACallback { update_progress = _onProgress, output_log = _onLog };
        _info = new NativeMethods.NROTAInfo { path = "", key = Key, key_size = (uint)Key.Length };
    }

    /// <summary>Flash progress in percent; negative once the native side reports a failure.</summary>
    public int OtaProgress => _progress;

    public GlassType GetCurrentGlass() => NativeMethods.GetCurrentGlass(Key, ref _callback);

    /// <summary>The SKU string, or "" when the library has none.</summary>
    public string GetCurrentGlassSku()
        => Marshal.PtrToStringAnsi(NativeMethods.NROTAGetSKUString(Key, ref _callback)) ?? "";

    /// <summary>Experimental: Get_Glasses_FW_Version; null when nothing was written to the buffer.</summary>
    public string? ProbeFwVersionUnsafe()
    {
        var buffer = new byte[1024];
        NativeMethods.Get_Glasses_FW_Version_Probe(0, 0, Key, buffer, ref _callback);
        int end = Array.IndexOf(buffer, (byte)0);
        var text = System.Text.Encoding.ASCII.GetString(buffer, 0, end < 0 ? buffer.Length : end);
        return text.Length == 0 ? null : text;
    }

    public void SetOtaPath(string dir)
    {
        _info.path = dir;
        _info.path_size = (uint)dir.Length;
    }

    public CheckResult CheckOta()
    {
        int total = 0, needed = 0;
        var result = NativeMethods.NROTAGetNumber(ref _info, ref total, ref needed, ref _callback);
        if (result != NativeMethods.OTAResult.NR_RESULT_OK)
            Log.Warn("NROTAGetNumber returned " + result);
        return new CheckResult(result == NativeMethods.OTAResult.NR_RESULT_OK, total, needed);
    }

    /// <summary>Runs NROTAStart on a pool thread; progress arrives through <see cref="OtaProgress"/>.</summary>
    public Task<NativeMethods.OTAResult> StartOta(bool force)
    {
        _progress = 0;
        return Task.Run(() => NativeMethods.NROTAStart(ref _info, force, ref _callback));
    }

    private void OnProgress(NativeMethods.NROTAStatus status, NativeMethods.NRFWType fwType,
        NativeMethods.NROTAStatus fwStatus, uint progress, string key)
    {
        if (status == NativeMethods.NROTAStatus.NR_OTA_STATUS_FAILED ||
            fwStatus == NativeMethods.NROTAStatus.NR_OTA_STATUS_FAILED)
        {
            Log.Error($"Native flash failure ({fwType}).");
            _progress = -1;
        }
        else if (_progress >= 0)
        {
            _progress = (int)progress;
        }
    }

    private int OnLog(string message)
    {
        Log.Info("[native] " + message);
        return 0;
    }
}
