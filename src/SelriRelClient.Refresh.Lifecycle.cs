using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace SelriRel;

public sealed partial class SelriRelClient
{
    /// <summary>True while the call gate is busy or a shared refresh is still
    /// running.</summary>
    internal bool RefreshInFlight
    {
        get
        {
            lock (_refreshLock)
            {
                // Read under the same lock StartOrJoinRefresh assigns under, so a starting refresh
                // is never missed.
                return _gate.Busy || (_refreshTask != null && !_refreshTask.IsCompleted);
            }
        }
    }
}
