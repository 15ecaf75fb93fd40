// Stand-in for the Unity host: a plain bit stream. A packed delta is written as the zigzag of
// (value - baseline) preceded by its bit count in 7 bits, so small deltas take few bits and the
// reader returns exactly what was written.
using System;

namespace Unity.Collections
{
    public struct StreamCompressionModel { }

    public struct DataStreamWriter
    {
        internal byte[] m_Data;

        public int LengthInBits { get; private set; }

        void WriteRawBits(ulong value, int numBits)
        {
            for (int i = 0; i < numBits; ++i, ++LengthInBits)
            {
                if ((m_Data?.Length ?? 0) * 8 <= LengthInBits)
                    Array.Resize(ref m_Data, LengthInBits / 4 + 8);
                if (((value >> i) & 1) != 0)
                    m_Data[LengthInBits >> 3] |= (byte)(1 << (LengthInBits & 7));
            }
        }

        /// <summary>
        /// Returns void and grows its buffer without limit, whereas the Unity writer has a fixed
        /// capacity and its write methods return false once it is full.
        /// </summary>
        public void WritePackedULongDelta(ulong value, ulong baseline, in StreamCompressionModel model)
        {
            long delta = (long)(value - baseline);
            ulong zigzag = (ulong)((delta << 1) ^ (delta >> 63));
            int numBits = 64 - System.Numerics.BitOperations.LeadingZeroCount(zigzag);
            WriteRawBits((ulong)numBits, 7);
            WriteRawBits(zigzag, numBits);
        }
    }

    public struct DataStreamReader
    {
        readonly byte[] m_Data;
        int m_BitsRead;

        public DataStreamReader(in DataStreamWriter writer)
        {
            m_Data = writer.m_Data;
            m_BitsRead = 0;
        }

        ulong ReadRawBits(int numBits)
        {
            ulong value = 0;
            for (int i = 0; i < numBits; ++i, ++m_BitsRead)
                value |= (ulong)((m_Data[m_BitsRead >> 3] >> (m_BitsRead & 7)) & 1) << i;
            return value;
        }

        public ulong ReadPackedULongDelta(ulong baseline, in StreamCompressionModel model)
        {
            ulong zigzag = ReadRawBits((int)ReadRawBits(7));
            long delta = (long)(zigzag >> 1) ^ -(long)(zigzag & 1);
            return baseline + (ulong)delta;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }
}
