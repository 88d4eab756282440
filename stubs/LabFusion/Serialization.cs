// Stand-in for LabFusion's message serializer: INetSerializable data is written field by field into
// a byte buffer by NetWriter and read back in the same order by NetReader (little-endian; strings and
// byte arrays carry an int length, -1 for null).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref int value);
        void SerializeValue(ref uint value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref byte[] value);
    }

    public static class NetSerializerUnityExtensions
    {
        public static void SerializeValue(this INetSerializer serializer, ref Vector3 value)
        {
            float x = value.x, y = value.y, z = value.z;
            serializer.SerializeValue(ref x);
            serializer.SerializeValue(ref y);
            serializer.SerializeValue(ref z);
            if (serializer.IsReader) value = new Vector3(x, y, z);
        }
    }

    public sealed class NetWriter : INetSerializer
    {
        private byte[] _buf;
        private int _len;

        public NetWriter(int capacity = 64)
        {
            _buf = new byte[Math.Max(capacity, 16)];
        }

        public bool IsReader => false;

        public byte[] ToArray()
        {
            byte[] o = new byte[_len];
            Buffer.BlockCopy(_buf, 0, o, 0, _len);
            return o;
        }

        private Span<byte> Take(int n)
        {
            if (_len + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
            Span<byte> s = _buf.AsSpan(_len, n);
            _len += n;
            return s;
        }

        public void SerializeValue(ref byte value) => Take(1)[0] = value;
        public void SerializeValue(ref bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void SerializeValue(ref ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void SerializeValue(ref int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void SerializeValue(ref uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void SerializeValue(ref float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);

        public void SerializeValue(ref string value)
        {
            byte[] b = value == null ? null : Encoding.UTF8.GetBytes(value);
            SerializeValue(ref b);
        }

        public void SerializeValue(ref byte[] value)
        {
            int n = value?.Length ?? -1;
            SerializeValue(ref n);
            if (n > 0) value.AsSpan().CopyTo(Take(n));
        }
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly byte[] _buf;
        private int _pos;

        public NetReader(byte[] bytes)
        {
            _buf = bytes ?? Array.Empty<byte>();
        }

        public bool IsReader => true;

        private ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || _pos + n > _buf.Length)
                throw new EndOfStreamException($"message ends after {_buf.Length} bytes, {n} more wanted at {_pos}");
            ReadOnlySpan<byte> s = _buf.AsSpan(_pos, n);
            _pos += n;
            return s;
        }

        public void SerializeValue(ref byte value) => value = Take(1)[0];
        public void SerializeValue(ref bool value) => value = Take(1)[0] != 0;
        public void SerializeValue(ref ushort value) => value = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void SerializeValue(ref int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void SerializeValue(ref uint value) => value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void SerializeValue(ref float value) => value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public void SerializeValue(ref string value)
        {
            byte[] b = null;
            SerializeValue(ref b);
            value = b == null ? null : Encoding.UTF8.GetString(b);
        }

        public void SerializeValue(ref byte[] value)
        {
            int n = 0;
            SerializeValue(ref n);
            value = n < 0 ? null : Take(n).ToArray();
        }
    }
}
