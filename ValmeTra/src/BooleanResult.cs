/*
 * Carries an operation's outcome as a success flag, message and error code.
 */
namespace ValmeTra
{
    public class BooleanResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
    }
}
