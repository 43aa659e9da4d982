using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelriRel;

// The product's licence, behind a few simple calls. selrirel.json in the
// app's own folder says who the publisher is. Configure once when the product
// starts if the defaults ever stop fitting; otherwise just call.
public static class PPLicense
{
    /// <summary>
    /// Kept as one constant so the stored error and the trace line carry the same text.
    /// </summary>
    private const string NotFound =
        "selrirel.json not found next to the app";

    /// <summary>
    /// Guards options, creation, disposal and reset; creation runs at most once between resets.
    /// </summary>
    private static readonly object Gate = new();
    private static SelriRelOptions _options = null;
    private static volatile bool _created = false;
    private static SelriRelClient _client = null;
    private static StateTap _tap = null;
    private static string _configError = null;
    /// <summary>
    /// Volatile because checks, activations and the status event write it from different threads.
    /// </summary>
    private static volatile string _lastError = null;
    internal static int Creations = 0;
    /// <summary>
    /// Empty until creation succeeds; an activation before that never reaches the client.
    /// </summary>
    static string _deviceName = "";

    // Changes the options; only allowed before the first licence check.
    public static void Configure(Action<SelriRelOptions> configure)
    {
        if (configure == null) throw new ArgumentNullException(nameof(configure));

        lock (Gate)
        {
            if (_created) throw new InvalidOperationException(
                "Call PPLicense.Configure before the first licence check.");

            // Repeated calls before the first check edit the same options object, so earlier
            // settings survive later calls.
            var o = _options ?? new SelriRelOptions();
            configure(o);
            _options = o;
        }
    }

    // Whether this install is entitled to the feature.
    // False when the product has no valid licence, never an exception.
    public static bool IsLicensed(string feature)
    {
        try
        {
            // A null feature answers false instead of reaching the client.
            if (feature == null) return false;
            var c = Get();
            return c != null && c.HasFeature(feature);
        }
        catch (Exception e)
        {
            // The failure is kept so Status can report why the check came back false.
            _lastError = Plain(e);
            return false;
        }
    }

    // Activates this device with a licence key; the result says whether it worked.
    public static ActivationResult Activate(string licenceKey)
    {
        // Blocks the caller until the request completes; the async form avoids holding a UI
        // thread.
        return ActivateAsync(licenceKey).GetAwaiter().GetResult();
    }

    public static Task<ActivationResult> ActivateAsync(string licenceKey)
    {
        if (licenceKey == null) throw new ArgumentNullException(nameof(licenceKey));

        // Null is rejected here, before Run, so it is the one argument failure that throws instead
        // of returning a result.
        return Run(c => c.ActivateWithKeyAsync(licenceKey, _deviceName));
    }

    // Give this install's allowance back to the key.
    public static void Deactivate()
    {
        DeactivateAsync().GetAwaiter().GetResult();
    }

    public static Task DeactivateAsync()
    {
        // Shares Run with activation, so a failure sets the last error and success clears it.
        return Run(c => c.DeactivateAsync());
    }

    // The licence the product currently has.
    public static LicenceInfo Status
    {
        get
        {
            try
            {
                var c = Get();
                if (c == null)
                    return new LicenceInfo(false, "free", null, _configError);

                var s = c.Status();
                // Only the trial and paid statuses count as activated; any other status reports no
                // expiry.
                bool activated = s.Status == "trial" || s.Status == "paid";
                // A failure from the last call wins over the client's own message, which is shown
                // only while not activated.
                string error = _lastError ??
                    ((activated || string.IsNullOrEmpty(s.Message)) ? null : s.Message);
                return new LicenceInfo(activated, s.Status,
                                       activated ? _tap.ExpiresAt() : null, error);
            }
            catch (Exception e)
            {
                return new LicenceInfo(false, "free", null, Plain(e));
            }
        }
    }

    // The underlying client. Null when no configuration could be loaded.
    public static SelriRelClient Client => Get();

