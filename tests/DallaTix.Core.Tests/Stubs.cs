/*
 * Test doubles: FakeServer answers HttpClient requests in memory through a supplied function and
 * records each request path, and TempFolder gives each test a fresh temporary directory that is
 * deleted with its contents on disposal.
 */
using System.Net;

namespace DallaTix.Core.Tests;

// Answers the tests' HTTP requests in process, so that no test reaches the network.
sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Absolute paths in arrival order, such as "/manifest.json", so tests can assert exactly which
    /// requests were made.
    /// </summary>
    public List<string> Requests { get; } = new();

    /// <summary>
    /// The leading slash is trimmed, so keys are written as "objects/{sha}"; any other path gets
    /// 404.
    /// </summary>
    public static FakeServer Serving(Dictionary<string, byte[]> files) => new(request =>
        files.TryGetValue(request.RequestUri!.AbsolutePath.TrimStart('/'), out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request.RequestUri!.AbsolutePath);
        return Task.FromResult(answer(request));
    }
}

sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dallatix-").FullName;

    public void Write(string relative, string content)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Parent folders are created first, so nested paths such as "system/a.dll" can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    /// <summary>
    /// Recursive delete removes everything a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
