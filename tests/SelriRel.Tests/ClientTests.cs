/*
 * Tests SelriRelClient and the host pieces around it directly, with no static state shared between
 * tests. Each test gets its own temporary folder, which holds the file state store and the device
 * key store and is deleted on Dispose. Clients are built through Help.Client over that folder,
 * optionally with a refusing or real HTTPS transport or a counting store. The tests check local
 * refusals before any network use, the errors that come back from a transport or server, the
 * signed offline request, and the timing of state saves. Further tests cover the call gate's
 * refusal of nested calls and header parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelriRel;
using Xunit;

namespace SelriRel.Tests;

public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh folder and no state file or
    /// key carries over.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void A_new_client_holds_no_licence()
    {
        using var client = Help.Client(_dir.Path);

        Assert.Equal("free", client.Status().Status);
        Assert.False(client.HasFeature("x"));
        var limit = client.FeatureValue("x");
        // A feature with no grant reads as a limited value of zero, not as unlimited.
        Assert.Equal((false, 0UL), (limit.Unlimited, limit.Value));
        Assert.Null(client.LastError());
    }

    [Fact]
    public void A_config_that_is_not_one_is_refused()
    {
        var host = new CompositeHost(new FileStateStore("s", directory: _dir.Path), new DefaultKeyStore(directory: _dir.Path));
        // "{" is not valid JSON and fails as Malformed. An object with only vendor_id parses but
        // lacks product_id and api_url, so it fails as InvalidArgument instead.
        Assert.Equal(PpStatus.Malformed, Assert.Throws<SelriRelException>(() => new SelriRelClient("{", host)).Status);
        Assert.Equal(PpStatus.InvalidArgument, Assert.Throws<SelriRelException>(() => new SelriRelClient("{\"vendor_id\":\"v\"}", host)).Status);
    }

    /// <summary>
    /// The boot id is 64 characters long, and the test expects client construction to reject it.
    /// </summary>
    private sealed class LongBootIdClock : IClock
    {
        public ClockSample Observe() => new(1, true, new string('b', 64));
    }

    [Fact]
    public void A_boot_id_that_does_not_fit_fails_the_host()
    {
        var host = new CompositeHost(new FileStateStore("s", directory: _dir.Path), new DefaultKeyStore(directory: _dir.Path), new LongBootIdClock());
        var e = Assert.Throws<SelriRelException>(() => new SelriRelClient(Help.Config, host));
        Assert.Equal(PpStatus.Host, e.Status);
        // The host failure is reported as Host, and the clock-side InvalidOperationException is
        // kept as the inner exception.
        Assert.IsType<InvalidOperationException>(e.InnerException);
    }

    [Fact]
    public async Task Activation_through_the_default_transport_fails_on_a_closed_port()
    {
        using var client = Help.Client(_dir.Path, new HttpClientTransport());

        // "abc!" fails key normalisation before the transport is used. A well-formed key reaches
        // the transport, and the HttpRequestException comes back wrapped as Transport.
        Assert.Equal(PpStatus.NotALicenseKey, (await Assert.ThrowsAsync<SelriRelException>(() => client.ActivateWithKeyAsync("abc!"))).Status);
        var e = await Assert.ThrowsAsync<SelriRelException>(() => client.ActivateWithKeyAsync("abcd-1234"));
        Assert.Equal(PpStatus.Transport, e.Status);
        Assert.IsType<HttpRequestException>(e.InnerException);
    }

    [Fact]
    public async Task A_refusal_carries_the_servers_error()
    {
        // A 429 with a JSON code and message and a Retry-After of 120 seconds; each part surfaces
        // as its own exception property.
        var http = new RefusingTransport(429, "{\"code\":\"rate_limited\",\"message\":\"slow down\"}",
            new Dictionary<string, string> { ["Retry-After"] = "120" });
        using var client = Help.Client(_dir.Path, http);

        var e = await Assert.ThrowsAsync<SelriRelException>(() => client.ActivateWithKeyAsync("abcd", "Desk"));

        Assert.Equal((PpStatus.Api, "api", "rate_limited", 429, "slow down", TimeSpan.FromSeconds(120)),
            (e.Status, e.Code, e.ApiCode, e.HttpStatus, e.ServerMessage, e.RetryAfter));
        // The error carried by the exception equals what the client reports afterwards through
        // LastError.
        Assert.Equal(e.LastError, client.LastError());
        // The optional device name is sent as device_name in the single request the transport
        // received.
        Assert.Equal("Desk", Help.Field(Assert.Single(http.Requests).Body, "device_name"));
    }

    [Fact]
    public async Task Refresh_and_seats_need_an_activation()
    {
        using var client = Help.Client(_dir.Path);

        // With no activation held, refresh and seat checkout fail as OnlineRequired. A negative
        // seat argument is rejected with ArgumentOutOfRangeException instead.
        Assert.Equal(PpStatus.OnlineRequired, (await Assert.ThrowsAsync<SelriRelException>(() => client.RefreshAsync())).Status);
        Assert.Equal(PpStatus.OnlineRequired, (await Assert.ThrowsAsync<SelriRelException>(() => client.CheckoutSeatAsync())).Status);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.CheckoutSeatAsync(-1));
    }

    [Fact]
    public void An_offline_request_is_signed_by_the_device_key()
    {
        using var client = Help.Client(_dir.Path);

        // The request is two base64url parts joined by '.': the JSON payload and its signature.
        var parts = client.CreateOfflineRequest(OfflineRequestKind.Activate, "Desk").Split('.');

        var payload = Help.FromBase64Url(parts[0]);
        Assert.Equal(("activate", "Desk"), (Help.Field(payload, "kind"), Help.Field(payload, "device_name")));
        // A new DefaultKeyStore over the same folder and namespace returns the stored public key,
        // which must equal the payload's public_key.
        var device = new DefaultKeyStore(directory: _dir.Path).Init(Help.Field(payload, "namespace"));
        Assert.Equal(device, Help.FromBase64Url(Help.Field(payload, "public_key")));
        // The signature must verify as P-256 ECDSA with SHA-256 over the raw payload bytes.
        Assert.True(Help.Verifies(payload, parts[1], Help.Field(payload, "public_key")));
        Assert.Equal(PpStatus.Malformed, Assert.Throws<SelriRelException>(() => client.ImportOfflineResponse("x")).Status);
    }

    [Fact]
    public async Task Persist_writes_the_record_and_Deactivate_clears_it()
    {
        using var client = Help.Client(_dir.Path);
        // A FileStateStore named "s" keeps its record in s.state inside its folder.
        var file = Path.Combine(_dir.Path, "s.state");

        client.Persist();
        // With no activation, Persist still writes a record whose grant is null.
        Assert.Equal("{\"grant\":null}", File.ReadAllText(file));
        await client.DeactivateAsync();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void A_read_past_the_hour_saves_once()
    {
        var store = new CountingStore(new FileStateStore("s", directory: _dir.Path));
        using var client = Help.Client(_dir.Path, state: store);
        long now = 1;
        // Replacing NowMs lets the test move time forward without waiting.
        client.NowMs = () => now;

        client.HasFeature("x");
        // 3_600_001 ms is one hour plus one millisecond, so the next read falls past the hour.
        now += 3_600_001;
        client.HasFeature("x");
        client.HasFeature("x");

        // HasFeature does not wait for the save, so the test waits up to 5 s for the first one. It
        // then waits 200 ms more to catch any second save from the extra read.
        SpinWait.SpinUntil(() => Volatile.Read(ref store.Saves) > 0, 5000);
        Thread.Sleep(200);
        Assert.Equal(1, Volatile.Read(ref store.Saves));
    }

    [Fact]
    public void A_file_state_store_keeps_an_odd_name_private_in_its_folder()
    {
        // A name with separators and ".." must still produce exactly one file directly in the
        // folder, with owner read and write only, and Clear must remove it.
        var store = new FileStateStore("a/../b", directory: _dir.Path);

        store.Save("{\"grant\":null}");
        var file = Assert.Single(Directory.GetFiles(_dir.Path));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        Assert.Equal("{\"grant\":null}", store.Load());
        store.Clear();
        Assert.Null(store.Load());
        Assert.Empty(Directory.GetFiles(_dir.Path));
    }

    [Fact]
    public void The_key_store_keeps_one_key_per_namespace()
    {
        // Keys persist per namespace: the same namespace returns the same key across store
        // instances, and another namespace gets a different key.
        var first = new DefaultKeyStore(directory: _dir.Path).Init("v-p-");

        Assert.Equal(first, new DefaultKeyStore(directory: _dir.Path).Init("v-p-"));
        Assert.NotEqual(first, new DefaultKeyStore(directory: _dir.Path).Init("v-q-"));
    }

    [Fact]
    public void The_core_normalizes_keys_and_names_statuses()
    {
        // Normalisation drops spaces and hyphens and uppercases, so " abcd-1234 efgh " becomes
        // "ABCD1234EFGH". A character such as '!' makes the value no key.
        Assert.Equal(PpStatus.Ok, SelriRelCore.NormalizeLicenseKey(" abcd-1234 efgh ", out var key));
        Assert.Equal("ABCD1234EFGH", key);
        Assert.Equal(PpStatus.NotALicenseKey, SelriRelCore.NormalizeLicenseKey("abc!", out _));
        // A status value with no name, such as 999, maps to "unknown".
        Assert.Equal(("busy", "no_state", "unknown"),
            (SelriRelCore.StatusCode(PpStatus.Busy), SelriRelCore.StatusCode(PpStatus.NoState), SelriRelCore.StatusCode((PpStatus)999)));
        Assert.Equal(1u, SelriRelCore.AbiVersion);
    }

    [Fact]
    public void The_https_transport_refuses_plain_http()
    {
        // A plain http URL is refused with InvalidOperationException, with no connection to port 1
        // expected.
        var request = new HttpRequest("POST", "http://127.0.0.1:1/v1/activate", new Dictionary<string, string>(), null, 1000);
        Assert.Throws<InvalidOperationException>(() => new HttpClientTransport().Send(request));
    }

    [Fact]
    public void A_gated_call_inside_a_gated_call_is_busy()
    {
        // While one gated call runs, both a nested sync call and a nested async call fail with
        // Busy.
        var gate = new CallGate();
        Exception inner = null, innerAsync = null;

        gate.Run(() =>
        {
            inner = Record.Exception(() => gate.Run(() => new GatedResult(null), _ => { }));
            // RunAsync hands back a faulted task rather than throwing, so the Busy exception is
            // read from the task's AggregateException.
            innerAsync = gate.RunAsync(() => new GatedResult(null), _ => { }).Exception?.InnerException;
            return new GatedResult(null);
        }, _ => { });

        Assert.Equal(PpStatus.Busy, Assert.IsType<SelriRelException>(inner).Status);
        Assert.Equal(PpStatus.Busy, Assert.IsType<SelriRelException>(innerAsync).Status);
        // Once the outer Run returns, the gate is free again.
        Assert.False(gate.Busy);
    }

    [Fact]
    public void Header_blocks_parse_by_the_rules()
    {
        // The leading blank line is skipped, and a line with an empty name or no colon is dropped.
        // Names match case-insensitively, with the later "x-a" replacing "X-A". Leading spaces of
        // a value are cut but trailing ones kept, so "B:   v " gives "v ".
        var h = Callbacks.ParseHeaders("\r\nX-A: 1\r\n: nameless\r\nno colon\r\nx-a: 2\r\nB:   v \r\n");

        Assert.Equal(2, h.Count);
        Assert.Equal("2", h["X-A"]);
        Assert.Equal("v ", h["b"]);
    }
}
