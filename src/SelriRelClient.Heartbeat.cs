using System;

namespace SelriRel;

public sealed partial class SelriRelClient
{
    /// <summary>True while the seat heartbeat's timer is armed.</summary>
    internal bool HeartbeatRunning
    {
        get
        {
            lock (_beatLock)
            {
                // Null means no timer: stopped, or never armed because the status gave no
                // heartbeat.
                return _beat != null;
            }
        }
    }

    /// <summary>
    /// Delay source for the seat heartbeat, replaceable for tests. The default
    /// reads the status's heartbeat_in_seconds, one second when it is unset.
    /// </summary>
    internal Func<ClientStatus, TimeSpan> HeartbeatDelay =
        status => TimeSpan.FromSeconds(status.HeartbeatInSeconds ?? 1);
}
