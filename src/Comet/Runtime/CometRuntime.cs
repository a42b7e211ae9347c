using System;
using System.Collections.Generic;
using System.Web;
using System.Threading;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using IxriLin.Internal;
using IxriLin.Comet;
using Requests;
using Cache;
using CacheBuffers;
using CacheLogging;
using Caching.Engine;
using CometSessions;
using Dispatch;
using EventRouting;
using Hashing;
using Licensing;
using Licensing2;
using Runtime;
using Scripting;
using Server;
using Workers;
using XmlCaching;

namespace Comet.Runtime
{
    internal static partial class CometRuntime
    {
        internal enum ResponseMode { None, Faulted, FailedClient, SuccessClient, NewMessage, Cached, Data, Waiting, SuccessServer = Faulted }

        internal static bool UseLegacyRouting = false;
        internal static long PendingTicks = 0;
        internal static bool HeadersEnabled = true;
        internal static string ServerHeaderValue = NativeHelper.DecryptString(24088);
        internal static string ServerHeaderSuffix = string.Empty;
        internal static int ClientNameCounter = -1;
        internal static int ProtocolVersion = 1;
        internal static int RetryCount = 0;
        internal static bool AllowNewClients = true;

        internal static long RequestRateCounter = DateTime.Now.Millisecond;
        internal static string LicenseDomain = string.Empty;
        internal static string LicenseKey = null;
        internal static int LicenseKeyLength = 0;

        internal static MD5CryptoServiceProvider Md5Hasher = new MD5CryptoServiceProvider();

        internal static string EncodingKey = NativeHelper.DecryptString(24102);

        internal static string[] ClientNamePrefixes = new string[] { NativeHelper.DecryptString(24246), NativeHelper.DecryptString(24252), NativeHelper.DecryptString(24258), NativeHelper.DecryptString(24264), NativeHelper.DecryptString(24270), NativeHelper.DecryptString(24276), NativeHelper.DecryptString(24282), NativeHelper.DecryptString(24288), NativeHelper.DecryptString(24294), NativeHelper.DecryptString(24300), NativeHelper.DecryptString(24306), NativeHelper.DecryptString(24312), NativeHelper.DecryptString(24318), NativeHelper.DecryptString(24324), NativeHelper.DecryptString(24330), NativeHelper.DecryptString(24336), NativeHelper.DecryptString(24342), NativeHelper.DecryptString(24348), NativeHelper.DecryptString(24354), NativeHelper.DecryptString(24360), NativeHelper.DecryptString(24366), NativeHelper.DecryptString(24372), NativeHelper.DecryptString(24378), NativeHelper.DecryptString(24384), NativeHelper.DecryptString(24390), NativeHelper.DecryptString(24396), NativeHelper.DecryptString(24402), NativeHelper.DecryptString(24408), NativeHelper.DecryptString(24414), NativeHelper.DecryptString(24420), NativeHelper.DecryptString(24426) };

        internal static System.Random RandomSource = new System.Random(DateTime.Now.Millisecond);

        internal static Dictionary<string, string> StringCache = new Dictionary<string, string>();

        internal static Dictionary<string, byte[]> ByteBufferMap = new Dictionary<string, byte[]>();

        internal static Dictionary<string, byte[]> PendingByteMap = new Dictionary<string, byte[]>();

        internal static Dictionary<string, byte[]> ResponseByteMap = new Dictionary<string, byte[]>();

        internal static Dictionary<string, List<string>> ClientIdGroups = new Dictionary<string, List<string>>();

        internal static System.Threading.Timer CleanupTimer = null;
        internal static Dictionary<string, bool> ActiveClientKeys = new Dictionary<string, bool>();

        internal static char[] EncodingAlphabet = new char[] { 'a', 'Q', 's', 'W', 'd', 'E', 'f', 'R', 'g', 'T', 'z' };
        internal static Dictionary<char, int> AlphabetIndex = new Dictionary<char, int>();

        internal static string EncodedIpAddress = string.Empty;

        internal static object IpLock = new object();

        internal static string PendingMessage = null;

