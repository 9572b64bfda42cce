/*
 * Runs whole updates against a FakeServer that serves a manifest of two files and their objects,
 * keyed by lower-case SHA-256. The game folder starts with an outdated system/a.dll. The tests
 * check that one update fixes the folder and a second fetches only the manifest, that a running
 * game stops the update before any request, and that a corrupt download keeps the old file and
 * leaves no extra files behind.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DallaTix.Core.Tests;

public class UpdateTests : IDisposable
{
    readonly TempFolder game = new();
    readonly FakeServer server;
    readonly Dictionary<string, byte[]> served = new();

    public UpdateTests()
    {
        var files = new List<GameFile>();
        foreach (var (path, content) in new[] { ("system/L2.exe", "exe"), ("system/a.dll", "new") })
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            // Lower-case hex here matches the object names the engine asks for.
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            files.Add(new GameFile(path, bytes.Length, sha));
            served["objects/" + sha] = bytes;
        }
        // Serialized with the same Protocol.Json options the engine uses to read it.
        served["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new Manifest(1, "2.0", files), Protocol.Json);
        server = FakeServer.Serving(served);
        game.Write("system/a.dll", "old");
    }

    /// <summary>
    /// The third argument is the game-running check; the lambda captures running, so each test
    /// decides the answer.
    /// </summary>
    Task Update(bool running = false) =>
        new UpdateEngine(new HttpClient(server), new Uri("http://127.0.0.1:5080/"), () => running)
            .UpdateAsync(game.Path, null, CancellationToken.None);

    string Read(string path) => File.ReadAllText(Path.Combine(game.Path, path));

    public void Dispose() => game.Dispose();

    [Fact]
    public async Task UpdateBringsFolderUpToDateOnce()
    {
        // system_en starts as a link to system, and after the update it must no longer be a link.
        Directory.CreateSymbolicLink(Path.Combine(game.Path, "system_en"), Path.Combine(game.Path, "system"));
        await Update();
        Assert.Equal("exe", Read("system/L2.exe"));
        Assert.Equal("new", Read("system/a.dll"));
        Assert.Null(new DirectoryInfo(Path.Combine(game.Path, "system_en")).LinkTarget);

        server.Requests.Clear();
        // Everything already matches, so the second run must request only the manifest.
        await Update();
        Assert.Equal(["/manifest.json"], server.Requests);
    }

    [Fact]
    public async Task UpdateRefusesWhileGameRuns()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Update(running: true));
        // The refusal comes before any request, and system still holds only the old a.dll.
        Assert.Empty(server.Requests);
        Assert.Equal(["a.dll"], Directory.GetFiles(Path.Combine(game.Path, "system")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task UpdateRejectsCorruptObjectAndKeepsOldFile()
    {
        // Replaces the object served for a.dll, so its bytes no longer match the manifest's hash.
        served[served.Single(o => o.Value.SequenceEqual("new"u8.ToArray())).Key] = "bad"u8.ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => Update());
        Assert.Equal("old", Read("system/a.dll"));
        // L2.exe is installed while a.dll keeps its old content, and no partial or temporary files
        // remain.
        Assert.Equal(["L2.exe", "a.dll"], Directory.GetFiles(Path.Combine(game.Path, "system")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
