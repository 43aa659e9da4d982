// An application's licence calls through PPLicense: status, check FEATURE, activate KEY, deactivate.
using SelriRel;

// Each case matches the whole argument array by list pattern, so a missing or extra argument falls
// to the usage text and exit code 2.
switch (args)
{
    // "status" prints nothing of its own, because the status line after the switch is its whole
    // answer.
    case ["status"]:
        break;
    case ["check", var feature]:
        Console.WriteLine(PPLicense.IsLicensed(feature) ? $"{feature} is licensed" : $"{feature} is not licensed");
        break;
    case ["activate", var key]:
        var result = PPLicense.Activate(key);
        Console.WriteLine(result.Ok ? "Activated" : $"Activation failed: {result.Message}");
        break;
    case ["deactivate"]:
        PPLicense.Deactivate();
        Console.WriteLine("Deactivated");
        break;
    default:
        Console.Error.WriteLine("usage: run.sh status | check FEATURE | activate KEY | deactivate");
        return 2;
}

// Every command that did not return 2 reaches this line. The expiry is printed in the "u" format,
// and the expiry and message parts are left out when null.
var status = PPLicense.Status;
Console.WriteLine($"Status: {status.Status}, {(status.IsActive ? "active" : "not active")}"
    + (status.ExpiresAt is { } until ? $", until {until:u}" : "")
    + (status.Message is { } message ? $" ({message})" : ""));
return 0;
