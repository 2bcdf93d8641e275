using System;
using System.Collections.Generic;

namespace Mirotix.Platform.Collections
{
    /// <summary>
    /// A list that <see cref="Serializer"/> writes as a 4-byte count followed by the items, each
    /// item taking a fresh copy of the precision queue (as arrays do).
    /// </summary>
    [Serializable]
    public class SerializableList<T> : List<T>, Serializer.ISerializable
    {
        public SerializableList()
        {
        }

        public SerializableList(IEnumerable<T> collection)
            : base(collection)
        {
        }

        public byte[] Serialize(Queue<Serializer.Precision> precision)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize((UInt32)this.Count));
            foreach (T item in this)
                bytes.AddRange(Serializer.Serialize(item, new Queue<Serializer.Precision>(precision)));
            return bytes.ToArray();
        }

        public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precision, int version)
        {
            this.Clear();
            UInt32 count = Serializer.Deserialize<UInt32>(bytes, ref index);
            for (UInt32 i = 0; i < count; i++)
                this.Add((T)Serializer.Deserialize(typeof(T), bytes, ref index, new Queue<Serializer.Precision>(precision), version));
        }
    }
}
