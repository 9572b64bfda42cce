/*
 * Tests the core rules the updater relies on: which manifest paths and manifests are rejected, how
 * resolved paths are kept inside the game folder, how a local file is matched by size and hash,
 * the cap on downloaded bodies, and which status answers count as usable. HTTP answers come from
 * FakeServer and files live in a TempFolder, so no test touches the network or a real game folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DallaTix.Core.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Each string has 64 hex digits, the length of a SHA-256 hex digest, so they have the shape of
    /// a real hash without being one.
    /// </summary>
    static readonly string A = new('a', 64), B = new('b', 64);

    /// <summary>
    /// Builds a manifest with version "1.0" from (path, size, hash) tuples, keeping their order.
    /// </summary>
    static Manifest M(int schema, params (string Path, long Size, string Sha256)[] files) =>
        new(schema, "1.0", files.Select(f => new GameFile(f.Path, f.Size, f.Sha256)).ToList());

    /// <summary>
    /// Each path breaks a different rule: a parent segment, an empty segment, a backslash, a folder
    /// other than system, a bare folder name, a reserved device name, a trailing dot, a trailing
    /// space and a wildcard character.
    /// </summary>
    [Theory]
    [InlineData("system/../x")]
    [InlineData("system//x")]
    [InlineData("system\\x")]
    [InlineData("other/x")]
    [InlineData("system")]
    [InlineData("system/CON.txt")]
    [InlineData("system/x.")]
    [InlineData("system/x ")]
    [InlineData("system/a?b")]
    public void ValidateRejectsBadPaths(string path)
    {
        Assert.Throws<InvalidDataException>(() => SafePaths.Validate(path));
    }

    [Fact]
    public void ResolveKeepsPathsInTheGameFolderAndRejectsLinks()
    {
        using var game = new TempFolder();
        SafePaths.Validate("system/L2.exe");
        Assert.Equal(Path.Combine(game.Path, "system", "L2.exe"), SafePaths.Resolve(game.Path, "system/L2.exe"));

        // The link points to a folder that is itself inside the game folder, so RejectLinks must
        // refuse the link itself, not just targets outside.
        Directory.CreateSymbolicLink(Path.Combine(game.Path, "system"), Directory.CreateDirectory(Path.Combine(game.Path, "real")).FullName);
        Assert.Throws<IOException>(() => SafePaths.RejectLinks(Path.Combine(game.Path, "system", "L2.exe")));
    }

    /// <summary>
    /// In order: schema 2, another file in place of system/L2.exe, two paths that differ only in
    /// case, a hash that is not hex, one hash with two sizes, and system/x used both as a file and
    /// as a folder.
    /// </summary>
    public static TheoryData<Manifest> BadManifests => new()
    {
        M(2, ("system/L2.exe", 1, A)),
        M(1, ("system/L2.dll", 1, A)),
        M(1, ("system/L2.exe", 1, A), ("SYSTEM/l2.EXE", 1, A)),
        M(1, ("system/L2.exe", 1, "xyz")),
        M(1, ("system/L2.exe", 1, A), ("system/a.dll", 2, A)),
        M(1, ("system/L2.exe", 1, A), ("system/x", 1, B), ("system/x/y", 1, B)),
    };

    [Fact]
    public void ValidateManifestAcceptsValidManifest()
    {
        // The nested path shows that depth alone is allowed.
        UpdateEngine.ValidateManifest(M(1, ("system/L2.exe", 1, A), ("system/x/y", 2, B)));
    }

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void ValidateManifestRejectsBrokenManifests(Manifest manifest)
    {
        Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateManifest(manifest));
    }

    [Theory]
    [InlineData("abc", true)]
    [InlineData(null, false)]
    [InlineData("abcd", false)]
    [InlineData("abd", false)]
    public async Task MatchesChecksSizeAndHash(string? content, bool expected)
    {
        // "abc" matches size 3 and the hash, null leaves no file, "abcd" has the wrong size, and
        // "abd" has the right size but the wrong hash.
        using var game = new TempFolder();
        var path = Path.Combine(game.Path, "file");
        if (content != null)
            File.WriteAllText(path, content);
        // Convert.ToHexString gives upper-case hex, so the true case also shows that the hash
        // comparison ignores case.
        var file = new GameFile("system/file", 3, Convert.ToHexString(SHA256.HashData("abc"u8)));
        Assert.Equal(expected, await UpdateEngine.MatchesAsync(path, file, CancellationToken.None));
    }

    [Fact]
    public async Task ReadLimitedRejectsTooLargeBody()
    {
        // An 11-byte body against a limit of 10, so exceeding it by one byte must already throw.
        using var client = new HttpClient(new FakeServer(_ => new HttpResponseMessage { Content = new ByteArrayContent(new byte[11]) }));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateEngine.ReadLimitedAsync(client, new Uri("http://127.0.0.1/x"), 10, CancellationToken.None));
    }

    static Task<ServerStatus?> Status(HttpStatusCode code, string body)
    {
        var client = new HttpClient(new FakeServer(_ => new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8) }));
        return Protocol.StatusAsync(client, CancellationToken.None);
    }

    [Fact]
    public async Task StatusReturnsFreshStatus()
    {
        // updatedAt is the current time, so this answer counts as fresh.
        var status = await Status(HttpStatusCode.OK, $"{{\"online\":true,\"players\":7,\"updatedAt\":\"{DateTimeOffset.UtcNow:o}\"}}");
        Assert.Equal(true, status?.Online);
        Assert.Equal(7, status?.Players);
    }

    /// <summary>
    /// In order: an old timestamp, a negative player count, a missing online field, a server error,
    /// and a body that is not JSON.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "{\"online\":true,\"players\":7,\"updatedAt\":\"2020-01-01T00:00:00Z\"}")]
    [InlineData(HttpStatusCode.OK, "{\"online\":true,\"players\":-1,\"updatedAt\":\"NOW\"}")]
    [InlineData(HttpStatusCode.OK, "{\"players\":7,\"updatedAt\":\"NOW\"}")]
    [InlineData(HttpStatusCode.InternalServerError, "{\"online\":true,\"players\":7,\"updatedAt\":\"NOW\"}")]
    [InlineData(HttpStatusCode.OK, "<html>")]
    public async Task StatusIsUnknownForStaleOrBrokenAnswers(HttpStatusCode code, string body)
    {
        // NOW becomes the current time, so each case fails only for its named fault.
        Assert.Null(await Status(code, body.Replace("NOW", DateTimeOffset.UtcNow.ToString("o"))));
    }
}
