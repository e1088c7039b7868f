/*
 * Stores one string per file in a per-user local application data folder, or in the test override
 * directory when that is set, encrypted with Windows DPAPI for the current user and a fixed
 * entropy array. It can read the string back or delete the file. Saving encrypts first, then
 * creates the folder and writes the bytes. Reading decrypts with the same entropy and scope, so a
 * file written under another user account or with different entropy fails to decrypt. The public
 * methods report failure through their return values instead of throwing, and every path they log
 * passes through MaskPath first.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using log4net;

namespace Backend
{
    internal class SecuredDataStorage
    {
        private static readonly ILog _log = LogManager.GetLogger("SecuredDataStorage");
        /// <summary>
        /// Passed as DPAPI optional entropy to both Protect and Unprotect. Changing it makes every
        /// file saved earlier undecryptable, and ReadPrivateData then returns null for it.
        /// </summary>
        private static byte[] additionalKey = Encoding.UTF8.GetBytes("<DPAPI_ENTROPY_PLACEHOLDER>");

        
        /// <summary>
        /// Hides the user-name segment and drive letters before a path reaches the log. Example:
        /// C:\Users\name\AppData\x first becomes C:\Users\***\AppData\x, then
        /// ***\Users\***\AppData\x. Null or empty input comes back unchanged.
        /// </summary>
        private static string MaskPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            
            // Mask user directory paths (e.g., C:\Users\Username\ or .\Users\Username\)
            var userPathRegex = @"\\Users\\([^\\]+)\\";
            path = Regex.Replace(path, userPathRegex, "\\Users\\***\\");
            
            // Mask drive letters (e.g., C:\ -> ***\)
            var driveLetterRegex = @"[A-Za-z]:\\";
            return Regex.Replace(path, driveLetterRegex, "***\\");
        }
        
        /// <summary>
        /// When the test override is set it is returned as-is and dirName is ignored, so every
        /// dirName maps to that one folder. Otherwise the result is dirName under
        /// LocalApplicationData.
        /// </summary>
        private static string ResolveDir(string dirName)
        {
            if (TestHooks.StorageDirOverride != null) return TestHooks.StorageDirOverride;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dirName);
        }

        /// <summary>
        /// Returns an empty string on success, and also when the file is absent (after a warning).
        /// Only a failed delete returns a non-empty string, which is the exception message.
        /// </summary>
        public static string DeletePrivateDataFile(string dirName, string fileName)
        {
            var result = "";
            string storePath = Path.Combine(ResolveDir(dirName), fileName);
            if (!File.Exists(storePath))
            {
                _log.Warn(MaskPath(storePath) + " does not exsist!");
                return result;
            }
            _log.Debug("Delete Private data file: " + MaskPath(dirName) + "/" + fileName);
            try
            {
                File.Delete(storePath);
            }
            catch(Exception ex)
            {
                _log.Warn("EXCEPTION: " + ex.Message);
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns null on success and a fixed error string on any failure, so callers test for
        /// non-null to detect an error. An existing file with the same name is overwritten whole.
        /// </summary>
        public static string? SavePrivateData(string dirName, string fileName, string data)
        {
            _log.Debug($"Saving private data to {MaskPath(dirName)}/{fileName}");
            
            try
            {
                // Convert string to bytes
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                _log.Debug("Data converted to bytes, encrypting");

                // Encrypt using Windows DPAPI
                // https://learn.microsoft.com/en-us/dotnet/api/System.Security.Cryptography.DataProtectionScope?view=net-8.0
                byte[] encrypted = ProtectedData.Protect(dataBytes, additionalKey, DataProtectionScope.CurrentUser);

                // Create store path
                string storePath = ResolveDir(dirName);
                _log.Debug($"Store path: {MaskPath(storePath)}");
                
                // Needed on the first save. CreateDirectory does nothing when the folder already
                // exists.
                Directory.CreateDirectory(storePath);
                string fullPath = Path.Combine(storePath, fileName);
                _log.Debug($"Full file path: {MaskPath(fullPath)}");
                
                // Write encrypted data
                File.WriteAllBytes(fullPath, encrypted);
                _log.Info($"Successfully saved encrypted data to {MaskPath(fullPath)}");
                return null;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to save private data: {ex.Message}", ex);
                return "Failed to save private data";
            }
        }

        /// <summary>
        /// Returns the decrypted UTF-8 text. It returns null both when the file is missing and when
        /// reading or decryption throws, and callers cannot tell these cases apart from the result.
        /// </summary>
        public static string? ReadPrivateData(string dirName, string fileName)
        {
            _log.Debug($"Reading private data from {MaskPath(dirName)}/{fileName}");
            
            string? result;
            string fullPath = Path.Combine(ResolveDir(dirName), fileName);
            _log.Debug($"Full file path: {MaskPath(fullPath)}");
            
            if (File.Exists(fullPath))
            {
                try
                {
                    // Read encrypted data
                    _log.Debug("Reading encrypted data from file");
                    byte[] encrypted = File.ReadAllBytes(fullPath);
                    
                    _log.Debug("Decrypting data");
                    // Decrypt using Windows DPAPI
                    byte[] decrypted = ProtectedData.Unprotect(encrypted, additionalKey,DataProtectionScope.CurrentUser);
                    string data = Encoding.UTF8.GetString(decrypted);
                    _log.Info($"Successfully read and decrypted data from {MaskPath(fullPath)}");
                    result = data;
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to read or decrypt data: {ex.Message}", ex);
                    result = null;
                }
            }
            else
            {
                _log.Warn($"File not found: {MaskPath(fullPath)}");
                return null;
            }
            return result;
        }
    }
}
