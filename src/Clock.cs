namespace SelriRel;

// The platform's clock as the engine samples it.
public interface IClock
{
    ClockSample Observe();
}

// One clock sample as the native record stores it: the monotonic time, whether
// it can be trusted, and the boot marker in a fixed 64-byte field.
internal unsafe struct PpClockSample
{
    public long MonotonicMs;
    public byte Confident;
    /// <summary>
    /// Fixed inline buffer so the record keeps a constant native layout.
    /// </summary>
    public fixed byte BootId[64];
}
