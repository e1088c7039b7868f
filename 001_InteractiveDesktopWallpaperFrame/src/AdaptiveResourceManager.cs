/*
 * Samples CPU and memory load through Windows performance counters and a kernel32 call, then maps
 * the higher of the two fractions onto one of four fixed tiers of dot count, update interval,
 * effects flag and frame rate. GetAdaptiveProfile takes one load sample, asks each Calculate
 * method for its tier value and caps the frame rate with the configured maximum. StartMonitoring
 * runs a background loop that builds a profile and raises OnProfileChanged about once per second.
 * The loop ends when StopMonitoring clears the flag or a newer start supersedes it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace InteractiveDesktopWallpaperFramework
{
    public class AdaptiveResourceManager
    {
        private const int MIN_DOT_COUNT = 500;
        private const int MAX_DOT_COUNT = 4968;
        private const int MIN_UPDATE_INTERVAL = 100;
        private const int MAX_UPDATE_INTERVAL = 1000;
        private const float HIGH_LOAD_THRESHOLD = 0.7f;
        private const float MEDIUM_LOAD_THRESHOLD = 0.5f;
        private const float LOW_LOAD_THRESHOLD = 0.3f;
        private const int DEFAULT_MAX_FPS = 30;

        public class PerformanceProfile
        {
            public int DotCount { get; set; }
            public int UpdateInterval { get; set; }
            public bool EnableEffects { get; set; }
            public int TargetFPS { get; set; }
        }

        /// <summary>
        /// Stays null if construction failed; GetSystemLoad then counts that load source as 0.
        /// </summary>
        private readonly PerformanceCounter cpuCounter;
        private readonly PerformanceCounter memoryCounter;
        private bool isMonitoring;
        /// <summary>
        /// Counts starts; each monitoring loop keeps the number it was started with and compares it
        /// on every pass.
        /// </summary>
        private int monitoringRun;
        private int configuredMaxFPS = DEFAULT_MAX_FPS;

        public event EventHandler<PerformanceProfile> OnProfileChanged;

        public AdaptiveResourceManager(int maxFPS = DEFAULT_MAX_FPS)
        {
            configuredMaxFPS = maxFPS;

            // Both counters are built in one try, so if the CPU counter throws, the memory counter
            // is never attempted and both stay null.
            try
            {
                cpuCounter = new PerformanceCounter(
                    "Processor",
                    "% Processor Time",
                    "_Total"
                );

                memoryCounter = new PerformanceCounter(
                    "Memory",
                    "Available MBytes"
                );
            }
            catch (Exception)
            {
                // Если счетчики недоступны, используем null
                // и будем использовать консервативные значения
            }
        }

        /// <summary>
        /// Takes effect on the next GetAdaptiveProfile call. The value is not range-checked, so
        /// anything below the tier's frame rate becomes TargetFPS as given.
        /// </summary>
        public void SetMaxFPS(int maxFPS)
        {
            configuredMaxFPS = maxFPS;
        }

        /// <summary>
        /// All four settings come from one load sample, so they always belong to the same tier.
        /// Effects turn off at loads above 0.5, where the tiers without effects begin.
        /// </summary>
        public PerformanceProfile GetAdaptiveProfile()
        {
            float systemLoad = GetSystemLoad();

            return new PerformanceProfile
            {
                DotCount = CalculateOptimalDotCount(systemLoad),
                UpdateInterval = CalculateOptimalUpdateInterval(systemLoad),
                EnableEffects = systemLoad <= MEDIUM_LOAD_THRESHOLD,
                TargetFPS = Math.Min(CalculateOptimalFPS(systemLoad), configuredMaxFPS)
            };
        }

        private float GetSystemLoad()
        {
            // Any counter or native-call failure yields 0.5, which lands in the 0.3..0.5 tier:
            // 3448 dots, 397 ms, effects on, 45 FPS (before the configured cap).
            try
            {
                float cpuUsage = 0f;
                float memoryUsage = 0f;

                if (cpuCounter != null)
                {
                    // The counter reports a percentage, so dividing by 100 puts CPU load on the
                    // same 0..1 scale as memory load.
                    cpuUsage = cpuCounter.NextValue() / 100.0f;
                }

                if (memoryCounter != null)
                {
                    float availableMemory = memoryCounter.NextValue();
                    float totalMemory = GetTotalPhysicalMemory();
                    // Example: 4096 MB available of 16384 MB total gives 1 - 0.25 = 0.75. That is
                    // above 0.7, so the profile becomes 500 dots, 1000 ms, effects off and 15 FPS.
                    memoryUsage = 1 - (availableMemory / totalMemory);
                }

                // Возвращаем большее из значений CPU и памяти
                return Math.Max(cpuUsage, memoryUsage);
            }
            catch (Exception)
            {
                // В случае ошибки возвращаем среднее значение
                return 0.5f;
            }
        }

        /// <summary>
        /// Boundaries use strict greater-than, so a load of exactly 0.7 gives 1974 dots and a load
        /// of exactly 0.3 still gives the full 4968.
        /// </summary>
        private int CalculateOptimalDotCount(float systemLoad)
        {
            if (systemLoad > HIGH_LOAD_THRESHOLD)
                return MIN_DOT_COUNT;
            if (systemLoad > MEDIUM_LOAD_THRESHOLD)
                return 1974;
            if (systemLoad > LOW_LOAD_THRESHOLD)
                return 3448;
            return MAX_DOT_COUNT;
        }

        /// <summary>
        /// Runs opposite to the dot count: the interval lengthens from 100 ms to 1000 ms as load
        /// rises.
        /// </summary>
        private int CalculateOptimalUpdateInterval(float systemLoad)
        {
            if (systemLoad > HIGH_LOAD_THRESHOLD)
                return MAX_UPDATE_INTERVAL;
            if (systemLoad > MEDIUM_LOAD_THRESHOLD)
                return 694;
            if (systemLoad > LOW_LOAD_THRESHOLD)
                return 397;
            return MIN_UPDATE_INTERVAL;
        }

        /// <summary>
        /// The returned value ignores configuredMaxFPS; GetAdaptiveProfile caps TargetFPS with it.
        /// </summary>
        private int CalculateOptimalFPS(float systemLoad)
        {
            if (systemLoad > HIGH_LOAD_THRESHOLD)
                return 15;  // Минимальный комфортный FPS для высокой нагрузки
            if (systemLoad > MEDIUM_LOAD_THRESHOLD)
                return DEFAULT_MAX_FPS;
            if (systemLoad > LOW_LOAD_THRESHOLD)
                return 45;  // Средний уровень FPS для умеренной нагрузки
            return 60;      // Максимальный плавный FPS для низкой нагрузки
        }

        /// <summary>
        /// Converts to megabytes so the figure matches the units of the Available MBytes counter it
        /// is divided into.
        /// </summary>
        private float GetTotalPhysicalMemory()
        {
            MEMORYSTATUSEX memInfo = new MEMORYSTATUSEX();
            // The native call reads dwLength to know the structure size, so it must be set before
            // the call.
            memInfo.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            GlobalMemoryStatusEx(ref memInfo);
            return (float)memInfo.ullTotalPhys / (1024 * 1024); // Возвращаем в мегабайтах
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Field order and types mirror the native structure, so default sequential marshaling
        /// fills each field correctly.
        /// </summary>
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        public void StartMonitoring()
        {
            if (!isMonitoring)
            {
                isMonitoring = true;
                // A restart after StopMonitoring bumps this number, so a loop still sleeping in
                // its delay exits on its next check instead of running alongside the new one.
                int run = ++monitoringRun;
                Task.Run(() => MonitorSystemLoad(run));
            }
        }

        public void StopMonitoring()
        {
            isMonitoring = false;
        }

        private async Task MonitorSystemLoad(int run)
        {
            // A loop from an earlier start ends once a newer one has begun.
            while (isMonitoring && run == monitoringRun)
            {
                var profile = GetAdaptiveProfile();
                // Handlers are invoked on a thread-pool thread, not on the thread that called
                // StartMonitoring.
                OnProfileChanged?.Invoke(this, profile);
                // Always waits 1000 ms, not the profile's UpdateInterval, so StopMonitoring only
                // takes effect once the current delay ends.
                await Task.Delay(MAX_UPDATE_INTERVAL);
            }
        }
    }
}
