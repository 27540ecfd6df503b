// Stands in for the HslCommunication library, written from this program's calls.
namespace HslCommunication.Core
{
    /// <summary>
    /// Reads numbers from a buffer at an index in one byte order.
    /// </summary>
    public interface IByteTransform
    {
        short TransInt16(byte[] buffer, int index);

        ushort TransUInt16(byte[] buffer, int index);

        int TransInt32(byte[] buffer, int index);

        uint TransUInt32(byte[] buffer, int index);

        float TransSingle(byte[] buffer, int index);
    }
}
