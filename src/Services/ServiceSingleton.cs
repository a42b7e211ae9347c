/*
 * Provides one lazily created ServiceSingleton; its construction sets a HandshakeHandler as the
 * next handler. GetInstance returns an existing instance without locking. Otherwise it takes the
 * shared ProtocolHandler.InstanceLock and checks again, so concurrent first callers create only
 * one instance.
 */
using Framing;
using Handlers;
using HandshakeHandling;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Services
{
    internal sealed class ServiceSingleton : FramedProtocolHandler
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private ServiceSingleton()
        {
            NextHandler = new HandshakeHandler();
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static ServiceSingleton GetInstance()
        {
            if (instance != null)
            {
                return instance;
            }
            object instanceLock;
            Monitor.Enter(instanceLock = ProtocolHandler.InstanceLock);
            try
            {
                if (instance == null)
                {
                    instance = new ServiceSingleton();
                }
            }
            finally
            {
                Monitor.Exit(instanceLock);
            }
            return instance;
        }

        private static ServiceSingleton instance;
    }
}
