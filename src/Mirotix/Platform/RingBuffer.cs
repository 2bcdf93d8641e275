/*
 * Fixed-size first-in first-out queue over an array one slot larger than the requested size, with
 * read and write indices that wrap modulo the array length. The spare slot keeps a full buffer,
 * with the write index just behind the read index, distinguishable from an empty one, where both
 * indices are equal. Read and Write throw when the buffer is empty or full, while ReadTo and
 * WriteFrom move as many items as fit and return that count.
 */
using System;

namespace Mirotix.Platform
{
    public class RingBuffer<T>
    {
        private const int BUFFER_SIZE_DEFAULT = 1023;

        private T[] m_buffer;
        private int m_readPos;
        private int m_writePos;

        public int Capacity
        {
            get { return m_buffer.Length - 1; }
        }

        public int Count
        {
            get
            {
                // Example with an array of 5: readPos 3 and writePos 1 give 5 - (3 - 1) = 3 items,
                // at indices 3, 4 and 0.
                return m_readPos <= m_writePos
                    ? m_writePos - m_readPos
                    : m_buffer.Length - (m_readPos - m_writePos);
            }
        }

        public bool IsFull
        {
            get { return Count >= Capacity; }
        }

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        public RingBuffer()
            : this(BUFFER_SIZE_DEFAULT)
        {
        }

        public RingBuffer(int size)
        {
            m_buffer = new T[size + 1];
        }

        public int ReadTo(T[] destination, int offset, int count)
        {
            count = Math.Min(count, Count);
            for (var i = 0; i < count; ++i)
                destination[offset + i] = Read();

            return count;
        }

        public T Read()
        {
            if (!this.IsEmpty)
            {
                var t = m_buffer[m_readPos];
                m_readPos = (m_readPos + 1) % m_buffer.Length;
                return t;
            }

            throw new InvalidOperationException("Buffer is empty");
        }

        public void Write(T item)
        {
            if (!this.IsFull)
            {
                m_buffer[m_writePos] = item;
                m_writePos = (m_writePos + 1) % m_buffer.Length;
            }
            else
                throw new InvalidOperationException("Buffer is full");
        }

        public int WriteFrom(T[] source, int offset, int count)
        {
            count = Math.Min(count, Capacity - Count);
            for (var i = 0; i < count; ++i)
                Write(source[offset + i]);

            return count;
        }

        /// <summary>
        /// Only resets the indices; old items stay in the array until they are overwritten.
        /// </summary>
        public void Flush()
        {
            m_readPos = 0;
            m_writePos = 0;
        }
    }
}
