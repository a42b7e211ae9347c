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
        internal static void AppendLog(string clid, string source, string line) {
            int index = KeyHashing.GetBucketIndex(clid);
            if (index >= 0) {
                lock (ServerState.GroupMembers[index]) {
                    if (!ServerState.GroupMembers[index].ContainsKey(clid + "." + source)) {
                        // Creates the list on first use, so a new client/source pair needs no
                        // registration.
                        ServerState.GroupMembers[index].Add(clid + "." + source, new System.Collections.Generic.List<string>());
                    }
                    ServerState.GroupMembers[index][clid + "." + source].Add(DateTime.Now.ToLongTimeString() + ": " + line);
                }
            }
        }

        internal static void ExportLog(string fname, bool clean) {
            System.IO.StreamWriter myFile = null;
            bool savedLogClientScripts = CometSettings.LogClientScripts;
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
                        foreach (string key in ServerState.GroupMembers[i].Keys) {
                            // The part before the first dot is the client ID. The part after it is
                            // the source, which is passed to ScriptBuilder.WrapForClient.
                            string[] keyParts = key.Split(new char[] { '.' });
                            myFile.WriteLine("Script stream in unification line: ");
                            myFile.WriteLine("Code generated for cuid (client unique id): " + keyParts[0]);
                            myFile.WriteLine("Code:");
                            foreach (string line in ServerState.GroupMembers[i][key]) {
                                string outputLine = line;
                                if (line.Contains("script>") || line.Contains("\"script\""))
                                    outputLine = ScriptBuilder.WrapForClient(keyParts[1], outputLine, true);
                                myFile.WriteLine(outputLine);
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
                CometSettings.LogClientScripts = savedLogClientScripts;
                myFile.Close();
            } catch (Exception e) {
                // The setting is restored and the file closed also when writing fails.
                CometSettings.LogClientScripts = savedLogClientScripts;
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
                        foreach (string key in new System.Collections.Generic.List<string>(ServerState.GroupMembers[index].Keys)) {
                            if (key.StartsWith(id + ".")) {
                                ServerState.GroupMembers[index][key].Clear();
                                if (clean)
                                    ServerState.GroupMembers[index].Remove(key);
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
                        System.Collections.Generic.List<string> allLines = new System.Collections.Generic.List<string>();
                        foreach (string key in ServerState.GroupMembers[index].Keys) {
                            if (key.StartsWith(id + ".")) {
                                string[] keyLines = ServerState.GroupMembers[index][key].ToArray();
                                string[] keyParts = key.Split(new char[] { '.' });
                                for (int i = 0; i < keyLines.Length; i++) {
                                    string line = keyLines[i];
                                    // Script-looking lines are passed through ScriptBuilder.WrapForClient with the
                                    // source part of the key, the same way as in ExportLog.
                                    if (line.Contains("script>") || line.Contains("\"script\""))
                                        line = ScriptBuilder.WrapForClient(keyParts[1], line, true);
                                    keyLines[i] = line;
                                }
                                allLines.AddRange(keyLines);
                            }
                        }
                        lines = allLines.ToArray();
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
        internal static void OnItemRemoved(string key, object value, CachedItemRemovedReason reason) {
            if (reason == CachedItemRemovedReason.Expired) {
                if (value == null)
                    value = "empty";
                // The key is the client ID followed by the suffix TryRegisterClient stores it
                // under; only the part before the suffix is used as the client ID.
                string[] keyParts = key.Split(new string[] { Licensing2.NativeHelper.DecryptString(17382) }, StringSplitOptions.None);
                key = keyParts[0];
                // A null value has already become "empty". A value of "ok" or a blank value is
                // reported as "upstream".
                if (value.ToString() == "ok" || value.ToString().Trim() == string.Empty)
                    value = "upstream";
                CometRuntime.UnregisterClient(key, value.ToString());
            }
        }
    }
}
