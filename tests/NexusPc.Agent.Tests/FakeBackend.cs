using System.Collections.Concurrent;
using System.Net;
using System.Text;

// Test helper: answers each request by its path (200 {"success":true} for a path with no route) and
// records the requests.
public sealed class FakeBackend : HttpMessageHandler
{
    public ConcurrentDictionary<string, (HttpStatusCode Status, string Body)> Routes { get; } = new();

    public ConcurrentQueue<(string Path, string? Auth, string Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        Requests.Enqueue((path, request.Headers.Authorization?.ToString(), await request.Content!.ReadAsStringAsync(ct)));
        var (status, body) = Routes.GetValueOrDefault(path, (HttpStatusCode.OK, """{"success":true}"""));
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}
