/*
 * Keeps a small set of boolean flags in one indented JSON object file under the machine-wide
 * common application data folder, shared by every process that uses this class. Within this
 * process, reads and writes are serialized by one SemaphoreSlim. A read returns the caller's
 * default when the file or key is missing, the value is not a JSON boolean, or parsing fails. A
 * write loads the whole object, sets one key, and swaps the result in through a uniquely named
 * temporary file. The named Get/Set pairs fix the key and use true as each flag's default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Backend
{
    public static class SharedSettingsFile
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SharedSettingsFile));

        private const string CompanyName = "Melvodex";
        private const string ProductName = "Jalrira";

        public static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyName,
            ProductName);

        public static readonly string SettingsFilePath = Path.Combine(SettingsDirectory, "settings.json");

        public const string AutoRunOnGlassesKey = "autoRunOnGlasses";
        public const string MinimizedWindowsOnQuitKey = "minimizedWindowsOnQuit";
        public const string JalriraLayoutsEnabledKey = "jalriraLayoutsEnabled";
        public const string JalriraLayoutsAvailableKey = "jalriraLayoutsAvailable";

        /// <summary>
        /// One-permit gate shared by the sync and async paths, so a read in this process never
        /// overlaps a write from this process. It is an in-process semaphore and does not
        /// coordinate with other processes using the same file.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Waits for the lock and reads the file on a thread-pool thread, so the caller's thread is
        /// not held while the lock or the disk is busy.
        /// </summary>
        public static async Task<bool> GetBoolAsync(string key, bool defaultValue) =>
            await Task.Run(async () =>
            {
                await _lock.WaitAsync();
                try { return ReadBool(key, defaultValue); }
                finally { _lock.Release(); }
            });

        /// <summary>
        /// Blocks the calling thread on the same lock. SemaphoreSlim is not reentrant, so calling
        /// this while that thread already holds the lock would never return.
        /// </summary>
        public static bool GetBool(string key, bool defaultValue)
        {
            _lock.Wait();
            try { return ReadBool(key, defaultValue); }
            finally { _lock.Release(); }
        }

        // Caller must hold _lock. Never throws — returns defaultValue on any read/parse failure.
        private static bool ReadBool(string key, bool defaultValue)
        {
            try
            {
                if (!File.Exists(SettingsFilePath)) return defaultValue;
                // The whole file is parsed on every call. Only JSON true or false counts, so a
                // string "true" or a number 1 falls back to the default.
                using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFilePath));
                // A root that is an array or a scalar is treated like a missing key.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return defaultValue;
                if (!doc.RootElement.TryGetProperty(key, out var prop)) return defaultValue;
                if (prop.ValueKind == JsonValueKind.True) return true;
                if (prop.ValueKind == JsonValueKind.False) return false;
                return defaultValue;
            }
            catch (Exception ex)
            {
                _log.Warn($"SharedSettingsFile.ReadBool({key}) failed, defaulting to {defaultValue}: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns false instead of throwing on failure. Keys this call does not touch keep their
        /// earlier JSON values, including non-boolean ones, because the file is loaded as raw
        /// JsonElement values.
        /// </summary>
        public static async Task<bool> SetBoolAsync(string key, bool value) =>
            await Task.Run(async () =>
            {
                await _lock.WaitAsync();
                try
                {
                    Directory.CreateDirectory(SettingsDirectory);

                    var existing = new Dictionary<string, JsonElement>();
                    if (File.Exists(SettingsFilePath))
                    {
                        try
                        {
                            // A file whose root is not an object throws here and is caught below,
                            // so the write starts from an empty object and drops the old content.
                            // A literal null gives parsed == null, with the same result.
                            var parsed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFilePath));
                            if (parsed != null) existing = parsed;
                        }
                        catch (Exception ex)
                        {
                            _log.Warn($"SharedSettingsFile.SetBool: existing file unreadable, overwriting: {ex.Message}");
                        }
                    }

                    // Adds the key, or overwrites its previous value.
                    existing[key] = JsonSerializer.SerializeToElement(value);

                    var json = JsonSerializer.Serialize(existing, new JsonSerializerOptions { WriteIndented = true });

                    // Atomic write: write to temp, then replace.
                    var tempPath = SettingsFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllText(tempPath, json);
                    try
                    {
                        // File.Replace needs the destination to exist, so the first write uses
                        // Move instead.
                        if (File.Exists(SettingsFilePath))
                        {
                            File.Replace(tempPath, SettingsFilePath, null);
                        }
                        else
                        {
                            File.Move(tempPath, SettingsFilePath);
                        }
                    }
                    catch
                    {
                        // Removes the temporary file so a failed swap leaves no stray copy, then
                        // rethrows to the outer catch, which logs the failure and returns false.
                        try { File.Delete(tempPath); } catch { /* best effort */ }
                        throw;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error($"SharedSettingsFile.SetBool({key}) failed: {ex.Message}");
                    return false;
                }
                finally { _lock.Release(); }
            });

        /// <summary>
        /// Every named getter defaults to true when its flag has never been written or cannot be
        /// read.
        /// </summary>
        public static async Task<bool> GetAutoRunOnGlasses() =>
            await GetBoolAsync(AutoRunOnGlassesKey, defaultValue: true);

        public static async Task<bool> SetAutoRunOnGlasses(bool enabled) =>
            await SetBoolAsync(AutoRunOnGlassesKey, enabled);

        public static async Task<bool> GetMinimizedWindowsOnQuit() =>
            await GetBoolAsync(MinimizedWindowsOnQuitKey, defaultValue: true);

        public static async Task<bool> SetMinimizedWindowsOnQuit(bool enabled) =>
            await SetBoolAsync(MinimizedWindowsOnQuitKey, enabled);

        public static async Task<bool> GetJalriraLayoutsEnabled() =>
            await GetBoolAsync(JalriraLayoutsEnabledKey, defaultValue: true);

        public static async Task<bool> SetJalriraLayoutsEnabled(bool enabled) =>
            await SetBoolAsync(JalriraLayoutsEnabledKey, enabled);

        public static async Task<bool> GetJalriraLayoutsAvailable() =>
            await GetBoolAsync(JalriraLayoutsAvailableKey, defaultValue: true);

        public static async Task<bool> SetJalriraLayoutsAvailable(bool available) =>
            await SetBoolAsync(JalriraLayoutsAvailableKey, available);
    }
}
