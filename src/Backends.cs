/*
 * Supplies the default host backends: a file-backed state store, an on-disk P-256 signing key, a
 * boot-aware monotonic clock and an HTTPS transport, which CompositeHost bundles behind IHost,
 * plus parsing of the client status JSON. Both stores resolve their directory through Files.Dir
 * and write through Files.WriteAtomic. In machine scope on Windows, that write locks down a newly
 * created directory and checks the owner and ACL of the directory and its parent; reads run the
 * same check first through CheckMachineDir. Stored bytes pass through DPAPI on Windows with an
 * entropy string, and are written unchanged elsewhere with file mode 600. The key store needs Init
 * before Sign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelriRel;

/// <summary>
/// Shared file helpers: where stores live, how files are written, the machine-directory ACL checks,
/// and the platform split for DPAPI.
/// </summary>
internal static class Files
{
    internal static bool IsWindows =>
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    /// <summary>
    /// An explicit directory always wins and is not checked here. Otherwise user scope uses the
    /// local application data folder, and machine scope uses the common application data folder on
    /// Windows or /var/lib/selrirel elsewhere.
    /// </summary>
    internal static string Dir(StoreScope scope, string? dir)
    {
        if (dir != null) return dir;
        if (scope == StoreScope.User)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriRel");
        return IsWindows
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriRel")
            : "/var/lib/selrirel";
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, uint mode);

    /// <summary>
    /// Writes through a temporary file beside the target and then swaps it in, so a reader sees
    /// either the old or the new full content. The temporary file is on the same volume because it
    /// shares the target's directory.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] data, StoreScope scope)
    {
        var dir = Path.GetDirectoryName(path)!;
        // Taken before CreateDirectory, so only a directory this call created gets its ACL
        // replaced; an existing one is verified but never changed.
        var existed = Directory.Exists(dir);
        Directory.CreateDirectory(dir);
        if (scope == StoreScope.Machine && IsWindows)
        {
            if (!existed) LockDown(dir);
            // Runs on every write, not only after creation, so a directory whose ACL was widened
            // later makes the write throw before any bytes land.
            VerifyDir(dir);
        }
        // A random suffix keeps concurrent writers, even across processes, from colliding on one
        // temporary name.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws rather than reuse a file that already exists under the temporary
            // name.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The mode is set before any data is written, so the contents never sit in a file
                // with wider permissions; the exception text gives the intended mode.
                if (!IsWindows && chmod(tmp, 384) != 0) throw new IOException("chmod 600 failed for " + tmp);
                fs.Write(data, 0, data.Length);
                // Flush(true) pushes the bytes to disk before the swap, so the rename never points
                // at unwritten data.
                fs.Flush(true);
            }
            // File.Replace swaps over an existing target; File.Move is used when none exists,
            // since Replace needs a target file.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            // After a successful swap the temporary file is gone; this only removes one left
            // behind when writing or swapping threw.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Read-side validation: on Windows an existing machine directory must pass
    /// the ACL check before anything in it is read or written.
    /// </summary>
    internal static void CheckMachineDir(string dir, StoreScope scope)
    {
        // A directory that does not exist yet passes here; WriteAtomic locks it down when it first
        // creates it.
        if (scope == StoreScope.Machine && IsWindows && Directory.Exists(dir)) VerifyDir(dir);
    }

    /// <summary>Rights other principals must not hold on the machine directory:
    /// reads, writes, deletes, ACL and owner changes, and the generic rights.
    /// Traverse, attributes, read-control and synchronize stay outside the mask.</summary>
    private const uint SensitiveMask =
        /*read_data*/ 0x00000001u | /*write_data*/ 0x00000002u | /*append_data*/ 0x00000004u |
        /*read_ea*/ 0x00000008u | /*write_ea*/ 0x00000010u | /*delete_child*/ 0x00000040u |
        /*delete*/ 0x00010000u | /*write_dac*/ 0x00040000u | /*write_owner*/ 0x00080000u |
        /*generic_all*/ 0x10000000u | /*generic_write*/ 0x40000000u | /*generic_read*/ 0x80000000u;

    /// <summary>Rights on the parent that would let another principal delete or
    /// replace the directory.</summary>
    private const uint ParentMask =
        /*delete_child*/ 0x00000040u | /*delete*/ 0x00010000u | /*write_dac*/ 0x00040000u |
        /*write_owner*/ 0x00080000u | /*generic_all*/ 0x10000000u | /*generic_write*/ 0x40000000u;

    private static void VerifyDir(string dir)
    {
        // The directory itself, then whether its parent lets others delete or replace it.
        VerifyAcl(dir, dir, SensitiveMask, parent: false);
        // GetFullPath gives a relative directory a real parent; a root directory has none, and
        // then only its own ACL is checked.
        var parent = Path.GetDirectoryName(Path.GetFullPath(dir));
        if (parent != null) VerifyAcl(parent, dir, ParentMask, parent: true);
    }

    /// <summary>
    /// Throws unless the owner of path is the current user, SYSTEM or Administrators, and no other
    /// principal holds an allow rule that grants any bit of mask. Inherited rules count too. dir is
    /// only used to name the directory in the error.
    /// </summary>
    private static void VerifyAcl(string path, string dir, uint mask, bool parent)
    {
        var system = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        var admins = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        var me = System.Security.Principal.WindowsIdentity.GetCurrent().User!;
        var acl = new DirectoryInfo(path).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner | System.Security.AccessControl.AccessControlSections.Access);

        var owner = acl.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier;
        bool ok(System.Security.Principal.SecurityIdentifier? s) =>
            s != null && (s.Equals(me) || s.Equals(system) || s.Equals(admins));
        Exception fail(string why) => new InvalidOperationException(
            "selrirel: machine directory " + dir + " is not private (" +
            (parent ? "parent " + path + ": " : "") + why + "); remove it or restrict its ACL to SYSTEM, Administrators and the service account");

        if (!ok(owner)) throw fail("owner " + (owner?.Value ?? "unknown"));
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in
            acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            // Deny rules only take rights away, so only allow rules can make the directory
            // non-private.
            if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow) continue;
            // On the parent, inherit-only entries grant nothing on the parent itself. Any that
            // reach the directory show up as inherited rules when the directory's own ACL is
            // checked.
            if (parent && (rule.PropagationFlags & System.Security.AccessControl.PropagationFlags.InheritOnly) != 0) continue;
            var id = rule.IdentityReference as System.Security.Principal.SecurityIdentifier;
            if (ok(id)) continue;
            // Example: an allow rule for Users with read-and-execute includes read_data (0x1).
            // That fails the directory check, but not the parent check, whose mask has no read
            // bits.
            if (((uint)rule.FileSystemRights & mask) != 0) throw fail("access for " + (id?.Value ?? "unknown"));
        }
    }

    /// <summary>
    /// Turns inheritance off and drops inherited entries (SetAccessRuleProtection true, false),
    /// then grants full control only to SYSTEM, Administrators and the current account. Those
    /// entries are inherited by files and subdirectories.
    /// </summary>
    private static void LockDown(string dir)
    {
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(true, false);
        foreach (var sid in new System.Security.Principal.SecurityIdentifier[]
        {
            new(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            new(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.Principal.WindowsIdentity.GetCurrent().User!,
        })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(dir).SetAccessControl(acl);
    }

    /// <summary>
    /// On Windows the bytes are DPAPI-protected for the current user or the local machine, with
    /// entropy as extra input; Unprotect must use the same scope and entropy. On other platforms
    /// the data is returned unchanged.
    /// </summary>
    internal static byte[] Protect(byte[] data, StoreScope scope, string entropy) =>
        IsWindows ? ProtectedData.Protect(data, Encoding.UTF8.GetBytes(entropy),
            scope == StoreScope.User ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine) : data;

    internal static byte[] Unprotect(byte[] data, StoreScope scope, string entropy) =>
        IsWindows ? ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(entropy),
            scope == StoreScope.User ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine) : data;
}

