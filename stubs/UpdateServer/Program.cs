// Stand-in for the DALLATIX update server, which cannot be had here. It serves the files of one
// folder the way the launcher reads them: manifest.json, objects/{sha256} and status.json.
// Start: dotnet run --project stubs/UpdateServer -- <folder of game files> [url] [players]
using System.Security.Cryptography;
using DallaTix.Core;

string folder = Path.GetFullPath(args[0]);
string url = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
int players = args.Length > 2 ? int.Parse(args[2]) : 0;

var objects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var files = new List<GameFile>();
foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
{
    using var stream = File.OpenRead(path);
    string sha = Convert.ToHexStringLower(SHA256.HashData(stream));
    files.Add(new GameFile(Path.GetRelativePath(folder, path).Replace('\\', '/'), stream.Length, sha));
    objects[sha] = path;
}
var manifest = new Manifest(1, DateTime.UtcNow.ToString("yyyyMMdd.HHmmss"), files);

var app = WebApplication.Create();
app.Urls.Add(url);
app.MapGet("/manifest.json", () => Results.Json(manifest, Protocol.Json));
app.MapGet("/objects/{sha256}", (string sha256) =>
    objects.TryGetValue(sha256, out var path) ? Results.File(path, "application/octet-stream") : Results.NotFound());
app.MapGet("/status.json", () => Results.Json(new ServerStatus(true, players, DateTimeOffset.UtcNow), Protocol.Json));
app.Run();
