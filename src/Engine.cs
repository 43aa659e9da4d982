using System;
using System.Text;
using System.Threading;

namespace SelriRel;

/// <summary>Outcome of a gated operation: the error it ended with, if any, and
/// the client status it changed to, if any.</summary>
internal sealed class GatedResult
{
    internal GatedResult(Exception? error, ClientStatus? changed = null)
    {
        Error = error;
        Changed = changed;
    }

    /// <summary>The operation's failure, or null.</summary>
    internal Exception? Error { get; }

    /// <summary>The client status after the operation, when it changed.</summary>
    internal ClientStatus? Changed { get; }
}

/// <summary>Admits one operation at a time. A call made from inside a running
/// operation fails with <see cref="PpStatus.Busy"/> instead of waiting; the
/// after-callback runs once the gate has been released.</summary>
internal sealed class CallGate
{
    private readonly SemaphoreSlim _slot = new(1, 1);
    /// <summary>
    /// Per-thread flag marking that this thread is inside this gate's body; nested calls use it to
    /// fail instead of deadlocking on the semaphore, while other gates stay free.
    /// </summary>
    private readonly ThreadLocal<bool> _held = new();

    internal bool Busy => _slot.CurrentCount == 0;

    private static SelriRelException BusyError() =>
        new(PpStatus.Busy, null, null);

    private GatedResult Held(Func<GatedResult> body)
    {
        var prev = _held.Value;
        // The previous value is restored, not cleared, so nesting does not reset the flag of an
        // outer body.
        _held.Value = true;
        try { return body(); }
        finally { _held.Value = prev; }
    }

    internal async System.Threading.Tasks.Task<GatedResult> RunAsync(
        Func<GatedResult> body, Action<GatedResult> after)
    {
        // Checked before waiting, because the body holds the only slot and the wait would never
        // finish.
        if (_held.Value) throw BusyError();
        await _slot.WaitAsync().ConfigureAwait(false);
        GatedResult r;
        try
        {
            // The body runs on a pool thread, so the flag is set there and not on the awaiting
            // caller's thread.
            r = await System.Threading.Tasks.Task
                .Run(() => Held(body))
                .ConfigureAwait(false);
        }
        finally
        {
            _slot.Release();
        }
        // Runs after release, so the callback can start another gated operation.
        after(r);
        return r;
    }

    internal GatedResult Run(Func<GatedResult> body, Action<GatedResult> after)
    {
        GatedResult r;
        if (_held.Value)
        {
            // A nested call in this gate's body tries without waiting, so it fails with Busy
            // instead of waiting on the slot its own body holds.
            if (!_slot.Wait(0)) throw BusyError();
        }
        else
        {
            _slot.Wait();
        }
        try { r = Held(body); }
        finally { _slot.Release(); }
        // The callback is queued, not run inline, so the caller gets its result first and the
        // callback runs outside the gate.
        System.Threading.Tasks.Task.Run(() => after(r));
        return r;
    }
}

/// <summary>Error from a failed operation, with the engine status and any
/// server error details.</summary>
public sealed class SelriRelException : Exception
{
    public PpStatus Status { get; }
    public string Code { get => Native.CodeName(Status); }
    internal SelriRelException(PpStatus status, string? lastErrorJson, Exception? inner)
        : base("selrirel: " + Native.CodeName(status) + Describe(lastErrorJson), inner)
    {
        Status = status;
        LastError = lastErrorJson;
        if (lastErrorJson != null)
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(lastErrorJson);
                var root = document.RootElement;
                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    ApiCode = root.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String ? c.GetString() : null;
                    HttpStatus = root.TryGetProperty("http_status", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.Number ? h.GetInt32() : null;
                    ServerMessage = root.TryGetProperty("message", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String ? m.GetString() : null;
                    if (root.TryGetProperty("retry_after", out var retry) && retry.ValueKind == System.Text.Json.JsonValueKind.Number
                        && retry.TryGetDouble(out var retryDouble) && retryDouble >= 0 && retryDouble < 1_000_000_000)
                        RetryAfter = TimeSpan.FromSeconds(retryDouble);
                }
            }
            catch (System.Text.Json.JsonException) { }
        }
    }

    private static string Describe(string? json) =>
        string.IsNullOrEmpty(json) ? "" : " " + json;

    /// <summary>Verbatim server error JSON for this call, when one was returned.</summary>
    public string? LastError { get; }

    /// <summary>The error object's code.</summary>
    public string? ApiCode { get; }
    public int? HttpStatus { get; }
    public string? ServerMessage { get; }
    public TimeSpan? RetryAfter { get; }
}