/// <summary>
/// Keeps one UTF-8 string per name in a "&lt;name&gt;.state" file; a missing file loads as null.
/// </summary>
public sealed class FileStateStore : IStateStore
{
    private readonly string _path;
    private readonly StoreScope _scope;
    private readonly object _lock = new();

    public FileStateStore(string name = "default", StoreScope scope = StoreScope.User, string? directory = null)
    {
        _scope = scope;
        // The name is percent-escaped, so "a/b" becomes "a%2Fb.state" and cannot point outside the
        // store directory.
        _path = Path.Combine(Files.Dir(scope, directory), Uri.EscapeDataString(name) + ".state");
    }

    public string? Load()
    {
        // The lock orders calls on this instance only; other instances or processes rely on the
        // atomic write.
        lock (_lock)
        {
            Files.CheckMachineDir(Path.GetDirectoryName(_path)!, _scope);
            if (!File.Exists(_path)) return null;
            return Encoding.UTF8.GetString(Files.Unprotect(File.ReadAllBytes(_path), _scope, "selrirel-state"));
        }
    }

    public void Save(string state)
    {
        // Saving protects the bytes with the fixed entropy "selrirel-state", which Load uses to
        // unprotect them.
        lock (_lock) Files.WriteAtomic(_path, Files.Protect(Encoding.UTF8.GetBytes(state), _scope, "selrirel-state"), _scope);
    }

