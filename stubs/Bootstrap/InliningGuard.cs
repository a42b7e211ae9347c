// Stand-in for an obfuscator's inlining guard: its body does nothing, which is all it has to do here.
namespace Bootstrap
{
    internal static class InliningGuard
    {
        public static void Prime()
        {
        }
    }
}
