// Replacement for HslCommunication (not served by the NuGet registry here): the device client that
// RealDriverBase.InnerDriverBase holds. Typed reads and writes are made of a device's raw byte and
// bit access.
using System;
using System.Buffers.Binary;
using System.Text;

namespace HslCommunication.Core
{
    public abstract class NetDeviceBase
    {
        public ByteTransform ByteTransform { get; } = new ByteTransform();

        public abstract OperateResult<byte[]> Read(string address, ushort length);

        public abstract OperateResult<bool> ReadBool(string address);

        public abstract OperateResult Write(string address, byte[] value);

        public abstract OperateResult Write(string address, bool value);

        public OperateResult<short> ReadInt16(string address) => ReadValue(address, 2, ByteTransform.TransInt16);

        public OperateResult<ushort> ReadUInt16(string address) => ReadValue(address, 2, ByteTransform.TransUInt16);

        public OperateResult<int> ReadInt32(string address) => ReadValue(address, 4, ByteTransform.TransInt32);

        public OperateResult<uint> ReadUInt32(string address) => ReadValue(address, 4, ByteTransform.TransUInt32);

        public OperateResult<long> ReadInt64(string address) => ReadValue(address, 8, ByteTransform.TransInt64);

        public OperateResult<ulong> ReadUInt64(string address) => ReadValue(address, 8, ByteTransform.TransUInt64);

        public OperateResult<float> ReadFloat(string address) => ReadValue(address, 4, ByteTransform.TransSingle);

        public OperateResult<double> ReadDouble(string address) => ReadValue(address, 8, ByteTransform.TransDouble);

        /// <summary>
        /// Reads length bytes and takes them as ASCII text.
        /// </summary>
        public OperateResult<string> ReadString(string address, ushort length) => ReadValue(address, length, (buffer, index) => Encoding.ASCII.GetString(buffer, index, length));

        /// <summary>
        /// This stub writes big-endian bytes directly, whereas HslCommunication turns the value
        /// into bytes through the device's ByteTransform. For S7, whose transform is big-endian,
        /// both give the same bytes.
        /// </summary>
        public OperateResult Write(string address, short value) => Write(address, Bytes(2, b => BinaryPrimitives.WriteInt16BigEndian(b, value)));

        public OperateResult Write(string address, ushort value) => Write(address, Bytes(2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value)));

        public OperateResult Write(string address, int value) => Write(address, Bytes(4, b => BinaryPrimitives.WriteInt32BigEndian(b, value)));

        public OperateResult Write(string address, uint value) => Write(address, Bytes(4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value)));

        public OperateResult Write(string address, long value) => Write(address, Bytes(8, b => BinaryPrimitives.WriteInt64BigEndian(b, value)));

        public OperateResult Write(string address, ulong value) => Write(address, Bytes(8, b => BinaryPrimitives.WriteUInt64BigEndian(b, value)));

        public OperateResult Write(string address, float value) => Write(address, Bytes(4, b => BinaryPrimitives.WriteSingleBigEndian(b, value)));

        public OperateResult Write(string address, double value) => Write(address, Bytes(8, b => BinaryPrimitives.WriteDoubleBigEndian(b, value)));

        private OperateResult<T> ReadValue<T>(string address, ushort length, Func<byte[], int, T> trans)
        {
            OperateResult<byte[]> read = Read(address, length);
            if (!read.IsSuccess)
            {
                return OperateResult.CreateFailedResult<T>(read);
            }
            return OperateResult.CreateSuccessResult(trans(read.Content, 0));
        }

        private static byte[] Bytes(int length, Action<byte[]> fill)
        {
            byte[] buffer = new byte[length];
            fill(buffer);
            return buffer;
        }
    }
}
