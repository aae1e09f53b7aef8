// Stand-in for the results web API that AceResultsApiClient talks to. It serves /api/self-enroll,
// /api/enroll and /api/import from memory, so the uploader can enrol and upload on this machine.
// Usage: dotnet run -- [--urls http://127.0.0.1:5080] [--code ABCD-EFGH-1234 ...]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

var startedAt = DateTimeOffset.UtcNow;
// Setup code -> used; each code works once and expires 48 hours after the start.
var codes = new ConcurrentDictionary<string, bool>();
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--code") codes[args[i + 1].Trim().ToUpperInvariant()] = false;
}
var tokens = new ConcurrentDictionary<string, string>();     // install token -> user id
var imports = new ConcurrentDictionary<string, string>();    // user id + content hash -> file name

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
builder.WebHost.UseUrls(urls);
var app = builder.Build();

object NewUser()
{
    var userId = "user-" + Guid.NewGuid().ToString("N")[..12];
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = userId;
    return new { success = true, install_token = token, user_id = userId, error = (string?)null };
}

object Refused(string error) => new { success = false, install_token = (string?)null, user_id = (string?)null, error };

app.MapPost("/api/self-enroll", (EnrollBody body) =>
{
    Console.WriteLine($"self-enroll: new user for device '{body.DeviceName}'");
    return NewUser();
});

app.MapPost("/api/enroll", (EnrollBody body) =>
{
    var code = (body.Code ?? "").Trim().ToUpperInvariant();
    string? error = null;
    if (!codes.TryGetValue(code, out var used)) error = "Unknown setup code.";
    else if (DateTimeOffset.UtcNow > startedAt.AddHours(48)) error = "This setup code has expired.";
    else if (used || !codes.TryUpdate(code, true, false)) error = "This setup code has already been used.";
    Console.WriteLine($"enroll: code '{code}' {error ?? "accepted"}");
    return error is null ? NewUser() : Refused(error);
});

app.MapPost("/api/import", (HttpRequest request, ImportBody body) =>
{
    var token = request.Headers["X-Install-Token"].ToString();
    if (!tokens.TryGetValue(token, out var userId) || userId != body.UserId)
    {
        Console.WriteLine($"import {body.FileName}: refused, unknown token or user");
        return Results.Json(new { success = false, duplicate = false, error = "Invalid install token for this user." }, statusCode: 401);
    }
    if (string.IsNullOrEmpty(body.FileName) || body.RawJson is null)
    {
        Console.WriteLine($"import {body.FileName}: bad request");
        return Results.Json(new { success = false, duplicate = false, error = "file_name and raw_json are required." }, statusCode: 400);
    }

    var key = userId + ":" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(body.RawJson)));
    var duplicate = !imports.TryAdd(key, body.FileName);
    Console.WriteLine($"import {body.FileName}: {(duplicate ? "duplicate of " + imports[key] : "imported")}");
    return Results.Json(new { success = true, duplicate, error = (string?)null });
});

Console.WriteLine($"results API stand-in listening on {urls}; {codes.Count} setup code(s)");
app.Run();

record EnrollBody([property: JsonPropertyName("code")] string? Code, [property: JsonPropertyName("device_name")] string? DeviceName);

record ImportBody(
    [property: JsonPropertyName("user_id")] string? UserId,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("raw_json")] string? RawJson);
