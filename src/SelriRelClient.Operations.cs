using System;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelriRel;

public sealed partial class SelriRelClient
{
    /// <summary>
    /// Returns the core's status code; 0 is success.
    /// </summary>
    private delegate int NativeCall(IntPtr client);

    /// <summary>
    /// Writes up to cap bytes into buf and the text length into len.
    /// </summary>
    private unsafe delegate int NativeText(IntPtr client, byte* buf, nuint cap, nuint* len);

    /// <summary>
    /// Joins a refresh already in flight, otherwise starts one. A failed
    /// refresh surfaces on the call that ran it and on the joiners.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellationToken);
        }

        if (Volatile.Read(ref _disposed) != 0)
        {
            return Task.FromException(new ObjectDisposedException(nameof(SelriRelClient)));
        }

        // The shared task never faults, since RunGated captures the error, so each caller rethrows
        // it here itself.
        return StartOrJoinRefresh()
            .ContinueWith(
                t =>
                {
                    // GetAwaiter(), not .Result: the caller gets the failure
                    // itself rather than an AggregateException.
                    Rethrow(t.GetAwaiter().GetResult());
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    // Rethrows the gate result's captured failure, preserving its original
    // stack trace.
    private static void Rethrow(GatedResult r)
    {
        if (r.Error != null)
        {
            ExceptionDispatchInfo.Capture(r.Error).Throw();
        }
    }

    // Joins a refresh still running or starts one. Holding _refreshLock
    // across the start keeps two starters from both passing the check.
    private Task<GatedResult> StartOrJoinRefresh()
    {
        lock (_refreshLock)
        {
            // A completed task is replaced, so a later call starts a fresh refresh instead of
            // seeing an old result.
            if (_refreshTask != null && !_refreshTask.IsCompleted)
            {
                return _refreshTask;
            }

            // Assigned inside the lock so RefreshInFlight sees the task the moment it exists.
            return _refreshTask = _gate.RunAsync(() => RunGated(Native.pp_client_refresh), RaiseChanged);
        }
    }

    /// <summary>Checks out a seat, borrowed for <paramref name="borrowHours"/> hours
    /// when given, and returns the lease the status then holds. Rejected
    /// when <c>borrowHours</c> is negative.</summary>
    public Task<SeatLease> CheckoutSeatAsync(int? borrowHours = null, CancellationToken cancellationToken = default)
    {
        if (borrowHours is < 0)
        {
            return Task.FromException<SeatLease>(new ArgumentOutOfRangeException(nameof(borrowHours)));
        }

        // ?? 0 == "no borrow requested".
        var hours = (uint)(borrowHours ?? 0);

        SeatLease lease = null;
        return Exclusive(
                c =>
                {
                    var rc = Native.pp_client_checkout_seat(c, hours);
                    if (rc == 0)
                    {
                        // Read inside the gate, so no other gated call can change the lease
                        // between checkout and this read.
                        lease = StatusOf(c).Lease;
                    }

                    return rc;
                },
                cancellationToken)
            .ContinueWith(
                t =>
                {
                    // Throws first: a failure outranks the missing lease.
                    t.GetAwaiter().GetResult();
                    // The captured lease stays null when the core call failed, so the throw above
                    // always runs first.
                    return lease ?? throw new InvalidOperationException("The status holds no lease after a checkout.");
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    /// <summary>Renews the seat through the call gate.</summary>
    public Task RenewSeatAsync(CancellationToken cancellationToken = default)
    {
        return Exclusive(Native.pp_client_renew_seat, cancellationToken);
    }

    /// <summary>Releases the seat through the call gate.</summary>
    public Task ReleaseSeatAsync(CancellationToken cancellationToken = default)
    {
        return Exclusive(Native.pp_client_release_seat, cancellationToken);
    }

    /// <summary>
    /// Starts offline activation through the client and returns the request
    /// envelope.
    /// </summary>
    public unsafe string CreateOfflineRequest(OfflineRequestKind kind, string deviceName = null)
    {
        // Converted before entering the gate so the gate is held only for the core call.
        var devicePtr = deviceName == null ? null : Native.Z(deviceName);

        string result = null;
        ExclusiveSync(c =>
        {
            // One byte more than 8192; the core is told the full length as its capacity.
            var buf = new byte[8192 + 1];
            nuint got = default;
            int rc;

            fixed (byte* dp = devicePtr)
            fixed (byte* bp = buf)
            {
                // A null device name passes a null pointer, since fixed over a null array yields
                // null.
                rc = Native.pp_client_create_offline_request(c, (int)kind, dp, bp, (nuint)buf.Length, &got);
            }

            if (rc == 0)
            {
                // got is the length the core wrote; bytes past it are not decoded.
                result = Encoding.UTF8.GetString(buf, 0, (int)got);
            }

            return rc;
        });

        // Null only if the core returned success without running the closure, which the gate path
        // does not do.
        return result;
    }

    /// <summary>
    /// Imports an offline response envelope, which the core verifies and
    /// records.
    /// </summary>
    public unsafe void ImportOfflineResponse(string response)
    {
        if (response == null)
        {
            throw new ArgumentNullException(nameof(response));
        }

        var envelopePtr = Native.Z(response);
        ExclusiveSync(c =>
        {
            fixed (byte* bp = envelopePtr)
            {
                return Native.pp_client_import_offline_response(c, bp);
            }
        });
    }

    /// <summary>Deactivates the client on a background thread and re-samples the
    /// seat heartbeat afterwards.</summary>
    public Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () =>
            {
                // Runs outside the gate, so RaiseChanged is not called and StatusChanged is not
                // raised for deactivation.
                Call(Native.pp_client_deactivate);

                // Deactivation may drop the heartbeat field; resampling then stops the timer.
                UpdateHeartbeat();
            },
            cancellationToken);
    }

    /// <summary>
    /// Writes the client's state through to its <see cref="IStateStore"/>;
    /// fails with a <see cref="SelriRelException"/> when it cannot be
    /// written.
    /// </summary>
    public void Persist()
    {
        Call(Native.pp_client_persist);
    }
}
