/*
 * Native declares the cdecl P/Invoke entry points of the native library and two helpers: Z turns
 * managed strings into NUL-terminated UTF-8, and Text retries a caller-supplied text producer with
 * a larger buffer while the library reports BufferTooSmall. Callbacks adapts an IHost to the
 * function-pointer table the library calls back through, and Table() copies the address of each
 * delegate held in a field into a PpHost struct. Every callback catches any exception, stores it
 * in the thread-static Pending and returns a status code instead. A caller that made a native call
 * on that thread can then read Pending.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SelriRel;

/// <summary>Raw P/Invoke declarations. Prefer <see cref="SelriRelClient"/>.</summary>
internal static class Native
{
    /// <summary>
    /// Every DllImport below names this library, and the runtime's probing adds the platform's file
    /// prefix and extension.
    /// </summary>
    internal const string Lib = "selrirel";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint pp_abi_version();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr pp_status_code(int status);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_keyset_new(byte* keysJson, out IntPtr keyset);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pp_keyset_free(IntPtr keyset);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_grant_verify(IntPtr keyset, byte* token, byte* contextJson, out IntPtr grant);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pp_grant_free(IntPtr grant);

    /// <summary>
    /// Uses the same buf, cap and outLen shape as pp_client_status and pp_client_last_error, so
    /// once its input is bound it can be passed to Text.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_license_key_normalize(byte* input, byte* buf, nuint cap, nuint* outLen);

    /// <summary>
    /// The PpHost table comes from Callbacks.Table(). The delegates behind its pointers must
    /// outlive the returned client, which is why ClientHandle holds the Callbacks object.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_new(byte* configJson, PpHost* host, out IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pp_client_free(IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_activate_with_key(IntPtr client, byte* key, byte* deviceName);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pp_client_refresh(IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pp_client_deactivate(IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pp_client_persist(IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_has_feature(IntPtr client, byte* code, byte* result);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_feature_value(IntPtr client, byte* code, PpLimit* result);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_status(IntPtr client, byte* buf, nuint cap, nuint* outLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_last_error(IntPtr client, byte* buf, nuint cap, nuint* outLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pp_client_checkout_seat(IntPtr client, uint borrowHours);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pp_client_renew_seat(IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pp_client_release_seat(IntPtr client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_create_offline_request(
        IntPtr client, int kind, byte* deviceName, byte* buf, nuint cap, nuint* outLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static unsafe extern int pp_client_import_offline_response(IntPtr client, byte* text);

    /// <summary>
    /// PtrToStringAnsi yields null for a zero pointer, and that case becomes "unknown".
    /// </summary>
    internal static string CodeName(PpStatus s)
        => Marshal.PtrToStringAnsi(pp_status_code((int)s)) ?? "unknown";

    /// <summary>NUL-terminated UTF-8, for inputs the library only reads.</summary>
    internal static byte[] Z(string s)
    {
        // A NUL inside the string would end the C string early, so the native side would read a
        // shortened value.
        if (s.IndexOf('\0') >= 0) throw new ArgumentException("String contains a NUL character.");
        // The extra byte stays zero from allocation and serves as the terminator; for example,
        // "ab" becomes {0x61, 0x62, 0}.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    /// <summary>Calls a text producer, growing the buffer until the text fits.</summary>
    internal static unsafe string Text(TextFn f, out PpStatus status)
    {
        // The loop starts at 256 bytes. For example, a 300-byte result first fails with n = 300,
        // then a 301-byte buffer is allocated and the second call succeeds.
        var buf = new byte[256];
        while (true)
        {
            nuint n = 0;
            int st;
            // fixed pins the array only for this one call, so the producer must not keep p
            // afterward.
            fixed (byte* p = buf)
                st = f(p, (nuint)buf.Length, &n);
            status = (PpStatus)st;
            // Only the n bytes reported are decoded, not the whole buffer.
            if (st == (int)PpStatus.Ok) return Encoding.UTF8.GetString(buf, 0, (int)n);
            // Any other failure yields an empty string, and the code stays available to the caller
            // through status.
            if (st != (int)PpStatus.BufferTooSmall) return "";
            buf = new byte[(int)n + 1];
        }
    }

    /// <summary>
    /// Callers wrap a native call in a lambda that binds the client and any inputs, leaving only
    /// the buffer arguments for Text to supply.
    /// </summary>
    internal unsafe delegate int TextFn(byte* buf, nuint cap, nuint* len);
}

/// <summary>
/// The C entry points the library calls back into. Their managed delegates are held in
/// fields here; <see cref="ClientHandle"/> keeps this object alive.
/// </summary>
internal sealed partial class Callbacks
{
    private readonly IHost _host;

    /// <summary>
    /// Each method group is turned into a delegate once here, and Table() reads these same
    /// instances, so the native pointers refer to delegates rooted by this object.
    /// </summary>
    internal unsafe Callbacks(IHost host)
    {
        _host = host;
        _load = Load;
        _save = Save;
        _clear = Clear;
        _keyInit = KeyInit;
        _keySign = KeySign;
        _clock = Clock;
        _http = Http;
    }

    /// <summary>
    /// StructSize carries sizeof(PpHost) as compiled here, so the library receives the table's size
    /// along with its pointers.
    /// </summary>
    internal unsafe PpHost Table() => new()
    {
        StructSize = (uint)sizeof(PpHost),
        StateLoad = Marshal.GetFunctionPointerForDelegate(_load),
        StateSave = Marshal.GetFunctionPointerForDelegate(_save),
        StateClear = Marshal.GetFunctionPointerForDelegate(_clear),
        KeyInit = Marshal.GetFunctionPointerForDelegate(_keyInit),
        KeySign = Marshal.GetFunctionPointerForDelegate(_keySign),
        ClockObserve = Marshal.GetFunctionPointerForDelegate(_clock),
        HttpSend = Marshal.GetFunctionPointerForDelegate(_http),
    };

    /// <summary>
    /// A host exception must not cross the boundary, so it is stored here, per thread,
    /// for the caller to pick up.
    /// </summary>
    [ThreadStatic] internal static Exception? Pending;

    /// <summary>
    /// A later failure on the same thread overwrites an exception that has not yet been read.
    /// </summary>
    private int Fail(Exception e, PpStatus status) { Pending = e; return (int)status; }

    /// <summary>
    /// The byte length is written to outLen before the capacity check. For example, a 500-byte
    /// state with cap 256 sets outLen to 500 and returns BufferTooSmall without copying anything.
    /// </summary>
    private unsafe int Load(nint ud, byte* buf, nuint cap, nuint* outLen)
    {
        try
        {
            var s = _host.Load();
            // Null means there is no state. An empty string is different: it passes through and
            // returns Ok with a length of zero.
            if (s is null) return (int)PpStatus.NoState;

            var bytes = Encoding.UTF8.GetBytes(s);
            *outLen = (nuint)bytes.Length;
            if ((nuint)bytes.Length > cap) return (int)PpStatus.BufferTooSmall;

            Marshal.Copy(bytes, 0, (IntPtr)buf, bytes.Length);
            return (int)PpStatus.Ok;
        }
        catch (Exception e) { return Fail(e, PpStatus.Host); }
    }

    /// <summary>
    /// Exactly len bytes are decoded, so the state does not need a terminator.
    /// </summary>
    private unsafe int Save(nint ud, byte* state, nuint len)
    {
        try { _host.Save(Encoding.UTF8.GetString(state, (int)len)); return (int)PpStatus.Ok; }
        catch (Exception e) { return Fail(e, PpStatus.Host); }
    }

    private int Clear(nint ud)
    {
        try { _host.Clear(); return (int)PpStatus.Ok; }
        catch (Exception e) { return Fail(e, PpStatus.Host); }
    }

    private unsafe int KeyInit(nint ud, byte* ns, byte* outXy64)
    {
        try
        {
            // A null namespace pointer reaches the host as an empty string.
            var xy = _host.Init(Marshal.PtrToStringUTF8((IntPtr)ns) ?? "");
            // Any length other than 64 is thrown, and the catch turns it into a Host status.
            if (xy is null || xy.Length != 64)
                throw new InvalidOperationException("IKeyStore.Init must return 64 bytes (x || y).");
            Marshal.Copy(xy, 0, (IntPtr)outXy64, 64);
            return (int)PpStatus.Ok;
        }
        catch (Exception e) { return Fail(e, PpStatus.Host); }
    }

    private unsafe int Clock(nint ud, PpClockSample* outSample)
    {
        try
        {
            var sample = _host.Observe();
            // A null boot id is treated as empty.
            var id = Encoding.UTF8.GetBytes(sample.BootId ?? "");
            // The id and its terminator must fit the 64-byte field, so a longer id is refused
            // rather than cut.
            if (id.Length > 63)
                throw new InvalidOperationException("IClock.Observe must return a boot id of at most 63 UTF-8 bytes.");
            outSample->MonotonicMs = sample.MonotonicMs;
            // The boolean crosses the boundary as a single byte, 1 or 0.
            outSample->Confident = (byte)(sample.Confident ? 1 : 0);
            Marshal.Copy(id, 0, (IntPtr)outSample->BootId, id.Length);
            // For example, a 10-byte id fills BootId[0..9] and sets BootId[10] to 0.
            outSample->BootId[id.Length] = 0;
            return (int)PpStatus.Ok;
        }
        catch (Exception e) { return Fail(e, PpStatus.Host); }
    }

    /// <summary>
    /// The 32-byte digest is copied into a managed array before the host sees it. Unlike the other
    /// callbacks, failures here report PpStatus.Signer.
    /// </summary>
    private unsafe int KeySign(nint ud, byte* digest32, byte* outSig64)
    {
        try
        {
            var d = new byte[32];
            Marshal.Copy((IntPtr)digest32, d, 0, 32);
            var sig = _host.Sign(d);
            if (sig is null || sig.Length != 64)
                throw new InvalidOperationException("IKeyStore.Sign must return 64 bytes (r || s).");
            Marshal.Copy(sig, 0, (IntPtr)outSig64, 64);
            return (int)PpStatus.Ok;
        }
        catch (Exception e) { return Fail(e, PpStatus.Signer); }
    }

    private unsafe int Http(nint ud, PpHttpRequest* req, PpHttpResponse* resp)
    {
        try
        {
            var headers = ParseHeaders(Marshal.PtrToStringUTF8((IntPtr)req->Headers) ?? "");

            byte[]? body = null;
            // A null body pointer leaves body null, while a non-null pointer with BodyLen 0 gives
            // an empty array.
            if (req->Body != null)
            {
                body = new byte[(int)req->BodyLen];
                Marshal.Copy((IntPtr)req->Body, body, 0, body.Length);
            }

            var r = _host.Send(new HttpRequest(
                Marshal.PtrToStringUTF8((IntPtr)req->Method) ?? "",
                Marshal.PtrToStringUTF8((IntPtr)req->Url) ?? "",
                headers, body, req->TimeoutMs));

            // Response headers are written back as "Name: value\r\n" lines, the same form
            // ParseHeaders reads.
            var sb = new StringBuilder();
            foreach (var h in r.Headers) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            var hb = Encoding.UTF8.GetBytes(sb.ToString());

            // Both sizes are checked before anything is written, so an oversized response leaves
            // resp untouched and surfaces as a Host status.
            if ((nuint)r.Body.Length > resp->BodyCap || (nuint)hb.Length > resp->HeadersCap)
                throw new InvalidOperationException("HTTP response larger than the buffers the library offered.");

            resp->Status = r.Status;
            Marshal.Copy(hb, 0, (IntPtr)resp->Headers, hb.Length);
            resp->HeadersLen = (nuint)hb.Length;
            Marshal.Copy(r.Body, 0, (IntPtr)resp->Body, r.Body.Length);
            resp->BodyLen = (nuint)r.Body.Length;
            return (int)PpStatus.Ok;
        }
        catch (Exception e) { return Fail(e, PpStatus.Host); }
    }

    /// <summary>
    /// Splits the block on CRLF and drops empty lines. The name is the text before the first colon,
    /// and the value is the rest with leading spaces removed. A repeated name keeps its last value,
    /// and lookups ignore case. For example, "Content-Type: text/plain\r\nX: a:b" gives
    /// Content-Type=text/plain and X=a:b.
    /// </summary>
    internal static Dictionary<string, string> ParseHeaders(string block)
    {
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in block.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            int i = line.IndexOf(':');
            // i > 0 skips lines that have no colon or that begin with one.
            if (i > 0) h[line.Substring(0, i)] = line.Substring(i + 1).TrimStart(' ');
        }
        return h;
    }

    // Fields keep the delegates alive; Table() takes their native addresses,
    // which stay valid because the pointers are built over these same fields.
    private readonly StateLoadFn _load;
    private readonly StateSaveFn _save;
    private readonly StateClearFn _clear;
    private readonly KeyInitFn _keyInit;
    private readonly KeySignFn _keySign;
    private readonly ClockFn _clock;
    private readonly HttpFn _http;

    /// <summary>
    /// Cdecl makes the generated stubs match the convention of the imports. No callback here reads
    /// ud.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int StateLoadFn(nint ud, byte* buf, nuint cap, nuint* outLen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int StateSaveFn(nint ud, byte* state, nuint len);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int StateClearFn(nint ud);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int KeyInitFn(nint ud, byte* ns, byte* outXy64);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int KeySignFn(nint ud, byte* digest32, byte* outSig64);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int ClockFn(nint ud, PpClockSample* outSample);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate int HttpFn(nint ud, PpHttpRequest* req, PpHttpResponse* resp);
}
