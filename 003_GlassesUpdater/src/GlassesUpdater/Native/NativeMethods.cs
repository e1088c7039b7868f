/*
 * Declares the P/Invoke surface of the native glasses update library: its entry points, the
 * structs passed by reference, its result and status codes, and the delegate types it calls back
 * through. A caller fills NROTAInfo with the path and key and NROTACallback with handlers, then
 * passes both to NROTAGetNumber or NROTAStart. Native code then reports progress, asks for
 * permission, logs, opens and closes device handles, and reads or writes through those handlers.
 * The delegates must stay referenced by managed code for as long as native code may call them,
 * because marshalling them does not keep them alive.
 */
using System.Runtime.InteropServices;

namespace GlassesUpdater.Native;

internal static class NativeMethods
{
    /// <summary>
    /// Only the base name is given, so the runtime probes platform-specific prefix and extension
    /// variants of it when loading.
    /// </summary>
    internal const string DllName = "libnr_glasses_api";

    /// <summary>
    /// With CharSet.Ansi, string arguments and fields are marshalled as null-terminated byte
    /// strings: the ANSI code page on Windows, UTF-8 elsewhere.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi)]
    internal static extern OTAResult NROTAGetNumber(
        ref NROTAInfo ota_info,
        ref int out_total_number,
        ref int out_ota_number,
        ref NROTACallback callback);

    /// <summary>
    /// A bool parameter marshals by default as a four-byte Win32 BOOL.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi)]
    internal static extern OTAResult NROTAStart(
        ref NROTAInfo ota_info,
        bool force,
        ref NROTACallback callback);

    /// <summary>
    /// The native int is cast straight to GlassType, so a number with no named member still arrives
    /// as that number.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi)]
    internal static extern GlassType GetCurrentGlass(string key, ref NROTACallback callback);

    /// <summary>
    /// Returns a raw native pointer rather than a string, so the caller converts it, for example
    /// with Marshal.PtrToStringAnsi.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi)]
    internal static extern IntPtr NROTAGetSKUString(string key, ref NROTACallback callback);

    /// <summary>
    /// EntryPoint binds this managed name to the export without the _Probe suffix. Only a pointer
    /// to outBuffer goes across, with no length, so the caller sizes the array. Because a byte
    /// array is blittable it is pinned, so native writes land in the managed array.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Ansi, EntryPoint = "Get_Glasses_FW_Version")]
    internal static extern void Get_Glasses_FW_Version_Probe(
        int reserved,
        int arg1,
        string key,
        byte[] outBuffer,
        ref NROTACallback callback);

    /// <summary>
    /// Field order and types must match the native struct exactly. The size fields are set
    /// independently and nothing here ties them to the strings' lengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct NROTAInfo
    {
        [MarshalAs(UnmanagedType.LPStr)] public string path;
        [MarshalAs(UnmanagedType.U4)] public uint path_size;
        [MarshalAs(UnmanagedType.LPStr)] public string key;
        [MarshalAs(UnmanagedType.U4)] public uint key_size;
    }

    /// <summary>
    /// Each delegate field is marshalled as a function pointer in declaration order, and a null
    /// field becomes a null pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct NROTACallback
    {
        public NRUpdateProgress update_progress;
        public NRGetPermission get_permission;
        public NROutputLog output_log;
        public NRGetFd getFd;
        public NRCloseFd closeFd;
        public NRGetCurrentGlassType getGlassType;
        public NRWriteCb writeCb;
        public NRReadCb readCb;
    }

    /// <summary>
    /// Reserved entries hold their numbers so that later codes keep the values the native side
    /// returns.
    /// </summary>
    internal enum OTAResult
    {
        NR_RESULT_OK = 0,
        NR_RESULT_FILE_CANT_ACCESS = 1,
        NR_RESULT_FILE_CANT_OPEN = 2,
        NR_RESULT_NO_GLASS_USB = 3,
        NR_RESULT_RESERVE1 = 4,
        NR_RESULT_RESERVE2 = 5,
        NR_RESULT_RESERVE3 = 6,
        NR_RESULT_RESERVE4 = 7,
        NR_RESULT_ERROR = 8,
        NR_RESULT_RESERVE5 = 9,
        NR_RESULT_IS_UPGRADING = 10,
        NR_RESULT_IS_OPENED = 11,
    }

    /// <summary>
    /// Used twice in NRUpdateProgress, once for the overall status and once for the status of one
    /// firmware part.
    /// </summary>
    internal enum NROTAStatus
    {
        NR_OTA_STATUS_SUCCESS = 0,
        NR_OTA_STATUS_UPGRADING = 1,
        NR_OTA_STATUS_FAILED = 2,
    }

    /// <summary>
    /// NR_FW_NONE and NR_FW_MAX bound the range, and the real parts lie strictly between them.
    /// </summary>
    internal enum NRFWType
    {
        NR_FW_NONE = 0,
        NR_MCU_FW = 1,
        NR_DP_FW = 2,
        NR_AUDIO_FW = 3,
        NR_CAMERA_FW = 4,
        NR_BIN_FW = 5,
        NR_APP_FW = 6,
        NR_FW_MAX = 7,
    }

    internal delegate void NRUpdateProgress(
        NROTAStatus status,
        NRFWType fwType,
        NROTAStatus fwStatus,
        uint progress,
        string key);

    /// <summary>
    /// Vendor and product ids arrive as 16-bit values. The int result goes back to native code.
    /// </summary>
    internal delegate int NRGetPermission(ushort vid, ushort pid, string key, uint key_size);

    internal delegate int NROutputLog([MarshalAs(UnmanagedType.LPStr)] string format);

