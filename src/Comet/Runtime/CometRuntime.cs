/*
 * Serves a long-polling script channel over ASP.NET. HandleIncomingRequest reads the request
 * parameters and sends each request to one of four paths: resource serving, a new connection
 * (ProcessConnectionRequest), a waiting long poll (TryQueueRequest) or a posted script
 * (SendScriptResponse). It forwards the request to another node when its node parameter differs
 * from GetEncodedIpAddress. Per-client state sits in ServerState tables split into KeyHashing
 * buckets, each locked on its own dictionary, and FlagsByName marks every registered client id.
 * ProcessConnectionRequest fills these tables, UnregisterClient empties them, and FinishConnection
 * drains buffered scripts into a waiting request.
 */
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
        /// <summary>
        /// Outcome codes that FinishConnection and TryQueueRequest put on a request. SuccessServer
        /// is declared equal to Faulted, so both hold the value 1 and no comparison can tell them
        /// apart. FinishConnection uses SuccessServer for outcomes where the response is not yet
        /// finished for the client.
        /// </summary>
        internal enum ResponseMode { None, Faulted, FailedClient, SuccessClient, NewMessage, Cached, Data, Waiting, SuccessServer = Faulted }

        /// <summary>
        /// Chooses the connect-event branch in ProcessConnectionRequest. When false, EventRouter is
        /// used unless there are no routed handlers and no handler name. When true, the VisualJS
        /// flag is checked first, then an empty handler name.
        /// </summary>
        internal static bool UseLegacyRouting = false;
        internal static long UniqueIdCounter = 0;
        /// <summary>
        /// Set to false for the rest of the process the first time ApplyResponseHeaders throws.
        /// After that no response gets the header reset or unbuffered output.
        /// </summary>
        internal static bool HeadersEnabled = true;
        /// <summary>
        /// ApplyResponseHeaders joins these two, with a fixed separator between them, into the
        /// value of its second header. The suffix starts empty.
        /// </summary>
        internal static string ServerHeaderValue = NativeHelper.DecryptString(24088);
        internal static string ServerHeaderSuffix = string.Empty;
        /// <summary>
        /// Starts at -1 so that the first GenerateClientId call makes it 0. Under IpLock it then
        /// cycles from 0 to CacheManager.GetScaledShardCount() minus one.
        /// </summary>
        internal static int ClientNameCounter = -1;
        internal static int ProtocolVersion = 1;
        internal static int RetryCount = 0;
        internal static bool AllowNewClients = true;

        /// <summary>
        /// Seeded with the current millisecond, so it starts between 0 and 999.
        /// ProcessConnectionRequest uses it to decide how often non-local connects run
        /// ComputeTimeSlot.
        /// </summary>
        internal static long RequestRateCounter = DateTime.Now.Millisecond;
        /// <summary>
        /// ValidateLicense hashes as many trailing labels of a host as LicenseDomain has, and
        /// decodes LicenseKey as the token. ComputeTimeSlot also compares LicenseKey.Length with
        /// LicenseKeyLength.
        /// </summary>
        internal static string LicenseDomain = string.Empty;
        internal static string LicenseKey = null;
        internal static int LicenseKeyLength = 0;

        /// <summary>
        /// A single hasher shared by every ComputeMd5Hex call. It is locked around ComputeHash
        /// because one HashAlgorithm instance keeps state while it hashes.
        /// </summary>
        internal static MD5CryptoServiceProvider Md5Hasher = new MD5CryptoServiceProvider();

        /// <summary>
        /// XOR key that BuildLicenseToken and ValidateLicense index by character position. A hash
        /// or date text longer than this key would run past its end.
        /// </summary>
        internal static string EncodingKey = NativeHelper.DecryptString(24102);

        /// <summary>
        /// Prefix table for GenerateClientId. That method picks an index from 0 to 29 with
        /// NextRandom(0, 30) and upper-cases the prefix at even indexes.
        /// </summary>
        internal static string[] ClientNamePrefixes = new string[] { NativeHelper.DecryptString(24246), NativeHelper.DecryptString(24252), NativeHelper.DecryptString(24258), NativeHelper.DecryptString(24264), NativeHelper.DecryptString(24270), NativeHelper.DecryptString(24276), NativeHelper.DecryptString(24282), NativeHelper.DecryptString(24288), NativeHelper.DecryptString(24294), NativeHelper.DecryptString(24300), NativeHelper.DecryptString(24306), NativeHelper.DecryptString(24312), NativeHelper.DecryptString(24318), NativeHelper.DecryptString(24324), NativeHelper.DecryptString(24330), NativeHelper.DecryptString(24336), NativeHelper.DecryptString(24342), NativeHelper.DecryptString(24348), NativeHelper.DecryptString(24354), NativeHelper.DecryptString(24360), NativeHelper.DecryptString(24366), NativeHelper.DecryptString(24372), NativeHelper.DecryptString(24378), NativeHelper.DecryptString(24384), NativeHelper.DecryptString(24390), NativeHelper.DecryptString(24396), NativeHelper.DecryptString(24402), NativeHelper.DecryptString(24408), NativeHelper.DecryptString(24414), NativeHelper.DecryptString(24420), NativeHelper.DecryptString(24426) };

        /// <summary>
        /// Used only through NextRandom, which locks it around each call.
        /// </summary>
        internal static System.Random RandomSource = new System.Random(DateTime.Now.Millisecond);

        internal static Dictionary<string, string> StringCache = new Dictionary<string, string>();

        internal static Dictionary<string, byte[]> ByteBufferMap = new Dictionary<string, byte[]>();

        internal static Dictionary<string, byte[]> PendingByteMap = new Dictionary<string, byte[]>();

        internal static Dictionary<string, byte[]> ResponseByteMap = new Dictionary<string, byte[]>();

        internal static Dictionary<string, List<string>> ClientIdGroups = new Dictionary<string, List<string>>();

        internal static System.Threading.Timer CleanupTimer = null;
        /// <summary>
        /// Re-entry guard for UnregisterClient. While a removal runs, the set holds either the bare
        /// client id (whole-client removal) or the client id joined with the unique id (one
        /// connection). A second call for a key already present returns at once. A bare client id
        /// entry also blocks per-connection calls for that client.
        /// </summary>
        internal static Dictionary<string, bool> ActiveClientKeys = new Dictionary<string, bool>();

        /// <summary>
        /// Digit code for node addresses: index 0 to 9 stands for that decimal digit and index 10
        /// for a dot. For example, the text 10.2 becomes Qazs. AlphabetIndex is the reverse map,
        /// filled the first time GetEncodedIpAddress encodes and read by EncodeToDigits.
        /// </summary>
        internal static char[] EncodingAlphabet = new char[] { 'a', 'Q', 's', 'W', 'd', 'E', 'f', 'R', 'g', 'T', 'z' };
        internal static Dictionary<char, int> AlphabetIndex = new Dictionary<char, int>();

        /// <summary>
        /// The encoded form of CometWorker.IPAddress, where an empty value means not computed yet.
        /// Request node parameters are compared with it to tell whether a request belongs to this
        /// node.
        /// </summary>
        internal static string EncodedIpAddress = string.Empty;

        /// <summary>
        /// Guards ServerState.NextId and ClientNameCounter together inside GenerateClientId.
        /// </summary>
        internal static object IpLock = new object();

        internal static string PendingMessage = null;

        /// <summary>
        /// Callback that ProcessUploadedFiles invokes once for each posted file.
        /// </summary>
        internal static OnFileUploadRequest FileUploadHandler = null;

        /// <summary>
        /// Copies the registered client ids while holding the FlagsByName lock. The returned array
        /// is a snapshot that later registrations or removals do not change.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void GetActiveClientIds(out string[] clientIds)
        {
            lock (ServerState.FlagsByName)
            {
                clientIds = new string[ServerState.FlagsByName.Keys.Count];
                ServerState.FlagsByName.Keys.CopyTo(clientIds, 0);
            }
        }

        /// <summary>
        /// Writes the generated client page and returns true only when a fixed request parameter
        /// equals a fixed value. A missing or different parameter returns false, and so does a
        /// GetParam exception, leaving the request to the caller. Two placeholders are replaced
        /// with this request's path and CometSettings.HandlerTarget, and a third with the query
        /// string rebuilt without one fixed key.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryServeHandlerPage(AsyncPokeRequest request)
        {
            string pageParam = "";
            try
            {
                pageParam = request.GetParam(NativeHelper.DecryptString(16976));
            }
            catch
            {
                return false;
            }
            if (!string.IsNullOrEmpty(pageParam) && pageParam == NativeHelper.DecryptString(16996))
            {
                string client = ScriptBuilder.BuildClientPage();

                client = client.Replace(NativeHelper.DecryptString(17002), request.Context.Request.Url.AbsolutePath);
                client = client.Replace(NativeHelper.DecryptString(17030), CometSettings.HandlerTarget);

                // Each kept pair is appended as a fixed prefix, the escaped key, a fixed separator
                // and the escaped value, with a null value written as empty. A value x y, for
                // example, is written as x%20y.
                string aParams = string.Empty;
                for (int i = 0; i < request.Context.Request.QueryString.Count; i++)
                {
                    if (request.Context.Request.QueryString.AllKeys.GetValue(i).ToString() != NativeHelper.DecryptString(17060))
                    {
                        aParams += NativeHelper.DecryptString(17080) + Uri.EscapeDataString(request.Context.Request.QueryString.AllKeys.GetValue(i).ToString()) + NativeHelper.DecryptString(17086) + Uri.EscapeDataString(request.Context.Request.QueryString[i] ?? string.Empty);
                    }
                }
                client = client.Replace(NativeHelper.DecryptString(17092), aParams);

                request.Context.Response.Write(client);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Hashes the ASCII bytes of c; ASCII encoding turns any non-ASCII character into '?'
        /// first. Each hash byte is then formatted with a fixed format string and the results are
        /// joined. Only ComputeHash runs under the hasher lock; the formatting runs outside it.
        /// </summary>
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

        /// <summary>
        /// Builds the numeric token that ValidateLicense decodes. It starts with a random lead char
        /// and a char holding the padding width chB plus 50. Then come two blocks, the MD5 text of
        /// c and the long date of o, each char XORed with EncodingKey at its index and shifted up
        /// by 50. Every encoded char is followed by chB random padding chars. The first char of a
        /// block is instead followed by the block length plus 50 and one fewer padding char, so
        /// each char takes chB+1 slots. An empty c yields an empty string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string BuildLicenseToken(string c, DateTime o)
        {
            if (string.IsNullOrEmpty(c)) { return string.Empty; }
            string res = string.Empty;
            // NextRandom's upper bound is exclusive, so chB is 1 or 2. The lead char is 20 plus a
            // value from 65 to 79, which is a code from 85 to 99.
            int chB = NextRandom(1, 3);
            res += (char)(20 + NextRandom(65, 80));
            res += (char)(chB + 50);
            string hash = ComputeMd5Hex(c);
            for (int i = 0; i < hash.Length; i++)
            {
                // With chB 2 the layout starts: lead, width, hash[0], length, pad, hash[1], pad,
                // pad, hash[2]. Hash chars therefore sit at indexes 2, 5 and 8, the stride of 3
                // that ValidateLicense walks.
                res += (char)((hash[i] ^ EncodingKey[i]) + 50);
                int x;
                if (i == 0) { res += (char)(hash.Length + 50); x = 1; }
                else { x = 0; }
                for (int j = 0; j < chB - x; j++)
                {
                    res += (char)NextRandom(51, 110);
                }
            }
            // The date block uses the same layout after two fixed replacements in the long date
            // text. ValidateLicense applies its own pair of replacements to the decoded text
            // before Convert.ToDateTime.
            hash = o.ToLongDateString().Replace(NativeHelper.DecryptString(17128), NativeHelper.DecryptString(17134)).Replace(NativeHelper.DecryptString(17140), NativeHelper.DecryptString(17146));
            for (int i = 0; i < hash.Length; i++)
            {
                res += (char)((hash[i] ^ EncodingKey[i]) + 50);
                int x;
                if (i == 0) { res += (char)(hash.Length + 50); x = 1; }
                else { x = 0; }
                for (int j = 0; j < chB - x; j++) { res += (char)NextRandom(41, 110); }
            }
            // Each char is finally written as its decimal code followed by a fixed separator, so
            // the token is a run of numbers. ValidateLicense splits LicenseKey on ':' to read it.
            string dt = string.Empty;
            foreach (char chr in res)
            {
                dt += ((int)chr) + NativeHelper.DecryptString(17152);
            }
            return dt;
        }

        /// <summary>
        /// Returns true only when two checks pass: the hash block decoded from LicenseKey matches
        /// the hash of c's trailing domain labels, and the decoded date is not earlier than now. A
        /// null c, an empty LicenseDomain or a host with fewer than two labels returns false. So
        /// does any parse or index error caught below.
        /// </summary>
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
                // Keeps as many trailing labels of c as LicenseDomain has, skipping empty labels
                // and one fixed label, and joins them with a fixed separator. With LicenseDomain
                // a.b and c x.a.b, num2 is 2, i starts at 1, and a and b are kept. If c has fewer
                // labels, i starts negative and the index error returns false.
                for (int i = array.Length - num2; i < array.Length; i++)
                {
                    if ((array[i] == string.Empty) || (array[i] == NativeHelper.DecryptString(17158))) continue;
                    if (!flag) { str = str + NativeHelper.DecryptString(17164); } else { flag = false; }
                    str = str + array[i];
                }
            }
            catch { return false; }
            string a = ComputeMd5Hex(str.ToLower());
            // This Split is outside any try, so LicenseKey must not be null here. ComputeTimeSlot
            // checks that before calling.
            string[] strArray2 = LicenseKey.Split(':');
            string str3 = string.Empty;
            // Each non-empty piece is parsed as a 16-bit number and turned back into one char,
            // rebuilding the token text. A non-numeric piece fails the check.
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
                // Index 3 holds the hash block length plus 50. It must equal the length of the
                // hash just computed, and a token shorter than four chars is caught as false.
                num3 = str3[3] - 50;
            }
            catch { return false; }
            if (num3 != a.Length) { return false; }
            string str5 = string.Empty;
            // Encodes the expected hash the same way the builder did, XOR with EncodingKey then
            // plus 50, so it can be compared char for char with what is pulled from the token.
            for (int i = 0; i < a.Length; i++) { str5 += (char)((a[i] ^ EncodingKey[i]) + 50); }
            try
            {
                // x is the padding width stored at index 1. Stepping by x+1 from index 2 up to
                // num3*(x+1) collects exactly num3 chars. With x 1 and num3 4, for example, that
                // reads indexes 2, 4, 6 and 8.
                int x = str3[1] - 50;
                str = string.Empty;
                for (int i = 2; i <= num3 * (x + 1); i += x, i++)
                {
                    str += (str3[i]);
                }
                if (str != str5) { return false; }
                // The date block starts right after the hash block, at (x+1)*num3 + 2, and its
                // length char sits one place later. For x 1 and num3 4 these are indexes 10 and
                // 11. Each date char is shifted down by 50 and XORed with EncodingKey from index 0
                // upward.
                int num4 = ((x + 1) * num3) + 2;
                int num5 = str3[num4 + 1] - 50;
                str = string.Empty;
                int num6 = 0;
                for (int i = num4; i < num4 + (num5 * (x + 1)); i += x, i++)
                {
                    str += (char)((str3[i] - 50) ^ EncodingKey[num6++]);
                }
                str = str.Replace(NativeHelper.DecryptString(17170), NativeHelper.DecryptString(17176)).Replace(NativeHelper.DecryptString(17182), NativeHelper.DecryptString(17188));
                // An unparsable date throws into the catch. A date earlier than now falls through
                // to false.
                if (Convert.ToDateTime(str) >= DateTime.Now)
                {
                    return true;
                }
            }
            catch { return false; }
            return false;
        }

        /// <summary>
        /// Returns twice the current second (0 to 118) plus a parity bit, and
        /// ProcessConnectionRequest uses only the parity. The result is odd when LicenseKey is
        /// null, when a CryptographicException is raised, or when validation passes and
        /// LicenseKey.Length equals LicenseKeyLength. It is even when validation fails or those
        /// lengths differ. At second 7, a failure gives 14 and a pass gives 15.
        /// </summary>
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

        /// <summary>
        /// Serialises calls to the shared Random with its lock. minValue is inclusive and maxValue
        /// exclusive, as in Random.Next, so NextRandom(1, 3) returns 1 or 2.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int NextRandom(int minValue, int maxValue)
        {
            int value;
            lock (RandomSource)
            {
                value = RandomSource.Next(minValue, maxValue);
            }
            return value;
        }

        /// <summary>
        /// Stores bytes under key when the key is missing or holds null. Otherwise it replaces the
        /// entry with a new array of the existing bytes followed by the new ones; for example, {1,
        /// 2} plus {3} gives {1, 2, 3}. The dictionary is not locked here, so callers sharing a map
        /// lock around the call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AppendBytes(ref Dictionary<string, byte[]> map, ref string key, ref byte[] bytes)
        {
            byte[] existing;
            map.TryGetValue(key, out existing);
            if (existing == null)
            {
                map[key] = bytes;
                return;
            }
            List<byte> combined = new List<byte>();
            combined.AddRange(existing); combined.AddRange(bytes);
            map[key] = combined.ToArray();
            combined.Clear();
        }

        /// <summary>
        /// Resets the response for streaming. It clears headers and content already set, disables
        /// the kernel cache, applies the configured encoding and adds two headers. It then turns
        /// buffering off so each later write reaches the client at once instead of at the end of
        /// the request. HandleIncomingRequest skips this for bare responses.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ApplyResponseHeaders(ref HttpContext context)
        {
            if (HeadersEnabled)
            {
                try
                {
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                    context.Response.DisableKernelCache();
                    context.Response.ContentEncoding = CometSettings.SerializationEncoding;
                    context.Response.AppendHeader(NativeHelper.DecryptString(17194), NativeHelper.DecryptString(17210));
                    context.Response.AppendHeader(NativeHelper.DecryptString(17226), ServerHeaderValue + NativeHelper.DecryptString(17242) + ServerHeaderSuffix);
                    context.Response.Buffer = false;
                    context.Response.BufferOutput = false;
                }
                catch (Exception)
                { HeadersEnabled = false; }
            }
        }

        /// <summary>
        /// Returns false only when the client id is not in FlagsByName; otherwise it drops the
        /// connection in one of three ways and returns true. With a fixed unique id and a live
        /// subscription, it only cancels that subscription's requests. With a reconnect timeout and
        /// decision handler set, and no module marker for the client, the last unique id is held in
        /// ServerState.Cache instead of unregistering. In every other case it calls
        /// UnregisterClient.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryRegisterClient(string clientId, string uniqueId)
        {
            int bucket = KeyHashing.GetBucketIndex(clientId);
            object cachedUniqueId;
            lock (ServerState.FlagsByName)
            {
                if (!ServerState.FlagsByName.ContainsKey(clientId)) return false;
            }
            if (uniqueId == NativeHelper.DecryptString(17248) && CometClientManager.HasSubscription(clientId, uniqueId))
            {
                CometClientManager.RemoveRequests(clientId, NativeHelper.DecryptString(17254), true);
                return true;
            }
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(clientId, uniqueId, NativeHelper.DecryptString(17260));
            }
            // The bucket lock serialises these decisions for clients that share a bucket. Two
            // connections of one client cannot then read and replace the held unique id at the
            // same moment.
            lock (ServerState.IndexLocks[bucket])
            {
                if ((CometSettings.ReConnectToSameInstanceTimeout > 0) && (CometWorker.ReconnectDecisionHandler != null))
                {
                    // The same unique id arriving again returns true and leaves everything in
                    // place. A missing entry skips the comparison and simply stores this unique
                    // id.
                    if (!ServerState.Cache.ContainsKey(clientId + NativeHelper.DecryptString(19886)))
                    {
                        if ((cachedUniqueId = ServerState.Cache[clientId + NativeHelper.DecryptString(17382)]) != null)
                        {
                            if (cachedUniqueId.ToString() == uniqueId)
                            {
                                return true;
                            }
                            // A different unique id unregisters the earlier connection first. If
                            // that removed the whole client, its cache entry is gone too and
                            // nothing is stored. If other connections kept the client, the entry
                            // is replaced with this unique id and expires after
                            // ReConnectToSameInstanceTimeout milliseconds.
                            UnregisterClient(clientId, cachedUniqueId.ToString());
                            if (!ServerState.Cache.ContainsKey(clientId + NativeHelper.DecryptString(17382)))
                            {
                                return true;
                            }
                        }
                        ServerState.Cache.Remove(clientId + NativeHelper.DecryptString(17382));
                        ServerState.Cache.Insert(clientId + NativeHelper.DecryptString(17382), uniqueId, new TimeSpan(0, 0, 0, 0, CometSettings.ReConnectToSameInstanceTimeout));
                    }
                    else { UnregisterClient(clientId, uniqueId); }
                }
                else
                {
                    UnregisterClient(clientId, uniqueId);
                }
            }
            return true;
        }

        /// <summary>
        /// Detaches one connection, or the whole client when uniqueId equals a fixed marker. When
        /// no connection remains, it also frees the client's cache, buffer, group, session link and
        /// resources, then raises ClientDisconnectedHandler. Each table's lock is taken and
        /// released in turn; this method never holds two of its locks at once.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void UnregisterClient(string clientId, string uniqueId)
        {
            // A whole-client key already present blocks every call for that client, and a matching
            // connection key blocks the same connection. Otherwise the key is added, and it is
            // removed again once the detaching steps are done.
            lock (ActiveClientKeys)
            {
                if (ActiveClientKeys.ContainsKey(clientId))
                {
                    return;
                }
                if (ActiveClientKeys.ContainsKey(clientId + uniqueId))
                {
                    return;
                }
                if (uniqueId == NativeHelper.DecryptString(17404))
                {
                    ActiveClientKeys.Add(clientId, true);
                }
                else
                {
                    ActiveClientKeys.Add(clientId + uniqueId, true);
                }
            }
            // The subscription is removed before the status is touched. Taking this connection's
            // unique id out of the status sets keepClient only while other unique ids remain.
            // Removing the last one, or using the whole-client marker, deletes the status entry.
            int bucket = KeyHashing.GetBucketIndex(clientId);
            ClientCodeStatus status = null;
            bool keepClient = false;
            CometClientManager.RemoveSubscription(clientId, uniqueId);
            lock (ServerState.ClientStatuses[bucket])
            {
                ServerState.ClientStatuses[bucket].TryGetValue(clientId, out status);
                if (status != null)
                {
                    if (uniqueId != NativeHelper.DecryptString(17410))
                    {
                        status.uniqueIds.Remove(uniqueId);
                        if (status.uniqueIds.Count > 0)
                        {
                            keepClient = true;
                        }
                        else
                        {
                            ServerState.ClientStatuses[bucket].Remove(clientId);
                        }
                    }
                    else
                    {
                        ServerState.ClientStatuses[bucket].Remove(clientId);
                    }
                }
            }
            // Listeners for this unique id are marked FailedClient rather than removed, and an
            // empty listener list for the client is deleted. An empty list in OriginListeners also
            // clears keepClient, so the client is torn down even if other unique ids remain in its
            // status.
            lock (ServerState.OriginListeners[bucket])
            {
                if (ServerState.OriginListeners[bucket].ContainsKey(clientId))
                {
                    if (ServerState.OriginListeners[bucket][clientId].Count == 0)
                    {
                        ServerState.OriginListeners[bucket].Remove(clientId);
                        keepClient = false;
                    }
                    else if (uniqueId != NativeHelper.DecryptString(17416))
                    {
                        foreach (AsyncPokeRequest conn in ServerState.OriginListeners[bucket][clientId])
                        {
                            if (conn.UniqueId == uniqueId)
                            {
                                conn.Mode = ResponseMode.FailedClient;
                            }
                        }
                    }
                }
            }
            lock (ServerState.ListenersByKey[bucket])
            {
                if (ServerState.ListenersByKey[bucket].ContainsKey(clientId))
                {
                    if (ServerState.ListenersByKey[bucket][clientId].Count == 0)
                    {
                        ServerState.ListenersByKey[bucket].Remove(clientId);
                    }
                    else if (uniqueId != NativeHelper.DecryptString(17422))
                    {
                        foreach (AsyncPokeRequest conn in ServerState.ListenersByKey[bucket][clientId])
                        {
                            if (conn.UniqueId == uniqueId)
                            {
                                conn.Mode = ResponseMode.FailedClient;
                            }
                        }
                    }
                }
            }
            // The guard key is released before the whole-client teardown. A later call for the
            // same key can then run all the steps again.
            lock (ActiveClientKeys)
            {
                if (uniqueId == NativeHelper.DecryptString(17428))
                {
                    ActiveClientKeys.Remove(clientId);
                }
                else
                {
                    ActiveClientKeys.Remove(clientId + uniqueId);
                }
            }

            // Up to here only the connection was detached; past this point the whole client is
            // removed.
            if (keepClient)
            {
                return;
            }
            ServerState.Cache.Remove(clientId + NativeHelper.DecryptString(17382));
            ServerState.Cache.Remove(clientId + NativeHelper.DecryptString(19886));
            // A client still in FlagsByName decrements ClientScriptSender's pending-write count.
            // If it was neither registered nor had a status, there is nothing more to free and the
            // method returns without raising the callback.
            lock (ServerState.FlagsByName)
            {
                if (ServerState.FlagsByName.Remove(clientId))
                {
                    ClientScriptSender.DecrementPendingWrites();
                }
                else
                {
                    if (status == null) return;
                }
            }
            CometWorker.Groups.UnpinClient(clientId);
            CacheBufferStore.RemoveEntry(clientId);
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(clientId, uniqueId, NativeHelper.DecryptString(17470));
                if (CacheManager.GetCachePath() != string.Empty)
                    CacheLogger.ExportLog(CacheManager.GetCachePath() + "ClientScripts.log", false);
            }
            // The joint recorded in SharedCache is dropped from the client's group. The client id
            // is removed from its session's client set, the set RegisterSessionConnection fills,
            // and an empty set is deleted.
            if (status != null)
            {
                string groupName = SharedCache.GetValue(clientId);
                if (groupName != string.Empty)
                {
                    SharedCache.RemoveValue(clientId);
                    ClientScriptSender.RemoveClientFromGroup(clientId, groupName);
                }
                if (!string.IsNullOrEmpty(status.SessionId))
                {
                    int sessionBucket = KeyHashing.HashKey(status.SessionId);
                    lock (ServerState.BoolFlagsByIndex[sessionBucket])
                    {
                        if (ServerState.BoolFlagsByIndex[sessionBucket].ContainsKey(status.SessionId))
                        {
                            ServerState.BoolFlagsByIndex[sessionBucket][status.SessionId].Remove(clientId);
                            if (ServerState.BoolFlagsByIndex[sessionBucket][status.SessionId].Count == 0)
                            {
                                ServerState.BoolFlagsByIndex[sessionBucket].Remove(status.SessionId);
                            }
                        }
                    }
                }
            }
            IxriLin.Comet.ResourceManager.FreeClientResources(clientId);
            // Keys queued in FailureRegistry.PendingRemovals are taken and cleared under its lock.
            // They are then removed from CacheManager outside the lock, followed by the client's
            // own key.
            string[] pendingKeys = null;
            lock (FailureRegistry.PendingRemovals)
            {
                if (FailureRegistry.PendingRemovals.Count > 0)
                {
                    pendingKeys = FailureRegistry.PendingRemovals.ToArray();
                    FailureRegistry.PendingRemovals.Clear();
                }
            }
            if (pendingKeys != null)
            {
                foreach (string key in pendingKeys)
                {
                    CacheManager.RemoveKey(key);
                }
            }
            CacheManager.RemoveKey(clientId);
            try
            {
                // Forces a full collection when the incremented counter leaves remainder 1 modulo
                // 12, then resets the counter to 2. From 0 this triggers on the first call, and
                // then at 13, that is, every 11th call. Exceptions here and from the disconnect
                // callback are swallowed so the teardown does not abort.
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
                    CometWorker.ClientDisconnectedHandler(clientId);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates or restores a client for a connect request and sends it a connect script through
        /// ClientScriptSender. It returns a fixed message when a handler refuses or is missing, and
        /// an empty string otherwise. A non-empty jointId joins the client to a named group: the
        /// first member runs FirstJointHandler and later members copy the first member's cached
        /// objects. The objects the handlers put in classList are stored per client in
        /// FailureRegistry, and a module definer among them switches to the module connect script.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ProcessConnectionRequest(string jointId, ref AsyncPokeRequest request)
        {
            bool hasJoint = jointId != string.Empty;
            bool flag2 = AllowNewClients;
            string jointScript = string.Empty;
            if (hasJoint)
            {
                jointScript = NativeHelper.DecryptString(17498) + jointId + NativeHelper.DecryptString(17538);
            }
            ConnectionDetails args = new IxriLin.Comet.ConnectionDetails();
            string handlerLocation = string.Empty;
            string sessionId = string.Empty;
            // sessionId stays empty when there is no session or reading SessionID throws.
            if (request.Context.Session != null)
            {
                try
                {
                    sessionId += request.Context.Session.SessionID;
                }
                catch (Exception) { }
            }
            string clientId = string.Empty;
            args.url = request.Context.Request.Url;
            foreach (string paramName in request.Context.Request.Params.AllKeys)
            {
                args.RequestParams.Add(paramName, request.Context.Request.Params[paramName]);
            }
            args.requestPath = request.Context.Request.Path;
            args.url = request.Context.Request.Url;
            args.urlReferrer = request.Context.Request.UrlReferrer;
            args.userAgent = request.Context.Request.UserAgent;
            args.userHostAddress = request.Context.Request.UserHostAddress;
            // When UserHostAddress is empty, two fixed server variables of HttpContext.Current are
            // tried in turn.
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
            args.userHostName = request.Context.Request.UserHostName;
            if (request.Context.Request.UserLanguages != null)
            {
                args.UserLanguages = (string[])request.Context.Request.UserLanguages.Clone();
            }

            args.isSecureConnection = request.Context.Request.IsSecureConnection;
            args.isAuthenticated = request.Context.Request.IsAuthenticated;
            args.sessionId = sessionId;
            args.context = request.Context;

            // handlerLocation, the address written into the connect script, is the request path
            // unless CometSettings.HandlerTarget is set.
            handlerLocation = args.Url.AbsolutePath;
            if (!string.IsNullOrEmpty(CometSettings.HandlerTarget))
            {
                handlerLocation = CometSettings.HandlerTarget;
            }

            if (args.RequestParams.ContainsKey(NativeHelper.DecryptString(17618)))
            {
                request.EventHandlerName = args.RequestParams[NativeHelper.DecryptString(17618)];
            }

            // For non-local requests with SecureEncoder.IsLicenseOverride set,
            // ClientScriptSender's throttle suffix is set and its step raised to 2. This happens
            // only while the step is still below 1.
            if (!request.Context.Request.IsLocal)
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

            // Reconnecting to an earlier client of the same session is tried only for
            // async-handler requests with a session, a reconnect timeout and a decision handler,
            // and never for VisualJS calls. The session's client ids are copied under the bucket
            // lock, then offered one at a time to ReconnectDecisionHandler until it accepts one.
            // The accepted id gets a new connect script and a status entry for this unique id, and
            // the method returns without running any connect handler.
            if ((CometWorker.ReconnectDecisionHandler != null) && (!args.isVisualJSCall) && request.IsFromAsyncHandler && (CometSettings.ReConnectToSameInstanceTimeout > 0) && !string.IsNullOrEmpty(sessionId))
            {
                int sessionBucket = KeyHashing.HashKey(sessionId);
                Dictionary<string, bool> sessionClients;
                List<string> keys = null;
                lock (ServerState.BoolFlagsByIndex[sessionBucket])
                {
                    ServerState.BoolFlagsByIndex[sessionBucket].TryGetValue(sessionId, out sessionClients);
                    if (sessionClients != null)
                        keys = new List<string>(sessionClients.Keys);
                }
                if (sessionClients != null)
                {
                    lock (sessionClients)
                    {
                        bool accepted = false;
                        foreach (string key in keys)
                        {
                            clientId = key;
                            args.clientId = key;
                            CometWorker.ReconnectDecisionHandler(args, ref accepted);
                            if (accepted)
                            {
                                break;
                            }
                        }
                        if (accepted)
                        {
                            args.clientId = clientId;
                            CacheManager.RemoveDependencies(clientId);
                            args.reConnected = true;
                            string script = ScriptBuilder.BuildConnectScript(clientId, handlerLocation, handlerLocation, true, jointScript, request.IsDesktop, request.UniqueId);
                            request.SetClientId(clientId);
                            script = script + NativeHelper.DecryptString(17716);
                            ClientScriptSender.TrySendScript(script, null, ref request);

                            int reconnectBucket = KeyHashing.GetBucketIndex(clientId);
                            lock (ServerState.ClientStatuses[reconnectBucket])
                            {
                                if (!ServerState.ClientStatuses[reconnectBucket].ContainsKey(clientId))
                                {
                                    ServerState.ClientStatuses[reconnectBucket].Add(clientId, new ClientCodeStatus());
                                }
                                if (!ServerState.ClientStatuses[reconnectBucket][clientId].uniqueIds.ContainsKey(request.UniqueId))
                                {
                                    ServerState.ClientStatuses[reconnectBucket][clientId].uniqueIds[request.UniqueId] = new ClientStatus();
                                }
                                else
                                {
                                    ServerState.ClientStatuses[reconnectBucket][clientId].uniqueIds[request.UniqueId].lastOperation = DateTime.Now;
                                }
                            }

                            return string.Empty;
                        }
                        // No client was accepted, so both ids are cleared and a new client id is
                        // made below.
                        args.clientId = "";
                        clientId = string.Empty;
                    }
                }
            }
            // A client id already set on the request is reused; this is also what a joint retry
            // relies on. Otherwise GenerateClientId makes a new one.
            if (string.IsNullOrEmpty(request.GetClientId()))
            {
                clientId = GenerateClientId(request.UniqueId);
                args.clientId = clientId;
            }
            else
            {
                clientId = request.GetClientId();
                args.clientId = request.GetClientId();
            }
            if (request.IsDesktop)
            {
                args.isDesktopClient = true;
            }
            // flag2 now means only that the request is not local, and the rate logic below runs
            // only in that case.
            flag2 = !request.Context.Request.IsLocal;
            if (request != null)
                request.SetClientId(clientId);
            // num4 starts odd, which lets the connect go ahead. Whenever the counter is positive
            // and odd, ComputeTimeSlot runs: an odd result sets the counter to -60, and an even
            // one to 10001. Below 10001 the counter is then incremented, so -60 becomes -59 in the
            // same call and the check runs again on the 61st later non-local connect. 10001 is odd
            // and never incremented, so from then on every non-local connect runs the check.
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
            // Without a joint, a connect with no connect handler and no routed handler or handler
            // name gets a fixed script and message. With a joint, the same happens when
            // FirstJointHandler is unset.
            if (!hasJoint)
            {
                if ((CometWorker.ClientConnectedHandler == null) && (CometWorker.VisualJSClientConnectedHandler == null))
                {
                    if (!EventRouter.hasHandlers || request.EventHandlerName == "")
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(17748), null, ref request);
                        return NativeHelper.DecryptString(17872);
                    }
                }
            }
            else if (CometWorker.FirstJointHandler == null)
            {
                if (!EventRouter.hasHandlers || request.EventHandlerName == "")
                {
                    ClientScriptSender.TrySendScript(NativeHelper.DecryptString(17996), null, ref request);
                    return NativeHelper.DecryptString(18110);
                }
            }
            string id = handlerLocation;
            int bucket = KeyHashing.GetBucketIndex(clientId);
            // An even ComputeTimeSlot result ends the connect here with a fixed script and
            // message, before any client state is created.
            if ((num4 % 2) == 0)
            {
                ClientScriptSender.TrySendScript(NativeHelper.DecryptString(18224), null, ref request);
                return NativeHelper.DecryptString(18426);
            }
            // Registers the client: a status holding this unique id, the FlagsByName mark, and a
            // buffer entry in CacheBufferStore. Later refusal returns leave these in place; only
            // the joint retry below removes them.
            lock (ServerState.ClientStatuses[bucket])
            {
                if (!ServerState.ClientStatuses[bucket].ContainsKey(clientId))
                {
                    ServerState.ClientStatuses[bucket][clientId] = new ClientCodeStatus(clientId);
                }
                ServerState.ClientStatuses[bucket][clientId].uniqueIds[request.UniqueId] = new ClientStatus();
            }
            lock (ServerState.FlagsByName)
            {
                ServerState.FlagsByName[clientId] = true;
            }
            CacheBufferStore.CreateEntry(clientId);
            Dictionary<string, object> classList = new Dictionary<string, object>();
            bool isFirstInJoint = false;
            string existClientId = string.Empty;
            // The first client to name a joint creates its member list containing itself and
            // continues as a plain connect with isFirstInJoint set. Any later client records the
            // first member's id in existClientId and keeps hasJoint true.
            if (hasJoint)
            {
                lock (ServerState.StringListsByName)
                {
                    if (!ServerState.StringListsByName.ContainsKey(jointId))
                    {
                        ServerState.StringListsByName.Add(jointId, new List<string>());
                        ServerState.StringListsByName[jointId].Add(clientId);
                        hasJoint = false;
                        isFirstInJoint = true;
                    }
                    else
                    {
                        existClientId = ServerState.StringListsByName[jointId][0];
                    }
                }
            }
            // With no routed handlers and no handler name, ClientConnectedHandler fills classList
            // directly. Otherwise EventRouter.RaiseClientConnected does, and a false result
            // refuses the client with a fixed script and message.
            if (!hasJoint)
            {
                if (!isFirstInJoint)
                {
                    if (!UseLegacyRouting)
                    {
                        if (!EventRouter.hasHandlers && request.EventHandlerName == "")
                        {
                            CometWorker.ClientConnectedHandler(args, ref classList);
                        }
                        else if (!EventRouter.RaiseClientConnected(ref args, ref classList, ref request.EventHandlerName))
                        {
                            ClientScriptSender.TrySendScript(NativeHelper.DecryptString(18628), null, ref request);
                            return NativeHelper.DecryptString(18752);
                        }
                    }
                    else if (args.isVisualJSCall)
                    {
                        CometWorker.VisualJSClientConnectedHandler(args, ref classList);
                    }
                    else if (string.IsNullOrEmpty(request.EventHandlerName))
                    {
                        CometWorker.ClientConnectedHandler(args, ref classList);
                    }
                    else if (!EventRouter.RaiseClientConnected(ref args, ref classList, ref request.EventHandlerName))
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(18876), null, ref request);
                        return NativeHelper.DecryptString(19000);
                    }
                }
                else
                {
                    // The first member runs the joint handler. SharedCache then records its joint
                    // so that UnregisterClient can remove it from the group.
                    if (!EventRouter.hasHandlers && request.EventHandlerName == "")
                    {
                        CometWorker.FirstJointHandler(args, jointId, ref classList);
                    }
                    else if (!EventRouter.RaiseFirstJoint(ref args, ref jointId, ref classList, ref request.EventHandlerName))
                    {
                        ClientScriptSender.RemoveClientFromGroup(clientId, jointId);
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(19124), null, ref request);
                        return NativeHelper.DecryptString(19238);
                    }
                    SharedCache.SetValue(clientId, jointId);
                }
            }
            else
            {
                // A later member copies every object cached for the first member, read without
                // refreshing its expiry. If any single object is missing, the whole list is
                // discarded.
                int existBucket = KeyHashing.GetBucketIndex(existClientId);
                string[] existKeys = null;
                lock (CacheManager.keyIndexes[existBucket])
                {
                    List<string> list;
                    CacheManager.keyIndexes[existBucket].TryGetValue(existClientId, out list);
                    if (list != null)
                    {
                        existKeys = list.ToArray();
                    }
                }
                if (existKeys != null)
                {
                    foreach (string name in existKeys)
                    {
                        object value = CacheManager.caches[existBucket].GetNoRefresh(existClientId + NativeHelper.DecryptString(19352) + name);
                        if (value != null)
                        {
                            classList.Add(name, value);
                        }
                        else
                        {
                            classList.Clear();
                            break;
                        }
                    }
                }
                // With nothing to copy, the new client's status, buffer and mark are removed, and
                // the connect is retried after one second by calling this method again. Because
                // the request already carries the client id, the retry reuses it.
                if (classList.Count == 0)
                {
                    lock (ServerState.ClientStatuses[bucket])
                    {
                        ServerState.ClientStatuses[bucket].Remove(clientId);
                    }
                    CacheBufferStore.RemoveEntry(clientId);
                    lock (ServerState.FlagsByName)
                    {
                        ServerState.FlagsByName.Remove(clientId);
                    }
                    System.Threading.Thread.Sleep(1000);
                    return ProcessConnectionRequest(jointId, ref request);
                }
                SharedCache.SetValue(clientId, jointId);
            }
            bool storedAny = false;
            // Anything stored earlier under this client id is cleared before the new objects go
            // in.
            FailureRegistry.RemoveObjects(clientId);
            // Every joint member also runs ClientJoinedHandler. The names it returns join the
            // shared ServerState.Names set, every name in that set is removed from classList, and
            // the joined objects are added. Per-member objects therefore replace copied ones of
            // the same name. A refusal removes the client from the group.
            if ((jointId != string.Empty) && (CometWorker.ClientJoinedHandler != null))
            {
                Dictionary<string, object> joinedClassList = new Dictionary<string, object>();
                if (!EventRouter.hasHandlers && request.EventHandlerName == "")
                {
                    CometWorker.ClientJoinedHandler(args, jointId, ref joinedClassList);
                }
                else if (!EventRouter.RaiseClientJoined(ref args, ref jointId, ref joinedClassList, ref request.EventHandlerName))
                {
                    ClientScriptSender.RemoveClientFromGroup(clientId, jointId);
                    ClientScriptSender.TrySendScript(NativeHelper.DecryptString(19358), null, ref request);
                    return NativeHelper.DecryptString(19466);
                }
                lock (ServerState.Names)
                {
                    foreach (string key in joinedClassList.Keys)
                    {
                        if (!ServerState.Names.Contains(key))
                        {
                            ServerState.Names.Add(key);
                        }
                    }
                    foreach (string key in ServerState.Names)
                    {
                        if (classList.ContainsKey(key))
                        {
                            classList.Remove(key);
                        }
                    }
                }
                foreach (string key in joinedClassList.Keys)
                {
                    classList.Add(key, joinedClassList[key]);
                }
                joinedClassList.Clear();
            }
            // A key with a fixed prefix is stored only if it also ends with a fixed suffix. Its
            // value is then stored under the ModuleName of the ModuleDefiner held at another fixed
            // key. Any other key is stored under its own name.
            IxriLin.Internal.ModuleDefiner md = null;
            foreach (KeyValuePair<string, object> pair in classList)
            {
                if (pair.Key.StartsWith(NativeHelper.DecryptString(19574)))
                {
                    if (pair.Key.EndsWith(NativeHelper.DecryptString(19608)))
                    {
                        md = (IxriLin.Internal.ModuleDefiner)classList[NativeHelper.DecryptString(19630)];
                        object moduleValue = pair.Value;
                        FailureRegistry.StoreObject(md.ModuleName, ref moduleValue, clientId, true);
                        storedAny = true;
                    }
                }
                else
                {
                    object value = pair.Value;
                    FailureRegistry.StoreObject(pair.Key, ref value, clientId, true);
                    storedAny = true;
                }
            }
            // If nothing was stored, only a log line is written. The client gets no connect
            // script, but its registration stays.
            if (!storedAny)
            {
                CacheManager.WriteLog(NativeHelper.DecryptString(19678));
                return string.Empty;
            }
            // Later joint members are appended to the member list here; the first member was added
            // when the list was created.
            if ((jointId != string.Empty) && !isFirstInJoint)
            {
                lock (ServerState.StringListsByName)
                {
                    if (!ServerState.StringListsByName.ContainsKey(jointId))
                    {
                        ServerState.StringListsByName.Add(jointId, new List<string>());
                    }
                    ServerState.StringListsByName[jointId].Add(clientId);
                }
            }
            ClientScriptSender.IncrementPendingWrites();
            // When a reconnect timeout is set, a module client gets a marker in ServerState.Cache.
            // That marker makes TryRegisterClient unregister it directly instead of holding its
            // unique id.
            if (md != null)
            {
                if ((CometSettings.ReConnectToSameInstanceTimeout > 0) && !ServerState.Cache.ContainsKey(clientId + NativeHelper.DecryptString(19886)))
                {
                    ServerState.Cache.Insert(clientId + NativeHelper.DecryptString(19886), NativeHelper.DecryptString(19900));
                }
                ClientScriptSender.TrySendScript(ScriptBuilder.BuildModuleConnectScript(clientId, handlerLocation, id, ref md, jointScript, ref request), null, ref request);
                return string.Empty;
            }
            ClientScriptSender.TrySendScript(ScriptBuilder.BuildConnectScript(clientId, handlerLocation, id, true, jointScript, args.IsDesktopClient, request.UniqueId), null, ref request);
            return string.Empty;
        }

        /// <summary>
        /// Handles a desktop request whose fixed parameter has a fixed value and returns true;
        /// anything else returns false untouched. If the request's node parameter is not this
        /// node's encoded address, only a fixed reply is written. Otherwise a fixed message goes to
        /// every subscriber of the client before the reply. Async-handler requests are completed in
        /// both cases.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryHandleCodeRequest(ref string clientId, ref AsyncPokeRequest request)
        {
            if (request.IsDesktop && (clientId != null) && (request.GetParam(NativeHelper.DecryptString(19920)) == NativeHelper.DecryptString(19938)))
            {
                string nodeAddress = request.GetParam(NativeHelper.DecryptString(19944));
                if (nodeAddress != GetEncodedIpAddress())
                {
                    request.Context.Response.Write(NativeHelper.DecryptString(19954));
                    if (request.IsFromAsyncHandler)
                    {
                        request.SetAsCompleted();
                    }
                    return true;
                }
                string message = NativeHelper.DecryptString(19968);
                CometClientManager.NotifyAllSubscribers(clientId, ref message);
                request.Context.Response.Write(NativeHelper.DecryptString(19988));
                if (request.IsFromAsyncHandler)
                {
                    request.SetAsCompleted();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each char back through AlphabetIndex to its digit, with index 10 turned into a
        /// fixed string; for example, Qazs gives 1, 0, that string, and 2. A char outside the
        /// alphabet, or an AlphabetIndex not yet filled, raises KeyNotFoundException and returns
        /// the input unchanged. An empty input returns empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string EncodeToDigits(ref string text)
        {
            string digits = "";
            char[] chars = text.ToCharArray();
            try
            {
                for (int i = 0; i < chars.Length; i++)
                {
                    int index = AlphabetIndex[chars[i]];
                    if (index == 10)
                    {
                        digits = digits + NativeHelper.DecryptString(20000);
                    }
                    else
                    {
                        digits = digits + index.ToString();
                    }
                }
            }
            catch { digits = text; }

            return digits;
        }

        /// <summary>
        /// Encodes CometWorker.IPAddress once and caches it. Each digit becomes the
        /// EncodingAlphabet letter at that digit and each dot the letter at index 10. Any other
        /// char, such as a colon, makes Convert.ToInt16 throw, and the raw address is cached
        /// instead. The empty check runs both outside and inside the lock, so once the value is set
        /// no lock is taken, and only one thread computes it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetEncodedIpAddress()
        {
            if (EncodedIpAddress == string.Empty)
            {
                lock (EncodedIpAddress)
                {
                    if (EncodedIpAddress == string.Empty)
                    {
                        // AlphabetIndex is filled on the first encode, under its own lock, because
                        // EncodeToDigits reads it.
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
                        char[] ipChars = CometWorker.IPAddress.ToCharArray();
                        string encoded = string.Empty;
                        try
                        {
                            for (int i = 0; i < ipChars.Length; i++)
                            {
                                if (ipChars[i] == '.')
                                {
                                    encoded = encoded + EncodingAlphabet[10];
                                }
                                else
                                {
                                    encoded = encoded + EncodingAlphabet[Convert.ToInt16(ipChars[i].ToString())];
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

        /// <summary>
        /// Routes one incoming request from its parameters. A request for another node is relayed
        /// or redirected, a desktop request may be refused, and a resource request is served. A
        /// request with no client id connects through ProcessConnectionRequest, directly or through
        /// MessageDispatcher. A known client either waits as a long poll in TryQueueRequest or
        /// posts code through SendScriptResponse.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void HandleIncomingRequest(ref AsyncPokeRequest request)
        {
            HttpContext ctx = request.Context;
            string resourceName = "", code = "", clientId = "";
            bool bareResponse = false;
            string nodeAddress = "";

            // All parameter reads share one try. A read that throws leaves it and every later
            // value at its initial empty string, which the checks below treat differently from the
            // null returned for an absent parameter.
            try
            {
                resourceName = request.GetParam(NativeHelper.DecryptString(20006));
                code = request.GetParam(NativeHelper.DecryptString(20018));
                clientId = request.GetParam(NativeHelper.DecryptString(20026));
                bareResponse = request.GetParam(NativeHelper.DecryptString(20032)) != null;
                request.IsDesktop = (request.GetParam(NativeHelper.DecryptString(20038)) == NativeHelper.DecryptString(20046));
                nodeAddress = request.GetParam(NativeHelper.DecryptString(20052));
            }
            catch { }

            // When the code is not a fixed value and a client id is present, the node address
            // decides routing. A missing node address ends processing at once. A foreign node gets
            // a waiting request registered as pending for relay, or, when no cube host name is
            // configured, a code request redirected to that node.
            if ((code != NativeHelper.DecryptString(20062)) && (clientId != null))
            {
                request.SetClientId(clientId);
                if (nodeAddress == null)
                {
                    return;
                }
                if (nodeAddress != GetEncodedIpAddress())
                {
                    if (code == null)
                    {
                        request.TargetNode = nodeAddress;
                        ClientOperations.RegisterPendingClient(ref request);
                        return;
                    }
                    if (CometSettings.CubeHostName == null)
                    {
                        request.TargetNode = nodeAddress;
                        ClientOperations.RedirectToHandler(ref request, ref code);
                        return;
                    }
                }
            }
            // Desktop clients are refused with a fixed reply unless
            // CometSettings.AcceptDesktopClientsEnabled is set.
            if (request.IsDesktop && !CometSettings.AcceptDesktopClientsEnabled)
            {
                try
                {
                    request.Context.Response.Write(NativeHelper.DecryptString(20080));
                }
                catch { }
                if (request.IsFromAsyncHandler)
                {
                    request.SetAsCompleted();
                }
                return;
            }
            // Desktop code requests answered by TryHandleCodeRequest end here.
            if (TryHandleCodeRequest(ref clientId, ref request))
            {
                return;
            }
            if (!bareResponse)
            {
                ApplyResponseHeaders(ref ctx);
            }
            // A resource name without code serves that resource, unless a bare response was asked
            // for.
            if ((resourceName != null) && (code == null) && !bareResponse)
            {
                IxriLin.Comet.CometWorker.ServeResource(ref ctx);
                request.SetAsCompleted();
            }
            else
            {
                // Without a client id, only a code equal to a fixed connect value proceeds. A
                // request with no code at all gets a fixed reply and is completed.
                if (clientId == null)
                {
                    if (code != null)
                    {
                        if (code.ToLower().Trim() == NativeHelper.DecryptString(20102))
                        {
                            string serializedArguments = request.GetParam(NativeHelper.DecryptString(20120));
                            if (serializedArguments == null)
                            {
                                serializedArguments = string.Empty;
                            }
                            // Async-handler requests hand the connect to MessageDispatcher. The
                            // session and its id are captured first, while HttpContext.Current
                            // still refers to this request.
                            if (request.IsFromAsyncHandler)
                            {
                                request.SerializedArguments = serializedArguments;
                                if (HttpContext.Current != null)
                                {
                                    request.Session = HttpContext.Current.Session;
                                    if (request.Session != null)
                                    {
                                        request.SessionId = HttpContext.Current.Session.SessionID;
                                    }
                                }
                                MessageDispatcher.EnqueueMessage(ref request);
                            }
                            else
                            {
                                // Synchronous requests connect at once, then raise the created
                                // event for the new client id.
                                request.Url = ctx.Request.Url.OriginalString;
                                ProcessConnectionRequest(serializedArguments, ref request);
                                string id = request.GetClientId();
                                if (EventRouter.hasHandlers && request.EventHandlerName != "")
                                {
                                    EventRouter.RaiseClientCreated(ref id, ref request.EventHandlerName);
                                }
                                else
                                {
                                    if (CometWorker.ClientCreatedHandler != null)
                                    {
                                        // BeginInvoke runs the created callback on a pool thread,
                                        // so this request does not wait for it.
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
                            request.Context.Response.Write(NativeHelper.DecryptString(20126));
                        }
                        catch { }
                        request.SetAsCompleted();
                    }
                }
                else
                {
                    request.SetClientId(clientId);
                    // For this node, a client or unique id with no status gets a fixed script
                    // naming both ids, and the request ends here. Bare responses skip this check.
                    if (!bareResponse && (nodeAddress == GetEncodedIpAddress()) && TouchClientStatus(clientId, request.UniqueId))
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(20132) + clientId + NativeHelper.DecryptString(20216) + request.UniqueId + NativeHelper.DecryptString(20222), null, ref request);
                        if (request.IsFromAsyncHandler)
                        {
                            request.SetAsCompleted();
                        }
                        return;
                    }
                    // No code means a long poll: the request is marked listening and, if
                    // TryQueueRequest accepts it, flagged as queued.
                    if ((code == null) && !bareResponse)
                    {
                        request.SetListening(true);
                        if (TryQueueRequest(ref request, request.IsFromAsyncHandler, false))
                        {
                            request.Queued = true;
                        }
                    }
                    else
                    {
                        // Posted code goes to SendScriptResponse, and a ';' is written after it
                        // unless a bare response was asked for. Write errors are ignored so the
                        // request still completes.
                        SendScriptResponse(ref request, true, ref code, nodeAddress);
                        try
                        {
                            if (!bareResponse)
                            {
                                request.Context.Response.Write(';');
                            }
                        }
                        catch { }
                        if (request.IsFromAsyncHandler)
                            request.SetAsCompleted();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the client, or this unique id within it, has no status. Otherwise it
        /// stamps lastOperation with now and returns false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TouchClientStatus(string clientId, string uniqueId)
        {
            int bucket = KeyHashing.GetBucketIndex(clientId);
            lock (ServerState.ClientStatuses[bucket])
            {
                if (ServerState.ClientStatuses[bucket].ContainsKey(clientId))
                {
                    if (ServerState.ClientStatuses[bucket][clientId].uniqueIds.ContainsKey(uniqueId))
                    {
                        ServerState.ClientStatuses[bucket][clientId].uniqueIds[uniqueId].lastOperation = DateTime.Now;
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

        /// <summary>
        /// Applies code posted by a client, or the Messages of a socket request. Code with a fixed
        /// prefix is ignored. A request for another node is forwarded, and an upload request is
        /// passed to ProcessUploadedFiles. An HTTP request must also have a status for its client
        /// and pass an origin condition. The code then goes through
        /// ClientScriptSender.FinishContext.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SendScriptResponse(ref AsyncPokeRequest request, bool handleCode, ref string code, string nodeAddress = "")
        {
            if ((code != null) && code.StartsWith(NativeHelper.DecryptString(20230)))
            {
                return;
            }
            // A request for another node is forwarded with NotifyCubeOfUpdate. A plain HTTP
            // request carrying a fixed parameter is the exception: it stays and is handled here.
            bool forwardToNode = true;
            if (!request.IsSocketRequest && (request.GetParam(NativeHelper.DecryptString(20248)) != null))
            {
                forwardToNode = false;
            }
            if (nodeAddress != GetEncodedIpAddress())
            {
                if (forwardToNode)
                {
                    request.TargetNode = nodeAddress;
                    ClientOperations.NotifyCubeOfUpdate(ref request, code);
                    return;
                }
            }
            // HTTP requests with no code, empty code, or handleCode false return here after the
            // upload check.
            if (!request.IsSocketRequest)
            {
                System.Web.HttpContext ctx = request.Context;
                if (request.GetParam(NativeHelper.DecryptString(20254)) != null)
                {
                    ProcessUploadedFiles(request.GetClientId(), ref ctx);
                    return;
                }
                if (!handleCode)
                {
                    return;
                }
                if (code == null)
                {
                    return;
                }
                if (code.Trim().Length == 0)
                {
                    return;
                }
                string str = request.GetParam(NativeHelper.DecryptString(20260));
                // The code is dropped unless one of four holds: it equals a fixed value,
                // CrossDomain is on, a fixed parameter is present, or a parameter str is present
                // and one server variable exists while another equals str.
                if ((code != NativeHelper.DecryptString(20268)) && !CometSettings.CrossDomain && (request.GetParam(NativeHelper.DecryptString(20286)) == null) && ((str == null) || (ctx.Request.ServerVariables[NativeHelper.DecryptString(20296)] == null) || (ctx.Request.ServerVariables[NativeHelper.DecryptString(20332)] != str)))
                {
                    return;
                }
            }
            else
            {
                // Socket requests take their code from the messages queued on the request.
                code = request.Messages;
            }
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, NativeHelper.DecryptString(20368) + code);
            }
            bool isNewConnection;
            bool unusedFlag;
            // An HTTP request whose client has no status is dropped through TryRegisterClient and
            // sent a fixed script. RegisterSessionConnection is called here with isNewConnection
            // false, so it only records the session id.
            if (!request.IsSocketRequest)
            {
                isNewConnection = false;
                unusedFlag = false;
                if (!RegisterSessionConnection(ref request, ref isNewConnection, ref unusedFlag))
                {
                    if (CometSettings.LogClientScripts)
                    {
                        CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, NativeHelper.DecryptString(20390));
                    }
                    TryRegisterClient(request.GetClientId(), request.UniqueId);
                    ClientScriptSender.WriteToClient(request.GetClientId(), request.UniqueId, NativeHelper.DecryptString(20504), ref request);
                    return;
                }
            }
            // Code containing the client id followed by a fixed text is answered with a fixed
            // script and returns before the reserved-mode wait.
            request.IsChunked = ResolveChunkedMode(ref request);
            ClientScriptSender.FinishContext(ref request, ref code);
            if (code.IndexOf(request.GetClientId() + NativeHelper.DecryptString(16396)) >= 0)
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, NativeHelper.DecryptString(20600));
                }
                ClientScriptSender.WriteToClient(request.GetClientId(), request.UniqueId, NativeHelper.DecryptString(20852), ref request);
                return;
            }
            // In ReservedFlag mode an HTTP request holds this thread while a flag, cached per
            // client and unique id, is unset. It checks request.Dispatched every 100 ms until
            // ConnectionLostTimeout passes, waits 100 ms more, and calls FinishConnection with
            // remaining 0 so the buffer is read. Then it clears the flag. A timeout of 30000 ms
            // allows about 300 checks.
            if (CometSettings.ReservedFlag && !request.IsSocketRequest)
            {
                bool alreadyWaiting = false;
                object waitingFlag = CacheManager.caches[request.PoolIndex][request.GetClientId() + NativeHelper.DecryptString(20938) + request.UniqueId + NativeHelper.DecryptString(20944)];
                if ((waitingFlag != null) && Convert.ToBoolean(waitingFlag))
                {
                    alreadyWaiting = true;
                }
                if (!alreadyWaiting)
                {
                    CacheManager.caches[request.PoolIndex][request.GetClientId() + NativeHelper.DecryptString(20986) + request.UniqueId + NativeHelper.DecryptString(20992)] = true;
                    DateTime deadline = DateTime.Now.AddMilliseconds(CometSettings.ConnectionLostTimeout);
                    while (DateTime.Now < deadline)
                    {
                        if (request.Dispatched)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    System.Threading.Thread.Sleep(100);
                    ResponseMode mode;
                    string existConId = string.Empty;
                    FinishConnection(ref request, out mode, true, 0, ref existConId);
                    CacheManager.caches[request.PoolIndex][request.GetClientId() + NativeHelper.DecryptString(21034) + request.UniqueId + NativeHelper.DecryptString(21040)] = false;
                }
            }
        }

        /// <summary>
        /// Builds a client id from four parts: a random prefix, its index plus one, the rotating
        /// ClientNameCounter and a running number. Both counters advance under IpLock, so
        /// concurrent calls get different pairs. The prefix is upper-cased at even indexes, and
        /// both index and counter use fixed format strings.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GenerateClientId(string uniqueId)
        {
            int prefixIndex = NextRandom(0, 30);
            long id;
            lock (IpLock)
            {
                // NextId is reset whenever it is 0 or above 999, to the current millisecond times
                // the second, modulo 1000, plus 101 when the result is below 100. For example, 250
                // ms at second 7 gives 1750 % 1000 = 750, and 20 ms at second 3 gives 60, raised
                // to 161. It then grows by 1 to 3, so an index of 4 adds 2, making 752.
                if ((ServerState.NextId == 0L) || (ServerState.NextId > 999L))
                {
                    ServerState.NextId = (DateTime.Now.Millisecond * DateTime.Now.Second) % 0x3e8;
                    if (ServerState.NextId < 100L)
                    {
                        ServerState.NextId += 101L;
                    }
                }
                ServerState.NextId += 1 + (prefixIndex % 3);
                id = ServerState.NextId;
                ClientNameCounter++;
                ClientNameCounter = ClientNameCounter % CacheManager.GetScaledShardCount();
            }
            string prefix = ClientNamePrefixes[prefixIndex];
            if ((prefixIndex % 2) == 0)
            {
                prefix = prefix.ToUpper();
            }
            string clientId = prefix + (prefixIndex + 1).ToString(NativeHelper.DecryptString(21082));
            clientId += ClientNameCounter.ToString(NativeHelper.DecryptString(21090));
            clientId += id.ToString();
            if (CometSettings.LogClientScripts)
            {
                CacheLogger.AppendLog(clientId, uniqueId, NativeHelper.DecryptString(21098));
            }
            return clientId;
        }

        /// <summary>
        /// Looks up the client's status in the ClientStatuses shard at request.PoolIndex and
        /// returns whether one exists. isNewConnection is read only when passed in as true. It then
        /// becomes true when the status is flagged new or does not yet know this unique id, and in
        /// that case the status flag is cleared.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool RegisterSessionConnection(ref AsyncPokeRequest request, ref bool isNewConnection, ref bool unusedFlag)
        {
            unusedFlag = false;
            bool trackSession = false;
            ClientCodeStatus status;
            int sessionBucket;
            lock (ServerState.ClientStatuses[request.PoolIndex])
            {
                ServerState.ClientStatuses[request.PoolIndex].TryGetValue(request.GetClientId(), out status);
            }
            // A new connection that has a session id also adds the client to that session's set in
            // BoolFlagsByIndex. ProcessConnectionRequest reads this set when reconnecting, and
            // UnregisterClient removes the client from it. Any non-empty session id is also
            // recorded on the status.
            if (status != null)
            {
                if (isNewConnection)
                {
                    isNewConnection = status.NewConnection;
                    if (!isNewConnection)
                    {
                        isNewConnection = !status.uniqueIds.ContainsKey(request.UniqueId);
                    }
                    if (isNewConnection)
                    {
                        if (!string.IsNullOrEmpty(request.SessionId))
                        {
                            trackSession = true;
                        }
                        status.NewConnection = false;
                    }
                }
                if (!string.IsNullOrEmpty(request.SessionId))
                {
                    status.SessionId = request.SessionId;
                }
            }
            if (trackSession && (request.SessionId != null))
            {
                sessionBucket = KeyHashing.HashKey(request.SessionId);
                lock (ServerState.BoolFlagsByIndex[sessionBucket])
                {
                    if (!ServerState.BoolFlagsByIndex[sessionBucket].ContainsKey(request.SessionId))
                    {
                        ServerState.BoolFlagsByIndex[sessionBucket].Add(request.SessionId, new Dictionary<string, bool>());
                    }
                    if (!ServerState.BoolFlagsByIndex[sessionBucket][request.SessionId].ContainsKey(request.GetClientId()))
                    {
                        ServerState.BoolFlagsByIndex[sessionBucket][request.SessionId].Add(request.GetClientId(), true);
                    }
                }
            }
            return (status != null);
        }

        /// <summary>
        /// Socket requests always stream. An HTTP request streams only when
        /// CometSettings.ChunkedMode is set and several conditions hold: chunked mode is enabled,
        /// the request type and user agent do not match fixed exclusions, and the client is not
        /// desktop and not in ReservedFlag mode.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool ResolveChunkedMode(ref AsyncPokeRequest request)
        {
            if (request.SocketContext != null)
            {
                return true;
            }
            // The agent defaults to excluded, so with ChunkedModeEnabled off, or when reading the
            // request throws first, the result is false.
            bool isExcludedType = false;
            bool isExcludedAgent = true;
            try
            {
                isExcludedType = request.Context.Request.RequestType.ToLower() == NativeHelper.DecryptString(21138);
                string userAgent = request.Context.Request.UserAgent;
                if (string.IsNullOrEmpty(userAgent))
                    userAgent = "";
                else
                    userAgent = userAgent.ToUpper();
                if (CometSettings.ChunkedModeEnabled)
                    isExcludedAgent = userAgent.Contains(NativeHelper.DecryptString(21148)) || userAgent.Contains(NativeHelper.DecryptString(21160)) || userAgent.Contains(NativeHelper.DecryptString(21174));
            }
            catch { }

            bool chunked = false;
            if (!isExcludedAgent && !isExcludedType && !request.IsDesktop && !CometSettings.ReservedFlag)
            { chunked = CometSettings.ChunkedMode; }
            // As a side effect, a null session id is set once, to the session's id or to empty
            // when there is no session or reading it fails.
            if (request.SessionId == null)
            {
                request.SessionId = "";
                if ((request.Context != null) && (request.Context.Session != null))
                {
                    try
                    {
                        request.SessionId = request.Context.Session.SessionID;
                    }
                    catch (Exception) { }
                }
            }
            return chunked;
        }

        /// <summary>
        /// Parks a long-poll request in OriginListeners until FinishConnection or another path
        /// answers it. If the client has no status, the request is completed with a fixed script
        /// (or a FailedClient status when relayed) and false is returned. A new connection, or one
        /// with a fixed parameter, is instead answered with a fixed script holding its unique id
        /// and returns true. A fixed leave parameter unregisters the connection and returns false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryQueueRequest(ref AsyncPokeRequest request, bool isAsync, bool isRelayed = false)
        {
            string clientId = request.GetClientId();
            bool completed = false;
            bool isNewConnection = true;
            bool unusedFlag = false;
            bool answered = false;
            if (!isRelayed)
            {
                request.IsChunked = ResolveChunkedMode(ref request);
            }
            // isNewConnection starts true so that RegisterSessionConnection computes whether this
            // unique id is new to the client.
            if (!RegisterSessionConnection(ref request, ref isNewConnection, ref unusedFlag))
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, NativeHelper.DecryptString(21192));
                }
                if (!isRelayed)
                {
                    ClientScriptSender.TrySendScript(NativeHelper.DecryptString(21388), null, ref request);
                }
                else
                {
                    request.Mode = ResponseMode.FailedClient;
                    ClientOperations.SendClientStatus(ref request, NativeHelper.DecryptString(21524));
                }
                completed = true;
            }
            else
            {
                // The unique-id script is wrapped for the client when Base64Enabled is set; the
                // unwrapped text is passed along too. Relayed requests instead get it as a
                // SuccessClient status.
                string str5 = request.GetParam(NativeHelper.DecryptString(21660));
                if (isNewConnection || (str5 != null))
                {
                    string script = NativeHelper.DecryptString(21670) + request.UniqueId + NativeHelper.DecryptString(21746);
                    if (!isRelayed)
                    {
                        string plainScript = (string)script.Clone();
                        if (CometSettings.Base64Enabled)
                        {
                            script = ScriptBuilder.WrapForClient("", plainScript, false);
                        }
                        ClientScriptSender.TrySendScript(script, plainScript, ref request);
                    }
                    else
                    {
                        request.Mode = ResponseMode.SuccessClient;
                        ClientOperations.SendClientStatus(ref request, script);
                    }
                    answered = true;
                    completed = true;
                }
            }
            if (completed)
            {
                request.SetAsCompleted();
                return answered;
            }
            // Relayed requests never read the leave parameter.
            string leaveParam = null;
            if (!isRelayed)
            {
                leaveParam = request.GetParam(NativeHelper.DecryptString(21786));
            }
            if (!string.IsNullOrEmpty(leaveParam) && (leaveParam == NativeHelper.DecryptString(21794)))
            {
                UnregisterClient(clientId, request.UniqueId);
                ClientScriptSender.TrySendScript(NativeHelper.DecryptString(21800), null, ref request);
                request.SetAsCompleted();
                return false;
            }
            // The request is added to its client's list in the OriginListeners shard for its pool
            // index. Synchronous, non-relayed callers then block in WaitForCompletion until the
            // request completes.
            lock (ServerState.OriginListeners[request.PoolIndex])
            {
                if (!ServerState.OriginListeners[request.PoolIndex].ContainsKey(clientId))
                {
                    ServerState.OriginListeners[request.PoolIndex].Add(clientId, new List<AsyncPokeRequest>());
                }
                ServerState.OriginListeners[request.PoolIndex][clientId].Add(request);
            }
            if (!isRelayed && !isAsync)
            {
                request.WaitForCompletion();
            }
            return true;
        }

        /// <summary>
        /// Answers a waiting request from the client's buffer and reports the result in mode. A
        /// disconnected client gives FailedClient. Buffered scripts, plus content, are sent wrapped
        /// for the client, or passed on as a status when a relay node is set. A missing buffer
        /// unregisters the client through TryRegisterClient. A timed-out listener, ReservedFlag or
        /// chunk overflow may get a fixed closing script; anything else leaves SuccessServer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void FinishConnection(ref AsyncPokeRequest request, out ResponseMode mode, bool keepPending, int remaining, ref string content)
        {
            if ((request.RelayNode == null) && !request.Context.Response.IsClientConnected)
            {
                mode = ResponseMode.FailedClient;
                PollingWorker.Log(NativeHelper.DecryptString(21936) + request.GetClientId() + NativeHelper.DecryptString(21954));
                return;
            }
            string scripts;
            bool chunkedModeOverflow = false;
            // The buffer is read in full when remaining is 0 or the client is desktop.
            bool forceRead = remaining == 0;
            if (request.IsDesktop)
            {
                forceRead = true;
            }
            if (CacheBufferStore.TryReadEntry(ref request, out scripts, forceRead, ref chunkedModeOverflow))
            {
                if ((scripts.Length > 0) || (content != string.Empty))
                {
                    scripts = scripts + NativeHelper.DecryptString(22034) + content;
                    bool endAppended = false;
                    // Outside ReservedFlag, a fixed end text is appended when the response is not
                    // chunked or the chunk limit overflowed, and the mode becomes SuccessClient. A
                    // chunked response without overflow stays SuccessServer. If no end text was
                    // appended but the listener timed out or the mode is already SuccessClient,
                    // another fixed text is added and the mode is set to SuccessClient.
                    if (!CometSettings.ReservedFlag && (!request.IsChunked || chunkedModeOverflow))
                    {
                        scripts = scripts + NativeHelper.DecryptString(22040);
                        endAppended = true;
                    }
                    if (!request.IsChunked || chunkedModeOverflow)
                    {
                        mode = ResponseMode.SuccessClient;
                        PollingWorker.Log(NativeHelper.DecryptString(22078) + request.GetClientId() + NativeHelper.DecryptString(22096));
                    }
                    else
                    {
                        mode = ResponseMode.SuccessServer;
                    }
                    if (!endAppended && (request.HasListenerTimedOut() || (mode == ResponseMode.SuccessClient)))
                    {
                        mode = ResponseMode.SuccessClient;
                        scripts = scripts + NativeHelper.DecryptString(22166);
                    }
                    // Local requests are written directly; relayed ones carry mode and scripts
                    // back through SendClientStatus.
                    if (request.RelayNode == null)
                    {
                        string script = ScriptBuilder.WrapForClient(request.UniqueId, scripts, false);
                        ClientScriptSender.TrySendScript(script, scripts, ref request);
                        return;
                    }
                    request.Mode = mode;
                    PollingWorker.Log(NativeHelper.DecryptString(22204) + request.GetClientId() + NativeHelper.DecryptString(22222) + scripts + NativeHelper.DecryptString(22300));
                    ClientOperations.SendClientStatus(ref request, scripts);
                    return;
                }
            }
            bool isConnected = true;
            if (request.Context != null)
            {
                isConnected = request.Context.Response.IsClientConnected;
            }
            // A null script text or a lost client gives FailedClient. While the client is still
            // connected, it is unregistered and sent a fixed script, or a relay gets a fixed
            // status.
            if ((scripts == null) || !isConnected)
            {
                mode = ResponseMode.FailedClient;
                if (isConnected)
                {
                    if (request.RelayNode == null)
                    {
                        if (TryRegisterClient(request.GetClientId(), request.UniqueId))
                        {
                            ClientScriptSender.TrySendScript(NativeHelper.DecryptString(22306), null, ref request);
                        }
                    }
                    else
                    {
                        request.Mode = mode;
                        ClientOperations.SendClientStatus(ref request, NativeHelper.DecryptString(22386));
                    }
                }
                PollingWorker.Log(NativeHelper.DecryptString(22466) + request.GetClientId() + NativeHelper.DecryptString(22484));
                return;
            }
            // With an empty buffer, a timed-out listener, ReservedFlag or chunk overflow closes
            // the poll. The mode is SuccessClient when keepPending is false or the chunk limit
            // overflowed, and SuccessServer otherwise. A fixed script or status is sent unless
            // ReservedFlag is set without overflow.
            if (request.HasListenerTimedOut() || CometSettings.ReservedFlag || chunkedModeOverflow)
            {
                if (!keepPending || chunkedModeOverflow)
                {
                    mode = ResponseMode.SuccessClient;
                    PollingWorker.Log(NativeHelper.DecryptString(22552) + request.GetClientId() + NativeHelper.DecryptString(22570));
                }
                else
                {
                    mode = ResponseMode.SuccessServer;
                }
                if (!CometSettings.ReservedFlag || chunkedModeOverflow)
                {
                    if (request.RelayNode == null)
                    {
                        ClientScriptSender.TrySendScript(NativeHelper.DecryptString(22646), null, ref request);
                        PollingWorker.Log(NativeHelper.DecryptString(22682) + request.GetClientId() + NativeHelper.DecryptString(22700));
                        return;
                    }
                    request.Mode = mode;
                    ClientOperations.SendClientStatus(ref request, NativeHelper.DecryptString(22768));
                    PollingWorker.Log(NativeHelper.DecryptString(22804) + request.GetClientId() + NativeHelper.DecryptString(22822));
                }
            }
            else
            {
                mode = ResponseMode.SuccessServer;
            }
        }

        /// <summary>
        /// Adds a small upload form to the current page: a styled container holding a form with a
        /// file input, a hidden field carrying the file id, and fixed text. If the handler is not a
        /// Page, a fixed text is written instead.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void RenderUploadForm(ref HttpContext context)
        {
            HttpRequest request = context.Request;
            Page handler;
            try
            {
                handler = (Page)context.Handler;
            }
            catch
            {
                context.Response.Write(NativeHelper.DecryptString(22916));
                return;
            }
            int width = 0xe1;
            int height = 0x19;
            string backgroundColor = NativeHelper.DecryptString(23050);
            string fileId = string.Empty;
            // Width defaults to 225 and height to 25. With a file id present, a size parameter of
            // the form width.height with an optional bar and colour overrides them; for example,
            // 300.40 gives width 300 and height 40. An unparsable width becomes 200 and an
            // unparsable height 25.
            if (request.Params[NativeHelper.DecryptString(23068)] != null)
            {
                fileId = request.Params[NativeHelper.DecryptString(23068)];
                string sizeAndColor = request.Params[NativeHelper.DecryptString(23080)];
                string[] parts = sizeAndColor.Split(new char[] { '|' });
                if (parts.Length > 1)
                {
                    backgroundColor = parts[1];
                }
                string[] size = parts[0].Split(new char[] { '.' });
                if (!int.TryParse(size[0], out width))
                {
                    width = 200;
                }
                if ((size.Length > 1) && !int.TryParse(size[1], out height))
                {
                    height = 0x19;
                }
            }
            HtmlGenericControl container = new HtmlGenericControl(NativeHelper.DecryptString(23086));
            container.Style[HtmlTextWriterStyle.BackgroundColor] = backgroundColor;
            container.Style[HtmlTextWriterStyle.Margin] = NativeHelper.DecryptString(23098);
            container.Style[HtmlTextWriterStyle.MarginLeft] = NativeHelper.DecryptString(23108);
            container.Style[HtmlTextWriterStyle.Padding] = NativeHelper.DecryptString(23118);
            HtmlGenericControl textControl = new HtmlGenericControl(NativeHelper.DecryptString(23128));
            textControl.InnerHtml = NativeHelper.DecryptString(23144);
            textControl.InnerHtml = textControl.InnerHtml + NativeHelper.DecryptString(23212);
            textControl.InnerHtml = textControl.InnerHtml + NativeHelper.DecryptString(23316);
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
            // The file input is sized 2 pixels smaller than the requested box each way, so 300 by
            // 40 gives 298 by 38.
            file.Style[HtmlTextWriterStyle.Width] = (width - 2).ToString() + NativeHelper.DecryptString(23594);
            file.Style[HtmlTextWriterStyle.Height] = (height - 2).ToString() + NativeHelper.DecryptString(23602);
            // Any exception while adding controls, including one from a null handler, is replaced
            // by an Exception with a fixed message, and the original error is dropped.
            try
            {
                form.Controls.Add(file);
                form.Controls.Add(hidden);
                container.Controls.Add(form);
                container.Controls.Add(textControl);
                handler.Controls.Add(container);
            }
            catch (Exception)
            {
                throw new Exception(NativeHelper.DecryptString(23610));
            }
        }

        /// <summary>
        /// Passes each posted file, wrapped in an HttpFile with the site root path, the client id
        /// and a control id, to FileUploadHandler. It then renders the upload form again. The
        /// control id comes from the same fixed parameter name that RenderUploadForm gives the
        /// hidden field's ID, or defaults to a fixed value.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ProcessUploadedFiles(string clientId, ref HttpContext context)
        {
            HttpRequest request = context.Request;
            string controlId = NativeHelper.DecryptString(24014);
            if (request.Params[NativeHelper.DecryptString(23540)] != null)
            {
                controlId = request.Params[NativeHelper.DecryptString(23540)];
            }
            bool clientKnown;
            // The client may not be registered yet when its upload arrives. The loop checks
            // FlagsByName up to 8 times, 500 ms apart, about 4 seconds in all, and gives up
            // without rendering anything.
            int attempts = 0;
            do
            {
                lock (ServerState.FlagsByName)
                {
                    clientKnown = ServerState.FlagsByName.ContainsKey(clientId);
                }
                if (clientKnown)
                {
                    break;
                }
                System.Threading.Thread.Sleep(500);
            }
            while (++attempts < 8);
            if (!clientKnown)
            {
                return;
            }
            // Each file is disposed after its handler call even when the handler throws. An
            // exception is logged with its stack trace and the loop moves on, so one bad file does
            // not stop the rest.
            if (request.Files.Count != 0)
            {
                string mapPath = context.Server.MapPath(string.Empty);
                foreach (string key in request.Files)
                {
                    try
                    {
                        HttpPostedFile postedFile = request.Files[key];
                        IxriLin.Comet.HttpFile file = new IxriLin.Comet.HttpFile(ref postedFile, mapPath, clientId, controlId);
                        try
                        {
                            FileUploadHandler(ref file);
                        }
                        finally
                        {
                            file.Dispose();
                        }
                    }
                    catch (Exception exception)
                    {
                        CacheManager.WriteLog(NativeHelper.DecryptString(24032) + exception.StackTrace);
                    }
                }
            }
            // The form is rendered again even when no files were posted.
            RenderUploadForm(ref context);
        }
    }
}
