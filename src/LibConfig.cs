/*
 * Holds retry constants and one writable, unguarded static string shared by all callers.
 */
namespace ComPowerShellAdapterLib
{
    internal static class LibConfig
    {
        public const int RetriesCount = 5;
        public const int RetriesInterval = 30000;

        public static string AdapterLogDetalization;
    }
}
