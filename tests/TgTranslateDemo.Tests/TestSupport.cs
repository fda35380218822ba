using System.Net;
using System.Net.Http;

namespace TgTranslateDemo.Tests;

/// <summary>Answers every request, after running onSend, with the given status and body and keeps what was sent.</summary>
internal sealed class RecordingHandler(HttpStatusCode status, string body, Action? onSend = null) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add((request, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
        onSend?.Invoke();
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }
}

/// <summary>A folder under the temp path that is deleted with the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zalsatec-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
