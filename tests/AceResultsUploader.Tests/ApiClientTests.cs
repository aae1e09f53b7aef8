/*
 * Runs the real AceResultsApiClient against canned server replies from ReplyHandler, so only the
 * client's request building and reply parsing are exercised. The enrolment tests check how the
 * JSON fields map to the result and which error text each kind of failure gives. The import theory
 * checks how each HTTP status and body becomes success, duplicate or a temporary or permanent
 * error.
 */
using System.Net;
using System.Text.Json;
using AceResultsUploader.Core.Retry;
using AceResultsUploader.Core.Upload;

namespace AceResultsUploader.Tests;

public class ApiClientTests
{
    /// <summary>
    /// The snake_case field names must map to InstallToken and UserId; both enrolment calls below
    /// get this same reply.
    /// </summary>
    private const string Enrolled = """{"success":true,"install_token":"tok-1","user_id":"user-1"}""";

    [Fact]
    public async Task SelfEnrolAndSetupCodeEnrolMapTokenAndUserId()
    {
        // The handler gives the same 200 reply whatever the body is and records requests in the
        // order they are sent, so Requests[0] is the self-enrolment and Requests[1] the setup-code
        // enrolment.
        var handler = new ReplyHandler(_ => (HttpStatusCode.OK, Enrolled));
        var api = ReplyHandler.Client(handler);

        var self = await api.SelfEnrollAsync("rig-1");
        var code = await api.EnrollAsync("ABCD-EFGH-1234", "rig-1");

        foreach (var result in new[] { self, code })
        {
            Assert.True(result.Success);
            Assert.Equal("tok-1", result.InstallToken);
            Assert.Equal("user-1", result.UserId);
        }
        Assert.Equal("/api/self-enroll", handler.Requests[0].Path);
        Assert.Contains("\"device_name\":\"rig-1\"", handler.Requests[0].Body);
        Assert.Equal("/api/enroll", handler.Requests[1].Path);
        Assert.Contains("\"code\":\"ABCD-EFGH-1234\"", handler.Requests[1].Body);
    }

    [Fact]
    public async Task RefusalsAndEmptyRepliesGiveTheirErrorTexts()
    {
        // A 400 reply that still carries an error field gives that text, not a generic one, for
        // both calls.
        var refused = ReplyHandler.Client(HttpStatusCode.BadRequest, """{"success":false,"error":"Code expired"}""");
        Assert.Equal("Code expired", (await refused.SelfEnrollAsync("rig")).Error);
        Assert.Equal("Code expired", (await refused.EnrollAsync("X", "rig")).Error);

        // A JSON body of null parses to no object, which both calls report as an empty response.
        var empty = ReplyHandler.Client(HttpStatusCode.OK, "null");
        Assert.Equal("Empty response from server", (await empty.SelfEnrollAsync("rig")).Error);
        Assert.Equal("Empty response from server", (await empty.EnrollAsync("X", "rig")).Error);

        // Setup-code enrolment tells a bare success=false apart from an empty reply.
        var bare = ReplyHandler.Client(HttpStatusCode.OK, """{"success":false}""");
        Assert.Equal("Empty response from server", (await bare.SelfEnrollAsync("rig")).Error);
        Assert.Equal("Unknown error", (await bare.EnrollAsync("X", "rig")).Error);
    }

    [Fact]
    public async Task UnreachableServerGivesNetworkError()
    {
        // Nothing is expected to listen on port 1, so the send fails; the client returns a failed
        // result with a "Network error: " prefix instead of throwing out of the await.
        var api = new AceResultsApiClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1") });

        var self = await api.SelfEnrollAsync("rig");
        var code = await api.EnrollAsync("X", "rig");

        Assert.False(self.Success);
        Assert.StartsWith("Network error: ", self.Error);
        Assert.StartsWith("Network error: ", code.Error);
    }

    /// <summary>
    /// Rows: 200 succeeds; a 409 flagged duplicate still counts as success; 503 and 429 with no
    /// error text are temporary and fall back to "HTTP n"; 401 is permanent and keeps the server's
    /// text; an HTML 502 fails to parse and is reported as non-JSON but stays temporary.
    /// </summary>
    [Theory]
    [InlineData(200, """{"success":true}""", true, false, null, null)]
    [InlineData(409, """{"success":false,"duplicate":true}""", true, true, null, null)]
    [InlineData(503, """{"success":false}""", false, false, ErrorKind.Temporary, "HTTP 503")]
    [InlineData(429, "{}", false, false, ErrorKind.Temporary, "HTTP 429")]
    [InlineData(401, """{"success":false,"error":"Invalid token"}""", false, false, ErrorKind.Permanent, "Invalid token")]
    [InlineData(502, "<html>Bad gateway</html>", false, false, ErrorKind.Temporary, "Non-JSON response (HTTP 502)")]
    public async Task ImportOutcomes(int status, string reply, bool success, bool duplicate, ErrorKind? kind, string? message)
    {
        var api = ReplyHandler.Client((HttpStatusCode)status, reply);

        // Only the status and reply decide the outcome here; the request that is sent is not
        // checked.
        var outcome = await api.ImportAsync("tok", "user", "race.json", "{}", JsonDocument.Parse("{}").RootElement);

        Assert.Equal(success, outcome.Success);
        Assert.Equal(duplicate, outcome.IsDuplicate);
        Assert.Equal(kind, outcome.ErrorKind);
        Assert.Equal(message, outcome.ErrorMessage);
    }
}
