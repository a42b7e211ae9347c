/*
 * Calls one configured handler method by reflection on its target object, passing the given
 * arguments. Any exception, including an argument mismatch, is caught and logged with the method
 * name, so it never reaches the caller.
 */
using Licensing2;
using IxriLin.Comet;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EventHandlers
{
    internal class EventInvoker
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal void Invoke(ref object[] args)
        {
            try
            {
                HandlerMethod.Invoke(HandlerTarget, args);
            }
            catch (Exception ex)
            {
                CometWorker.AddLog(NativeHelper.DecryptString(29130) + HandlerMethod.Name + NativeHelper.DecryptString(29210) + ex.Message);
            }
        }

        internal MethodInfo HandlerMethod;
        internal Type HandlerType;
        internal object HandlerTarget;
    }
}
