using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Caching.Engine;
using Hashing;
using Licensing;

namespace Dispatch
{
    internal static class ScriptCache
    {
        /// <summary>
        /// Runs a client's call "clientId|object|method|arg1|arg2..." (each argument escaped as
        /// script escape() does) on the object that FailureRegistry.StoreObject stored for that client,
        /// picking the public method of that name with as many parameters. Returns the result
        /// as text, an empty string for a void or null result, and the error's message
        /// when the object or method is missing or the call fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Invoke(string call)
        {
            try
            {
                string[] parts = call.Split('|');
                object target = CacheManager.caches[KeyHashing.GetBucketIndex(parts[0])].Get(parts[0] + Licensing2.NativeHelper.DecryptString(19352) + parts[1]);
                if (target == null)
                {
                    throw new MissingMemberException(parts[0], parts[1]);
                }
                MethodInfo method = Array.Find(target.GetType().GetMethods(), m => m.Name == parts[2] && m.GetParameters().Length == parts.Length - 3);
                if (method == null)
                {
                    throw new MissingMethodException(target.GetType().FullName, parts[2]);
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    args[i] = Convert.ChangeType(SecureEncoder.PercentDecode(parts[i + 3]), parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                object result = method.Invoke(target, args);
                return result == null ? string.Empty : Convert.ToString(result, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                return (e.InnerException ?? e).Message;
            }
        }
    }
}