    public void Clear()
    {
        lock (_lock) { if (File.Exists(_path)) File.Delete(_path); }
    }
}

/// <summary>Key in machine/user scope; stored key is DPAPI protected on Windows.</summary>
public sealed class DefaultKeyStore : IKeyStore
{
    private readonly StoreScope _scope;
    private readonly string _dir;
    private ECDsa? _key;

    public DefaultKeyStore(StoreScope scope = StoreScope.User, string? directory = null)
    {
        _scope = scope;
        _dir = Files.Dir(scope, directory);
    }

    /// <summary>
    /// Loads the key for keyNamespace, or creates and stores a new one on first use, makes it the
    /// signing key and returns its 64-byte public point. Calling it again with another namespace
    /// swaps the active key.
    /// </summary>
    public byte[] Init(string keyNamespace)
    {
        Files.CheckMachineDir(_dir, _scope);
        // The file name is the lowercase hex SHA-256 of the namespace: 64 characters, whatever the
        // namespace contains.
        var name = BitConverter.ToString(Sha256(Encoding.UTF8.GetBytes(keyNamespace))).Replace("-", "").ToLowerInvariant();
        var path = Path.Combine(_dir, name + ".key");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path))
        {
            // The namespace also serves as DPAPI entropy, so on Windows the stored key only
            // unprotects when read under the namespace it was written with.
            key.ImportPkcs8PrivateKey(Files.Unprotect(File.ReadAllBytes(path), _scope, keyNamespace), out _);
        }
        else
        {
            // The fresh key is persisted before it is returned, so the next Init with this
            // namespace loads the same key.
            Files.WriteAtomic(path, Files.Protect(key.ExportPkcs8PrivateKey(), _scope, keyNamespace), _scope);
        }
        // The previous key is disposed only after the new one is ready; a throw above leaves the
        // old key active.
        _key?.Dispose();
        _key = key;
        return PublicXy(key);
    }

    public byte[] Sign(byte[] digest)
    {
        if (_key == null) throw new InvalidOperationException("Init has not run.");
        // digest is signed as given and is not hashed again; the caller supplies the hash.
        return _key.SignHash(digest);
    }

    private static byte[] Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    /// <summary>
    /// Concatenates X then Y, 32 bytes each as P-256 coordinates, with no point-format prefix byte.
    /// </summary>
    internal static byte[] PublicXy(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        var xy = new byte[64];
        Buffer.BlockCopy(q.X!, 0, xy, 0, 32);
        Buffer.BlockCopy(q.Y!, 0, xy, 32, 32);
        return xy;
    }
}

/// <summary>Monotonic clock sample.</summary>
public readonly struct ClockSample
{
    /// <summary>Milliseconds since boot.</summary>
    public long MonotonicMs { get; }
    /// <summary>True only with real boot identity; false signals the estimated-uptime fallback.</summary>
    public bool Confident { get; }
    /// <summary>Identifies the boot; in the fallback it is derived from the approximate boot time.</summary>
    public string BootId { get; }

    public ClockSample(long monotonicMs, bool confident, string bootId)
    {
        MonotonicMs = monotonicMs; Confident = confident; BootId = bootId;
    }
}

/// <summary>
/// System monotonic time with a boot id read from Windows or Linux. Elsewhere,
/// or when the id cannot be read, the boot id is estimated from the approximate
/// boot time and Confident is false.
/// </summary>
public sealed class SystemClock : IClock
{
    [System.Runtime.InteropServices.DllImport("kernel32")]
    private static extern ulong GetTickCount64();

    [System.Runtime.InteropServices.DllImport("ntdll")]
    private static extern unsafe int NtQuerySystemInformation(int infoClass, byte* buffer, uint length, out uint returned);

    /// <summary>
    /// Returns the first 16 bytes of the system information buffer as 32 lowercase hex characters,
    /// or null when the call reports a negative status.
    /// </summary>
    private static unsafe string? WindowsBootId()
    {
        byte* data = stackalloc byte[64];
        // stackalloc memory is not guaranteed to be zeroed, so the buffer is cleared before the
        // call fills it.
        for (int i = 0; i < 64; i++) data[i] = 0;
        if (NtQuerySystemInformation(90, data, 64, out _) < 0) return null;  // SystemBootEnvironmentInformation
        var hex = new System.Text.StringBuilder(32);
        for (int i = 0; i < 16; i++) hex.Append(data[i].ToString("x2"));
        return hex.ToString();
    }

