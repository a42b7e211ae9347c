/*
 * Converts an ISerializable object graph to a byte array with BinaryFormatter and back, using a
 * fresh formatter and MemoryStream on every call.
 */
namespace Serialization
{
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IO;

    internal static class BinarySerializer
    {
        #region Methods
        /// <summary>
        /// The bytes are taken with ToArray inside the using block, before the stream is disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Serialize(out byte[] data, ISerializable graph)
        {
            using (var stream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, graph);
                data = stream.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal static ISerializable Deserialize(ref byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                IFormatter formatter = new BinaryFormatter();
                // The result is cast to ISerializable, so a stream holding any other object throws
                // InvalidCastException.
                ISerializable result = (ISerializable)formatter.Deserialize(stream);
                return result;
            }
        }
        #endregion
    }
}
