// Replacement for HslCommunication (not served by the NuGet registry here): decodes values from a
// buffer read from the PLC. S7 is big-endian.
using System;
using System.Buffers.Binary;

namespace HslCommunication.Core
{
    public class ByteTransform
    {
        /// <summary>
        /// The bit index counts from bit 0 of byte 0, so index 19 is bit 3 of byte 2.
        /// </summary>
        public bool TransBool(byte[] buffer, int index)
        {
            return (buffer[index / 8] & (1 << (index % 8))) != 0;
        }

        public byte TransByte(byte[] buffer, int index)
        {
            return buffer[index];
        }

        public short TransInt16(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadInt16BigEndian(buffer.AsSpan(index));
        }

        public ushort TransUInt16(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(index));
        }

        public int TransInt32(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(index));
        }

        public uint TransUInt32(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(index));
        }

        public long TransInt64(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan(index));
        }

        public ulong TransUInt64(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(index));
        }

        public float TransSingle(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(index));
        }

        public double TransDouble(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadDoubleBigEndian(buffer.AsSpan(index));
        }
    }
}
