/*
 * Wraps HTTP calls to the results server and turns replies, network errors and cancellations into
 * result objects instead of exceptions. The two enroll methods trade a device name, plus a code
 * for EnrollAsync, for an install token and user id returned in EnrollResult. ImportAsync needs
 * that token and user id to post one results file. It maps the reply onto ImportOutcome, using
 * RetryClassifier to tag failures with an ErrorKind that decides retries. Request and response
 * bodies are private types with snake_case JSON names.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AceResultsUploader.Core.Retry;

namespace AceResultsUploader.Core.Upload;

/// <summary>
/// Talks to ace-results' /api/enroll and /api/import endpoints. The shape
/// of the request/response is intentionally minimal — anything richer
/// belongs behind server-side decisions, not client roundtrips.
/// </summary>
public sealed class AceResultsApiClient
{
    /// <summary>
    /// Paths such as "/api/import" are relative, so whoever builds this client must give the
    /// HttpClient a BaseAddress.
    /// </summary>
    private readonly HttpClient _http;

    public AceResultsApiClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public async Task<EnrollResult> SelfEnrollAsync(string deviceName, CancellationToken ct = default)
    {
        try
        {
            var body = new SelfEnrollRequest(deviceName);
            using var response = await _http.PostAsJsonAsync("/api/self-enroll", body, ct);
            var payload = await response.Content.ReadFromJsonAsync<EnrollResponseBody>(cancellationToken: ct);
            // Only the body's success flag is checked, not the HTTP status. A body with success
            // false returns the server's error text, and a null body returns the empty-response
            // message.
            if (payload is null || !payload.Success)
            {
                return new EnrollResult
                {
                    Success = false,
                    Error = payload?.Error ?? "Empty response from server"
                };
            }

            return new EnrollResult
            {
                Success = true,
                InstallToken = payload.InstallToken,
                UserId = payload.UserId
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Timeouts and cancellations arrive as TaskCanceledException, so they come back as a
            // failed result rather than being thrown to the caller.
            return new EnrollResult { Success = false, Error = $"Network error: {ex.Message}" };
        }
    }

    public async Task<EnrollResult> EnrollAsync(string code, string deviceName, CancellationToken ct = default)
    {
        try
        {
            var body = new EnrollRequest(code, deviceName);
            using var response = await _http.PostAsJsonAsync("/api/enroll", body, ct);
            var payload = await response.Content.ReadFromJsonAsync<EnrollResponseBody>(cancellationToken: ct);
            // Unlike self-enroll, a missing body and an unsuccessful body without error text get
            // different messages.
            if (payload is null)
                return new EnrollResult { Success = false, Error = "Empty response from server" };
            if (!payload.Success)
                return new EnrollResult { Success = false, Error = payload.Error ?? "Unknown error" };

            return new EnrollResult
            {
                Success = true,
                InstallToken = payload.InstallToken,
                UserId = payload.UserId
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new EnrollResult { Success = false, Error = $"Network error: {ex.Message}" };
        }
    }

    public async Task<ImportOutcome> ImportAsync(
        string installToken,
        string userId,
        string fileName,
        string rawJson,
        JsonElement parsedJson,
        CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/import");
            // The token is set on this request only, not on the shared client's default headers.
            request.Headers.Add("X-Install-Token", installToken);
            // Sends both the original text and the parsed element, so the server gets the file
            // verbatim and as a JSON object.
            var body = new ImportRequest(userId, fileName, rawJson, parsedJson);
            request.Content = JsonContent.Create(body);

            using var response = await _http.SendAsync(request, ct);
            ImportResponseBody? payload = null;
            try
            {
                payload = await response.Content.ReadFromJsonAsync<ImportResponseBody>(cancellationToken: ct);
            }
            catch (JsonException)
            {
                // Server gave us non-JSON back — a 2xx is a temporary failure retried on the next
                // cycle; an error status is classified like any other.
                var nonJsonKind = response.IsSuccessStatusCode ? ErrorKind.Temporary : RetryClassifier.ClassifyHttpStatus(response.StatusCode);
                return ImportOutcome.Failed(nonJsonKind, $"Non-JSON response (HTTP {(int)response.StatusCode})");
            }

            // This is checked before the status, so a reply flagged duplicate counts as handled
            // even when its status is not 2xx.
            if (payload?.Duplicate == true)
                return ImportOutcome.Duplicate();

            // Both conditions must hold. A 2xx reply whose body lacks success true falls through
            // to the failure path, which classifies it by its 2xx status. With no error text, its
            // message is, for example, "HTTP 200".
            if (response.IsSuccessStatusCode && payload?.Success == true)
                return ImportOutcome.Imported();

            var kind = RetryClassifier.ClassifyHttpStatus(response.StatusCode);
            var message = payload?.Error ?? $"HTTP {(int)response.StatusCode}";
            return ImportOutcome.Failed(kind, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network exceptions go to ClassifyException, so the ErrorKind follows the exception
            // type rather than a status code.
            return ImportOutcome.Failed(RetryClassifier.ClassifyException(ex), ex.Message);
        }
    }

    // The on-wire shape — distinct from QueueItem (which has internal-only
    // fields like attempts, last_error, next_attempt_at).

    private sealed record EnrollRequest(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("device_name")] string DeviceName);

    private sealed record SelfEnrollRequest(
        [property: JsonPropertyName("device_name")] string DeviceName);

    private sealed class EnrollResponseBody
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("install_token")] public string? InstallToken { get; set; }
        [JsonPropertyName("user_id")] public string? UserId { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    private sealed record ImportRequest(
        [property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("raw_json")] string RawJson,
        [property: JsonPropertyName("json")] JsonElement Json);

    private sealed class ImportResponseBody
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("duplicate")] public bool Duplicate { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}

/// <summary>
/// A duplicate is a success with IsDuplicate set. ErrorKind and ErrorMessage stay null unless the
/// outcome is built by Failed.
/// </summary>
public sealed class ImportOutcome
{
    public required bool Success { get; init; }
    public bool IsDuplicate { get; init; }
    public ErrorKind? ErrorKind { get; init; }
    public string? ErrorMessage { get; init; }

    public static ImportOutcome Imported() => new() { Success = true, IsDuplicate = false };
    public static ImportOutcome Duplicate() => new() { Success = true, IsDuplicate = true };
    public static ImportOutcome Failed(ErrorKind kind, string message)
        => new() { Success = false, ErrorKind = kind, ErrorMessage = message };
}

/// <summary>
/// InstallToken and UserId are copied from the server's reply and can still be null on success if
/// the body omits them.
/// </summary>
public sealed class EnrollResult
{
    public required bool Success { get; init; }
    public string? InstallToken { get; init; }
    public string? UserId { get; init; }
    public string? Error { get; init; }
}
