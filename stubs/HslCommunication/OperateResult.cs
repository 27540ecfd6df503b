// Stands in for the HslCommunication library, written from this program's calls.
namespace HslCommunication
{
    /// <summary>
    /// The outcome of one read or write on a server's memory.
    /// </summary>
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// A read's outcome; a failed read leaves Content at the type's default.
    /// </summary>
    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }
    }
}