    // GetTickCount64 counts from boot on Windows; elsewhere the Stopwatch timestamp is used,
    // multiplied in 128 bits so a nanosecond count past about 106 days does not overflow.
    private static long Tick() =>
        Files.IsWindows ? (long)GetTickCount64()
                        : (long)((Int128)System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency);

    /// <summary>
    /// Windows with a readable boot id and Linux give a confident sample. Any other platform, a
    /// null Windows id, or any exception while reading falls through to the estimated sample.
    /// </summary>
    public ClockSample Observe()
    {
        try
        {
            if (Files.IsWindows)
            {
                var id = WindowsBootId();
                if (id != null) return new ClockSample(Tick(), true, "win-" + id);
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                // The first field of /proc/uptime is seconds since boot; "1234.56" becomes 1234560
                // ms. On Linux this value is used instead of Tick.
                var up = System.IO.File.ReadAllText("/proc/uptime").Split(' ')[0];
                var id = System.IO.File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim();
                return new ClockSample(
                    (long)(double.Parse(up, System.Globalization.CultureInfo.InvariantCulture) * 1000.0),
                    true,
                    id);
            }
        }
        catch (Exception) { /* unreadable boot id: estimated fallback below */ }
        var mono = Tick();
        // Approximate boot time in Unix seconds: with a current time of 12345 s and mono 2000 ms,
        // epoch is 12343.
        var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - mono / 1000;
        // Dividing by 600 buckets the boot time into ten-minute windows, so small jitter between
        // calls keeps the same id; 12343 gives "est-20".
        return new ClockSample(mono, false, "est-" + (epoch / 600));
    }
}

/// <summary>
/// Request data handed to an IHttpTransport; TimeoutMs bounds the whole exchange.
/// </summary>
public sealed class HttpRequest
{
    public string Method { get; }
    /// <summary>Full https URL.</summary>
    public string Url { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public byte[]? Body { get; }
    public uint TimeoutMs { get; }

    public HttpRequest(string method, string url, IReadOnlyDictionary<string, string> headers,
        byte[]? body, uint timeoutMs)
    {
        Method = method; Url = url; Headers = headers; Body = body; TimeoutMs = timeoutMs;
    }
}

public sealed class HttpResponse
{
    public int Status { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public byte[] Body { get; }

    public HttpResponse(int status, IReadOnlyDictionary<string, string> headers, byte[] body)
    {
        Status = status; Headers = headers; Body = body;
    }
}

/// <summary>
/// HTTPS-only transport over HttpClient.
/// </summary>
public sealed class HttpClientTransport : IHttpTransport
{
    private readonly HttpClient _http;

