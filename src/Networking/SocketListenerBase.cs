/*
 * Accepts TCP connections on one address and port and passes each client to the subclass through
 * AddContext. Start creates the TcpListener and queues ListenLoop, which binds with retries and
 * then keeps issuing asynchronous accepts, throttled by a ten-slot semaphore. OnClientAccepted
 * ends each accept, returns a slot and hands the client on. Stop and Dispose stop the listener and
 * null the shared field, which ends the loop. A failed bind either marks the port as in use or
 * unloads the app domain.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IxriLin.Comet;

namespace Networking
{
    /// <summary>
    /// Subclasses receive each accepted client through AddContext, which runs on the thread that
    /// completes the accept.
    /// </summary>
    internal abstract class SocketListenerBase
    {
        internal const int DefaultBufferSize = 4096;

        #region Private members

        /// <summary>
        /// ListenLoop takes a slot after each BeginAcceptTcpClient, and OnClientAccepted returns
        /// one. Because the accept starts before the wait, eleven accepts are pending when the loop
        /// first blocks if no connections arrive: ten waits drain the count from 10 to 0, and the
        /// eleventh blocks.
        /// </summary>
        private readonly Semaphore acceptSlots;
        private IPAddress bindAddress;
        private TcpListener listener;
        private int listenPort;

        #endregion

        internal abstract void AddContext(TcpClient client);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected SocketListenerBase(int port, IPAddress address)
        {
            acceptSlots = new Semaphore(10, 10);
            // Defaults apply when the arguments are unusable: a port of 0 or -1 keeps 80, and a
            // null address keeps IPAddress.Any.
            bindAddress = IPAddress.Any;
            listenPort = 80;

            if (port > 0)
                listenPort = port;

            if (address != null)
                bindAddress = address;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal int GetListenPort()
        {
            return listenPort;
        }

        /// <summary>
        /// Changes only the field. A running listener keeps its old endpoint, and the new value
        /// applies on the next Start after Stop.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void SetListenPort(int port)
        {
            listenPort = port;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal IPAddress GetBindAddress()
        {
            return bindAddress;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void SetBindAddress(IPAddress address)
        {
            bindAddress = address;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal virtual void Start()
        {
            // A second Start while a listener exists does nothing, so only one ListenLoop runs per
            // listener.
            if (listener == null)
            {
                listener = new TcpListener(bindAddress, listenPort);

                // Binding happens on the pool thread, so Start returns before the port is open and
                // bind failures never reach the caller.
                ThreadPool.QueueUserWorkItem(ListenLoop);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal virtual void Stop()
        {
            if (listener != null)
            {
                try
                {
                    listener.Stop();
                }
                catch { }
            }

            listener = null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ListenLoop(object state)
        {
            try
            {
                // Retries binding up to 9 times, 500 ms apart, which is about 4.5 s, for example
                // while a previous instance still holds the port. It gives up early once script
                // sending is suspended or Stop has cleared the listener.
                int attempts = 0;

                while (true)
                {
                    try
                    {
                        listener.Start();
                        break;
                    }
                    catch
                    {
                        attempts++;
                        Thread.Sleep(500);

                        if (Scripting.ClientScriptSender.IsSuspended) return;
                        // Stop cleared the listener before it was bound.
                        if (listener == null) return;
                        if (attempts > 8) throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the lowercased message contains the DecryptString text, two lines are logged
                // and PortInUse is set. The listener stays unbound, but the app domain keeps
                // running.
                if (ex.Message.ToLower().Contains(Licensing2.NativeHelper.DecryptString(5142)))
                {
                    CometWorker.AddLog(Licensing2.NativeHelper.DecryptString(5180) + ex.Message);
                    CometWorker.AddLog(Licensing2.NativeHelper.DecryptString(5238));

                    CometSettings.PortInUse = true;

                    return;
                }
                else
                {
                    // Any other bind failure suspends script sending, waits a second and unloads
                    // the app domain.
                    Scripting.ClientScriptSender.IsSuspended = true;
                    Thread.Sleep(1000);
                    System.Web.HttpRuntime.UnloadAppDomain();
                }

                return;
            }

            if (listener != null)
            {
                AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
            }
            else
            {
                return;
            }

            while (listener != null)
            {
                try
                {
                    // Socket errors starting an accept are ignored. A failed BeginAccept has no
                    // completion to return a slot, so the loop goes on without taking one. A Stop
                    // on another thread can leave the listener null or stopped here; the loop then
                    // ends.
                    listener.BeginAcceptTcpClient(OnClientAccepted, null);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }

                // The loop rechecks listener only after a slot comes back, and that needs some
                // accept callback to run.
                acceptSlots.WaitOne();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnDomainUnload(object sender, EventArgs e)
        {
            try
            {
                listener.Stop();

            }
            catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnClientAccepted(IAsyncResult result)
        {
            TcpClient client = null;

            // When Stop has cleared the listener, the accept is not ended, but the slot is still
            // returned so ListenLoop can wake and see the null field.
            if (listener != null)
            {
                try
                {
                    client = listener.EndAcceptTcpClient(result);
                }
                catch (Exception)
                {
                    client = null;
                }
            }

            // Returning the slot before AddContext keeps a slow or throwing AddContext from
            // holding it.
            try { acceptSlots.Release(); }
            catch { }

            if (client != null)
                AddContext(client);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Stop();
        }
    }
}
