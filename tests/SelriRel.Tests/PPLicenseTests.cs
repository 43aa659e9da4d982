/*
 * Tests the static PPLicense facade, which holds process-wide state. The collection therefore runs
 * alone, and every test calls Reset both before and after. Each test configures the facade over a
 * fresh temporary folder, by default with a transport that refuses every request with 403
 * license_revoked. The tests then check the plain messages that Activate and Status give for local
 * errors, server codes, an unreachable server and a missing or broken config file. They also check
 * the signed activation request and the deletion of the state file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using SelriRel;
using Xunit;

namespace SelriRel.Tests;

/// <summary>
/// Disabling parallelisation stops these tests from running alongside any other collection while
/// the static state is in use.
/// </summary>
[CollectionDefinition("PPLicense", DisableParallelization = true)]
public sealed class PPLicenseCollection { }

/// <summary>PPLicense keeps static state: each test starts from Reset.</summary>
[Collection("PPLicense")]
public sealed class PPLicenseTests : IDisposable
{
    private readonly TempDir _dir = new();

    /// <summary>
    /// xUnit builds a new instance per test, so the constructor resets the facade before each test.
    /// </summary>
    public PPLicenseTests() => PPLicense.Reset();

    public void Dispose()
    {
        PPLicense.Reset();
        _dir.Dispose();
    }

    /// <summary>
    /// With no path, the inline Help.Config is used. With a path, ConfigJson stays unset so the
    /// file decides. Without a transport, the default refusing one answers.
    /// </summary>
    private void Configure(IHttpTransport http = null, string configPath = null) =>
        PPLicense.Configure(o =>
        {
            if (configPath == null) o.ConfigJson = Help.Config;
            o.ConfigPath = configPath;
            o.StateStore = new FileStateStore("s", directory: _dir.Path);
            o.KeyStore = new DefaultKeyStore(directory: _dir.Path);
            o.Http = http ?? new RefusingTransport();
        });

    [Fact]
    public void IsLicensed_is_false_for_a_feature_and_for_null()
    {
        Configure();
        Assert.False(PPLicense.IsLicensed("reports"));
        // A null feature gives false rather than an exception.
        Assert.False(PPLicense.IsLicensed(null));
        Assert.Equal("free", PPLicense.Status.Status);
    }

    [Fact]
    public void Activate_sends_one_signed_request_and_reports_the_refusal()
    {
        var http = new RefusingTransport();
        Configure(http);

        // The key is sent normalised as ABCD1234EFGH, and the default license_revoked refusal
        // comes back as "This key was revoked".
        var result = PPLicense.Activate(" abcd-1234 efgh ");

        Assert.False(result.Ok);
        Assert.Equal("This key was revoked", result.Message);
        var status = PPLicense.Status;
        Assert.False(status.IsActive);
        // The refusal message also remains visible through Status after the failed call.
        Assert.Equal("This key was revoked", status.Message);
        var request = Assert.Single(http.Requests);
        Assert.Equal("POST", request.Method);
        Assert.Equal("https://127.0.0.1:1/v1/activate", request.Url);
        Assert.Equal("ABCD1234EFGH", Help.Field(request.Body, "license_key"));
        // The Signature header must verify over the exact body bytes, using the public key carried
        // in that body.
        Assert.True(Help.Verifies(request.Body, request.Headers["Signature"], Help.Field(request.Body, "public_key")));
    }

    [Fact]
    public void Activate_with_a_value_that_is_no_key_sends_nothing()
    {
        var http = new RefusingTransport();
        Configure(http);

        var result = PPLicense.Activate("abc!");

        Assert.False(result.Ok);
        Assert.Equal("This is not a valid licence key", result.Message);
        // The value fails locally, so the transport records no request.
        Assert.Empty(http.Requests);
    }

    [Fact]
    public void Deactivate_removes_the_state_file()
    {
        Configure();
        // Persist writes s.state with a null grant, which gives Deactivate a file to delete.
        PPLicense.Client.Persist();
        var file = Path.Combine(_dir.Path, "s.state");
        Assert.Equal("{\"grant\":null}", File.ReadAllText(file));

        PPLicense.Deactivate();

        Assert.False(File.Exists(file));
        // Deactivate also clears the earlier status message.
        Assert.Null(PPLicense.Status.Message);
    }

    [Fact]
    public void Status_reports_a_missing_or_broken_config_and_Configure_comes_first()
    {
        var path = Path.Combine(_dir.Path, "selrirel.json");
        Configure(configPath: path);
        var missing = PPLicense.Status;
        // A missing config file leaves the status free and not active, with an explanatory
        // message.
        Assert.Equal(("free", false, "selrirel.json not found next to the app"), (missing.Status, missing.IsActive, missing.Message));
        // Once the facade is configured, a second Configure throws until Reset is called.
        Assert.Throws<InvalidOperationException>(() => PPLicense.Configure(o => { }));
        Assert.Equal("selrirel.json not found next to the app", PPLicense.Activate("abcd").Message);
        // After the Status reads, the refused Configure and the Activate, Creations is still 1.
        Assert.Equal(1, PPLicense.Creations);

        // Reset clears the configuration, so the broken file can be set up with a fresh Configure.
        PPLicense.Reset();
        File.WriteAllText(path, "not json");
        Configure(configPath: path);
        Assert.Equal("selrirel.json could not be loaded: The file is not valid JSON", PPLicense.Status.Message);
    }

    [Theory]
    [InlineData("invalid_license_key", "This is not a valid licence key")]
    [InlineData("license_key_revoked", "This key was revoked")]
    [InlineData("license_revoked", "This key was revoked")]
    [InlineData("license_expired", "This licence has expired")]
    [InlineData("license_suspended", "This licence is suspended")]
    [InlineData("device_limit", "This key has reached its device limit")]
    [InlineData("license_keys_disabled", "This licence cannot be activated with a key")]
    [InlineData("rate_limited", "Too many attempts. Wait a few minutes and try again")]
    [InlineData("seats_exhausted", "All seats are in use. Try again later")]
    [InlineData("something_new", "Licensing failed (something_new)")]
    [InlineData(null, "Licensing failed (api)")]
    public void Plain_turns_each_server_code_into_its_message(string? code, string message)
    {
        // A null code sends an empty body with status 400, which gives "Licensing failed (api)".
        // An unknown code is shown in parentheses.
        Configure(new RefusingTransport(400, code == null ? "" : "{\"code\":\"" + code + "\"}"));
        Assert.Equal(message, PPLicense.Activate("abcd").Message);
    }

    [Fact]
    public void Plain_reports_an_unreachable_server()
    {
        // An HttpRequestException thrown by the transport becomes the unreachable-server message,
        // not a server code.
        Configure(new RefusingTransport(error: new HttpRequestException("refused")));
        Assert.Equal("Cannot reach the licence server. Check the internet connection and try again",
            PPLicense.Activate("abcd").Message);
    }
}
