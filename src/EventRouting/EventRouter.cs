/*
 * Maps configured events to handler objects and invokes them. On first use LoadHandlers reads the
 * configuration once. It builds one EventInvoker per usable entry and stores it under the entry's
 * unique name, joined by a separator to its event type. Each Raise method builds the same key,
 * packs its arguments in a fixed order and calls the matching invoker. A Raise method returns true
 * only when a handler was found and called, whether or not the handler itself succeeded.
 */
using EventHandlers;
using Licensing2;
using IxriLin.Comet;
using IxriLin.CustomConfig;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EventRouting
{
    internal static class EventRouter
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        static EventRouter()
        {
            initialized = false;
            hasHandlers = false;
            handlers = new Dictionary<string, EventInvoker>();
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void LoadHandlers()
        {
            // Every Raise call comes through here and takes this lock, so a caller that arrives
            // during loading waits until the dictionary is complete; after that the dictionary is
            // only read.
            lock (handlers)
            {
                if (!initialized)
                {
                    // Set before loading, so a null configuration or a partly failed load is never
                    // retried; later calls return at once.
                    initialized = true;
                    IxriLinTargets config = IxriLinTargets.GetConfiguration();
                    if (config == null)
                    {
                        hasHandlers = false;
                        return;
                    }
                    Type handlerType;
                    EventInvoker invoker;
                    foreach (EventElement element in config.Events)
                    {
                        // Entries without a unique name or handler name are skipped. The type is
                        // resolved from StrongName, and an entry whose type or method cannot be
                        // found is dropped without a log entry.
                        if (!string.IsNullOrEmpty(element.UniqueName) && !string.IsNullOrEmpty(element.Handler))
                        {
                            handlerType = Type.GetType(element.StrongName);
                            if (handlerType != null)
                            {
                                invoker = new EventInvoker();
                                invoker.HandlerMethod = handlerType.GetMethod(element.Handler);
                                if (invoker.HandlerMethod != null)
                                {
                                    invoker.HandlerType = handlerType;
                                    try
                                    {
                                        // The type needs a constructor that takes no arguments;
                                        // when creation fails the entry is logged and left out. If
                                        // two entries share a name and event type, the later one
                                        // stays in the dictionary.
                                        invoker.HandlerTarget = Activator.CreateInstance(handlerType);
                                        handlers[element.UniqueName + NativeHelper.DecryptString(29230) + element.EventType.ToString()] = invoker;
                                    }
                                    catch
                                    {
                                        CometWorker.AddLog(element.StrongName + NativeHelper.DecryptString(29236));
                                    }
                                }
                            }
                        }
                    }
                    // With no usable entries, every Raise method returns false without a lookup.
                    hasHandlers = handlers.Count > 0;
                }
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static bool RaiseClientConnected(ref ConnectionDetails details, ref Dictionary<string, object> values, ref string uniqueName)
        {
            string type;
            LoadHandlers();
            if (!hasHandlers)
            {
                return false;
            }
            // Same key shape as in LoadHandlers: a unique name "chat" gives "chat", then the
            // separator, then "ClientConnected".
            type = uniqueName + NativeHelper.DecryptString(29230) + EventTypes.ClientConnected.ToString();
            if (handlers.ContainsKey(type))
            {
                // The argument order must match the handler's parameters: details, then values.
                // The dictionary object itself is passed, so changes the handler makes to its
                // contents are seen by the caller.
                object[] args = new object[2];
                args[0] = details;
                args[1] = values;
                // Handler exceptions are caught inside Invoke, so true is returned even when the
                // handler failed.
                handlers[type].Invoke(ref args);
            }
            else
            {
                return false;
            }
            return true;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static bool RaiseClientJoined(ref ConnectionDetails details, ref string clientId, ref Dictionary<string, object> values, ref string uniqueName)
        {
            string type;
            LoadHandlers();
            if (!hasHandlers)
            {
                return false;
            }
            type = uniqueName + NativeHelper.DecryptString(29230) + EventTypes.ClientJoined.ToString();
            if (handlers.ContainsKey(type))
            {
                // Handler parameters for this event are details, client id and values, in that
                // order.
                object[] args = new object[3];
                args[0] = details;
                args[1] = clientId;
                args[2] = values;
                handlers[type].Invoke(ref args);
            }
            else
            {
                return false;
            }
            return true;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static bool RaiseFirstJoint(ref ConnectionDetails details, ref string clientId, ref Dictionary<string, object> values, ref string uniqueName)
        {
            string type;
            LoadHandlers();
            if (!hasHandlers)
            {
                return false;
            }
            type = uniqueName + NativeHelper.DecryptString(29230) + EventTypes.FirstJoint.ToString();
            if (handlers.ContainsKey(type))
            {
                // Same three arguments and order as ClientJoined; only the event type in the key
                // differs.
                object[] args = new object[3];
                args[0] = details;
                args[1] = clientId;
                args[2] = values;
                handlers[type].Invoke(ref args);
            }
            else
            {
                return false;
            }
            return true;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static bool RaiseClientCreated(ref string clientId, ref string uniqueName)
        {
            string type;
            LoadHandlers();
            if (!hasHandlers)
            {
                return false;
            }
            type = uniqueName + NativeHelper.DecryptString(29230) + EventTypes.ClientCreated.ToString();
            if (handlers.ContainsKey(type))
            {
                // This event passes the client id alone, so its handler must take a single
                // parameter.
                object[] args = new object[1];
                args[0] = clientId;
                handlers[type].Invoke(ref args);
            }
            else
            {
                return false;
            }
            return true;
        }

        internal static bool initialized;
        internal static bool hasHandlers;
        /// <summary>
        /// Keyed by unique name, separator and event type name; filled only inside LoadHandlers.
        /// </summary>
        internal static Dictionary<string, EventInvoker> handlers;
    }
}
