using System.Security.Cryptography;
using System.Text.Json;

namespace SelriRel;

/// <summary>Client construction options.</summary>
public sealed class ClientOptions
{
    /// <summary>Whether the client refreshes automatically. Defaults to true.</summary>
    public bool AutoRefresh { get; set; } = true;
}
