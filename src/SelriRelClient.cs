using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace SelriRel;

// Wrapper over the native licensing core. Owns a client handle and serialises
// mutating calls through a CallGate; reads go straight to the core.
[System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000")]
public sealed partial class SelriRelClient : IDisposable
{
    // How often a read looks at the status to see whether a refresh is due,
    // and how often a deferred state save is made.
    private const long LookEveryMs = 60_000;
    /// <summary>
    /// Deferred saves run no more often than this, counted from the first read that reaches the
    /// save check.
    /// </summary>
    private const long PersistEveryMs = 3_600_000;

    /// <summary>
    /// Monotonic, so wall-clock changes neither delay nor hasten the look and save deadlines.
    /// </summary>
    private static readonly Stopwatch Since = Stopwatch.StartNew();

    private readonly ClientHandle _h;
    private readonly CallGate _gate = new();
    private readonly object _refreshLock = new();
    private readonly object _beatLock = new();
    private readonly bool _autoRefresh;

    // Concurrent auto-refresh triggers and RefreshAsync share one core
    // refresh. Guarded by _refreshLock.
    private Task<GatedResult> _refreshTask;
    /// <summary>
    /// Zero means no save deadline is set yet; the first due look only sets it.
    /// </summary>
    private long _persistAtMs;
    /// <summary>
    /// Zero means the next read looks at once; a gated call resets it so the new status is looked
    /// at promptly.
    /// </summary>
    private long _nextLookMs;
    /// <summary>
    /// 0 while live, 1 once disposed; switched with Interlocked so Dispose runs its body only once.
    /// </summary>
    private int _disposed;

    // One-shot seat heartbeat timer, re-armed by UpdateHeartbeat after the
    // delay the current status states.
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Reliability", "CA2213:Disposable fields should be disposed",
        Justification = "Disposed and nulled by Dispose() under _beatLock.")]
    private Timer _beat;

    // Clock source in milliseconds; replaceable for tests.
    internal Func<long> NowMs = () => Since.ElapsedMilliseconds;

    // Raised when a gated call changes the client's status.
    public event EventHandler<ClientStatus> StatusChanged;

    public SelriRelClient(string configJson, IHost host)
        : this(configJson, host, null)
    {
    }

    // options.AutoRefresh (default true) controls both the auto-refresh read
    // path and the seat heartbeat.
    public unsafe SelriRelClient(string configJson, IHost host, ClientOptions options)
    {
        // Read before the argument checks, so a null options object means the defaults rather than
        // a failure.
        _autoRefresh = options?.AutoRefresh ?? true;
        if (configJson == null)
        {
            throw new ArgumentNullException(nameof(configJson));
        }

        if (host == null)
        {
            throw new ArgumentNullException(nameof(host));
        }

        var cb = new Callbacks(host);
        var hostTable = cb.Table();
        int rc;
        IntPtr handle;
        fixed (byte* cp = Native.Z(configJson))
        {
            rc = Native.pp_client_new(cp, &hostTable, out handle);
        }

        if (rc != 0)
        {
            // A host callback exception raised during creation rides along as the failure's cause.
            throw new SelriRelException((PpStatus)rc, null, Callbacks.Pending);
        }

        // Assign before any fallible step so a UpdateHeartbeat failure does
        // not orphan the handle.
        _h = new ClientHandle(handle, cb);
        // May stop the timer or leave it unarmed when the status cannot be read; it never throws.
        UpdateHeartbeat();
    }

    /// <summary>Activates the client with a license key on a background thread.</summary>
    public Task ActivateWithKeyAsync(string licenseKey, string deviceName = null, CancellationToken cancellationToken = default)
    {
        if (licenseKey == null)
        {
            throw new ArgumentNullException(nameof(licenseKey));
        }

        // The token only stops a run that has not yet started; a core call already under way is
        // not interrupted.
        return Task.Run(() => Call(c => ActivateWithKey(c, licenseKey, deviceName)), cancellationToken);
    }

    // Pins the key and the optional device name (a null pointer when there is none) for the core.
    private static unsafe int ActivateWithKey(IntPtr c, string licenseKey, string deviceName)
    {
        var devicePtr = deviceName == null ? null : Native.Z(deviceName);
        fixed (byte* kp = Native.Z(licenseKey))
        fixed (byte* dp = devicePtr)
        {
            return Native.pp_client_activate_with_key(c, kp, dp);
        }
    }

    /// <summary>The core's last error text, or null when there is none.</summary>
    public unsafe string LastError()
    {
        var text = Text(Native.pp_client_last_error, out var status);
        if (status != PpStatus.Ok)
        {
            throw new SelriRelException(status, null, null);
        }

        // The core reports "no error" as the literal text "null".
        return text == "null" ? null : text;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        lock (_beatLock)
        {
            _beat?.Dispose();
            _beat = null;
        }

        // The final save is skipped while a gated call holds the gate; RunGated saves in that case
        // once it sees the disposed flag.
        if (!_gate.Busy)
        {
            var added = false;
            try
            {
                // The extra reference keeps the handle from closing under the save should another
                // thread dispose it meanwhile.
                _h.DangerousAddRef(ref added);
                Native.pp_client_persist(_h.DangerousGetHandle());
            }
            finally
            {
                if (added)
                {
                    _h.DangerousRelease();
                }
            }
        }

        // Closes the native client only once the last DangerousAddRef holder has released it.
        _h.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(SelriRelClient));
        }
    }

    // Reads a text result from the core with the handle kept alive.
    private unsafe string Text(NativeText f, out PpStatus status)
    {
        ThrowIfDisposed();
        var added = false;
        try
        {
            _h.DangerousAddRef(ref added);
            var c = _h.DangerousGetHandle();
            return Native.Text((byte* buf, nuint cap, nuint* len) => f(c, buf, cap, len), out status);
        }
        finally
        {
            if (added)
            {
                _h.DangerousRelease();
            }
        }
    }

    // Runs a core call outside the gate and throws its failure with the
    // core's last error text and any host callback exception.
    private unsafe void Call(NativeCall f)
    {
        ThrowIfDisposed();
        var added = false;
        try
        {
            _h.DangerousAddRef(ref added);
            // Cleared first so the exception carries only a callback failure from this call.
            Callbacks.Pending = null;
            var rc = f(_h.DangerousGetHandle());
            if (rc == 0)
            {
                return;
            }

            // Read under the same reference, before another call can replace the core's last
            // error.
            var detail = Native.Text(
                (byte* buf, nuint cap, nuint* len) => Native.pp_client_last_error(_h.DangerousGetHandle(), buf, cap, len),
                out var lastStatus);
            throw new SelriRelException(
                (PpStatus)rc, lastStatus == PpStatus.Ok && detail != "null" ? detail : null, Callbacks.Pending);
        }
        finally
        {
            if (added)
            {
                _h.DangerousRelease();
            }
        }
    }

    // Looks at most every LookEveryMs whether a refresh is due: when auto
    // refresh is on and the status says refresh is due now, starts or joins
    // one; otherwise makes the hourly save when its deadline has passed.
    // Failures are swallowed: a read never throws because of this check.
    private void MaybeRefresh(ClientStatus known)
    {
        // Skipped during any gated call or refresh: that call resets the look deadline itself when
        // it ends.
        if (Volatile.Read(ref _disposed) != 0 || RefreshInFlight)
        {
            return;
        }

        var now = NowMs();
        if (now < Interlocked.Read(ref _nextLookMs))
        {
            return;
        }

        try
        {
            // Status() passes the status it has just read, saving a second core read.
            var status = known ?? ReadStatus();
            // Set only after a successful read; a failed read leaves the deadline passed so the
            // next read retries.
            Interlocked.Exchange(ref _nextLookMs, now + LookEveryMs);
            if (_autoRefresh && status.RefreshInSeconds == 0)
            {
                // Kicked off rather than run inline: the read returns the
                // state it already has.
                StartOrJoinRefresh();
            }
            else
            {
                PersistHourly(now);
            }
        }
        catch (SelriRelException)
        {
            // The next due read retries.
        }
        catch (ObjectDisposedException)
        {
            // Disposed between the flag check and the core call.
        }
    }

    // A state save, once per hour, off the caller's thread.
    private void PersistHourly(long now)
    {
        // Example: first sight at 10 min sets 70 min; a look at 71 min saves and sets 131 min.
        var due = Interlocked.Read(ref _persistAtMs);
        if (due == 0)
        {
            // First sight only sets the deadline.
            Interlocked.CompareExchange(ref _persistAtMs, now + PersistEveryMs, 0);
            return;
        }

        // A busy gate defers the save to a later look without moving the deadline.
        if (now < due || _gate.Busy)
        {
            return;
        }

        // Only the thread that advances the deadline makes the save, so racing readers start one
        // save, not several.
        if (Interlocked.CompareExchange(ref _persistAtMs, now + PersistEveryMs, due) != due)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                Call(Native.pp_client_persist);
            }
            catch (Exception)
            {
                // Best-effort save; the next deadline retries.
            }
        });
    }
}
