using System.Net.Http;

namespace Backend
{
    // Internal seams for unit tests. All null in production; tests call Reset() first.
    internal static class TestHooks
    {
        // Redirects the secured data store into another directory.
        internal static string StorageDirOverride;

        /// <summary>
        /// Like the other overrides, null means the normal behavior is used.
        /// </summary>
        internal static HttpMessageHandler HttpHandlerOverride;

        internal static string PublicKeyPemOverride;

        internal static string SignatureKeyIdOverride;

        internal static BackendClient.BackendConfig ConfigOverride;

        /// <summary>
        /// Tests call this first so that no override carries over from one test to the next.
        /// </summary>
        internal static void Reset()
        {
            StorageDirOverride = null;
            HttpHandlerOverride = null;
            PublicKeyPemOverride = null;
            SignatureKeyIdOverride = null;
            ConfigOverride = null;
        }
    }
}
