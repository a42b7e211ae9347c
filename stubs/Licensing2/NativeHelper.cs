// Stand-in for the code's own hidden-string helper, whose data is not in this repository.
// It decodes nothing: every id comes back as its own decimal text.
namespace Licensing2
{
    internal static class NativeHelper
    {
        public static string DecryptString(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
