// Stands in for the HslCommunication library, written from this program's calls.
using System;
using System.Buffers.Binary;

namespace HslCommunication.Core
{
    /// <summary>
    /// Big-endian numbers, the byte order of an S7 controller.
    /// </summary>
    public class ReverseBytesTransform : IByteTransform
    {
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

        public float TransSingle(byte[] buffer, int index)
        {
            return BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(index));
        }
    }
}
