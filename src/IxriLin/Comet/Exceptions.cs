/*
 * Holds the shared message text for callers that should use BeginProcessRequest.
 */
namespace IxriLin.Comet
{
    internal static class Exceptions
    {
        internal const string BeginProcessRequestExpected = "This handler runs asynchronously only: BeginProcessRequest is expected.";
    }
}
