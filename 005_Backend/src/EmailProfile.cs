/*
 * Persists the email and name given at sign-up as a small JSON file in the same local-app-data
 * store used for the auth-mode and license files. Save writes the whole profile and Load reads it
 * back, and both log failures and swallow them: Load then returns null and Save writes nothing.
 * GetDisplayName builds on Load, so it also returns null when the file is missing, unreadable or
 * holds no name.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using log4net;

namespace Backend
{
    // The email + name the user supplied at sign-up, persisted as email-profile.json
    // in the Melvodex local-app-data store.
    public static class EmailProfile
    {
        private static readonly ILog _log = LogManager.GetLogger("EmailProfile");

        public const string ProfileFileName = "email-profile.json";

        /// <summary>
        /// Calls the shared store lookup each time, so a test override of the store directory
        /// applies here as well.
        /// </summary>
        private static string ProfilePath()
        {
            return Path.Combine(BackendClient.GetMelvodexStorageDir(), ProfileFileName);
        }

        public class Profile
        {
            /// <summary>
            /// The JSON names are fixed by these attributes, so renaming the C# properties keeps
            /// files already written readable.
            /// </summary>
            [JsonPropertyName("email")] public string Email { get; set; }
            [JsonPropertyName("firstName")] public string FirstName { get; set; }
            [JsonPropertyName("lastName")] public string LastName { get; set; }
        }

        public static Profile Load()
        {
            try
            {
                var path = ProfilePath();
                if (!File.Exists(path)) return null;
                var json = File.ReadAllText(path);
                // A file holding the JSON literal null deserializes to a null profile, which
                // callers treat like a missing file.
                return JsonSerializer.Deserialize<Profile>(json);
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to load email profile: " + ex.Message);
                return null;
            }
        }

        public static void Save(string email, string firstName, string lastName)
        {
            try
            {
                var storageDir = BackendClient.GetMelvodexStorageDir();
                // Creates the store directory first, since Save can run before any other file has
                // been written there.
                Directory.CreateDirectory(storageDir);
                var path = Path.Combine(storageDir, ProfileFileName);
                var profile = new Profile { Email = email, FirstName = firstName, LastName = lastName };
                var json = JsonSerializer.Serialize(profile);
                // Overwrites any earlier profile completely; null arguments are written as JSON
                // nulls.
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to save email profile: " + ex.Message);
            }
        }

        // Returns "FirstName LastName" (trimmed) or null if not present.
        public static string GetDisplayName()
        {
            var profile = Load();
            if (profile == null) return null;
            // Missing parts become empty strings and the trim removes the extra space: FirstName
            // "Ana" with no LastName gives "Ana", while both missing gives "" and so null.
            var combined = ((profile.FirstName ?? "") + " " + (profile.LastName ?? "")).Trim();
            return string.IsNullOrEmpty(combined) ? null : combined;
        }
    }
}
