/*
 * Turns an XMLTransfer into a string made of a header listing its parameter types followed by
 * XmlSerializer output, and parses such strings back. XmlSerializer instances are cached per
 * header, in XmlSerializersByTypes when writing and in XmlSerializersByName when reading. Parsed
 * results are kept in Cache for later identical inputs. Both directions advance the shared
 * CallCounter and force a full garbage collection on a fixed cadence.
 */
namespace XmlCaching
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Serialization;
    using IxriLin.Caching;

    internal static class XmlTransferSerializer
    {
        #region Fields
        /// <summary>
        /// Keyed by the full type header that SerializeTransfer builds, fixed prefix included.
        /// </summary>
        internal static Dictionary<string, XmlSerializer> XmlSerializersByTypes = new Dictionary<string, XmlSerializer>();
        internal static Dictionary<string, XmlSerializer> XmlSerializersByName = new Dictionary<string, XmlSerializer>();
        /// <summary>
        /// Shared by both directions, so calls of one shift the collection cadence of the other.
        /// </summary>
        internal static long CallCounter;
        internal static PCache Cache = new PCache();
        #endregion

        #region Methods
        /// <summary>
        /// Parameters (int, string, int) give types [Int32, String] in first-seen order. The header
        /// is the fixed prefix, Int32's name, a separator and String's name, and it picks or
        /// creates the cached serializer. The XML is decoded with SerializationEncoding, stripped
        /// of three fixed substrings, trimmed, appended after a fixed separator and closed with a
        /// fixed string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void SerializeTransfer(out StringBuilder output, ref IxriLin.XMLTransfer transfer)
        {
            output = new StringBuilder();

            output.Append(Licensing2.NativeHelper.DecryptString(30308));
            byte[] serialized;
            string xml;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                List<Type> types = new List<Type>();
                for (int index = 0; index < transfer.parameters.Length; index++)
                {
                    Type type = transfer.parameters[index].GetType();
                    if (!types.Contains(type))
                    {
                        if (output.Length > 0)
                        {
                            output.Append(Licensing2.NativeHelper.DecryptString(30322));
                        }

                        types.Add(type);
                        output.Append(type.AssemblyQualifiedName);
                    }
                }

                var typeKey = output.ToString();
                XmlSerializer serializer = null;
                lock (XmlSerializersByTypes)
                {
                    XmlSerializersByTypes.TryGetValue(typeKey, out serializer);
                }

                // The serializer is built outside the lock, and the store below uses the indexer,
                // which overwrites an existing entry instead of throwing.
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(IxriLin.XMLTransfer), types.ToArray());

                    lock (XmlSerializersByTypes)
                    {
                        // Another thread may have stored one for the same types meanwhile.
                        XmlSerializersByTypes[typeKey] = serializer;
                    }
                }

                types.Clear();
                serializer.Serialize(stream, transfer);

                serialized = stream.ToArray();
            }

            output.Append(Licensing2.NativeHelper.DecryptString(30328));
            xml = IxriLin.Comet.CometSettings.SerializationEncoding.GetString(serialized).Replace(Licensing2.NativeHelper.DecryptString(30334), "");
            xml = xml.Replace(Licensing2.NativeHelper.DecryptString(30612), "");
            xml = xml.Replace(Licensing2.NativeHelper.DecryptString(30890), "").Trim();
            output.Append(xml);

            // With Base64Enabled, one fixed substring is swapped for another across the whole
            // output, type header included.
            if(IxriLin.Comet.CometSettings.Base64Enabled)
            {
                output = output.Replace(Licensing2.NativeHelper.DecryptString(30926), Licensing2.NativeHelper.DecryptString(30932));
            }

            output.Append(Licensing2.NativeHelper.DecryptString(30940));

            try
            {
                // CallCounter starts at 0, so the first call reaches 1, collects and resets to 2.
                // From there the next collection comes at 101, after 99 more calls. Exceptions
                // from the collection are swallowed.
                if (System.Threading.Interlocked.Increment(ref CallCounter) % 100 == 1)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Threading.Interlocked.Exchange(ref CallCounter, 2);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The parse runs under the Cache lock, so one caller at a time does a lookup or parse
        /// here, and the Add calls below never race another Add from this method. Returns null when
        /// the marker is missing. On a miss, data is rewritten through ref to its type header
        /// alone, while a hit leaves it unchanged. Callers that hit the same cached result share
        /// one object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static IxriLin.XMLTransfer DeserializeTransfer(ref string data)
        {
            IxriLin.XMLTransfer transfer;

            string cacheKey = data.Replace(Licensing2.NativeHelper.DecryptString(30954), Licensing2.NativeHelper.DecryptString(30960));

            lock (Cache)
            {
                if (!Cache.ContainsKey(cacheKey))
                {
                    string xml = string.Empty;
                    var markerIndex = data.IndexOf(Licensing2.NativeHelper.DecryptString(30970));
                    if (markerIndex < 0)
                    {
                        return null;
                    }

                    // Everything after the character at markerIndex is the XML, and removing a
                    // fixed string plus that XML from data leaves the '|'-separated type names.
                    xml = data.Substring(markerIndex + 1, data.Length - (markerIndex + 1));
                    data = data.Replace(Licensing2.NativeHelper.DecryptString(30976) + xml, string.Empty);
                    var typeNames = data.Split('|');

                    if (!xml.Contains(Licensing2.NativeHelper.DecryptString(30982)))
                    {
                        xml = Licensing2.NativeHelper.DecryptString(31016) + xml;
                    }

                    var bytes = IxriLin.Comet.CometSettings.SerializationEncoding.GetBytes(xml + Licensing2.NativeHelper.DecryptString(31298));

                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
                    {
                        XmlSerializer serializer = null;
                        lock (XmlSerializersByName)
                        {
                            if (typeNames.Length > 0)
                            {
                                XmlSerializersByName.TryGetValue(data, out serializer);
                            }
                            else
                            {
                                XmlSerializersByName.TryGetValue(Licensing2.NativeHelper.DecryptString(31334), out serializer);
                            }
                        }

                        if (serializer == null)
                        {
                            if (typeNames.Length > 0)
                            {
                                List<Type> types = new List<Type>();
                                foreach (string typeName in typeNames)
                                {
                                    // Empty names, such as one after a trailing '|', are skipped.
                                    // A name that does not resolve or fails IsExpectedType ends
                                    // the call with an exception naming it, and nothing is cached.
                                    if (!string.IsNullOrEmpty(typeName))
                                    {
                                        Type type = Type.GetType(typeName);
                                        // Only the expected types are given to the deserializer.
                                        if (type != null && IsExpectedType(type))
                                        {
                                            types.Add(type);
                                        }
                                        else
                                        {
                                            throw new Exception(Licensing2.NativeHelper.DecryptString(31358) + typeName);
                                        }
                                    }
                                }

                                serializer = new XmlSerializer(typeof(IxriLin.XMLTransfer), types.ToArray());
                                lock (XmlSerializersByName)
                                {
                                    XmlSerializersByName.Add(data, serializer);
                                }
                            }
                            else
                            {
                                serializer = new XmlSerializer(typeof(IxriLin.XMLTransfer));
                                lock (XmlSerializersByName)
                                {
                                    XmlSerializersByName.Add(Licensing2.NativeHelper.DecryptString(31420), serializer);
                                }
                            }
                        }

                        // With DTDs prohibited, a document that contains one makes XmlReader
                        // throw, and with no resolver no external resource is fetched.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                        using (XmlReader reader = XmlReader.Create(stream, settings))
                        {
                            transfer = (IxriLin.XMLTransfer)serializer.Deserialize(reader);
                        }
                        // The object is stored under cacheKey with a ten-second TimeSpan, and
                        // later calls with the same key get it back through Cache.Get.
                        Cache.Insert(cacheKey, transfer, new TimeSpan(0, 0, 10));
                    }
                }
                else
                {
                    transfer = (IxriLin.XMLTransfer)Cache.Get(cacheKey);
                }
            }

            try
            {
                // Same scheme as in SerializeTransfer, but modulo 12: after the reset to 2, the
                // next collection comes at 13, eleven calls later.
                if (System.Threading.Interlocked.Increment(ref CallCounter) % 12 == 1)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Threading.Interlocked.Exchange(ref CallCounter, 2);
                }
            }
            catch (Exception)
            {
            }

            return transfer;
        }

        /// <summary>
        /// The argument types a transfer may name: the serializer's plain types, and arrays and
        /// lists of them.
        /// </summary>
        private static bool IsExpectedType(Type type)
        {
            // Arrays are judged by their element type, recursively, so int[][] passes after two
            // steps.
            if (type.IsArray)
            {
                return IsExpectedType(type.GetElementType());
            }
            // List<T> is the only generic accepted, so a Dictionary or Nullable<int> falls through
            // to the check below and fails it.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsExpectedType(type.GetGenericArguments()[0]);
            }
            // Enums are not primitive and are rejected, while object is accepted.
            return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(object);
        }
        #endregion
    }
}
