namespace IxriLin.Comet
{
    internal static class Strings
    {
        /// <summary>
        /// The request parameter that carries the client instance's unique id; RedirectToHandler
        /// forwards the id to another node under this name.
        /// </summary>
        internal const string Say = "_timestamp";

        /// <summary>
        /// A Say value that carries no id: the handler numbers such a request itself.
        /// </summary>
        internal const string Welcome = "";
    }
}
