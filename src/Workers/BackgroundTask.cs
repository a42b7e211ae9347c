namespace Workers
{
    /// <summary>
    /// A job the listener may own and stops with itself (CometListener.Dispatcher). Nothing in the
    /// library creates one, so the listener's Dispatcher stays null unless a caller sets one.
    /// </summary>
    internal abstract class BackgroundTask
    {
        internal abstract void Stop();
    }
}
