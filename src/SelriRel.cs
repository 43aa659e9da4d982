using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Win32.SafeHandles;

namespace SelriRel;

public static class SelriRelCore
{
    public static uint AbiVersion => Native.pp_abi_version();

    /// <summary>Code string for a <see cref="PpStatus"/>.</summary>
    public static string StatusCode(PpStatus s) => Native.CodeName(s);

    /// <summary>
    /// Converts a user-entered license key to canonical form and returns the
    /// status of the conversion.
    /// </summary>
    public static unsafe PpStatus NormalizeLicenseKey(string input, out string normalized)
    {
        var inputPtr = Native.Z(input);
        // The pinned input lives inside the delegate, since Native.Text may invoke it more than
        // once.
        normalized = Native.Text(
            (buf, cap, len) =>
            {
                fixed (byte* ip = inputPtr)
                {
                    return Native.pp_license_key_normalize(ip, buf, cap, len);
                }
            },
            out var code);

        // normalized holds the text the core wrote; its content on a non-Ok status is not set by
        // this method.
        return code;
    }
}

public sealed class SelriRelOptions
{
    /// <summary>Client configuration as JSON.</summary>
    public string ConfigJson { get; set; }

    /// <summary>Path to the JSON client configuration.</summary>
    public string ConfigPath { get; set; }

    /// <summary>Storage scope.</summary>
    public StoreScope StoreScope { get; set; }

    /// <summary>Device name.</summary>
    public string DeviceName { get; set; }

    /// <summary>State store.</summary>
    public IStateStore StateStore { get; set; }

    /// <summary>Key store.</summary>
    public IKeyStore KeyStore { get; set; }

    /// <summary>Clock.</summary>
    public IClock Clock { get; set; }

    /// <summary>HTTP transport.</summary>
    public IHttpTransport Http { get; set; }
}

public sealed class LicenceInfo
{
    /// <summary>
    /// Built only inside the library; the properties never change after construction.
    /// </summary>
    internal LicenceInfo(bool isActive, string status, DateTimeOffset? expiresAt, string message)
    {
        IsActive = isActive;
        Status = status;
        ExpiresAt = expiresAt;
        Message = message;
    }

    public bool IsActive { get; }
    public string Status { get; }
    public DateTimeOffset? ExpiresAt { get; }
    public string Message { get; }
}

public sealed class ActivationResult
{
    /// <summary>
    /// Built only inside the library; Message may be null.
    /// </summary>
    internal ActivationResult(bool ok, string message)
    {
        Ok = ok;
        Message = message;
    }

    public bool Ok { get; }
    public string Message { get; }
}
