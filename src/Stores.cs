namespace SelriRel;

// Where the engine keeps its state record.
public interface IStateStore
{
    /// <summary>
    /// Load returns the last saved record; the tap treats null as nothing stored.
    /// </summary>
    string Load();
    void Save(string state);
    void Clear();
}

// The device key the engine initialises and signs with.
public interface IKeyStore
{
    /// <summary>
    /// Called with the key namespace to set up or open the device key.
    /// </summary>
    byte[] Init(string keyNamespace);
    byte[] Sign(byte[] digest);
}

// Whether stored state belongs to the current user or the whole machine.
public enum StoreScope : int
{
    /// <summary>
    /// Explicit values keep the numbers stable across the native boundary.
    /// </summary>
    User = 0,
    Machine = 1,
}
