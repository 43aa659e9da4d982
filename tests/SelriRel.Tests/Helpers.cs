using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelriRel;

namespace SelriRel.Tests;

/// <summary>A temporary folder, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("selrirel-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>A licence server that only ever refuses: answers every request with one status,
/// body and headers, or throws the given exception; records what reached it.</summary>
public sealed class RefusingTransport : IHttpTransport
{
    private readonly int _status;
    private readonly string _body;
    private readonly Dictionary<string, string> _headers;
    private readonly Exception _error;
    public List<HttpRequest> Requests { get; } = new();

    public RefusingTransport(int status = 403, string body = "{\"code\":\"license_revoked\"}",
        Dictionary<string, string> headers = null, Exception error = null)
    {
        _status = status; _body = body; _headers = headers ?? new(); _error = error;
    }

    public HttpResponse Send(HttpRequest request)
    {
        lock (Requests) Requests.Add(request);
        if (_error != null) throw _error;
        return new HttpResponse(_status, _headers, Encoding.UTF8.GetBytes(_body));
    }
}

/// <summary>Counts the saves that reach a file store.</summary>
public sealed class CountingStore : IStateStore
{
    private readonly IStateStore _inner;
    public int Saves;
    public CountingStore(IStateStore inner) { _inner = inner; }
    public string Load() => _inner.Load();
    public void Save(string state) { System.Threading.Interlocked.Increment(ref Saves); _inner.Save(state); }
    public void Clear() => _inner.Clear();
}

public static class Help
{
    public const string Config = "{\"vendor_id\":\"v\",\"product_id\":\"p\",\"api_url\":\"https://127.0.0.1:1\"}";

    /// <summary>A client over the default file and key stores in <paramref name="dir"/>.</summary>
    public static SelriRelClient Client(string dir, IHttpTransport http = null, IStateStore state = null) =>
        new(Config, new CompositeHost(state ?? new FileStateStore("s", directory: dir),
            new DefaultKeyStore(directory: dir), null, http));

    public static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Whether a base64url signature verifies over data with a base64url P-256 key (x || y).</summary>
    public static bool Verifies(byte[] data, string signature, string publicKey)
    {
        var xy = FromBase64Url(publicKey);
        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = xy[..32], Y = xy[32..] },
        });
        return key.VerifyData(data, FromBase64Url(signature), HashAlgorithmName.SHA256);
    }

    public static string Field(byte[] json, string name) =>
        JsonDocument.Parse(json).RootElement.GetProperty(name).GetString();
}
