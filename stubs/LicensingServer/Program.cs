// Stand-in for the licensing service, which can't be had here. It answers DMSLibrary's requests
// from what they carry: it issues access tokens for password grants, and as a licence server it
// holds no licences, so it refuses every instance code, license file and patch request.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var issuedTokens = new ConcurrentDictionary<string, bool>();

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    string client = null;
    if (AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var auth) && auth.Scheme == "Basic")
    {
        try { client = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter ?? "")); }
        catch (FormatException) { }
    }
    string problem =
        client is null || client.IndexOf(':') < 1 || client.EndsWith(':') ? "Basic client credentials of the form id:secret are required" :
        form["grant_type"] != "password" ? "grant_type must be password" :
        string.IsNullOrEmpty(form["username"]) ? "username is required" :
        string.IsNullOrEmpty(form["password"]) ? "password is required" : null;
    if (problem is not null)
        return Results.BadRequest(new Dictionary<string, string> { ["error"] = "invalid_request", ["error_description"] = problem });
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    issuedTokens[token] = true;
    return Results.Ok(new Dictionary<string, string> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = "3600" });
});

app.MapGet("/instance_codes", (HttpRequest request) =>
{
    if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var auth) || auth.Scheme != "Bearer"
        || auth.Parameter is null || !issuedTokens.ContainsKey(auth.Parameter))
        return Results.Json(new { error = "a Bearer token issued by /token is required" }, statusCode: 401);
    string Received(string name) => request.Query.ContainsKey(name) ? $"{name} {request.Query[name]}" : $"{name} was not sent";
    return Results.NotFound(new { error = $"no instance codes for {Received("license_code")}, {Received("client_name")}" });
});

app.MapPost("/license_file", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    string licenseId = form["license_id"], hardwareCode = form["hardware_code"];
    if (string.IsNullOrEmpty(licenseId) || string.IsNullOrEmpty(hardwareCode))
        return Results.BadRequest(new { error = "license_id and hardware_code are required" });
    return Results.BadRequest(new { error = $"license {licenseId} is not valid for hardware {hardwareCode}" });
});

app.MapMethods("/instance_codes/{id}", new[] { "PATCH" }, async (string id, HttpRequest request) =>
{
    bool valid;
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        valid = body.RootElement.ValueKind == JsonValueKind.Object
            && body.RootElement.TryGetProperty("instance_key", out var key) && key.ValueKind == JsonValueKind.String;
    }
    catch (JsonException)
    {
        valid = false;
    }
    if (!valid)
        return Results.BadRequest(new { error = "the body must be {\"instance_key\": \"...\"}" });
    return Results.NotFound(new { error = $"instance code {id} not found" });
});

app.Run();
