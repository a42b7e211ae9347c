/*
 * Wraps a cached object with an absolute and a sliding expiration so the three go through runtime
 * serialization as one unit. PBox<T> writes the stored value as T, while the non-generic PBox uses
 * the type in its static PType, which every instance shares. Each class writes and reads the same
 * three DecryptString keys in GetObjectData and in its deserialization constructor, so a key
 * changed on one side must also change on the other.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;
using IxriLin.Comet;
using IxriLin.Caching;

namespace IxriLin.Caching
{
    [Serializable]
    internal class PBox<T> : ISerializable
    {
        public object StoredObject;
        public DateTime AbsoluteExpiration;
        public TimeSpan SlidingExpiration;

        public PBox()
        {

        }

        /// <summary>
        /// Leaves AbsoluteExpiration at DateTime.MinValue and SlidingExpiration at zero, unlike the
        /// non-generic PBox(Object), which stamps the current time.
        /// </summary>
        public PBox(Object obj)
        {
            StoredObject = obj;
        }


        /// <summary>
        /// Reads the value back as T under the key GetObjectData wrote it with.
        /// </summary>
        private PBox(SerializationInfo info, StreamingContext ctxt)
        {
            StoredObject = info.GetValue(Licensing2.NativeHelper.DecryptString(4878), typeof(T));
            AbsoluteExpiration = info.GetDateTime(Licensing2.NativeHelper.DecryptString(4888));
            SlidingExpiration = (TimeSpan)info.GetValue(Licensing2.NativeHelper.DecryptString(4928), typeof(TimeSpan));
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand,
Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(Licensing2.NativeHelper.DecryptString(4878), StoredObject, typeof(T));
            info.AddValue(Licensing2.NativeHelper.DecryptString(4888), AbsoluteExpiration);
            info.AddValue(Licensing2.NativeHelper.DecryptString(4928), SlidingExpiration, typeof(TimeSpan));

        }
    }


    [Serializable]
    internal class PBox : ISerializable
    {
        /// <summary>
        /// This type is used for StoredObject in both directions, so it must be set before any box
        /// is serialized or read back. Changing it affects every instance.
        /// </summary>
        public static Type PType;
        public object StoredObject;
        public DateTime AbsoluteExpiration;
        public TimeSpan SlidingExpiration;

        public PBox()
        {

        }

        /// <summary>
        /// Copies only the two expirations from box, so a null box throws NullReferenceException.
        /// </summary>
        public PBox(Object obj, PBox box)
        {
            StoredObject = obj;

            AbsoluteExpiration = box.AbsoluteExpiration;
            SlidingExpiration = box.SlidingExpiration;
        }

        public PBox(Object obj)
        {
            StoredObject = obj;

            AbsoluteExpiration = DateTime.Now;
            SlidingExpiration = new TimeSpan();
        }

        private PBox(SerializationInfo info, StreamingContext ctxt)
        {
            StoredObject = info.GetValue(Licensing2.NativeHelper.DecryptString(5054), PType);
            AbsoluteExpiration = info.GetDateTime(Licensing2.NativeHelper.DecryptString(5064));
            SlidingExpiration = (TimeSpan)info.GetValue(Licensing2.NativeHelper.DecryptString(5104), typeof(TimeSpan));
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand,
Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue(Licensing2.NativeHelper.DecryptString(5054), StoredObject, PType);
            info.AddValue(Licensing2.NativeHelper.DecryptString(5064), AbsoluteExpiration);
            info.AddValue(Licensing2.NativeHelper.DecryptString(5104), SlidingExpiration, typeof(TimeSpan));
        }
    }


}
