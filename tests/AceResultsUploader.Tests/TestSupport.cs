/*
 * Shared test helpers: unique temporary folders, and an HttpMessageHandler that records each
 * request and answers with a reply chosen from its body.
 */
using System.Net;
using System.Text;
using AceResultsUploader.Core.Upload;

namespace AceResultsUploader.Tests;

internal static class Temp
{
    public static string Dir()
    {
        // A GUID in the name keeps tests that run at the same time from sharing files.
        var dir = Path.Combine(Path.GetTempPath(), "ace-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// Serves the server's replies inside the test, so the real AceResultsApiClient parses them.
/// </summary>
internal sealed class ReplyHandler : HttpMessageHandler
{
    /// <summary>
    /// Given the request body, it returns the status and reply body to send back.
    /// </summary>
    private readonly Func<string, (HttpStatusCode Status, string Body)> _reply;
    /// <summary>
    /// Each request's path, X-Install-Token header (null when absent) and body, in arrival order.
    /// </summary>
    public List<(string Path, string? Token, string Body)> Requests { get; } = new();

    public ReplyHandler(Func<string, (HttpStatusCode, string)> reply) => _reply = reply;

    public static AceResultsApiClient Client(ReplyHandler handler)
        => new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5080") });

    public static AceResultsApiClient Client(HttpStatusCode status, string body)
        => Client(new ReplyHandler(_ => (status, body)));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read first so that the reply function can choose its answer from it.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        // Single throws if the header was sent more than once.
        var token = request.Headers.TryGetValues("X-Install-Token", out var values) ? values.Single() : null;
        // Locked because requests can arrive from more than one thread.
        lock (Requests) Requests.Add((request.RequestUri!.AbsolutePath, token, body));
        var (status, reply) = _reply(body);
        // Always labelled application/json, even for the HTML reply, so the client must find
        // non-JSON by parsing it.
        return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}
