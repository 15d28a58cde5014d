namespace Models;

/// <summary>Envelope of every API answer.</summary>
public class Response<T>
{
    public bool Success { get; set; }
    public T? ResponseData { get; set; }
    public BackendError? ErrorData { get; set; }
}
