/*
 * Checks how ApiClient turns error responses into ApiException and how it retries once after a
 * 401. The requests go to an in-process HttpMessageHandler that replays fixed responses and
 * records each request's bearer token, with no network.
 */
using System.Net;
using System.Text;
using DaldaDor.Api;

namespace DaldaDor.Tests;

public class ApiClientTests
{
    /// <summary>Answers each request from a queue of responses and records what was sent.</summary>
    private sealed class QueueHandler(params Func<HttpRequestMessage, HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        private int _next;
        public List<string?> Authorizations { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Records the token without its scheme, or null when the request carried no
            // Authorization header.
            Authorizations.Add(request.Headers.Authorization?.Parameter);
            // Past the last answer the last one repeats, so one 401 answer serves both the first
            // call and its retry.
            return Task.FromResult(answers[Math.Min(_next++, answers.Length - 1)](request));
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static ApiClient Client(QueueHandler handler) =>
        new(new Uri("http://127.0.0.1/api/v1"), new HttpClient(handler));

    /// <summary>
    /// The message comes from detail when present, else from title, else from a fixed text naming
    /// the status, as happens with the non-JSON body.
    /// </summary>
    [Theory]
    [InlineData("""{"title":"Forbidden","detail":"No licence."}""", "No licence.")]
    [InlineData("""{"title":"Forbidden"}""", "Forbidden")]
    [InlineData("not json", "request failed with status 403")]
    public async Task ErrorMessageComesFromTheProblemDocument(string body, string message)
    {
        var api = Client(new QueueHandler(_ => Json(HttpStatusCode.Forbidden, body)));

        var e = await Assert.ThrowsAsync<ApiException>(() => api.ListLicensesAsync());

        Assert.Equal(403, e.StatusCode);
        Assert.Equal(message, e.Message);
    }

    [Fact]
    public async Task JsonNullBodyFails()
    {
        // A literal JSON null in a 200 response raises ApiException with status 200 instead of
        // returning null.
        var api = Client(new QueueHandler(_ => Json(HttpStatusCode.OK, "null")));

        var e = await Assert.ThrowsAsync<ApiException>(() => api.GetMeasurementConfigAsync());

        Assert.Equal(200, e.StatusCode);
    }

    [Fact]
    public async Task A401AfterTheRetryIsNotRetriedAgain()
    {
        var handler = new QueueHandler(_ => Json(HttpStatusCode.Unauthorized, """{"detail":"signed out"}"""));
        var api = Client(handler);
        api.SetAccessToken("old");
        var refreshes = 0;
        // The handler reports success every time, so only the client's own limit stops a second
        // refresh. One refresh and two sent requests show that the retry happens once.
        api.SetUnauthorizedRefreshHandler(() => Task.FromResult(++refreshes > 0));

        var e = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());

        Assert.Equal("signed out", e.Message);
        Assert.Equal(1, refreshes);
        Assert.Equal(2, handler.Authorizations.Count);
    }
}
