/*
 * Exposes one compile-time string constant holding a base URL, ending with a slash.
 */
namespace MagicFinder
{
    public static class ServiceEndpoint
    {
        public const string Url = "https://license-worker.example/";
    }
}
