// Stands in for the HslCommunication library, written from this program's calls.
namespace HslCommunication.Core
{
    /// <summary>
    /// A record of ReadCount bytes that reads itself from and writes itself to a block.
    /// </summary>
    public interface IDataTransfer
    {
        ushort ReadCount { get; }

        void ParseSource(byte[] Content);

        byte[] ToSource();
    }
}
