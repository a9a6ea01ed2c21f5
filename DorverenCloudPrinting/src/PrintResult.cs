/*
 * Holds a success flag with an optional error code and message, which default to 0 and null when
 * they are not given.
 */
namespace Dorveren.Cloud.Printing
{
    public class PrintResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        public PrintResult(bool success,
            int code = 0, string message = null)
        {
            Success = success;
            ErrorCode = code;
            ErrorMessage = message;
        }
    }
}