    static async Task<ActivationResult> Run(Func<SelriRelClient, Task> call)
    {
        try
        {
            var c = Get();
            // Without a client the reason is the configuration error captured at creation.
            if (c == null) return new ActivationResult(false, _configError);

            await call(c).ConfigureAwait(false);
            // A success clears any earlier failure so Status stops reporting it.
            _lastError = null;
            return new ActivationResult(true, null);
        }
        catch (Exception e)
        {
            var msg = Plain(e);
            _lastError = msg;
            return new ActivationResult(false, msg);
        }
    }

    static SelriRelClient Get()
    {
        // Fast path without the lock; _created is volatile and set only after _client and _tap are
        // assigned.
        if (_created) return _client;
        lock (Gate)
        {
            if (!_created)
            {
                Create(_options ?? new SelriRelOptions());
                // Set even when creation failed, so a broken configuration is not retried on every
                // call; only Reset allows another try.
                _created = true;
            }
            return _client;
        }
    }

    // Creation never throws: a missing or unreadable selrirel.json must turn
    // into "unlicensed" with its reason kept in _configError, not into an
    // exception the hosting application would have to expect.
    static void Create(SelriRelOptions o)
    {
        // Counts attempts so tests can check creation happened once.
        Interlocked.Increment(ref Creations);
        try
        {
            // Inline JSON from the options takes precedence over any file.
            string json = o.ConfigJson;
            if (json == null)
            {
                string path = FindConfig(o.ConfigPath);
                if (path == null)
                {
                    _configError = NotFound;
                    Trace.TraceError("SelriRel: " + NotFound);
                    return;
                }
                json = File.ReadAllText(path);
            }

            // The three fields every state record is namespaced by.
            string ns;
            using (var doc = JsonDocument.Parse(json))
            {
                // A missing or non-string field becomes empty, so
                // {"vendor_id":"v","product_id":"p"} gives the namespace "v-p-".
                string Field(string name)
                {
                    return doc.RootElement.TryGetProperty(name, out var v) &&
                        v.ValueKind == JsonValueKind.String
                            ? v.GetString() : "";
                }
                ns = $"{Field("vendor_id")}-{Field("product_id")}-{Field("environment")}";
            }

            // Every store is wrapped in the tap so the expiry can be read from the last saved
            // state.
            _tap = new StateTap(o.StateStore ??
                new FileStateStore(ns, o.StoreScope));
            var host = new CompositeHost(_tap,
                o.KeyStore ?? new DefaultKeyStore(o.StoreScope),
                o.Clock, o.Http);
            var client = new SelriRelClient(json, host);
            client.StatusChanged += (_, s) =>
            {
                // a trial or paid status clears the last failure
                if (s.Status == "trial" || s.Status == "paid") _lastError = null;
                // Subscriber exceptions are swallowed so they cannot break the client's status
                // change.
                try { Changed?.Invoke(null, EventArgs.Empty); }
                catch (Exception) { }
            };
            _deviceName = o.DeviceName ?? Environment.MachineName;
            // Registered only after construction succeeded; Reset removes it again.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            // Published last so a failure above leaves the client null and the error set.
            _client = client;
        }
        catch (Exception e)
        {
            _configError = "selrirel.json could not be loaded: " + Plain(e);
            Trace.TraceError("SelriRel: " + _configError);
        }
    }

    static string FindConfig(string explicitPath)
    {
        // An explicit path beats the environment variable; if either is set, the app folder is not
        // searched.
        string env = explicitPath ??
            Environment.GetEnvironmentVariable("SELRIREL_CONFIG");
        if (!string.IsNullOrEmpty(env))
        {
            // A named file that does not exist gives not found rather than falling back.
            return File.Exists(env) ? env : null;
        }
        string p = Path.Combine(AppContext.BaseDirectory, "selrirel.json");
        return File.Exists(p) ? p : null;
    }

    // The tap records every state the engine persists, so the status the
    // library offers comes from the proof it actually stored.
    sealed class StateTap : IStateStore
    {
        internal StateTap(IStateStore inner) { _inner = inner; }

