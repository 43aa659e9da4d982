using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelriRel;

public sealed partial class SelriRelClient
{
    // Runs a core call through the gate and rethrows its failure.
    private Task Exclusive(NativeCall f, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellationToken);
        }

        if (Volatile.Read(ref _disposed) != 0)
        {
            return Task.FromException(new ObjectDisposedException(nameof(SelriRelClient)));
        }

        return _gate.RunAsync(() => RunGated(f), RaiseChanged)
            .ContinueWith(
                t =>
                {
                    // GetAwaiter(), not .Result, same as RefreshAsync.
                    Rethrow(t.GetAwaiter().GetResult());
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    // Synchronous counterpart of Exclusive.
    private void ExclusiveSync(NativeCall f)
    {
        ThrowIfDisposed();
        // Runs on the calling thread and blocks while another gated call holds the gate.
        Rethrow(_gate.Run(() => RunGated(f), RaiseChanged));
    }

    // Raises StatusChanged for a gated call that changed the status; a
    // handler's exception is swallowed.
    private void RaiseChanged(GatedResult r)
    {
        if (r.Changed == null || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            // Runs after the gated call, so a handler may itself make gated calls.
            StatusChanged?.Invoke(this, r.Changed);
        }
        catch (Exception)
        {
        }
    }

    // Runs a core call inside the gate. Captures its failure rather than
    // throwing, saves state instead when the client was disposed, then
    // re-arms the heartbeat and reports the new status when its fingerprint
    // changed.
    private unsafe GatedResult RunGated(NativeCall f)
    {
        var added = false;
        try
        {
            _h.DangerousAddRef(ref added);
            var c = _h.DangerousGetHandle();
            // Dispose skips its own save while the gate is busy, so this save takes its place.
            if (Volatile.Read(ref _disposed) != 0)
            {
                Native.pp_client_persist(c);
                return new GatedResult(new ObjectDisposedException(nameof(SelriRelClient)), null);
            }

            Func<ClientStatus> read = () => StatusOf(c);
            // Taken before the call, so only a change made by this call raises StatusChanged.
            var before = Fingerprint(read);
            // Cleared only after the fingerprint read, so a callback fault during that read is not
            // blamed on this call.
            Callbacks.Pending = null;
            var rc = f(c);
            Exception error = null;
            if (rc != 0)
            {
                var detail = Native.Text(
                    (byte* buf, nuint cap, nuint* len) => Native.pp_client_last_error(c, buf, cap, len),
                    out var lastStatus);
                error = new SelriRelException(
                    (PpStatus)rc, lastStatus == PpStatus.Ok && detail != "null" ? detail : null, Callbacks.Pending);
            }

            // Checked again because Dispose may have run during the core call.
            if (Volatile.Read(ref _disposed) != 0)
            {
                Native.pp_client_persist(c);
                return new GatedResult(error, null);
            }

            // Makes the next read look at once at the status this call left.
            Interlocked.Exchange(ref _nextLookMs, 0);
            UpdateHeartbeat();
            var after = Fingerprint(read);
            ClientStatus changed = null;
            // An unreadable status on either side raises no event rather than a false change.
            if (before != null && after != null && before != after)
            {
                try
                {
                    changed = read();
                }
                catch (Exception)
                {
                }
            }

            return new GatedResult(error, changed);
        }
        catch (Exception e)
        {
            return new GatedResult(e, null);
        }
        finally
        {
            if (added)
            {
                _h.DangerousRelease();
            }
        }
    }

    // The status fields whose change raises StatusChanged, or null when the
    // status cannot be read.
    private static string Fingerprint(Func<ClientStatus> read)
    {
        try
        {
            var s = read();
            // A null lease adds an empty kind, so a lease gained or dropped changes the
            // fingerprint.
            return s.Status + "|" + s.TermsDigest + "|" + s.Lease?.Kind;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
