using System;
using System.Collections.Generic;

namespace Mirotix.Platform.Collections
{
    /// <summary>
    /// A sorted list that <see cref="Serializer"/> writes as a 4-byte count followed by the
    /// entries. Each entry takes a fresh copy of the precision queue: the key takes the first
    /// precision and the value the rest, e.g. { Unsigned_32bit_0DP, Signed_16bit_2DP } for a
    /// frequency to coefficient table.
    /// </summary>
    [Serializable]
    public class SerializableSortedList<TKey, TValue> : SortedList<TKey, TValue>, Serializer.ISerializable
    {
        public SerializableSortedList()
        {
        }

        public SerializableSortedList(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        public byte[] Serialize(Queue<Serializer.Precision> precision)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Serializer.Serialize((UInt32)this.Count));
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                Queue<Serializer.Precision> entryPrecision = new Queue<Serializer.Precision>(precision);
                bytes.AddRange(Serializer.Serialize(pair.Key, entryPrecision));
                bytes.AddRange(Serializer.Serialize(pair.Value, entryPrecision));
            }
            return bytes.ToArray();
        }

        public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precision, int version)
        {
            this.Clear();
            UInt32 count = Serializer.Deserialize<UInt32>(bytes, ref index);
            for (UInt32 i = 0; i < count; i++)
            {
                Queue<Serializer.Precision> entryPrecision = new Queue<Serializer.Precision>(precision);
                TKey key = (TKey)Serializer.Deserialize(typeof(TKey), bytes, ref index, entryPrecision, version);
                TValue value = (TValue)Serializer.Deserialize(typeof(TValue), bytes, ref index, entryPrecision, version);
                this.Add(key, value);
            }
        }
    }
}
