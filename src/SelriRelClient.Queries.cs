using System;

namespace SelriRel;

public sealed partial class SelriRelClient
{
    /// <summary>
    /// When the next refresh is due, from the status's refresh delay, or null
    /// when nothing is scheduled.
    /// </summary>
    public DateTimeOffset? NextRefreshDue
    {
        get
        {
            var status = ReadStatus();
            if (status.RefreshInSeconds == null)
            {
                return null;
            }

            // Relative to now, so two reads return different instants for the same status.
            return DateTimeOffset.UtcNow.AddSeconds(status.RefreshInSeconds.Value);
        }
    }

    /// <summary>Host-facing feature probe. The read also runs the auto-refresh check
    /// when due; the answer returned is the one computed before a refresh can
    /// land.</summary>
    public unsafe bool HasFeature(string code)
    {
        byte hasFeature = 0;
        // Converted outside the closure so the native core sees one stable buffer.
        var codePtr = Native.Z(code);
        Call(c =>
        {
            byte hf = 0;
            int rc;

            fixed (byte* cop = codePtr)
            {
                rc = Native.pp_client_has_feature(c, cop, &hf);
            }

            // Copied out even on failure; Call then throws before it is used.
            hasFeature = hf;
            return rc;
        });

        // Run only after a successful read; a failed read throws from Call first.
        MaybeRefresh(null);
        return hasFeature != 0;
    }

    /// <summary>Host-facing feature-limit read, with the same auto-refresh check as
    /// <see cref="HasFeature"/>.</summary>
    public unsafe Limit FeatureValue(string code)
    {
        PpLimit lim = default;
        var codePtr = Native.Z(code);
        Call(c =>
        {
            PpLimit result = default;
            int rc;

            fixed (byte* cop = codePtr)
            {
                rc = Native.pp_client_feature_value(c, cop, &result);
            }

            lim = result;
            return rc;
        });

        MaybeRefresh(null);
        // Value is kept as given even when Unlimited is set.
        return new Limit(lim.Unlimited != 0, lim.Value);
    }

    /// <summary>The client's structured status.</summary>
    public ClientStatus Status()
    {
        var s = ReadStatus();
        MaybeRefresh(s);
        return s;
    }

    // shared with MaybeRefresh rather than calling Status() — which would
    // re-enter it for nothing.
    private unsafe ClientStatus ReadStatus()
    {
        var json = Text(Native.pp_client_status, out var status);
        if (status != PpStatus.Ok)
        {
            throw new SelriRelException(status, null, null);
        }

        // The status text is parsed here; a refresh later does not change this object.
        return new ClientStatus(json);
    }

    /// <summary>
    /// Takes a raw pointer for callers that already hold a reference and may be inside the gate.
    /// </summary>
    private static unsafe ClientStatus StatusOf(IntPtr c)
    {
        var json = Native.Text((byte* buf, nuint cap, nuint* len) => Native.pp_client_status(c, buf, cap, len),
            out var status);

        if (status != PpStatus.Ok)
        {
            throw new SelriRelException(status, null, null);
        }

        return new ClientStatus(json);
    }
}
