namespace SelriRel;

// The callback table handed to the native engine.
internal struct PpHost
{
    /// <summary>
    /// Set to the struct's size so the engine can tell which layout it was given.
    /// </summary>
    public uint StructSize;
    public nint UserData;
    /// <summary>
    /// Each entry holds a native function pointer for one callback of the store, key, clock and
    /// transport interfaces.
    /// </summary>
    public nint StateLoad;
    public nint StateSave;
    public nint StateClear;
    public nint KeyInit;
    public nint KeySign;
    public nint ClockObserve;
    public nint HttpSend;
}

// A limit as the engine reports it: unlimited, or a value.
internal struct PpLimit
{
    /// <summary>
    /// When nonzero, Value is ignored.
    /// </summary>
    public byte Unlimited;
    public ulong Value;
}

public enum OfflineRequestKind : int
{
    Activate = 1,
    Deactivate = 2,
}

// The engine's result codes.
public enum PpStatus : int
{
    Ok = 0,
    Malformed = 1,
    Header = 2,
    UnknownKey = 3,
    Signature = 4,
    Claims = 5,
    Scope = 6,
    Installation = 7,
    OnlineRequired = 8,
    Time = 9,
    ProofKey = 10,
    ProofTarget = 11,
    ProofTime = 12,
    ProofNonce = 13,
    ProofToken = 14,
    Replay = 15,
    NotALicenseKey = 16,
    Request = 17,
    ImportExpired = 18,
    Clock = 19,
    /// <summary>
    /// Codes from 100 up are separate from the licence verification codes below 100.
    /// </summary>
    InvalidArgument = 100,
    BufferTooSmall = 101,
    Signer = 102,
    Panic = 103,
    Random = 104,
    Api = 105,
    /// <summary>
    /// Plain reports this code as a connection failure.
    /// </summary>
    Transport = 106,
    Host = 107,
    Busy = 108,
    NoState = 109,
}
