using System;
using System.IO;
using IxriLin.Comet;
using IxriLin.Caching;
using Runtime;
using Hashing;
using Caching.Engine;
using Comet.Runtime;
using Scripting;

namespace CacheLogging {
    internal class CacheLogger {
        /// <summary>
        /// Log lines are grouped under the key "clid.source" in the bucket chosen from clid. A
        /// negative bucket index drops the line.
        /// </summary>
        internal static void AppendLog(string clid, string source, string s) {
            int index = KeyHashing.GetBucketIndex(clid);
            if (index >= 0) {
                lock (ServerState.GroupMembers[index]) {
                    if (!ServerState.GroupMembers[index].ContainsKey(clid + "." + source)) {
                        // Creates the list on first use, so a new client/source pair needs no
                        // registration.
                        ServerState.GroupMembers[index].Add(clid + "." + source, new System.Collections.Generic.List<string>());
                    }
                    ServerState.GroupMembers[index][clid + "." + source].Add(DateTime.Now.ToLongTimeString() + ": " + s);
                }
            }
        }

        internal static void ExportLog(string fname, bool clean) {
            System.IO.StreamWriter myFile = null;
            bool iccs = CometSettings.LogClientScripts;
            try {
                // The file is overwritten, not appended to.
                myFile = new System.IO.StreamWriter(fname, false, CometSettings.SerializationEncoding);
                // Client script logging is switched off while exporting and restored afterwards.
                CometSettings.LogClientScripts = false;
                int i;
                // Locks the GroupMembers container, and each bucket while it is read or cleared, as
                // AppendLog locks it.
                lock (ServerState.GroupMembers) {
                    //repeat for every path.
                    for (i = 0; i < CacheManager.GetScaledShardCount(); i++) {
                        lock (ServerState.GroupMembers[i])
                        foreach (string r in ServerState.GroupMembers[i].Keys) {
                            // The part before the first dot is the client ID. The part after it is
                            // the source, which is passed to ScriptBuilder.WrapForClient.
                            string[] x = r.Split(new char[] { '.' });
                            myFile.WriteLine("Script stream in unification line: ");
                            myFile.WriteLine("Code generated for cuid (client unique id): " + x[0]);
                            myFile.WriteLine("Code:");
                            foreach (string c in ServerState.GroupMembers[i][r]) {
                                string c2 = c;
                                if (c.Contains("script>") || c.Contains("\"script\""))
                                    c2 = ScriptBuilder.WrapForClient(x[1], c2, true);
                                myFile.WriteLine(c2);
                            }
                        }
                    }
                    // With clean set, every bucket is emptied after the whole file has been
                    // written.
                    if (clean) {
                        for (i = 0; i < CacheManager.GetScaledShardCount(); i++) {
                            lock (ServerState.GroupMembers[i])
                                ServerState.GroupMembers[i].Clear();
                        }
                    }
                }
                CometSettings.LogClientScripts = iccs;
                myFile.Close();
            } catch (Exception e) {
                // The setting is restored and the file closed also when writing fails.
                CometSettings.LogClientScripts = iccs;
                if (myFile != null)
                    myFile.Close();
                // The original exception is replaced by one that carries only its message.
                throw new Exception("Writing debug to file failed: " + e.Message);
            }
        }

        /// <summary>
        /// Wipes debugging information about a client.
        /// </summary>
        /// <param name="id">Client ID</param>
        /// <param name="clean">Also removes the emptied entries</param>
        internal static void ClearLog(string id, bool clean) {            
            // An exact key match clears that single log. Otherwise every key in the bucket that
            // starts with id and a dot is cleared, which covers all "id.source" entries.
            int index = KeyHashing.GetBucketIndex(id);
            if (index >= 0) {
                lock (ServerState.GroupMembers[index]) {
                    if (!ServerState.GroupMembers[index].ContainsKey(id)) {
                        // Iterates over a copy of the keys, because removing entries while
                        // enumerating the live key collection would throw.
                        foreach (string r in new System.Collections.Generic.List<string>(ServerState.GroupMembers[index].Keys)) {
                            if (r.StartsWith(id + ".")) {
                                ServerState.GroupMembers[index][r].Clear();
                                if (clean)
                                    ServerState.GroupMembers[index].Remove(r);
                            }
                        }
                    }
                    else {
                        ServerState.GroupMembers[index][id].Clear();
                        if (clean)
                            ServerState.GroupMembers[index].Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same matching as ClearLog. With prefix matching, the lines of all matching
        /// sources are concatenated in the order the dictionary enumerates them. A negative bucket
        /// index yields an empty array.
        /// </summary>
        internal static void ReadLog(string id, out string[] lines) {
            int index = KeyHashing.GetBucketIndex(id);
            if (index >= 0) {
                lock (ServerState.GroupMembers[index]) {
                    if (!ServerState.GroupMembers[index].ContainsKey(id)) {                        
                        System.Collections.Generic.List<string> allr = new System.Collections.Generic.List<string>();
                        foreach (string r in ServerState.GroupMembers[index].Keys) {
                            if (r.StartsWith(id + ".")) {
                                string[] lls = ServerState.GroupMembers[index][r].ToArray();
                                string[] sl = r.Split(new char[] { '.' });
                                for (int i = 0; i < lls.Length; i++) {
                                    string c = lls[i];
                                    // Script-looking lines are passed through ScriptBuilder.WrapForClient with the
                                    // source part of the key, the same way as in ExportLog.
                                    if (c.Contains("script>") || c.Contains("\"script\""))
                                        c = ScriptBuilder.WrapForClient(sl[1], c, true);
                                    lls[i] = c;
                                }
                                allr.AddRange(lls);
                            }
                        }
                        lines = allr.ToArray();
                    }
                    else {
                        lines = ServerState.GroupMembers[index][id].ToArray();
                    }
                }
            }
            else
                lines = new string[0];
        }

        /// <summary>
        /// Cache removal callback. Only expirations unregister the client; every other removal
        /// reason is ignored.
        /// </summary>
        internal static void OnItemRemoved(string k, object v, CachedItemRemovedReason r) {
            if (r == CachedItemRemovedReason.Expired) {
                if (v == null)
                    v = "empty";
                // The key is the client ID followed by the suffix TryRegisterClient stores it
                // under; only the part before the suffix is used as the client ID.
                string[] s = k.Split(new string[] { Licensing2.NativeHelper.DecryptString(17382) }, StringSplitOptions.None);
                k = s[0];
                // A null value has already become "empty". A value of "ok" or a blank value is
                // reported as "upstream".
                if (v.ToString() == "ok" || v.ToString().Trim() == string.Empty)
                    v = "upstream";
                CometRuntime.UnregisterClient(k, v.ToString());
            }
        }
    }
}