    internal delegate int NRGetFd(ushort vid, ushort pid, string key);

    internal delegate void NRCloseFd(string key);

    /// <summary>
    /// Returns an int, matching what GetCurrentGlass yields as GlassType.
    /// </summary>
    internal delegate int NRGetCurrentGlassType(string key);

    /// <summary>
    /// The native buffer is marshalled as length bytes (SizeParamIndex points at length).
    /// </summary>
    internal delegate int NRWriteCb(int fd, short inter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, uint length);

    /// <summary>
    /// Like NRWriteCb's buffer, and [In, Out] copies what the handler fills back to the native buffer.
    /// </summary>
    internal delegate int NRReadCb(int fd, short inter, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, uint length, int timeout_milliseconds);
}

/// <summary>
/// Most families take a block of six values, ending with the bare family name. For example, the
/// GINA block runs 37 to 42, with GLASS_GINA at 42.
/// </summary>
public enum GlassType
{
    GLASS_NONE = 0,
    GLASS_AIR_APP_IMU = 1,
    GLASS_AIR_APP_VSYNC = 2,
    GLASS_AIR_ROM = 3,
    GLASS_AIR_BOOT = 4,
    GLASS_AIR_APP = 5,
    GLASS_AIR = 6,
    GLASS_ELLA_RESERVE_0 = 7,
    GLASS_ELLA_RESERVE_1 = 8,
    GLASS_ELLA_RESERVE_2 = 9,
    GLASS_ELLA_A_ZONE = 10,
    GLASS_ELLA_B_ZONE = 11,
    GLASS_ELLA = 12,
    GLASS_AIR_HONOR_IMU = 13,
    GLASS_AIR_HONOR_VSYNC = 14,
    GLASS_AIR_HONOR_ROM = 15,
    GLASS_AIR_HONOR_BOOT = 16,
    GLASS_AIR_HONOR_APP = 17,
    GLASS_AIR_HONOR = 18,
    GLASS_AIR_P55_IMU = 19,
    GLASS_AIR_P55_VSYNC = 20,
    GLASS_AIR_P55_ROM = 21,
    GLASS_AIR_P55_BOOT = 22,
    GLASS_AIR_P55_APP = 23,
    GLASS_AIR_P55 = 24,
    GLASS_AIR_P55E_IMU = 25,
    GLASS_AIR_P55E_VSYNC = 26,
    GLASS_AIR_P55E_ROM = 27,
    GLASS_AIR_P55E_BOOT = 28,
    GLASS_AIR_P55E_APP = 29,
    GLASS_AIR_P55E = 30,
    GLASS_FLORA_KERNEL_IMU = 31,
    GLASS_FLORA_KERNEL_VSYNC = 32,
    GLASS_FLORA_UBOOT_ROM = 33,
    GLASS_FLORA_UBOOT = 34,
    GLASS_FLORA_KERNEL = 35,
    GLASS_FLORA = 36,
    GLASS_GINA_KERNEL_IMU = 37,
    GLASS_GINA_KERNEL_VSYNC = 38,
    GLASS_GINA_UBOOT_ROM = 39,
    GLASS_GINA_UBOOT = 40,
    GLASS_GINA_KERNEL = 41,
    GLASS_GINA = 42,
    GLASS_GF_KERNEL_IMU = 43,
    GLASS_GF_KERNEL_VSYNC = 44,
    GLASS_GF_UBOOT_ROM = 45,
    GLASS_GF_UBOOT = 46,
    GLASS_GF_KERNEL = 47,
    GLASS_GF = 48,
    GLASS_HYLLA_KERNEL_IMU = 49,
    GLASS_HYLLA_KERNEL_VSYNC = 50,
    GLASS_HYLLA_UBOOT_ROM = 51,
    GLASS_HYLLA_UBOOT = 52,
    GLASS_HYLLA_KERNEL = 53,
    GLASS_HYLLA = 54,
    GLASS_LANMERIA_KERNEL_IMU = 55,
    GLASS_LANMERIA_KERNEL_VSYNC = 56,
    GLASS_LANMERIA_UBOOT_ROM = 57,
    GLASS_LANMERIA_UBOOT = 58,
    GLASS_LANMERIA_KERNEL = 59,
    GLASS_LANMERIA = 60,
    /// <summary>
    /// The adaptor family uses the same six-value pattern as the glasses, 61 to 66.
    /// </summary>
    ADAPTOR_CORE_PRO_RESERVE0 = 61,
    ADAPTOR_CORE_PRO_RESERVE1 = 62,
    ADAPTOR_CORE_PRO_RESERVE2 = 63,
    ADAPTOR_CORE_PRO_BOOT = 64,
    ADAPTOR_CORE_PRO_APP = 65,
    ADAPTOR_CORE_PRO = 66,
    GLASS_GS_KERNEL_IMU = 67,
    GLASS_GS_KERNEL_VSYNC = 68,
    GLASS_GS_UBOOT_ROM = 69,
    GLASS_GS_UBOOT = 70,
    GLASS_GS_KERNEL = 71,
    GLASS_GS = 72,
    GLASS_GLORY_KERNEL_IMU = 73,
    GLASS_GLORY_KERNEL_VSYNC = 74,
    GLASS_GLORY_UBOOT_ROM = 75,
    GLASS_GLORY_UBOOT = 76,
    GLASS_GLORY_KERNEL = 77,
    GLASS_GLORY = 78,
    // Named by SelfTest's cases; numbered where its family's six-value block puts the KERNEL state.
    GLASS_VIDDA_KERNEL = 83,
}
