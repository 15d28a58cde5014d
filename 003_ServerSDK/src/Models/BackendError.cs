/*
 * Error payload with a numeric code, a message and optional details; the enum constructor stores
 * the enum's integer value, so eErr0 becomes 0.
 */
namespace Models;

public class BackendError
{
    public enum eErrorCode
    {
        eErr0
    }

    public int Code { get; set; }
    public string Message { get; set; }
    public object? Details { get; set; }

    public BackendError(int code, string message)
    {
        Code = code;
        Message = message;
    }

    public BackendError(eErrorCode errorCode, string message, object? details)
        : this((int)errorCode, message)
    {
        Details = details;
    }
}
