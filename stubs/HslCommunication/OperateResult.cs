// Replacement for HslCommunication (not served by the NuGet registry here): the result type that
// every call returns. Only the members that the drivers use are here.
namespace HslCommunication
{
    /// <summary>
    /// The outcome of one call. A new result is unsuccessful with a nonzero ErrorCode until
    /// something fills it.
    /// </summary>
    public class OperateResult
    {
        public OperateResult()
        {
        }

        public OperateResult(string message)
        {
            Message = message;
        }

        public bool IsSuccess { get; set; }

        public int ErrorCode { get; set; } = 10000;

        public string Message { get; set; } = "Unknown error";

        public static OperateResult CreateSuccessResult()
        {
            return new OperateResult { IsSuccess = true, ErrorCode = 0, Message = "Success" };
        }

        public static OperateResult<T> CreateSuccessResult<T>(T content)
        {
            return new OperateResult<T> { IsSuccess = true, ErrorCode = 0, Message = "Success", Content = content };
        }

        public static OperateResult<T> CreateFailedResult<T>(OperateResult result)
        {
            return new OperateResult<T> { ErrorCode = result.ErrorCode, Message = result.Message };
        }
    }

    public class OperateResult<T> : OperateResult
    {
        public OperateResult()
        {
        }

        public OperateResult(string message) : base(message)
        {
        }

        public T Content { get; set; }
    }
}