        public string Load()
        {
            // Remembers what was loaded so the expiry is known before any save.
            return _last = _inner.Load();
        }

        public void Save(string state)
        {
            // The cache updates only after the inner save succeeds, so a failed save leaves the
            // old value.
            _inner.Save(state);
            _last = state;
        }

        public void Clear()
        {
            _inner.Clear();
            _last = null;
        }

        // The grant's expiry as UTC, or null without a stored grant. The payload
        // is JSON in the token's middle segment.
        internal DateTimeOffset? ExpiresAt()
        {
            try
            {
                string state = _last;
                if (state == null) return null;
                using var doc = JsonDocument.Parse(state);
                if (!doc.RootElement.TryGetProperty("grant", out var g) ||
                    g.ValueKind != JsonValueKind.String) return null;
                // Base64url to standard Base64: a 10-character segment is padded with 2 "=" to 12.
                string part = g.GetString().Split('.')[1]
                    .Replace('-', '+').Replace('_', '/');
                part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
                using var payload = JsonDocument.Parse(
                    System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(part)));
                // paid_through is checked before trial_end, so a paid expiry takes precedence.
                foreach (string claim in new[] { "paid_through", "trial_end" })
                    if (payload.RootElement.TryGetProperty(claim, out var v) &&
                        v.ValueKind == JsonValueKind.Number)
                        return DateTimeOffset.FromUnixTimeSeconds(v.GetInt64());
            }
            catch (Exception) { }
            return null;
        }

        readonly IStateStore _inner;
        volatile string _last;
    }

    // Disposes the client when the process exits.
    internal static void OnProcessExit(object sender = null, EventArgs e = null)
    {
        lock (Gate)
        {
            // Under the lock so disposal does not race creation or Reset.
            try { _client?.Dispose(); }
            catch (Exception) { }
        }
    }

    // For tests: disposes the client and returns to the unconfigured state.
    internal static void Reset()
    {
        lock (Gate)
        {
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            _client?.Dispose();
            _client = null;
            _tap = null;
            _options = null;
            _configError = null;
            _lastError = null;
            _created = false;
            Changed = null;
            // Reset also drops all Changed subscribers.
            Creations = 0;
        }
    }

    // Turns a failure into a plain-language message that is safe to show.
    internal static string Plain(Exception e)
    {
        if (e is SelriRelException p)
        {
            // First, a value that is not a licence key at all.
            if (p.Status == PpStatus.NotALicenseKey)
                return "This is not a valid licence key";

            // Then the server's API codes.
            switch (p.ApiCode)
            {
                case "invalid_license_key":
                    return "This is not a valid licence key";

                case "license_key_revoked":
                case "license_revoked":
                    return "This key was revoked";

                case "license_expired":
                    return "This licence has expired";

                case "license_suspended":
                    return "This licence is suspended";

                case "device_limit":
                    return "This key has reached its device limit";

                case "license_keys_disabled":
                    return "This licence cannot be activated with a key";

                case "rate_limited":
                    return "Too many attempts. Wait a few minutes and try again";

                case "seats_exhausted":
                    return "All seats are in use. Try again later";

                default:
                    // Transport errors and cancellations share one retry message.
                    if (p.Status == PpStatus.Transport ||
                        p.InnerException is HttpRequestException ||
                        p.InnerException is OperationCanceledException)
                        return "Cannot reach the licence server. Check the internet connection and try again";
                    // Falls back to the engine code when the server sent no API code.
                    return "Licensing failed (" + (p.ApiCode ?? p.Code) + ")";
            }
        }
        // Then ordinary failures.
        if (e is ObjectDisposedException) return "The app is closing";
        if (e is IOException || e is UnauthorizedAccessException)
            return "The file could not be read";

        if (e is JsonException) return "The file is not valid JSON";
        // Only the exception type name is shown, never its message.
        return "Licensing failed (" + e.GetType().Name + ")";
    }

    // Raised when the client's licence status changes.
    public static event EventHandler Changed;
}
