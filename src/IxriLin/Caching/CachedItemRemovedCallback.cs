/*
 * Defines why a cached item left the cache, and the callback signature that reports it.
 */
using IxriLin;
using IxriLin.Caching;

namespace IxriLin.Caching
{
    public enum CachedItemRemovedReason { Expired, Removed }
    public delegate void CachedItemRemovedCallback(string name, object value, CachedItemRemovedReason reason);
}
