/*
 * Stores, reads and removes string values by key in the shared ServerState.ValuesByName map,
 * locking that map for each single operation.
 */
using System.Collections.Generic;
using Runtime;

namespace Cache {
    internal class SharedCache {
        internal static string GetValue(string key) {
            string value;
            lock (ServerState.ValuesByName) {
                ServerState.ValuesByName.TryGetValue(key, out value);
            }
            // A missing key and a stored null both come back as an empty string, so callers cannot
            // tell them apart.
            if (value == null)
                return (string.Empty);
            else
                return (value);
        }

        internal static void SetValue(string key, string values) {
            lock (ServerState.ValuesByName) {
                // The indexer adds a new key or overwrites the existing value.
                ServerState.ValuesByName[key] = values;
            }
        }

        internal static void RemoveValue(string key) {
            lock (ServerState.ValuesByName) {
                ServerState.ValuesByName.Remove(key);
            }
        }
    }
}