        internal static OnFileUploadRequest FileUploadHandler = null;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void GetActiveClientIds(out string[] c)
        {
            lock (ServerState.FlagsByName)
            {
                c = new string[ServerState.FlagsByName.Keys.Count];
                ServerState.FlagsByName.Keys.CopyTo(c, 0);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryServeHandlerPage(AsyncPokeRequest c)
        {
            string o = "";
            try
            {
                o = c.GetParam(NativeHelper.DecryptString(16976));
            }
            catch
            {
                return false;
            }
            if (!string.IsNullOrEmpty(o) && o == NativeHelper.DecryptString(16996))
            {
                string client = ScriptBuilder.BuildClientPage();

                client = client.Replace(NativeHelper.DecryptString(17002), c.Context.Request.Url.AbsolutePath);
                client = client.Replace(NativeHelper.DecryptString(17030), CometSettings.HandlerTarget);

                string aParams = string.Empty;
                for (int i = 0; i < c.Context.Request.QueryString.Count; i++)
                {
                    if (c.Context.Request.QueryString.AllKeys.GetValue(i).ToString() != NativeHelper.DecryptString(17060))
                    {
                        aParams += NativeHelper.DecryptString(17080) + Uri.EscapeDataString(c.Context.Request.QueryString.AllKeys.GetValue(i).ToString()) + NativeHelper.DecryptString(17086) + Uri.EscapeDataString(c.Context.Request.QueryString[i] ?? string.Empty);
                    }
                }
                client = client.Replace(NativeHelper.DecryptString(17092), aParams);

                c.Context.Response.Write(client);
                return true;
            }
            return false;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ComputeMd5Hex(string c)
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes(c);
            byte[] hash = null;
            lock (Md5Hasher)
            {
                hash = Md5Hasher.ComputeHash(data);
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString(NativeHelper.DecryptString(17120)));
            }
            return builder.ToString();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string BuildLicenseToken(string c, DateTime o)
        {
            if (string.IsNullOrEmpty(c)) { return string.Empty; }
            string res = string.Empty;
            int chB = NextRandom(1, 3);
            res += (char)(20 + NextRandom(65, 80));
            res += (char)(chB + 50);
            string hash = ComputeMd5Hex(c);
            for (int i = 0; i < hash.Length; i++)
            {
                res += (char)((hash[i] ^ EncodingKey[i]) + 50);
                int x;
                if (i == 0) { res += (char)(hash.Length + 50); x = 1; }
                else { x = 0; }
                for (int j = 0; j < chB - x; j++)
                {
                    res += (char)NextRandom(51, 110);
                }
            }
            hash = o.ToLongDateString().Replace(NativeHelper.DecryptString(17128), NativeHelper.DecryptString(17134)).Replace(NativeHelper.DecryptString(17140), NativeHelper.DecryptString(17146));
            for (int i = 0; i < hash.Length; i++)
            {
                res += (char)((hash[i] ^ EncodingKey[i]) + 50);
                int x;
                if (i == 0) { res += (char)(hash.Length + 50); x = 1; }
                else { x = 0; }
                for (int j = 0; j < chB - x; j++) { res += (char)NextRandom(41, 110); }
            }
            string dt = string.Empty;
            foreach (char chr in res)
            {
                dt += ((int)chr) + NativeHelper.DecryptString(17152);
            }
            return dt;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ValidateLicense(string c)
        {
            if (c == null) return false;
            if (string.IsNullOrEmpty(LicenseDomain)) return false;
            string[] array = c.Split('.');
            int num2 = LicenseDomain.Split('.').Length;
            if (array.Length < 2) { return false; }
            string str = string.Empty;
            bool flag = true;
            try
            {
                for (int i = array.Length - num2; i < array.Length; i++)
                {
                    if ((array[i] == string.Empty) || (array[i] == NativeHelper.DecryptString(17158))) continue;
                    if (!flag) { str = str + NativeHelper.DecryptString(17164); } else { flag = false; }
                    str = str + array[i];
                }
            }
            catch { return false; }
            string a = ComputeMd5Hex(str.ToLower());
            string[] strArray2 = LicenseKey.Split(':');
            string str3 = string.Empty;
            foreach (string str4 in strArray2)
            {
                if (!string.IsNullOrEmpty(str4))
                {
                    try { str3 += (char)Convert.ToInt16(str4); }
                    catch { return false; }
                }
            }
            int num3;
            try
            {
                num3 = str3[3] - 50;
            }
            catch { return false; }
            if (num3 != a.Length) { return false; }
            string str5 = string.Empty;
            for (int i = 0; i < a.Length; i++) { str5 += (char)((a[i] ^ EncodingKey[i]) + 50); }
            try
            {
                int x = str3[1] - 50;
                str = string.Empty;
                for (int i = 2; i <= num3 * (x + 1); i += x, i++)
                {
                    str += (str3[i]);
                }
                if (str != str5) { return false; }
                int num4 = ((x + 1) * num3) + 2;
                int num5 = str3[num4 + 1] - 50;
                str = string.Empty;
                int num6 = 0;
                for (int i = num4; i < num4 + (num5 * (x + 1)); i += x, i++)
                {
                    str += (char)((str3[i] - 50) ^ EncodingKey[num6++]);
                }
                str = str.Replace(NativeHelper.DecryptString(17170), NativeHelper.DecryptString(17176)).Replace(NativeHelper.DecryptString(17182), NativeHelper.DecryptString(17188));
                if (Convert.ToDateTime(str) >= DateTime.Now)
                {
                    return true;
                }
            }
            catch { return false; }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int ComputeTimeSlot(string c)
        {
            try
            {
                if (LicenseKey != null)
                {
                    if (ValidateLicense(c))
                    {
                        return DateTime.Now.Second * 2 + ((LicenseKey.Length != LicenseKeyLength) ? 0 : 1);
                    }
                    else
                    {
                        return DateTime.Now.Second * 2;
                    }
                }
            }
            catch (CryptographicException)
            {
                return DateTime.Now.Second * 2 + 1;
            }
            return DateTime.Now.Second * 2 + 1;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int NextRandom(int c, int o)
        {
            int num;
            lock (RandomSource)
            {
                num = RandomSource.Next(c, o);
            }
            return num;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AppendBytes(ref Dictionary<string, byte[]> c, ref string o, ref byte[] @as)
        {
            byte[] by;
            c.TryGetValue(o, out by);
            if (by == null)
            {
                c[o] = @as;
                return;
            }
            List<byte> cb = new List<byte>();
            cb.AddRange(by); cb.AddRange(@as);
            c[o] = cb.ToArray();
            cb.Clear();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ApplyResponseHeaders(ref HttpContext c)
        {
            if (HeadersEnabled)
            {
                try
                {
                    c.Response.ClearHeaders();
                    c.Response.ClearContent();
                    c.Response.DisableKernelCache();
                    c.Response.ContentEncoding = CometSettings.SerializationEncoding;
                    c.Response.AppendHeader(NativeHelper.DecryptString(17194), NativeHelper.DecryptString(17210));
                    c.Response.AppendHeader(NativeHelper.DecryptString(17226), ServerHeaderValue + NativeHelper.DecryptString(17242) + ServerHeaderSuffix);
                    c.Response.Buffer = false;
                    c.Response.BufferOutput = false;
                }
                catch (Exception)
                { HeadersEnabled = false; }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryRegisterClient(string c, string o)
        {
            int num = KeyHashing.GetBucketIndex(c);
            object obj3;
            lock (ServerState.FlagsByName)
            {
                if (!ServerState.FlagsByName.ContainsKey(c)) return false;
            }
            if (o == NativeHelper.DecryptString(17248) && CometClientManager.HasSubscription(c, o))
            {
                CometClientManager.RemoveRequests(c, NativeHelper.DecryptString(17254), true);
                return true;
            }
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(c, o, NativeHelper.DecryptString(17260));
            }
            lock (ServerState.IndexLocks[num])
            {
                if ((CometSettings.ReConnectToSameInstanceTimeout > 0) && (CometWorker.ReconnectDecisionHandler != null))
                {
                    if (!ServerState.Cache.ContainsKey(c + NativeHelper.DecryptString(19886)))
                    {
                        if ((obj3 = ServerState.Cache[c + NativeHelper.DecryptString(17382)]) != null)
                        {
                            if (obj3.ToString() == o)
                            {
                                return true;
                            }
                            UnregisterClient(c, obj3.ToString());
                            if (!ServerState.Cache.ContainsKey(c + NativeHelper.DecryptString(17382)))
                            {
                                return true;
                            }
                        }
                        ServerState.Cache.Remove(c + NativeHelper.DecryptString(17382));
                        ServerState.Cache.Insert(c + NativeHelper.DecryptString(17382), o, new TimeSpan(0, 0, 0, 0, CometSettings.ReConnectToSameInstanceTimeout));
                    }
                    else { UnregisterClient(c, o); }
                }
                else
                {
                    UnregisterClient(c, o);
                }
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void UnregisterClient(string c, string o)
        {
            lock (ActiveClientKeys)
            {
                if (ActiveClientKeys.ContainsKey(c))
                {
                    return;
                }
                if (ActiveClientKeys.ContainsKey(c + o))
                {
                    return;
                }
                if (o == NativeHelper.DecryptString(17404))
                {
                    ActiveClientKeys.Add(c, true);
                }
                else
                {
                    ActiveClientKeys.Add(c + o, true);
                }
            }
            int num = KeyHashing.GetBucketIndex(c);
            ClientCodeStatus status = null;
            bool flag = false;
            CometClientManager.RemoveSubscription(c, o);
            lock (ServerState.ClientStatuses[num])
            {
                ServerState.ClientStatuses[num].TryGetValue(c, out status);
                if (status != null)
                {
                    if (o != NativeHelper.DecryptString(17410))
                    {
                        status.uniqueIds.Remove(o);
                        if (status.uniqueIds.Count > 0)
                        {
                            flag = true;
                        }
                        else
                        {
                            ServerState.ClientStatuses[num].Remove(c);
                        }
                    }
                    else
                    {
                        ServerState.ClientStatuses[num].Remove(c);
                    }
                }
            }
            lock (ServerState.OriginListeners[num])
            {
                if (ServerState.OriginListeners[num].ContainsKey(c))
                {
                    if (ServerState.OriginListeners[num][c].Count == 0)
                    {
                        ServerState.OriginListeners[num].Remove(c);
                        flag = false;
                    }
                    else if (o != NativeHelper.DecryptString(17416))
                    {
                        foreach (AsyncPokeRequest conn2 in ServerState.OriginListeners[num][c])
                        {
                            if (conn2.UniqueId == o)
                            {
                                conn2.Mode = ResponseMode.FailedClient;
                            }
                        }
                    }
                }
            }
            lock (ServerState.ListenersByKey[num])
            {
                if (ServerState.ListenersByKey[num].ContainsKey(c))
                {
                    if (ServerState.ListenersByKey[num][c].Count == 0)
                    {
                        ServerState.ListenersByKey[num].Remove(c);
                    }
                    else if (o != NativeHelper.DecryptString(17422))
                    {
                        foreach (AsyncPokeRequest conn in ServerState.ListenersByKey[num][c])
                        {
                            if (conn.UniqueId == o)
                            {
                                conn.Mode = ResponseMode.FailedClient;
                            }
                        }
                    }
                }
            }
            lock (ActiveClientKeys)
            {
                if (o == NativeHelper.DecryptString(17428))
                {
                    ActiveClientKeys.Remove(c);
                }
                else
                {
                    ActiveClientKeys.Remove(c + o);
                }
            }

            if (flag)
            {
                return;
            }
            ServerState.Cache.Remove(c + NativeHelper.DecryptString(17382));
            ServerState.Cache.Remove(c + NativeHelper.DecryptString(19886));
            lock (ServerState.FlagsByName)
            {
                if (ServerState.FlagsByName.Remove(c))
                {
                    ClientScriptSender.DecrementPendingWrites();
                }
                else
                {
                    if (status == null) return;
                }
            }
            CometWorker.Groups.UnpinClient(c);
            CacheBufferStore.RemoveEntry(c);
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(c, o, NativeHelper.DecryptString(17470));
                if (CacheManager.GetCachePath() != string.Empty)
                    CacheLogger.ExportLog(CacheManager.GetCachePath() + "ClientScripts.log", false);
            }
            if (status != null)
            {
                string str2 = SharedCache.GetValue(c);
                if (str2 != string.Empty)
                {
                    SharedCache.RemoveValue(c);
                    ClientScriptSender.RemoveClientFromGroup(c, str2);
                }
                if (!string.IsNullOrEmpty(status.SessionId))
                {
                    int num3 = KeyHashing.HashKey(status.SessionId);
                    lock (ServerState.BoolFlagsByIndex[num3])
                    {
                        if (ServerState.BoolFlagsByIndex[num3].ContainsKey(status.SessionId))
                        {
                            ServerState.BoolFlagsByIndex[num3][status.SessionId].Remove(c);
                            if (ServerState.BoolFlagsByIndex[num3][status.SessionId].Count == 0)
                            {
                                ServerState.BoolFlagsByIndex[num3].Remove(status.SessionId);
                            }
                        }
                    }
                }
            }
            IxriLin.Comet.ResourceManager.FreeClientResources(c);
            string[] strArray = null;
            lock (FailureRegistry.PendingRemovals)
            {
                if (FailureRegistry.PendingRemovals.Count > 0)
                {
                    strArray = FailureRegistry.PendingRemovals.ToArray();
                    FailureRegistry.PendingRemovals.Clear();
                }
            }
            if (strArray != null)
            {
                foreach (string key in strArray)
                {
                    CacheManager.RemoveKey(key);
                }
            }
            CacheManager.RemoveKey(c);
            try
            {
                if ((System.Threading.Interlocked.Increment(ref XmlTransferSerializer.CallCounter) % 12L) == 1L)
                {
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.Threading.Interlocked.Exchange(ref XmlTransferSerializer.CallCounter, 2L);
                }
            }
            catch (Exception) { }
            try
            {
                if (CometWorker.ClientDisconnectedHandler != null)
                {
                    CometWorker.ClientDisconnectedHandler(c);
                }
            }
            catch (Exception) { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ProcessConnectionRequest(string c, ref AsyncPokeRequest o)
        {
            bool flag = c != string.Empty;
            bool flag2 = AllowNewClients;
            string str = string.Empty;
            if (flag)
            {
                str = NativeHelper.DecryptString(17498) + c + NativeHelper.DecryptString(17538);
            }
            ConnectionDetails args = new IxriLin.Comet.ConnectionDetails();
            string handlerLocation = string.Empty;
            string sessionId = string.Empty;
            if (o.Context.Session != null)
            {
                try
                {
                    sessionId += o.Context.Session.SessionID;
                }
                catch (Exception) { }
            }
            string item = string.Empty;
            args.url = o.Context.Request.Url;
            foreach (string key2 in o.Context.Request.Params.AllKeys)
            {
                args.RequestParams.Add(key2, o.Context.Request.Params[key2]);
            }
            args.requestPath = o.Context.Request.Path;
            args.url = o.Context.Request.Url;
            args.urlReferrer = o.Context.Request.UrlReferrer;
            args.userAgent = o.Context.Request.UserAgent;
            args.userHostAddress = o.Context.Request.UserHostAddress;
            if (string.IsNullOrEmpty(args.userHostAddress))
            {
                try { args.userHostAddress = HttpContext.Current.Request.ServerVariables[NativeHelper.DecryptString(17548)]; }
                catch { }
                if (string.IsNullOrEmpty(args.userHostAddress))
                {
                    try { args.userHostAddress = HttpContext.Current.Request.ServerVariables[NativeHelper.DecryptString(17592)]; }
                    catch { }
                }
            }
            args.userHostName = o.Context.Request.UserHostName;
            if (o.Context.Request.UserLanguages != null)
            {
                args.UserLanguages = (string[])o.Context.Request.UserLanguages.Clone();
            }

            args.isSecureConnection = o.Context.Request.IsSecureConnection;
            args.isAuthenticated = o.Context.Request.IsAuthenticated;
            args.sessionId = sessionId;
            args.context = o.Context;

            handlerLocation = args.Url.AbsolutePath;
            if (!string.IsNullOrEmpty(CometSettings.HandlerTarget))
            {
                handlerLocation = CometSettings.HandlerTarget;
            }

            if (args.RequestParams.ContainsKey(NativeHelper.DecryptString(17618)))
            {
                o.EventHandlerName = args.RequestParams[NativeHelper.DecryptString(17618)];
            }

            if (!o.Context.Request.IsLocal)
            {
                if (SecureEncoder.IsLicenseOverride)
                {
                    if (ClientScriptSender.ThrottleStep < 1)
                    {
                        ClientScriptSender.ThrottleSuffix = NativeHelper.DecryptString(17658);
                        ClientScriptSender.ThrottleStep = 2;
                    }
                }
            }

            if (args.RequestParams.ContainsKey(NativeHelper.DecryptString(17686)))
            {
                if (args.RequestParams[NativeHelper.DecryptString(17686)].Trim() == NativeHelper.DecryptString(17710))
                {
                    args.isVisualJSCall = true;
                }
            }

            if ((CometWorker.ReconnectDecisionHandler != null) && (!args.isVisualJSCall) && o.IsFromAsyncHandler && (CometSettings.ReConnectToSameInstanceTimeout > 0) && !string.IsNullOrEmpty(sessionId))
            {
                int num = KeyHashing.HashKey(sessionId);
                Dictionary<string, bool> dictionary;
                List<string> keys = null;
                lock (ServerState.BoolFlagsByIndex[num])
                {
                    ServerState.BoolFlagsByIndex[num].TryGetValue(sessionId, out dictionary);
                    if (dictionary != null)
                        keys = new List<string>(dictionary.Keys);
                }
                if (dictionary != null)
                {
                    lock (dictionary)
                    {
                        bool response = false;
                        foreach (string key in keys)
                        {
                            item = key;
                            args.clientId = key;
                            CometWorker.ReconnectDecisionHandler(args, ref response);
                            if (response)
                            {
                                break;
                            }
                        }
                        if (response)
                        {
                            args.clientId = item;
                            CacheManager.RemoveDependencies(item);
                            args.reConnected = true;
                            string url = ScriptBuilder.BuildConnectScript(item, handlerLocation, handlerLocation, true, str, o.IsDesktop, o.UniqueId);
                            o.SetClientId(item);
                            url = url + NativeHelper.DecryptString(17716);
                            ClientScriptSender.TrySendScript(url, null, ref o);

                            int num3 = KeyHashing.GetBucketIndex(item);
                            lock (ServerState.ClientStatuses[num3])
                            {
                                if (!ServerState.ClientStatuses[num3].ContainsKey(item))
                                {
                                    ServerState.ClientStatuses[num3].Add(item, new ClientCodeStatus());
                                }
                                if (!ServerState.ClientStatuses[num3][item].uniqueIds.ContainsKey(o.UniqueId))
                                {
                                    ServerState.ClientStatuses[num3][item].uniqueIds[o.UniqueId] = new ClientStatus();
                                }
                                else
                                {
                                    ServerState.ClientStatuses[num3][item].uniqueIds[o.UniqueId].lastOperation = DateTime.Now;
                                }
                            }

                            return string.Empty;
                        }
                        args.clientId = "";
                        item = string.Empty;
                    }
                }
            }
            if (string.IsNullOrEmpty(o.GetClientId()))
            {
                item = GenerateClientId(o.UniqueId);
                args.clientId = item;
            }
            else
            {
                item = o.GetClientId();
                args.clientId = o.GetClientId();
            }
            if (o.IsDesktop)
            {
                args.isDesktopClient = true;
            }
            flag2 = !o.Context.Request.IsLocal;
            if (o != null)
                o.SetClientId(item);
            int num4 = 1;
            if (flag2)
            {
                long num5 = System.Threading.Interlocked.Read(ref RequestRateCounter);
                if ((num5 > 0L) && (num5 % ((long)2) == 1))
                {
                    num4 = ComputeTimeSlot(args.url.Host);
                    if (num4 % 2 == 1)
                        System.Threading.Interlocked.Exchange(ref RequestRateCounter, (long)-60);
                    else
                        System.Threading.Interlocked.Exchange(ref RequestRateCounter, (long)10001);
                }
                if (System.Threading.Interlocked.Read(ref RequestRateCounter) < 10001)
                    System.Threading.Interlocked.Add(ref RequestRateCounter, 1);
            }
            if (!flag)
            {
                if ((CometWorker.ClientConnectedHandler == null) && (CometWorker.VisualJSClientConnectedHandler == null))
                {
                    if (!EventRouter.hasHandlers || o.EventHandlerName == "")
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(17748), null, ref o);
                        return NativeHelper.DecryptString(17872);
                    }
                }
            }
            else if (CometWorker.FirstJointHandler == null)
            {
                if (!EventRouter.hasHandlers || o.EventHandlerName == "")
                {
                    ClientScriptSender.TrySendScript(NativeHelper.DecryptString(17996), null, ref o);
                    return NativeHelper.DecryptString(18110);
                }
            }
            string id = handlerLocation;
            int key3 = KeyHashing.GetBucketIndex(item);
            if ((num4 % 2) == 0)
            {
                ClientScriptSender.TrySendScript(NativeHelper.DecryptString(18224), null, ref o);
                return NativeHelper.DecryptString(18426);
            }
            lock (ServerState.ClientStatuses[key3])
            {
                if (!ServerState.ClientStatuses[key3].ContainsKey(item))
                {
                    ServerState.ClientStatuses[key3][item] = new ClientCodeStatus(item);
                }
                ServerState.ClientStatuses[key3][item].uniqueIds[o.UniqueId] = new ClientStatus();
            }
            lock (ServerState.FlagsByName)
            {
                ServerState.FlagsByName[item] = true;
            }
            CacheBufferStore.CreateEntry(item);
            Dictionary<string, object> response2 = new Dictionary<string, object>();
            bool flag3 = false;
            string existClientId = string.Empty;
            if (flag)
            {
                lock (ServerState.StringListsByName)
                {
                    if (!ServerState.StringListsByName.ContainsKey(c))
                    {
                        ServerState.StringListsByName.Add(c, new List<string>());
                        ServerState.StringListsByName[c].Add(item);
                        flag = false;
                        flag3 = true;
                    }
                    else
                    {
                        existClientId = ServerState.StringListsByName[c][0];
                    }
                }
            }
            if (!flag)
            {
                if (!flag3)
                {
                    if (!UseLegacyRouting)
                    {
                        if (!EventRouter.hasHandlers && o.EventHandlerName == "")
                        {
                            CometWorker.ClientConnectedHandler(args, ref response2);
                        }
                        else if (!EventRouter.RaiseClientConnected(ref args, ref response2, ref o.EventHandlerName))
                        {
                            ClientScriptSender.TrySendScript(NativeHelper.DecryptString(18628), null, ref o);
                            return NativeHelper.DecryptString(18752);
                        }
                    }
                    else if (args.isVisualJSCall)
                    {
                        CometWorker.VisualJSClientConnectedHandler(args, ref response2);
                    }
                    else if (string.IsNullOrEmpty(o.EventHandlerName))
                    {
                        CometWorker.ClientConnectedHandler(args, ref response2);
                    }
                    else if (!EventRouter.RaiseClientConnected(ref args, ref response2, ref o.EventHandlerName))
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(18876), null, ref o);
                        return NativeHelper.DecryptString(19000);
                    }
                }
                else
                {
                    if (!EventRouter.hasHandlers && o.EventHandlerName == "")
                    {
                        CometWorker.FirstJointHandler(args, c, ref response2);
                    }
                    else if (!EventRouter.RaiseFirstJoint(ref args, ref c, ref response2, ref o.EventHandlerName))
                    {
                        ClientScriptSender.RemoveClientFromGroup(item, c);
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(19124), null, ref o);
                        return NativeHelper.DecryptString(19238);
                    }
                    SharedCache.SetValue(item, c);
                }
            }
            else
            {
                int num2 = KeyHashing.GetBucketIndex(existClientId);
                string[] strArray2 = null;
                lock (CacheManager.keyIndexes[num2])
                {
                    List<string> list;
                    CacheManager.keyIndexes[num2].TryGetValue(existClientId, out list);
                    if (list != null)
                    {
                        strArray2 = list.ToArray();
                    }
                }
                if (strArray2 != null)
                {
                    foreach (string str4 in strArray2)
                    {
                        object obj2 = CacheManager.caches[num2].GetNoRefresh(existClientId + NativeHelper.DecryptString(19352) + str4);
                        if (obj2 != null)
                        {
                            response2.Add(str4, obj2);
                        }
                        else
                        {
                            response2.Clear();
                            break;
                        }
                    }
                }
                if (response2.Count == 0)
                {
                    lock (ServerState.ClientStatuses[key3])
                    {
                        ServerState.ClientStatuses[key3].Remove(item);
                    }
                    CacheBufferStore.RemoveEntry(item);
                    lock (ServerState.FlagsByName)
                    {
                        ServerState.FlagsByName.Remove(item);
                    }
                    System.Threading.Thread.Sleep(1000);
                    return ProcessConnectionRequest(c, ref o);
                }
                SharedCache.SetValue(item, c);
            }
            bool flag4 = false;
            FailureRegistry.RemoveObjects(item);
            if ((c != string.Empty) && (CometWorker.ClientJoinedHandler != null))
            {
                Dictionary<string, object> dictionary5 = new Dictionary<string, object>();
                if (!EventRouter.hasHandlers && o.EventHandlerName == "")
                {
                    CometWorker.ClientJoinedHandler(args, c, ref dictionary5);
                }
                else if (!EventRouter.RaiseClientJoined(ref args, ref c, ref dictionary5, ref o.EventHandlerName))
                {
                    ClientScriptSender.RemoveClientFromGroup(item, c);
                    ClientScriptSender.TrySendScript(NativeHelper.DecryptString(19358), null, ref o);
                    return NativeHelper.DecryptString(19466);
                }
                lock (ServerState.Names)
                {
                    foreach (string key6 in dictionary5.Keys)
                    {
                        if (!ServerState.Names.Contains(key6))
                        {
                            ServerState.Names.Add(key6);
                        }
                    }
                    foreach (string key in ServerState.Names)
                    {
                        if (response2.ContainsKey(key))
                        {
                            response2.Remove(key);
                        }
                    }
                }
                foreach (string key7 in dictionary5.Keys)
                {
                    response2.Add(key7, dictionary5[key7]);
                }
                dictionary5.Clear();
            }
            IxriLin.Internal.ModuleDefiner md = null;
            foreach (KeyValuePair<string, object> pair in response2)
            {
                if (pair.Key.StartsWith(NativeHelper.DecryptString(19574)))
                {
                    if (pair.Key.EndsWith(NativeHelper.DecryptString(19608)))
                    {
                        md = (IxriLin.Internal.ModuleDefiner)response2[NativeHelper.DecryptString(19630)];
                        object obj4 = pair.Value;
                        FailureRegistry.StoreObject(md.ModuleName, ref obj4, item, true);
                        flag4 = true;
                    }
                }
                else
                {
                    object obj5 = pair.Value;
                    FailureRegistry.StoreObject(pair.Key, ref obj5, item, true);
                    flag4 = true;
                }
            }
            if (!flag4)
            {
                CacheManager.WriteLog(NativeHelper.DecryptString(19678));
                return string.Empty;
            }
            if ((c != string.Empty) && !flag3)
            {
                lock (ServerState.StringListsByName)
                {
                    if (!ServerState.StringListsByName.ContainsKey(c))
                    {
                        ServerState.StringListsByName.Add(c, new List<string>());
                    }
                    ServerState.StringListsByName[c].Add(item);
                }
            }
            ClientScriptSender.IncrementPendingWrites();
            if (md != null)
            {
                if ((CometSettings.ReConnectToSameInstanceTimeout > 0) && !ServerState.Cache.ContainsKey(item + NativeHelper.DecryptString(19886)))
                {
                    ServerState.Cache.Insert(item + NativeHelper.DecryptString(19886), NativeHelper.DecryptString(19900));
                }
                ClientScriptSender.TrySendScript(ScriptBuilder.BuildModuleConnectScript(item, handlerLocation, id, ref md, str, ref o), null, ref o);
                return string.Empty;
            }
            ClientScriptSender.TrySendScript(ScriptBuilder.BuildConnectScript(item, handlerLocation, id, true, str, args.IsDesktopClient, o.UniqueId), null, ref o);
            return string.Empty;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryHandleCodeRequest(ref string c, ref AsyncPokeRequest o)
        {
            if (o.IsDesktop && (c != null) && (o.GetParam(NativeHelper.DecryptString(19920)) == NativeHelper.DecryptString(19938)))
            {
                string h = o.GetParam(NativeHelper.DecryptString(19944));
                if (h != GetEncodedIpAddress())
                {
                    o.Context.Response.Write(NativeHelper.DecryptString(19954));
                    if (o.IsFromAsyncHandler)
                    {
                        o.SetAsCompleted();
                    }
                    return true;
                }
                string str2 = NativeHelper.DecryptString(19968);
                CometClientManager.NotifyAllSubscribers(c, ref str2);
                o.Context.Response.Write(NativeHelper.DecryptString(19988));
                if (o.IsFromAsyncHandler)
                {
                    o.SetAsCompleted();
                }
                return true;
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string EncodeToDigits(ref string c)
        {
            string str = "";
            char[] chArray = c.ToCharArray();
            try
            {
                for (int i = 0; i < chArray.Length; i++)
                {
                    int num2 = AlphabetIndex[chArray[i]];
                    if (num2 == 10)
                    {
                        str = str + NativeHelper.DecryptString(20000);
                    }
                    else
                    {
                        str = str + num2.ToString();
                    }
                }
            }
            catch { str = c; }

            return str;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetEncodedIpAddress()
        {
            if (EncodedIpAddress == string.Empty)
            {
                lock (EncodedIpAddress)
                {
                    if (EncodedIpAddress == string.Empty)
                    {
                        lock (AlphabetIndex)
                        {
                            if (AlphabetIndex.Count == 0)
                            {
                                for (int i = 0; i < EncodingAlphabet.Length; i++)
                                {
                                    AlphabetIndex.Add(EncodingAlphabet[i], i);
                                }
                            }
                        }
                        char[] chArray = CometWorker.IPAddress.ToCharArray();
                        string encoded = string.Empty;
                        try
                        {
                            for (int i = 0; i < chArray.Length; i++)
                            {
                                if (chArray[i] == '.')
                                {
                                    encoded = encoded + EncodingAlphabet[10];
                                }
                                else
                                {
                                    encoded = encoded + EncodingAlphabet[Convert.ToInt16(chArray[i].ToString())];
                                }
                            }
                        }
                        catch { encoded = CometWorker.IPAddress; }
                        EncodedIpAddress = encoded;
                    }
                }
            }
            return EncodedIpAddress;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void HandleIncomingRequest(ref AsyncPokeRequest c)
        {
            HttpContext ctx = c.Context;
            string str = "", str2 = "", str3 = "";
            bool flag2 = false;
            string str4 = "";

            try
            {
                str = c.GetParam(NativeHelper.DecryptString(20006));
                str2 = c.GetParam(NativeHelper.DecryptString(20018));
                str3 = c.GetParam(NativeHelper.DecryptString(20026));
                flag2 = c.GetParam(NativeHelper.DecryptString(20032)) != null;
                c.IsDesktop = (c.GetParam(NativeHelper.DecryptString(20038)) == NativeHelper.DecryptString(20046));
                str4 = c.GetParam(NativeHelper.DecryptString(20052));
            }
            catch { }

            if ((str2 != NativeHelper.DecryptString(20062)) && (str3 != null))
            {
                c.SetClientId(str3);
                if (str4 == null)
                {
                    return;
                }
                if (str4 != GetEncodedIpAddress())
                {
                    if (str2 == null)
                    {
                        c.TargetNode = str4;
                        ClientOperations.RegisterPendingClient(ref c);
                        return;
                    }
                    if (CometSettings.CubeHostName == null)
                    {
                        c.TargetNode = str4;
                        ClientOperations.RedirectToHandler(ref c, ref str2);
                        return;
                    }
                }
            }
            if (c.IsDesktop && !CometSettings.AcceptDesktopClientsEnabled)
            {
                try
                {
                    c.Context.Response.Write(NativeHelper.DecryptString(20080));
                }
                catch { }
                if (c.IsFromAsyncHandler)
                {
                    c.SetAsCompleted();
                }
                return;
            }
            if (TryHandleCodeRequest(ref str3, ref c))
            {
                return;
            }
            if (!flag2)
            {
                ApplyResponseHeaders(ref ctx);
            }
            if ((str != null) && (str2 == null) && !flag2)
            {
                IxriLin.Comet.CometWorker.ServeResource(ref ctx);
                c.SetAsCompleted();
            }
            else
            {
                if (str3 == null)
                {
                    if (str2 != null)
                    {
                        if (str2.ToLower().Trim() == NativeHelper.DecryptString(20102))
                        {
                            string serializedArguments = c.GetParam(NativeHelper.DecryptString(20120));
                            if (serializedArguments == null)
                            {
                                serializedArguments = string.Empty;
                            }
                            if (c.IsFromAsyncHandler)
                            {
                                c.SerializedArguments = serializedArguments;
                                if (HttpContext.Current != null)
                                {
                                    c.Session = HttpContext.Current.Session;
                                    if (c.Session != null)
                                    {
                                        c.SessionId = HttpContext.Current.Session.SessionID;
                                    }
                                }
                                MessageDispatcher.EnqueueMessage(ref c);
                            }
                            else
                            {
                                c.Url = ctx.Request.Url.OriginalString;
                                ProcessConnectionRequest(serializedArguments, ref c);
                                string id = c.GetClientId();
                                if (EventRouter.hasHandlers && c.EventHandlerName != "")
                                {
                                    EventRouter.RaiseClientCreated(ref id, ref c.EventHandlerName);
                                }
                                else
                                {
                                    if (CometWorker.ClientCreatedHandler != null)
                                    {
                                        CometWorker.ClientCreatedHandler.BeginInvoke(id, null, null);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            c.Context.Response.Write(NativeHelper.DecryptString(20126));
                        }
                        catch { }
                        c.SetAsCompleted();
                    }
                }
                else
                {
                    c.SetClientId(str3);
                    if (!flag2 && (str4 == GetEncodedIpAddress()) && TouchClientStatus(str3, c.UniqueId))
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(20132) + str3 + NativeHelper.DecryptString(20216) + c.UniqueId + NativeHelper.DecryptString(20222), null, ref c);
                        if (c.IsFromAsyncHandler)
                        {
                            c.SetAsCompleted();
                        }
                        return;
                    }
                    if ((str2 == null) && !flag2)
                    {
                        c.SetListening(true);
                        if (TryQueueRequest(ref c, c.IsFromAsyncHandler, false))
                        {
                            c.Queued = true;
                        }
                    }
                    else
                    {
                        SendScriptResponse(ref c, true, ref str2, str4);
                        try
                        {
                            if (!flag2)
                            {
                                c.Context.Response.Write(';');
                            }
                        }
                        catch { }
                        if (c.IsFromAsyncHandler)
                            c.SetAsCompleted();
                    }
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TouchClientStatus(string c, string o)
        {
            int num = KeyHashing.GetBucketIndex(c);
            lock (ServerState.ClientStatuses[num])
            {
                if (ServerState.ClientStatuses[num].ContainsKey(c))
                {
                    if (ServerState.ClientStatuses[num][c].uniqueIds.ContainsKey(o))
                    {
                        ServerState.ClientStatuses[num][c].uniqueIds[o].lastOperation = DateTime.Now;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SendScriptResponse(ref AsyncPokeRequest c, bool o, ref string @as, string by = "")
        {
            if ((@as != null) && @as.StartsWith(NativeHelper.DecryptString(20230)))
            {
                return;
            }
            bool flag = true;
            if (!c.IsSocketRequest && (c.GetParam(NativeHelper.DecryptString(20248)) != null))
            {
                flag = false;
            }
            if (by != GetEncodedIpAddress())
            {
                if (flag)
                {
                    c.TargetNode = by;
                    ClientOperations.NotifyCubeOfUpdate(ref c, @as);
                    return;
                }
            }
            if (!c.IsSocketRequest)
            {
                System.Web.HttpContext ctx = c.Context;
                if (c.GetParam(NativeHelper.DecryptString(20254)) != null)
                {
                    ProcessUploadedFiles(c.GetClientId(), ref ctx);
                    return;
                }
                if (!o)
                {
                    return;
                }
                if (@as == null)
                {
                    return;
                }
                if (@as.Trim().Length == 0)
                {
                    return;
                }
                string str = c.GetParam(NativeHelper.DecryptString(20260));
                if ((@as != NativeHelper.DecryptString(20268)) && !CometSettings.CrossDomain && (c.GetParam(NativeHelper.DecryptString(20286)) == null) && ((str == null) || (ctx.Request.ServerVariables[NativeHelper.DecryptString(20296)] == null) || (ctx.Request.ServerVariables[NativeHelper.DecryptString(20332)] != str)))
                {
                    return;
                }
            }
            else
            {
                @as = c.Messages;
            }
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(c.GetClientId(), c.UniqueId, NativeHelper.DecryptString(20368) + @as);
            }
            bool flag2;
            bool flag3;
            if (!c.IsSocketRequest)
            {
                flag2 = false;
                flag3 = false;
                if (!RegisterSessionConnection(ref c, ref flag2, ref flag3))
                {
                    if (CometSettings.LogClientScripts)
                    {
                        CacheLogger.AppendLog(c.GetClientId(), c.UniqueId, NativeHelper.DecryptString(20390));
                    }
                    TryRegisterClient(c.GetClientId(), c.UniqueId);
                    ClientScriptSender.WriteToClient(c.GetClientId(), c.UniqueId, NativeHelper.DecryptString(20504), ref c);
                    return;
                }
            }
            c.IsChunked = ResolveChunkedMode(ref c);
            ClientScriptSender.FinishContext(ref c, ref @as);
            if (@as.IndexOf(c.GetClientId() + NativeHelper.DecryptString(16396)) >= 0)
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogger.AppendLog(c.GetClientId(), c.UniqueId, NativeHelper.DecryptString(20600));
                }
                ClientScriptSender.WriteToClient(c.GetClientId(), c.UniqueId, NativeHelper.DecryptString(20852), ref c);
                return;
            }
            if (CometSettings.ReservedFlag && !c.IsSocketRequest)
            {
                bool flag4 = false;
                object obj2 = CacheManager.caches[c.PoolIndex][c.GetClientId() + NativeHelper.DecryptString(20938) + c.UniqueId + NativeHelper.DecryptString(20944)];
                if ((obj2 != null) && Convert.ToBoolean(obj2))
                {
                    flag4 = true;
                }
                if (!flag4)
                {
                    CacheManager.caches[c.PoolIndex][c.GetClientId() + NativeHelper.DecryptString(20986) + c.UniqueId + NativeHelper.DecryptString(20992)] = true;
                    DateTime now = DateTime.Now.AddMilliseconds((double)CometSettings.ConnectionLostTimeout);
                    while (DateTime.Now < now)
                    {
                        if (c.Dispatched)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    System.Threading.Thread.Sleep(100);
                    ResponseMode mode;
                    string existConId = string.Empty;
                    FinishConnection(ref c, out mode, true, 0, ref existConId);
                    CacheManager.caches[c.PoolIndex][c.GetClientId() + NativeHelper.DecryptString(21034) + c.UniqueId + NativeHelper.DecryptString(21040)] = false;
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GenerateClientId(string c)
        {
            int num = NextRandom(0, 30);
            long id;
            lock (IpLock)
            {
                if ((ServerState.NextId == 0L) || (ServerState.NextId > 999L))
                {
                    ServerState.NextId = (DateTime.Now.Millisecond * DateTime.Now.Second) % 0x3e8;
                    if (ServerState.NextId < 100L)
                    {
                        ServerState.NextId += 101L;
                    }
                }
                ServerState.NextId += 1 + (num % 3);
                id = ServerState.NextId;
                ClientNameCounter++;
                ClientNameCounter = ClientNameCounter % CacheManager.GetScaledShardCount();
            }
            string str = ClientNamePrefixes[num];
            if ((num % 2) == 0)
            {
                str = str.ToUpper();
            }
            string str2 = str + (num + 1).ToString(NativeHelper.DecryptString(21082));
            str2 += ClientNameCounter.ToString(NativeHelper.DecryptString(21090));
            str2 += id.ToString();
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(str2, c, NativeHelper.DecryptString(21098));
            }
            return str2;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool RegisterSessionConnection(ref AsyncPokeRequest c, ref bool o, ref bool @as)
        {
            @as = false;
            bool flag = false;
            ClientCodeStatus status;
            int num;
            lock (ServerState.ClientStatuses[c.PoolIndex])
            {
                ServerState.ClientStatuses[c.PoolIndex].TryGetValue(c.GetClientId(), out status);
            }
            if (status != null)
            {
                if (o)
                {
                    o = status.NewConnection;
                    if (!o)
                    {
                        o = !status.uniqueIds.ContainsKey(c.UniqueId);
                    }
                    if (o)
                    {
                        if (!string.IsNullOrEmpty(c.SessionId))
                        {
                            flag = true;
                        }
                        status.NewConnection = false;
                    }
                }
                if (!string.IsNullOrEmpty(c.SessionId))
                {
                    status.SessionId = c.SessionId;
                }
            }
            if (flag && (c.SessionId != null))
            {
                num = KeyHashing.HashKey(c.SessionId);
                lock (ServerState.BoolFlagsByIndex[num])
                {
                    if (!ServerState.BoolFlagsByIndex[num].ContainsKey(c.SessionId))
                    {
                        ServerState.BoolFlagsByIndex[num].Add(c.SessionId, new Dictionary<string, bool>());
                    }
                    if (!ServerState.BoolFlagsByIndex[num][c.SessionId].ContainsKey(c.GetClientId()))
                    {
                        ServerState.BoolFlagsByIndex[num][c.SessionId].Add(c.GetClientId(), true);
                    }
                }
            }
            return (status != null);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ResolveChunkedMode(ref AsyncPokeRequest c)
        {
            if (c.SocketContext != null)
            {
                return true;
            }
            bool flag = false;
            bool flag2 = true;
            try
            {
                flag = c.Context.Request.RequestType.ToLower() == NativeHelper.DecryptString(21138);
                string str = c.Context.Request.UserAgent;
                if (string.IsNullOrEmpty(str))
                    str = "";
                else
                    str = str.ToUpper();
                if (CometSettings.ChunkedModeEnabled)
                    flag2 = str.Contains(NativeHelper.DecryptString(21148)) || str.Contains(NativeHelper.DecryptString(21160)) || str.Contains(NativeHelper.DecryptString(21174));
            }
            catch { }

            bool flag3 = false;
            if (!flag2 && !flag && !c.IsDesktop && !CometSettings.ReservedFlag)
            { flag3 = CometSettings.ChunkedMode; }
            if (c.SessionId == null)
            {
                c.SessionId = "";
                if ((c.Context != null) && (c.Context.Session != null))
                {
                    try
                    {
                        c.SessionId = c.Context.Session.SessionID;
                    }
                    catch (Exception) { }
                }
            }
            return flag3;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryQueueRequest(ref AsyncPokeRequest c, bool o, bool @as = false)
        {
            string str = c.GetClientId();
            bool flag = false;
            bool flag2 = true;
            bool flag3 = false;
            bool flag4 = false;
            if (!@as)
            {
                c.IsChunked = ResolveChunkedMode(ref c);
            }
            if (!RegisterSessionConnection(ref c, ref flag2, ref flag3))
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogger.AppendLog(c.GetClientId(), c.UniqueId, NativeHelper.DecryptString(21192));
                }
                if (!@as)
                {
                    ClientScriptSender.TrySendScript(NativeHelper.DecryptString(21388), null, ref c);
                }
                else
                {
                    c.Mode = ResponseMode.FailedClient;
                    ClientOperations.SendClientStatus(ref c, NativeHelper.DecryptString(21524));
                }
                flag = true;
            }
            else
            {
                string str5 = c.GetParam(NativeHelper.DecryptString(21660));
                if (flag2 || (str5 != null))
                {
                    string str2 = NativeHelper.DecryptString(21670) + c.UniqueId + NativeHelper.DecryptString(21746);
                    if (!@as)
                    {
                        string item = (string)str2.Clone();
                        if (CometSettings.Base64Enabled)
                        {
                            str2 = ScriptBuilder.WrapForClient("", item, false);
                        }
                        ClientScriptSender.TrySendScript(str2, item, ref c);
                    }
                    else
                    {
                        c.Mode = ResponseMode.SuccessClient;
                        ClientOperations.SendClientStatus(ref c, str2);
                    }
                    flag4 = true;
                    flag = true;
                }
            }
            if (flag)
            {
                c.SetAsCompleted();
                return flag4;
            }
            string str3 = null;
            if (!@as)
            {
                str3 = c.GetParam(NativeHelper.DecryptString(21786));
            }
            if (!string.IsNullOrEmpty(str3) && (str3 == NativeHelper.DecryptString(21794)))
            {
                UnregisterClient(str, c.UniqueId);
                ClientScriptSender.TrySendScript(NativeHelper.DecryptString(21800), null, ref c);
                c.SetAsCompleted();
                return false;
            }
            lock (ServerState.OriginListeners[c.PoolIndex])
            {
                if (!ServerState.OriginListeners[c.PoolIndex].ContainsKey(str))
                {
                    ServerState.OriginListeners[c.PoolIndex].Add(str, new List<AsyncPokeRequest>());
                }
                ServerState.OriginListeners[c.PoolIndex][str].Add(c);
            }
            if (!@as && !o)
            {
                c.WaitForCompletion();
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void FinishConnection(ref AsyncPokeRequest c, out ResponseMode o, bool @as, int by, ref string cb)
        {
            if ((c.RelayNode == null) && !c.Context.Response.IsClientConnected)
            {
                o = ResponseMode.FailedClient;
                PollingWorker.Log(NativeHelper.DecryptString(21936) + c.GetClientId() + NativeHelper.DecryptString(21954));
                return;
            }
            string str;
            bool flag = false;
            bool flag2 = by == 0;
            if (c.IsDesktop)
            {
                flag2 = true;
            }
            if (CacheBufferStore.TryReadEntry(ref c, out str, flag2, ref flag))
            {
                if ((str.Length > 0) || (cb != string.Empty))
                {
                    str = str + NativeHelper.DecryptString(22034) + cb;
                    bool flag3 = false;
                    if (!CometSettings.ReservedFlag && (!c.IsChunked || flag))
                    {
                        str = str + NativeHelper.DecryptString(22040);
                        flag3 = true;
                    }
                    if (!c.IsChunked || flag)
                    {
                        o = ResponseMode.SuccessClient;
                        PollingWorker.Log(NativeHelper.DecryptString(22078) + c.GetClientId() + NativeHelper.DecryptString(22096));
                    }
                    else
                    {
                        o = ResponseMode.SuccessServer;
                    }
                    if (!flag3 && (c.HasListenerTimedOut() || (o == ResponseMode.SuccessClient)))
                    {
                        o = ResponseMode.SuccessClient;
                        str = str + NativeHelper.DecryptString(22166);
                    }
                    if (c.RelayNode == null)
                    {
                        string url = ScriptBuilder.WrapForClient(c.UniqueId, str, false);
                        ClientScriptSender.TrySendScript(url, str, ref c);
                        return;
                    }
                    c.Mode = o;
                    PollingWorker.Log(NativeHelper.DecryptString(22204) + c.GetClientId() + NativeHelper.DecryptString(22222) + str + NativeHelper.DecryptString(22300));
                    ClientOperations.SendClientStatus(ref c, str);
                    return;
                }
            }
            bool flag4 = true;
            if (c.Context != null)
            {
                flag4 = c.Context.Response.IsClientConnected;
            }
            if ((str == null) || !flag4)
            {
                o = ResponseMode.FailedClient;
                if (flag4)
                {
                    if (c.RelayNode == null)
                    {
                        if (TryRegisterClient(c.GetClientId(), c.UniqueId))
                        {
                            ClientScriptSender.TrySendScript(NativeHelper.DecryptString(22306), null, ref c);
                        }
                    }
                    else
                    {
                        c.Mode = o;
                        ClientOperations.SendClientStatus(ref c, NativeHelper.DecryptString(22386));
                    }
                }
                PollingWorker.Log(NativeHelper.DecryptString(22466) + c.GetClientId() + NativeHelper.DecryptString(22484));
                return;
            }
            if (c.HasListenerTimedOut() || CometSettings.ReservedFlag || flag)
            {
                if (!@as || flag)
                {
                    o = ResponseMode.SuccessClient;
                    PollingWorker.Log(NativeHelper.DecryptString(22552) + c.GetClientId() + NativeHelper.DecryptString(22570));
                }
                else
                {
                    o = ResponseMode.SuccessServer;
                }
                if (!CometSettings.ReservedFlag || flag)
                {
                    if (c.RelayNode == null)
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(22646), null, ref c);
                        PollingWorker.Log(NativeHelper.DecryptString(22682) + c.GetClientId() + NativeHelper.DecryptString(22700));
                        return;
                    }
                    c.Mode = o;
                    ClientOperations.SendClientStatus(ref c, NativeHelper.DecryptString(22768));
                    PollingWorker.Log(NativeHelper.DecryptString(22804) + c.GetClientId() + NativeHelper.DecryptString(22822));
                }
            }
            else
            {
                o = ResponseMode.SuccessServer;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void RenderUploadForm(ref HttpContext c)
        {
            HttpRequest request = c.Request;
            Page handler;
            try
            {
                handler = (Page)c.Handler;
            }
            catch
            {
                c.Response.Write(NativeHelper.DecryptString(22916));
                return;
            }
            int width = 0xe1;
            int height = 0x19;
            string str2 = NativeHelper.DecryptString(23050);
            string fileId = string.Empty;
            if (request.Params[NativeHelper.DecryptString(23068)] != null)
            {
                fileId = request.Params[NativeHelper.DecryptString(23068)];
                string str3 = request.Params[NativeHelper.DecryptString(23080)];
                string[] strArray = str3.Split(new char[] { '|' });
                if (strArray.Length > 1)
                {
                    str2 = strArray[1];
                }
                string[] strArray2 = strArray[0].Split(new char[] { '.' });
                if (!int.TryParse(strArray2[0], out width))
                {
                    width = 200;
                }
                if ((strArray2.Length > 1) && !int.TryParse(strArray2[1], out height))
                {
                    height = 0x19;
                }
            }
            HtmlGenericControl control = new HtmlGenericControl(NativeHelper.DecryptString(23086));
            control.Style[HtmlTextWriterStyle.BackgroundColor] = str2;
            control.Style[HtmlTextWriterStyle.Margin] = NativeHelper.DecryptString(23098);
            control.Style[HtmlTextWriterStyle.MarginLeft] = NativeHelper.DecryptString(23108);
            control.Style[HtmlTextWriterStyle.Padding] = NativeHelper.DecryptString(23118);
            HtmlGenericControl control2 = new HtmlGenericControl(NativeHelper.DecryptString(23128));
            control2.InnerHtml = NativeHelper.DecryptString(23144);
            control2.InnerHtml = control2.InnerHtml + NativeHelper.DecryptString(23212);
            control2.InnerHtml = control2.InnerHtml + NativeHelper.DecryptString(23316);
            HtmlForm form = new HtmlForm();
            form.Name = NativeHelper.DecryptString(23432);
            form.ID = NativeHelper.DecryptString(23456);
            form.Method = NativeHelper.DecryptString(23480);
            form.Enctype = NativeHelper.DecryptString(23492);
            HtmlInputHidden hidden = new HtmlInputHidden();
            hidden.Name = NativeHelper.DecryptString(23534);
            hidden.ID = NativeHelper.DecryptString(23540);
            hidden.Value = fileId;
            HtmlInputFile file = new HtmlInputFile();
            file.Name = NativeHelper.DecryptString(23546);
            file.ID = NativeHelper.DecryptString(23570);
            file.Style[HtmlTextWriterStyle.Width] = (width - 2).ToString() + NativeHelper.DecryptString(23594);
            file.Style[HtmlTextWriterStyle.Height] = (height - 2).ToString() + NativeHelper.DecryptString(23602);
            try
            {
                form.Controls.Add(file);
                form.Controls.Add(hidden);
                control.Controls.Add(form);
                control.Controls.Add(control2);
                handler.Controls.Add(control);
            }
            catch (Exception)
            {
                throw new Exception(NativeHelper.DecryptString(23610));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ProcessUploadedFiles(string c, ref HttpContext o)
        {
            HttpRequest request = o.Request;
            string fileType = NativeHelper.DecryptString(24014);
            if (request.Params[NativeHelper.DecryptString(23540)] != null)
            {
                fileType = request.Params[NativeHelper.DecryptString(23540)];
            }
            bool flag;
            int num = 0;
            do
            {
                lock (ServerState.FlagsByName)
                {
                    flag = ServerState.FlagsByName.ContainsKey(c);
                }
                if (flag)
                {
                    break;
                }
                System.Threading.Thread.Sleep(500);
            }
            while (++num < 8);
            if (!flag)
            {
                return;
            }
            if (request.Files.Count != 0)
            {
                string mapPath = o.Server.MapPath(string.Empty);
                foreach (string key in request.Files)
                {
                    try
                    {
                        HttpPostedFile @as = request.Files[key];
                        IxriLin.Comet.HttpFile file2 = new IxriLin.Comet.HttpFile(ref @as, mapPath, c, fileType);
                        try
                        {
                            FileUploadHandler(ref file2);
                        }
                        finally
                        {
                            file2.Dispose();
                        }
                    }
                    catch (Exception exception)
                    {
                        CacheManager.WriteLog(NativeHelper.DecryptString(24032) + exception.StackTrace);
                    }
                }
            }
            RenderUploadForm(ref o);
        }
    }
}
