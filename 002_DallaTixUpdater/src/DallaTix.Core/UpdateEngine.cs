using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTix.Core;

public sealed class UpdateEngine(HttpClient client, Uri baseUri, Func<bool>? gameRunning = null) {
    private HttpClient client = client;
    private Uri baseUri = baseUri;
    private Func<bool>? gameRunning = gameRunning;
    private static bool NormalizeSystemEnDirectory(string root) {
        string link = Path.Combine(root, "system_en");
        if (!Directory.Exists(link)) {
            return false;
        }
        var directory = new DirectoryInfo(link);
        if ((directory.Attributes & FileAttributes.ReparsePoint) == 0) {
            return false;
        }
        FileSystemInfo? target = directory.ResolveLinkTarget(true);
        if (target == null) {
            throw new IOException("Nie można sprawdzić celu dowiązania: " + link);
        }
        string expected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, "system")));
        string actual = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.FullName));
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("Katalog system_en wskazuje nieoczekiwane miejsce i nie może być automatycznie naprawiony: " + link);
        }
        Directory.Delete(link, false);
        Directory.CreateDirectory(link);
        return true;
    }
    private static bool IsGameRunning() {
        Process[] processes = Process.GetProcessesByName("L2");
        try {
            return processes.Length != 0;
        } finally {
            foreach (Process process in processes) {
                process.Dispose();
            }
        }
    }
    public static async Task<byte[]> ReadLimitedAsync(HttpClient client, Uri uri, int max, CancellationToken token) {
        using HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > max) {
            throw new InvalidDataException("Odpowiedź serwera jest zbyt duża.");
        }
        await using Stream input = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        byte[] block = new byte[64*1024];
        int read;
        while ((read = await input.ReadAsync(block, token)) > 0) {
            if (buffer.Length + read > max) {
                throw new InvalidDataException("Odpowiedź serwera jest zbyt duża.");
            }
            buffer.Write(block, 0, read);
        }
        return buffer.ToArray();
    }
    public static void ValidateManifest(Manifest manifest) {
        if (manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files == null || manifest.Files.Count is < 1 or > 100000) {
            throw new InvalidDataException("Nieobsługiwany lub pusty manifest.");
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var objects = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (GameFile f in manifest.Files) {
            if (f == null) {
                throw new InvalidDataException("Pusty wpis manifestu.");
            }
            SafePaths.Validate(f.Path);
            if (!paths.Add(f.Path) || f.Size < 0 || f.Size > 32L * 1024 * 1024 * 1024 || f.Sha256 == null || !Regex.IsMatch(f.Sha256, "^[a-fA-F0-9]{64}$")) {
                throw new InvalidDataException("Błędny wpis manifestu: " + f.Path);
            }
            total = checked(total + f.Size);
            if (objects.TryGetValue(f.Sha256, out long oldSize) && oldSize != f.Size) {
                throw new InvalidDataException("Sprzeczny rozmiar obiektu.");
            }
            objects[f.Sha256] = f.Size;
        }
        if (total > 512L * 1024 * 1024 * 1024 || !paths.Contains("system/L2.exe")) {
            throw new InvalidDataException("Manifest nie zawiera klienta lub jest zbyt duży.");
        }
        foreach (string p in paths) {
            int slash = p.IndexOf('/');
            while (slash >= 0) {
                if (paths.Contains(p[..slash])) {
                    throw new InvalidDataException("Konflikt pliku i katalogu w manifeście.");
                }
                slash = p.IndexOf('/', slash + 1);
            }
        }
    }
    public static async Task<bool> MatchesAsync(string path, GameFile file, CancellationToken token) {
        SafePaths.RejectLinks(path);
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) {
            return false;
        }
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128*1024, true);
        byte[] hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
