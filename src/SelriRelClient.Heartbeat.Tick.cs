using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace SelriRel;

public sealed partial class SelriRelClient
{
    /// <summary>Re-samples the heartbeat delay from the client's current
    /// status: stops the timer once the client is disposed, auto refresh is
    /// off, or the status has no heartbeat; leaves it as it is when the status
    /// cannot be read; otherwise re-arms it.</summary>
    private void UpdateHeartbeat()
    {
        ClientStatus status = null;
        try
        {
            // Outside the lock so a slow core read does not block Dispose.
            status = ReadStatus();
        }
        catch (Exception)
        {
            // Handled below: an unreadable status leaves the timer as it is.
        }

        lock (_beatLock)
        {
            // Disposal wins even when the status could not be read.
            if (Volatile.Read(ref _disposed) != 0 ||
                (status != null && (!_autoRefresh || status.HeartbeatInSeconds == null)))
            {
                _beat?.Dispose();
                _beat = null;
                return;
            }

            if (status == null)
            {
                // A transient read fault: the existing beat keeps its
                // schedule.
                return;
            }

            // Floored at zero: a negative delay fires at once.
            var delay = (long)Math.Max(HeartbeatDelay(status).TotalMilliseconds, 0);

            // Both branches are one-shot (an infinite period); each Beat re-arms through RunGated.
            if (_beat == null)
            {
                _beat = new Timer(
                    _ => Beat(), null,
                    delay, Timeout.Infinite);
            }
            else
            {
                // Change resets the due time, so a re-arm after an early beat never fires twice.
                _beat.Change(delay, Timeout.Infinite);
            }
        }
    }

    // Best-effort: renews the seat through the gate unless the status no
    // longer has a heartbeat. RunGated re-arms the timer on completion; a
    // faulted attempt re-arms it here.
    private void Beat()
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // A heartbeat waits its turn behind any gated call rather than running beside it.
            _gate.RunAsync(() => RunGated(c =>
            {
                // A status without a heartbeat retires the schedule rather
                // than renewing on it.
                if (StatusOf(c).HeartbeatInSeconds == null)
                {
                    // Returning 0 still takes the RunGated path, which finds no heartbeat and
                    // stops the timer.
                    return 0;
                }

                return Native.pp_client_renew_seat(c);
            }), RaiseChanged).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // RunGated captures errors, so this runs only if the gate's own task faulted.
                    UpdateHeartbeat();
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
        }
        catch (Exception)
        {
            // A synchronous failure from the gate still re-arms the timer so the heartbeat does
            // not stop silently.
            UpdateHeartbeat();
        }
    }
}
