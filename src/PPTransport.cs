namespace SelriRel;

// Sends one HTTP request for the engine.
public interface IHttpTransport
{
    HttpResponse Send(HttpRequest request);
}

// The request record the native engine hands to the transport callback.
internal unsafe struct PpHttpRequest
{
    /// <summary>
    /// Text fields are native pointers owned by the engine for the duration of the callback.
    /// </summary>
    public byte* Method;
    public byte* Url;
    public byte* Headers;
    public byte* Body;
    public nuint BodyLen;
    public uint TimeoutMs;
}

// The response record the transport callback fills in.
internal unsafe struct PpHttpResponse
{
    public int Status;
    public byte* Headers;
    /// <summary>
    /// Cap is the buffer size the engine provides; Len is what the callback wrote, and must not
    /// exceed Cap.
    /// </summary>
    public nuint HeadersCap;
    public nuint HeadersLen;
    public byte* Body;
    public nuint BodyCap;
    public nuint BodyLen;
}
