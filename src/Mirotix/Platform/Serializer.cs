/*
 * Converts values to and from flat byte arrays: integers, bool, char and DateTime go through
 * BitConverter in the machine's byte order, enums as their underlying integer, arrays as a UInt32
 * length followed by each element, and ISerializable objects through their own methods. Each float
 * or double takes the next Precision from a queue, which picks a 4-byte, 8-byte or scaled 16 or
 * 32-bit integer form, so reader and writer must pass the same precisions in the same order.
 * Deserialize walks the bytes with a ref index that every branch advances by the bytes it
 * consumed.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Mirotix.Platform
{
    public class Serializer
    {
        /// <summary>
        /// AsIs keeps a float as 4 bytes and a double as 8; Single and Double force that width for
        /// either type; the rest store the value times 10 to the DP count as an integer of the
        /// given width and sign.
        /// </summary>
        public enum Precision : byte
        {
            AsIs,  // Serialize 'as is', floats as 4 byte floats
            Single,
            Double,
            Signed_16bit_0DP,
            Unsigned_16bit_0DP,
            Signed_16bit_1DP,
            Unsigned_16bit_1DP,
            Signed_16bit_2DP,
            Unsigned_16bit_2DP,
            Signed_32bit_0DP,
            Unsigned_32bit_0DP,
            Signed_32bit_1DP,
            Unsigned_32bit_1DP,
            Signed_32bit_2DP,
            Unsigned_32bit_2DP,
            Signed_32bit_3DP,
            Unsigned_32bit_3DP,
            Signed_32bit_4DP,
            Unsigned_32bit_4DP,
        }

        /// <summary>
        /// One scaled form: signedness, bit width and the factor the value is multiplied by before
        /// storing.
        /// </summary>
        private struct VFloatData
        {
            public bool Signed;
            public byte Size;
            public int DPMultiplier;

            public VFloatData(bool signed, byte size, int dpMultiplier)
            {
                Signed = signed;
                Size = size;
                DPMultiplier = dpMultiplier;
            }
        }

        /// <summary>
        /// Implementations write and read their own fields and must dequeue precisions for their
        /// float fields in the same order on both sides; Deserialize creates them with
        /// Activator.CreateInstance, so they need a public parameterless constructor.
        /// </summary>
        public interface ISerializable
        {
            byte[] Serialize(Queue<Precision> precision);
            void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision, int version);
        }

        private const Precision DEFAULT_PRECISION = Precision.AsIs;

        /// <summary>
        /// Lookup for the scaled forms only; AsIs, Single and Double are handled before it is
        /// consulted.
        /// </summary>
        private static readonly Dictionary<Precision, VFloatData> m_precision = new Dictionary<Precision, VFloatData>
        {
           { Precision.Signed_16bit_0DP, new VFloatData(true, 16, 1) },
           { Precision.Unsigned_16bit_0DP, new VFloatData(false, 16, 1) },
           { Precision.Signed_16bit_1DP, new VFloatData(true, 16, 10) },
           { Precision.Unsigned_16bit_1DP, new VFloatData(false, 16, 10) },
           { Precision.Signed_16bit_2DP, new VFloatData(true, 16, 100) },
           { Precision.Unsigned_16bit_2DP, new VFloatData(false, 16, 100) },
           { Precision.Signed_32bit_0DP, new VFloatData(true, 32, 1) },
           { Precision.Unsigned_32bit_0DP, new VFloatData(false, 32, 1) },
           { Precision.Signed_32bit_1DP, new VFloatData(true, 32, 10) },
           { Precision.Unsigned_32bit_1DP, new VFloatData(false, 32, 10) },
           { Precision.Signed_32bit_2DP, new VFloatData(true, 32, 100) },
           { Precision.Unsigned_32bit_2DP, new VFloatData(false, 32, 100) },
           { Precision.Signed_32bit_3DP, new VFloatData(true, 32, 1000) },
           { Precision.Unsigned_32bit_3DP, new VFloatData(false, 32, 1000) },
           { Precision.Signed_32bit_4DP, new VFloatData(true, 32, 10000) },
           { Precision.Unsigned_32bit_4DP, new VFloatData(false, 32, 10000) },
        };

        public static byte[] Serialize(object item)
        {
            return Serialize(item, DEFAULT_PRECISION);
        }

        /// <summary>
        /// Wraps the single precision in a queue, so only the first float met is covered; array
        /// elements each get a copy of the queue, but an ISerializable with two float fields would
        /// dequeue from an empty queue and get InvalidOperationException.
        /// </summary>
        public static byte[] Serialize(object item, Precision precision)
        {
            return Serialize(item, new Queue<Precision>(new[]{ precision }));
        }

        /// <summary>
        /// Type tests run in a fixed order with enums, arrays and ISerializable checked after the
        /// primitives, and any other type throws ArgumentException. A bool writes 1 byte, a char 2,
        /// and a DateTime 8 through ToBinary, which keeps its Kind.
        /// </summary>
        public static byte[] Serialize(object item, Queue<Precision> precisions)
        {
            if (item is bool)
                return BitConverter.GetBytes((bool)item);
            if (item is byte)
                return new[] { (byte)item };
            if (item is char)
                return BitConverter.GetBytes((char)item);
            if (item is Int16)
                return BitConverter.GetBytes((Int16)item);
            if (item is Int32)
                return BitConverter.GetBytes((Int32)item);
            if (item is Int64)
                return BitConverter.GetBytes((Int64)item);
            if (item is UInt16)
                return BitConverter.GetBytes((UInt16)item);
            if (item is UInt32)
                return BitConverter.GetBytes((UInt32)item);
            if (item is UInt64)
                return BitConverter.GetBytes((UInt64)item);
            if (item is DateTime)
                return BitConverter.GetBytes(((DateTime)item).ToBinary());
            if (item is float || item is double)
            {
                // One precision is consumed per float or double, whichever form ends up chosen.
                var precision = precisions.Dequeue();
                // Single applies to either type, so a double sent as Single keeps only float
                // precision and must be read back with Single as well.
                if ((precision == DEFAULT_PRECISION && item is float) || precision == Precision.Single)
                {
                    try
                    {
                        return BitConverter.GetBytes(Convert.ToSingle(item));
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException("Unable to convert type:" + e.Message);
                    }
                }
                if ((precision == DEFAULT_PRECISION && item is double) || precision == Precision.Double)
                {
                    try
                    {
                        return BitConverter.GetBytes(Convert.ToDouble(item));
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException("Unable to convert type:" + e.Message);
                    }
                }
                // Every remaining precision stores a scaled integer.
                return SerializeVFloat(item, precision);
            }
            else if (item is Array)
                return SerializeArray((Array)item, precisions);
            else if (item is Enum)
                return Serialize(Convert.ChangeType(item, Enum.GetUnderlyingType(item.GetType())), precisions);
            else if (item is ISerializable)
                return ((ISerializable)item).Serialize(precisions);

            throw new ArgumentException("Cannot serialize type '" + item.GetType() + "'");
        }

        public static T Deserialize<T>(byte[] bytes, ref int index, int version = 0)
        {
            return Deserialize<T>(bytes, ref index, DEFAULT_PRECISION, version);
        }

        public static object Deserialize(Type t, byte[] bytes, ref int index, int version = 0)
        {
            return Deserialize(t, bytes, ref index, DEFAULT_PRECISION, version);
        }

        public static T Deserialize<T>(byte[] bytes, ref int index, Precision precision, int version = 0)
        {
            return (T)Deserialize(typeof(T), bytes, ref index, precision, version);
        }

        public static T Deserialize<T>(byte[] bytes, ref int index, Queue<Precision> precisions, int version = 0)
        {
            return (T)Deserialize(typeof(T), bytes, ref index, precisions, version);
        }

        public static object Deserialize(Type t, byte[] bytes, ref int index, Precision precision, int version = 0)
        {
            return Deserialize(t, bytes, ref index, new Queue<Precision>(new[] { precision }), version);
        }

        /// <summary>
        /// Mirrors Serialize branch for branch; no type information is stored in the bytes, so the
        /// Type passed must match what was written.
        /// </summary>
        public static object Deserialize(Type t, byte[] bytes, ref int index, Queue<Precision> precisions, int version = 0)
        {
            object result;
            
            if (t == typeof(bool))
                result = BitConverter.ToBoolean(bytes, index++);
            else if (t == typeof(byte))
                result = bytes[index++];
            else if (t == typeof(char))
            {
                result = BitConverter.ToChar(bytes, index);
                index += 2;
            }
            else if (t == typeof(Int16))
            {
                result = BitConverter.ToInt16(bytes, index);
                index += 2;
            }
            else if (t == typeof(Int32))
            {
                result = BitConverter.ToInt32(bytes, index);
                index += 4;
            }
            else if (t == typeof(Int64))
            {
                result = BitConverter.ToInt64(bytes, index);
                index += 8;
            }
            else if (t == typeof(UInt16))
            {
                result = BitConverter.ToUInt16(bytes, index);
                index += 2;
            }
            else if (t == typeof(UInt32))
            {
                result = BitConverter.ToUInt32(bytes, index);
                index += 4;
            }
            else if (t == typeof(UInt64))
            {
                result = BitConverter.ToUInt64(bytes, index);
                index += 8;
            }
            else if (t == typeof(DateTime))
            {
                result = DateTime.FromBinary(BitConverter.ToInt64(bytes, index));
                index += 8;
            }
            else if (t == typeof(float) || t == typeof(double))
            {
                // Must consume the same precision the writer used, or the number of bytes read
                // here differs and every later field is misaligned.
                var precision = precisions.Dequeue();
                if ((precision == DEFAULT_PRECISION && t == typeof(float)) || precision == Precision.Single)
                {
                    result = BitConverter.ToSingle(bytes, index);
                    index += 4;
                }
                else if ((precision == DEFAULT_PRECISION && t == typeof(double)) || precision == Precision.Double)
                {
                    result = BitConverter.ToDouble(bytes, index);
                    index += 8;
                }
                else
                    result = DeserializeVFloat(t, bytes, ref index, precision);
                try
                {
                    // The Single branch gives a float and the scaled branch a decimal, so the
                    // value is converted to the requested type here.
                    result = Convert.ChangeType(result, t);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Unable to convert type:" + e.Message);
                }
            }
            else if (typeof(Array).IsAssignableFrom(t))
                result = DeserializeArray(t, bytes, ref index, precisions);
            else if (typeof(Enum).IsAssignableFrom(t))
                result = Enum.ToObject(t, Deserialize(Enum.GetUnderlyingType(t), bytes, ref index, precisions, version));
            else if (typeof(ISerializable).IsAssignableFrom(t))
            {
                result = Activator.CreateInstance(t);
                ((ISerializable) result).Deserialize(bytes, ref index, precisions, version);
            }
            else
                throw new ArgumentException("Cannot deserialize type '" + t + "'");

            return result;
        }

        /// <summary>
        /// Multiplies by the decimal factor and converts to the 16 or 32-bit integer type; Convert
        /// rounds half to even and throws OverflowException when the value does not fit, which is
        /// rethrown as ArgumentException. Example: 2.5 as Signed_16bit_1DP stores 25 in 2 bytes,
        /// while -2.5 as Unsigned_16bit_1DP overflows.
        /// </summary>
        private static byte[] SerializeVFloat(object item, Precision precision)
        {
            Type targetType;
            var vfloat = m_precision[precision];
            switch (vfloat.Size)
            {
                case 16:
                    targetType = vfloat.Signed ? typeof(Int16) : typeof(UInt16);
                    break;
                case 32:
                    targetType = vfloat.Signed ? typeof(Int32) : typeof(UInt32);
                    break;
                default:
                    throw new ArgumentException("Unsupported precision size '" + vfloat.Size + "'");
            }

            object result = item;
            try
            {
                if (result is float || result is double)
                    return Serialize(Convert.ChangeType(Convert.ToDouble(result) * vfloat.DPMultiplier, targetType), precision);
                if (result is decimal)
                    return Serialize(Convert.ChangeType((decimal)result * (decimal)(vfloat.DPMultiplier), targetType), precision);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Unable to convert type:" + e.Message);
            }

            throw new ArgumentException("Cannot serialize type '" + item.GetType() + "' to a precision");
        }

        /// <summary>
        /// Reads an integer of the width and sign the precision names, then divides by the factor
        /// in decimal: 25 stored as Signed_16bit_1DP reads back as 2.5.
        /// </summary>
        private static object DeserializeVFloat(Type t, byte[] bytes, ref int index, Precision precision)
        {
            if (t != typeof(float) && t != typeof(double) && t != typeof(decimal))
                throw new ArgumentException("Cannot deserialize type '" + t + "' to a precision");

            decimal result;
            var vfloat = m_precision[precision];
            switch (vfloat.Size)
            {
                case 16:
                    if (vfloat.Signed)
                        result = Deserialize<Int16>(bytes, ref index, precision);
                    else
                        result = Deserialize<UInt16>(bytes, ref index, precision);
                    break;
                case 32:
                    if (vfloat.Signed)
                        result = Deserialize<Int32>(bytes, ref index, precision);
                    else
                        result = Deserialize<UInt32>(bytes, ref index, precision);
                    break;
                default:
                    throw new ArgumentException("Unsupported precision size '" + vfloat.Size + "'");
            }

            try
            {
                return Convert.ChangeType((decimal)result / (decimal)vfloat.DPMultiplier, t);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Unable to convert type:" + e.Message);
            }
        }

        private static byte[] SerializeArray(Array array, Queue<Precision> precisions)
        {
            var results = new List<byte>();
            // The length prefix is a 4-byte UInt32, which DeserializeArray reads back first.
            results.AddRange(Serialize((UInt32) array.Length));
            for (var i = 0; i < array.Length; ++i)
                results.AddRange(Serialize(array.GetValue(i), new Queue<Precision>(precisions)));

            return results.ToArray();
        }

        private static Array DeserializeArray(Type t, byte[] bytes, ref int index, Queue<Precision> precisions)
        {
            if (!typeof(Array).IsAssignableFrom(t))
                throw new ArgumentException(t + " is not an array type");
            
            // The count prefix is compared with the bytes left before Array.CreateInstance
            // allocates it, so a corrupt length fails with ArgumentException instead of a huge
            // allocation.
            var size = Deserialize<UInt32>(bytes, ref index);
            if (size > bytes.Length - index)
                throw new ArgumentException("Array length " + size + " exceeds the remaining data");
            var elementType = t.GetElementType();
            var result = Array.CreateInstance(elementType, size);
            for (var i = 0; i < result.Length; ++i )
                result.SetValue(Deserialize(elementType, bytes, ref index, new Queue<Precision>(precisions)), i);

            return result;
        }
    }
}
