// Stand-in for the string-hiding runtime of the plug-in. The hidden strings are not decoded: a key
// stands for itself, so h7J5VLtUM(21270) is "21270", and Warmup has nothing to prepare.
namespace Localization
{
    public static class ResourceStrings
    {
        public static string h7J5VLtUM(int id)
        {
            return id.ToString();
        }
    }
}

namespace Bootstrap
{
    public static class Bootstrapper
    {
        public static void Warmup()
        {
        }
    }
}
