using System;
using System.Runtime.InteropServices;

namespace SelriRel;

/// <summary>
/// Owns a native client. The delegates inside the callback table are kept alive for exactly
/// as long as this handle.
/// </summary>
internal sealed class ClientHandle : SafeHandle
{
    /// <summary>
    /// The native client holds raw pointers into these delegates, so this reference must live
    /// exactly as long as the native handle.
    /// </summary>
    internal readonly Callbacks KeepAlive;

    internal ClientHandle(IntPtr h, Callbacks cb) : base(IntPtr.Zero, ownsHandle: true)
    {
        SetHandle(h);
        KeepAlive = cb;
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        // SafeHandle runs this at most once, and never for a zero handle.
        Native.pp_client_free(handle);
        return true;
    }
}
