// Stand-in for the licence server, which is not part of this repository. It holds no licence
// keys, so it refuses every activation and never grants. HTTPS on loopback: the address and the
// certificate come from the command line (--urls and Kestrel's certificate settings).
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/activate", () => Results.Json(
    new { code = "invalid_license_key", message = "No licence has this key" }, statusCode: 404));

app.Run();
