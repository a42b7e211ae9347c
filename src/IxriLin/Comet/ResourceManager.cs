/*
 * Holds named in-memory resources in dictionaries shared through CometRuntime. StringCache maps
 * each name to its file extension and acts as the registry of which names exist. The bytes live in
 * one of three maps chosen by ResourceType: ByteBufferMap for Image, PendingByteMap for Video and
 * ResponseByteMap for Text. Text also gets gzip and deflate copies under suffixed keys, built on
 * first request and dropped whenever the text changes. ClientIdGroups records which client added
 * which names so FreeClientResources can drop them together. Names in OneShotResources are deleted
 * after their first successful retrieval. Each dictionary is locked on itself while it is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Comet.Runtime;

namespace IxriLin.Comet
{
    // Stores in-memory resources served to clients
    public static class ResourceManager
    {
        /// <summary>
        /// Chooses which encoded copy of a text resource TryGetCompressed returns or builds.
        /// </summary>
        public enum Compress
        {
            None,
            Gzip,
            Deflate
        }
        /// <summary>
        /// Names marked for deletion after their first successful take; only the keys matter, and
        /// every value stored is true.
        /// </summary>
        internal static Dictionary<string, bool> OneShotResources = new Dictionary<string, bool>();
        
        // Read file bytes
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadFile(string fileLocation, out byte[] bytesArray)
        {
            // Checking first turns a missing file into a FileNotFoundException that carries the
            // path.
            if (!File.Exists(fileLocation))
            {
                throw new FileNotFoundException("Resource can't find!", fileLocation);
            }
            bytesArray = File.ReadAllBytes(fileLocation);
        }

        // Get Resource URL
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetResourceURL(string specialName, ResourceType type)
        {
            // The first query parameter's name comes from Licensing2.NativeHelper.DecryptString,
            // and the resource type is appended by its enum name.
            return CometSettings.ResourceTarget + "?" + Licensing2.NativeHelper.DecryptString(20006) + "=" + specialName + "&ResourceType=" + type.ToString();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void GetFileExtension(ref string fileLocation, out string fileMime)
        {
            // The value returned as the mime is really the text after the last dot: "img/logo.png"
            // gives "png", "a.b.c" gives "c", and a name without a dot gives an empty string.
            int lastIndexOf = fileLocation.LastIndexOf(".");
            if (lastIndexOf < 0)
            {
                fileMime = string.Empty;
                return;
            }
            fileMime = fileLocation.Substring(lastIndexOf + 1, (fileLocation.Length - (lastIndexOf + 1)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RegisterClientResource(string specialName, string clientOrJointId)
        {
            // Without an owner id, the resource is never listed for FreeClientResources and stays
            // until deleted by name.
            if (string.IsNullOrEmpty(clientOrJointId)) return;

            lock (CometRuntime.ClientIdGroups)
            {
                if (!CometRuntime.ClientIdGroups.ContainsKey(clientOrJointId))
                {
                    CometRuntime.ClientIdGroups.Add(clientOrJointId, new List<string>());
                }
                CometRuntime.ClientIdGroups[clientOrJointId].Add(specialName);
            }
        }
        // Free all resources that used by client or client joint in resource data 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FreeClientResources(string clientOrJointId)
        {
            // The name list is copied and the group removed under the lock, and deletion happens
            // after the lock is released. This way DeleteResource's own locks are never taken
            // while ClientIdGroups is held. An unknown id finds no list and returns early.
            string[] listOfResourceNames = null;
            List<string> resourceList;
            lock (CometRuntime.ClientIdGroups)
            {
                resourceList = null;
                CometRuntime.ClientIdGroups.TryGetValue(clientOrJointId, out resourceList);
                if (resourceList != null)
                {
                    listOfResourceNames = resourceList.ToArray();
                    resourceList.Clear();
                }
                CometRuntime.ClientIdGroups.Remove(clientOrJointId);
            }
            if (listOfResourceNames == null) return;
            //Clear File Data
            foreach (string key in listOfResourceNames)
            {
                ResourceManager.DeleteResource(key);
            }
        }
        // Add resource or replace the existing one
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddReplaceResource(string fileLocation, string specialName, ResourceType type, string clientOrJointId)
        {
            // If AddResource returns false, another caller registered the name between the
            // existence check and the add, so the call falls back to an update. The update path
            // never changes the owning client.
            if (ResourceManager.IsResourceExist(specialName))
                ResourceManager.UpdateResource(fileLocation, specialName, type);
            else
                if (!ResourceManager.AddResource(fileLocation, specialName, type, clientOrJointId))
                    ResourceManager.UpdateResource(fileLocation, specialName, type);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddReplaceResource(ref byte[] bytes, string specialName, ResourceType type, string fileMime, string clientOrJointId)
        {
            // Same add-or-replace logic for bytes; on the update path an empty fileMime keeps the
            // extension already stored.
            if (ResourceManager.IsResourceExist(specialName))
                ResourceManager.UpdateResource(ref bytes, specialName, type, fileMime);
            else
                if (!ResourceManager.AddResource(ref bytes, specialName, type, fileMime, clientOrJointId))
                    ResourceManager.UpdateResource(ref bytes, specialName, type, fileMime);
        }
        // Add resource
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddResource(string fileLocation, string specialName, ResourceType type, string clientOrJointId)
        {
            //GetMime
            byte[] bytes;
            // Reading comes first, so a missing file throws before the name is reserved.
            ReadFile(fileLocation, out bytes);
            string fileMime;
            GetFileExtension(ref fileLocation, out fileMime);
            return ResourceManager.AddResource(ref bytes, specialName, type, fileMime, clientOrJointId);
        }
        // if resource not exist return true, else don't
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddResource(ref byte[] bytes, string specialName, ResourceType type, string fileMime, string clientOrJointId)
        {
            // Set Mime type
            lock (CometRuntime.StringCache)
            {
                // The StringCache check and insert happen under one lock, so only one caller can
                // claim a name; later callers get false. The name becomes visible before its bytes
                // are stored, so a concurrent GetBytes can briefly find the name but no bytes.
                if (CometRuntime.StringCache.ContainsKey(specialName)) return false;
                CometRuntime.StringCache.Add(specialName, fileMime);
            }
            // Save resources
            switch (type)
            {
                // The array itself is stored, not a copy, so later changes to the caller's array
                // show in the served resource. A type matched by none of these cases records the
                // name and extension but stores no bytes.
                case ResourceType.Image:
                    lock (CometRuntime.ByteBufferMap)
                    {
                        CometRuntime.ByteBufferMap.Add(specialName, bytes);
                    }
                    break;
                case ResourceType.Video:
                    lock (CometRuntime.PendingByteMap)
                    {
                        CometRuntime.PendingByteMap.Add(specialName, bytes);
                    }
                    break;
                case ResourceType.Text:
                    lock (CometRuntime.ResponseByteMap)
                    {
                        CometRuntime.ResponseByteMap.Add(specialName, bytes);
                    }
                    break;
            }
            // Ownership is recorded only after a successful add, so a name is listed once per add.
            RegisterClientResource(specialName, clientOrJointId);
            return true;
        }
        //  Get ByteArray
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GetBytes(string specialName, ResourceType type, out byte[] bytes)
        {
            // lets Mime Type
            lock (CometRuntime.StringCache)
            {
                // An unknown name yields null bytes. A known name looked up with a different type
                // than it was added with also yields null, because each type uses its own map.
                if (!CometRuntime.StringCache.ContainsKey(specialName)) // resource not exist
                {
                    bytes = null;
                    return;
                }
            }
            // now get bytes
            switch (type)
            {
                case ResourceType.Image:
                    lock (CometRuntime.ByteBufferMap)
                    {
                        CometRuntime.ByteBufferMap.TryGetValue(specialName, out bytes);
                    }
                    break;
                case ResourceType.Video:
                    lock (CometRuntime.PendingByteMap)
                    {
                        CometRuntime.PendingByteMap.TryGetValue(specialName, out bytes);
                    }
                    break;
                case ResourceType.Text:
                    lock (CometRuntime.ResponseByteMap)
                    {
                        CometRuntime.ResponseByteMap.TryGetValue(specialName, out bytes);
                    }
                    break;
                default:
                    bytes = null;
                    break;
            }
        }
        // append Resource
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AppendResource(ref byte[] bytes, string specialName, ResourceType type, string clientOrJointId)
        {
            // Check Resource name consist or not
            lock (CometRuntime.StringCache)
            {
                // Appending never creates a resource: an unknown name returns false. For a known
                // name the result is true even when the type matches no case.
                if (!CometRuntime.StringCache.ContainsKey(specialName)) return false; // resource not exist
            }
            // Save resources
            switch (type)
            {
                case ResourceType.Image:
                    lock (CometRuntime.ByteBufferMap)
                    {
                        CometRuntime.AppendBytes(ref CometRuntime.ByteBufferMap, ref specialName, ref bytes);
                    }
                    break;
                case ResourceType.Video:
                    lock (CometRuntime.PendingByteMap)
                    {
                        CometRuntime.AppendBytes(ref CometRuntime.PendingByteMap, ref specialName, ref bytes);
                    }
                    break;
                case ResourceType.Text:
                    lock (CometRuntime.ResponseByteMap)
                    {
                        // The cached compressed copies would no longer match the appended text, so
                        // they are dropped and rebuilt on the next compressed request.
                        CometRuntime.ResponseByteMap.Remove(specialName + "-gzip");
                        CometRuntime.ResponseByteMap.Remove(specialName + "-deflate");
                        CometRuntime.AppendBytes(ref CometRuntime.ResponseByteMap, ref specialName, ref bytes);
                    }
                    break;
            }
            return true;
        }
        // Change Resource
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateResource(string fileLocation, string specialName, ResourceType type)
        {
            //GetMime
            byte[] bytes;
            // Missing files throw FileNotFoundException, and the stored extension is replaced by
            // the new file's extension.
            ReadFile(fileLocation, out bytes);
            string fileMime;
            GetFileExtension(ref fileLocation, out fileMime);
            // Sets bytes to resource
            UpdateResource(ref bytes, specialName, type, fileMime);
        }
        // Change Resource
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateResource(ref byte[] bytes, string specialName, ResourceType type, string fileMime = "")
        {
            // Check Resource name consist or not
            lock (CometRuntime.StringCache)
            {
                // Updates never create a resource; an unknown name throws instead.
                if (!CometRuntime.StringCache.ContainsKey(specialName))
                {
                    throw new Exception("Resource not exist (" + specialName + ")");
                }
                // An empty fileMime, the default for this overload, leaves the stored extension
                // unchanged.
                if (!string.IsNullOrEmpty(fileMime)) CometRuntime.StringCache[specialName] = fileMime;
            }
            // Save resources
            switch (type)
            {
                case ResourceType.Image:
                    lock (CometRuntime.ByteBufferMap)
                    {
                        // Indexer assignment adds the entry if this map has none, or replaces the
                        // stored array.
                        CometRuntime.ByteBufferMap[specialName] = bytes;
                    }
                    break;
                case ResourceType.Video:
                    lock (CometRuntime.PendingByteMap)
                    {
                        CometRuntime.PendingByteMap[specialName] = bytes;
                    }
                    break;
                case ResourceType.Text:
                    lock (CometRuntime.ResponseByteMap)
                    {
                        // Stale gzip and deflate copies are removed so the next compressed request
                        // rebuilds them from the new bytes.
                        CometRuntime.ResponseByteMap.Remove(specialName + "-gzip");
                        CometRuntime.ResponseByteMap.Remove(specialName + "-deflate");
                        CometRuntime.ResponseByteMap[specialName] = bytes;
                    }
                    break;
            }
        }

        // Get clientId for specialName
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string FindClientOwner(string specialName)
        {
            // Scans every group and returns the first key whose list contains the name, or an
            // empty string when no group does. Dictionary order is unspecified, so if a name sits
            // in several groups, which one is returned is not defined.
            string clientOrJointId = string.Empty;
            lock (CometRuntime.ClientIdGroups)
            {
                foreach (string key in CometRuntime.ClientIdGroups.Keys)
                {
                    if (CometRuntime.ClientIdGroups[key].Contains(specialName))
                    {
                        clientOrJointId = key;
                        break;
                    }
                }
            }
            return clientOrJointId;
        }

        //  check resource exists
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsResourceExist(string specialName)
        {
            lock (CometRuntime.StringCache)
            {
                // StringCache is the registry of existing names, so a name reserved by AddResource
                // counts as existing even before its bytes are stored.
                return CometRuntime.StringCache.ContainsKey(specialName);
            }
        }

        //  delete resource
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteResource(string specialName)
        {
            // Check Resource name consist or not
            lock (CometRuntime.StringCache)
            {
                // The name leaves StringCache first, so other lookups treat it as gone at once.
                // The bytes are then removed from all three maps whatever the type, along with
                // both compressed text copies. Entries in ClientIdGroups and OneShotResources are
                // left as they are.
                if (!CometRuntime.StringCache.ContainsKey(specialName)) return; // resource not exist

                CometRuntime.StringCache.Remove(specialName);
            }
            // Remove bytes stored in Resource
            lock (CometRuntime.ByteBufferMap)
            {
                CometRuntime.ByteBufferMap.Remove(specialName);
            }
            lock (CometRuntime.PendingByteMap)
            {
                CometRuntime.PendingByteMap.Remove(specialName);
            }
            lock (CometRuntime.ResponseByteMap)
            {
                CometRuntime.ResponseByteMap.Remove(specialName);
                CometRuntime.ResponseByteMap.Remove(specialName + "-gzip");
                CometRuntime.ResponseByteMap.Remove(specialName + "-deflate");
            }
        }

        //  delete resource when first get event
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResourceOneShot(string specialName)
        {
            // Check Resource name consist or not
            lock (OneShotResources)
            {
                // Marking deletes nothing: the name is removed only after a later successful take,
                // and a name may be marked before it is added. Marking the same name again has no
                // effect.
                if (!OneShotResources.ContainsKey(specialName))
                    OneShotResources.Add(specialName, true);
            }
        }
        // Return bool if not finded on dictionary
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TakeImageOnce(string specialName, out byte[] bytes, out string fileMime)
        {
            // Get Mime type
            lock (CometRuntime.StringCache)
            {
                // An unknown name leaves fileMime null.
                CometRuntime.StringCache.TryGetValue(specialName, out fileMime);
            }
            // Find image
            bool returnVal;
            lock (CometRuntime.ByteBufferMap)
            {
                // Success depends only on the image map, not on StringCache.
                returnVal = CometRuntime.ByteBufferMap.TryGetValue(specialName, out bytes);
            }
            // delete playing resource
            if (returnVal)
            {
                bool hasOneShotImage = false;
                lock (ResourceManager.OneShotResources)
                {
                    // Remove returns true for only one caller, so only one concurrent taker
                    // triggers the delete. Every caller that already fetched the array still
                    // returns it.
                    hasOneShotImage = ResourceManager.OneShotResources.Remove(specialName);
                }
                if (hasOneShotImage)
                    ResourceManager.DeleteResource(specialName);
            }
            return returnVal;
        }

        // Return bool if not finded on dictionary
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TakeVideoOnce(string specialName, out byte[] bytes, out string fileMime)
        {
            // Get Mime type
            lock (CometRuntime.StringCache)
            {
                // An unknown name leaves fileMime null.
                CometRuntime.StringCache.TryGetValue(specialName, out fileMime);
            }
            // Find video
            bool returnVal;
            lock (CometRuntime.PendingByteMap)
            {
                // Success depends only on the video map.
                returnVal = CometRuntime.PendingByteMap.TryGetValue(specialName, out bytes);
            }
            // delete playing resource
            if (returnVal)
            {
                bool hasOneShotVideo = false;
                lock (ResourceManager.OneShotResources)
                {
                    // Only the caller that removes the one-shot mark deletes the resource; the
                    // array already fetched is still returned.
                    hasOneShotVideo = ResourceManager.OneShotResources.Remove(specialName);
                }
                if (hasOneShotVideo)
                    ResourceManager.DeleteResource(specialName);
            }
            return returnVal;
        }

        // Return bool if not finded on dictionary
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryGetCompressed(string specialName, out byte[] bytes, out string fileMime, Compress compress)
        {
            // Get Mime type
            lock (CometRuntime.StringCache)
            {
                CometRuntime.StringCache.TryGetValue(specialName, out fileMime);
            }
            bool hasTextByte = false;
            bytes = null;
            // Compress.None returns the raw text bytes without building any encoded copy.
            if (compress == Compress.None)
            {
                // Find text
                lock (CometRuntime.ResponseByteMap)
                {
                    hasTextByte = CometRuntime.ResponseByteMap.TryGetValue(specialName, out bytes);
                }
            }
            else if (compress == Compress.Gzip)
            {
                // Find text
                lock (CometRuntime.ResponseByteMap)
                {
                    // A cached copy under the name plus "-gzip" is used when present; for example,
                    // "page" is cached as "page-gzip". Otherwise the raw text is compressed once
                    // and cached. Compressing inside the ResponseByteMap lock makes concurrent
                    // callers wait rather than build the same copy twice, and it keeps the later
                    // Add from meeting an existing key.
                    hasTextByte = CometRuntime.ResponseByteMap.TryGetValue(specialName + "-gzip", out bytes);
                    if (bytes == null)
                    {
                        hasTextByte = CometRuntime.ResponseByteMap.TryGetValue(specialName, out bytes);
                        // No raw text means nothing to compress, so the method returns false
                        // before any one-shot handling.
                        if (bytes == null) return hasTextByte;
                        MemoryStream cmpMs = new MemoryStream();
                        GZipStream cmpStream = new GZipStream(cmpMs, CompressionMode.Compress);
                        cmpStream.Write(bytes, 0, bytes.Length);
                        cmpStream.Flush();
                        // The GZipStream is closed before ToArray so its final block and footer
                        // reach the MemoryStream; ToArray still works on a closed MemoryStream.
                        cmpStream.Close();
                        bytes = cmpMs.ToArray();
                        cmpMs.Close();
                        CometRuntime.ResponseByteMap.Add(specialName + "-gzip", bytes);
                    }
                }
            }
            else if (compress == Compress.Deflate)
            {
                // Find text
                lock (CometRuntime.ResponseByteMap)
                {
                    // Same cache-or-build steps as gzip, using the "-deflate" key and
                    // DeflateStream.
                    hasTextByte = CometRuntime.ResponseByteMap.TryGetValue(specialName + "-deflate", out bytes);
                    if (bytes == null)
                    {
                        hasTextByte = CometRuntime.ResponseByteMap.TryGetValue(specialName, out bytes);
                        // With no raw text the method returns false and leaves one-shot marks
                        // untouched.
                        if (bytes == null) return hasTextByte;
                        MemoryStream cmpMs = new MemoryStream();
                        DeflateStream cmpStream = new DeflateStream(cmpMs, CompressionMode.Compress);
                        cmpStream.Write(bytes, 0, bytes.Length);
                        cmpStream.Flush();
                        cmpStream.Close();
                        bytes = cmpMs.ToArray();
                        cmpMs.Close();
                        CometRuntime.ResponseByteMap.Add(specialName + "-deflate", bytes);
                    }
                }
            }
            // delete playing resource
            if (hasTextByte)
            {
                // A one-shot text resource is deleted with both compressed copies after its first
                // successful read, whichever encoding was requested. A Compress value matched by
                // none of the branches returns false.
                bool hasOneShotTextByte = false;
                lock (ResourceManager.OneShotResources)
                {
                    hasOneShotTextByte = ResourceManager.OneShotResources.Remove(specialName);
                }
                if (hasOneShotTextByte)
                    ResourceManager.DeleteResource(specialName);
                return true;
            }
            return false;
        }
    }
}