    /// <summary>A supplied client is used as configured; the default one follows
    /// no redirects, keeps no cookies and has no timeout of its own.</summary>
    public HttpClientTransport(HttpClient? client = null)
    {
        // With redirects off, a 3xx response comes back to the caller as is; the infinite client
        // timeout leaves timing to the per-request token in Send.
        _http = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>Largest accepted response body, in bytes.</summary>
    public const int MaxBody = 1 << 20;

    /// <summary>
    /// Runs the async send on the thread pool and blocks on it, so a caller's synchronization
    /// context cannot deadlock the wait.
    /// </summary>
    public HttpResponse Send(HttpRequest request)
    {
        if (!request.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only https URLs are allowed.");
        // One token covers both the send and the body read, so TimeoutMs limits the whole
        // exchange, not just the headers.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(request.TimeoutMs));
        using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
        var content = request.Body == null ? null : new ByteArrayContent(request.Body);
        msg.Content = content;
        // Headers the request collection rejects, such as Content-Type, are tried on the content
        // instead; with no body such a header is dropped.
        foreach (var header in request.Headers)
        {
            if (!msg.Headers.TryAddWithoutValidation(header.Key, header.Value))
                content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return Task.Run(async () =>
        {
            // ResponseHeadersRead returns before the body is buffered, so the loop below can stop
            // reading once the cap is passed.
            using var res = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Response headers are matched without regard to case; multiple values are joined with
            // ", ", and a content header overwrites a same-named response header.
            foreach (var h in res.Headers) headers[h.Key] = string.Join(", ", h.Value);
            foreach (var h in res.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
            using var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[8192];
            int n;
            while ((n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
            {
                // The check runs before writing, so a body of exactly MaxBody (1048576 bytes) is
                // accepted and one byte more throws.
                if (ms.Length + n > MaxBody) throw new InvalidOperationException("Response larger than 1 MiB.");
                ms.Write(buf, 0, n);
            }
            return new HttpResponse((int)res.StatusCode, headers, ms.ToArray());
        }).GetAwaiter().GetResult();
    }
}

/// <summary>The host the core calls back: state, device key, clock and transport.</summary>
public interface IHost : IStateStore, IKeyStore, IClock, IHttpTransport
{
}

/// <summary>Combined host bundling default backends.</summary>
public sealed class CompositeHost : IHost, IStateStore, IKeyStore, IClock, IHttpTransport
{
    private readonly IStateStore _state;
    private readonly IKeyStore _key;
    private readonly IClock _clock;
    private readonly IHttpTransport _http;

    /// <summary>
    /// Any backend left null gets a default: user-scope state named "default", a user-scope key
    /// store, the system clock and the default HTTPS transport.
    /// </summary>
    public CompositeHost(IStateStore? state = null, IKeyStore? key = null,
        IClock? clock = null, IHttpTransport? http = null)
    {
        _state = state ?? new FileStateStore();
        _key = key ?? new DefaultKeyStore();
        _clock = clock ?? new SystemClock();
        _http = http ?? new HttpClientTransport();
    }

    public string? Load() => _state.Load();
    public void Save(string state) => _state.Save(state);
    public void Clear() => _state.Clear();
    public byte[] Init(string keyNamespace) => _key.Init(keyNamespace);
    public byte[] Sign(byte[] digest) => _key.Sign(digest);
    public ClockSample Observe() => _clock.Observe();
    public HttpResponse Send(HttpRequest request) => _http.Send(request);
}

/// <summary>
/// When Unlimited is true, Value is not a maximum.
/// </summary>
public readonly struct Limit
{
    /// <summary>True when no maximum applies.</summary>
    public bool Unlimited { get; }
    public ulong Value { get; }
    public Limit(bool unlimited, ulong value) { Unlimited = unlimited; Value = value; }
}

public sealed class SeatLease
{
    public string Kind { get; }
    public DateTimeOffset ExpiresAt { get; }
    public long TtlSeconds { get; }
    internal SeatLease(string kind, DateTimeOffset expiresAt, long ttlSeconds)
    { Kind = kind; ExpiresAt = expiresAt; TtlSeconds = ttlSeconds; }
}

public sealed class ClientStatus
{
    public SeatLease? Lease { get; }
    public string Status { get; }
    public string? Message { get; }
    public string? ActivationId { get; }
    public string Json { get; }
    internal long? RefreshInSeconds { get; }
    internal long? HeartbeatInSeconds { get; }
    internal string? TermsDigest { get; }

    /// <summary>
    /// Parses the status JSON; the root must be an object. Missing or wrongly typed fields become
    /// null, and Status becomes "". A non-integer number in a long field makes GetInt64 throw, and
    /// so does invalid JSON in Parse.
    /// </summary>
    internal ClientStatus(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        String("status", out var status); Status = status ?? "";
        String("message", out var message); Message = message;
        String("activation_id", out var id); ActivationId = id;
        Long("refresh_in_seconds", out var refresh); RefreshInSeconds = refresh;
        Long("heartbeat_in_seconds", out var heartbeat); HeartbeatInSeconds = heartbeat;
        String("terms_digest", out var terms); TermsDigest = terms;
        // A lease is built only when "lease" is a JSON object; otherwise Lease stays null.
        if (root.TryGetProperty("lease", out var lease) && lease.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            string? kind = lease.TryGetProperty("kind", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.String ? k.GetString() : null;
            long expires = lease.TryGetProperty("expires_at", out var ex) && ex.ValueKind == System.Text.Json.JsonValueKind.Number ? ex.GetInt64() : 0;
            long ttl = lease.TryGetProperty("ttl_seconds", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number ? t.GetInt64() : 0;
            // Missing fields get defaults: kind "online", expiry 0 (the Unix epoch start) and TTL
            // 0.
            Lease = new SeatLease(kind ?? "online", DateTimeOffset.FromUnixTimeSeconds(expires), ttl);
        }
        Json = json;

        // Local helpers read top-level fields of root. They return whether a value was found,
        // which the calls above ignore.
        bool String(string n, out string? v)
        {
            v = root.TryGetProperty(n, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;
            return v != null;
        }
        bool Long(string n, out long? v)
        {
            v = root.TryGetProperty(n, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number ? e.GetInt64() : null;
            return v != null;
        }
    }
}
