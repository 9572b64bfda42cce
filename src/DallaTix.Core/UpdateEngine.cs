/*
 * Brings a game install under a root directory in line with a server manifest. It refuses to run
 * while the game is open, and it turns a system_en link that points at system into a real
 * directory. It then downloads a size-capped JSON manifest, checks it, hashes each listed file on
 * disk and downloads only the ones that differ. Each download streams into a ".part" file beside
 * the target and replaces the target only if its byte count and SHA-256 both match the manifest.
 * Progress is first the share of entries checked, then bytes downloaded out of the pending total,
 * with a rate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTix.Core;

/// <summary>
/// When gameRunning is null, UpdateAsync falls back to looking for a running process named "L2".
/// </summary>
public sealed class UpdateEngine(HttpClient client, Uri baseUri, Func<bool>? gameRunning = null) {
    private HttpClient client = client;
    private Uri baseUri = baseUri;
    private Func<bool>? gameRunning = gameRunning;
    /// <summary>
    /// Returns false when system_en is missing or is a plain directory. Returns true when it was a
    /// link resolving to root/system: the link is deleted non-recursively and replaced by an empty
    /// real directory. Throws IOException when the target can't be resolved or lies elsewhere.
    /// </summary>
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
        // Both paths are made full and stripped of trailing separators, so "...\system\" equals
        // "...\system"; the comparison ignores case.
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
    public async Task UpdateAsync(string root, IProgress<UpdateProgress>? progress, CancellationToken token) {
        // The injected check wins; the process lookup runs only when no delegate was given.
        if (gameRunning?.Invoke() ?? IsGameRunning()) {
            throw new InvalidOperationException("Gra jest uruchomiona. Zamknij ją przed aktualizacją.");
        }
        NormalizeSystemEnDirectory(root);
        byte[] json = await ReadLimitedAsync(client, new Uri(baseUri, "manifest.json"), 64*1024*1024, token);
        Manifest manifest = JsonSerializer.Deserialize<Manifest>(json, Protocol.Json) ?? throw new InvalidDataException("Nieobsługiwany lub pusty manifest.");
        ValidateManifest(manifest);
        var pending = new List<(string Path, GameFile File)>();
        long total = 0;
        // Check progress is i/Count: with 4 entries it reports 0, 25, 50 and 75 percent, and 100
        // comes only with the final report.
        for (int i = 0; i < manifest.Files.Count; i++) {
            GameFile file = manifest.Files[i];
            progress?.Report(new UpdateProgress("Sprawdzanie plików: " + file.Path, 100.0 * i / manifest.Files.Count));
            string path = SafePaths.Resolve(root, file.Path);
            if (!await MatchesAsync(path, file, token)) {
                pending.Add((path, file));
                // Only pending files add to total, which becomes the denominator of the download
                // percentage.
                total += file.Size;
            }
        }
        long downloaded = 0;
        Stopwatch clock = Stopwatch.StartNew();
        // One 64 KiB buffer is reused for every file.
        byte[] block = new byte[64*1024];
        foreach ((string path, GameFile file) in pending) {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".part";
            try {
                // Objects are fetched by lowercase hash, so entries sharing a hash download the
                // same object.
                using (HttpResponseMessage response = await client.GetAsync(new Uri(baseUri, "objects/" + file.Sha256.ToLowerInvariant()), HttpCompletionOption.ResponseHeadersRead, token)) {
                    response.EnsureSuccessStatusCode();
                    await using Stream input = await response.Content.ReadAsStreamAsync(token);
                    await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 128*1024, true);
                    using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long size = 0;
                    int read;
                    while ((read = await input.ReadAsync(block, token)) > 0) {
                        size += read;
                        // Size is checked before the block is written, so an oversized body stops
                        // with at most file.Size bytes in the .part file.
                        if (size > file.Size) {
                            throw new InvalidDataException("Plik z serwera jest większy niż w manifeście: " + file.Path);
                        }
                        hash.AppendData(block, 0, read);
                        await output.WriteAsync(block.AsMemory(0, read), token);
                        downloaded += read;
                        // Rate is bytes per second with elapsed time clamped to 1 ms against
                        // division by zero; 3,000,000 bytes after 2 s gives 1,500,000.
                        progress?.Report(new UpdateProgress("Pobieranie: " + file.Path, 100.0 * downloaded / total, downloaded, total, downloaded / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
                    }
                    // A short body fails here as well as a wrong hash.
                    if (size != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("Pobrany plik jest uszkodzony: " + file.Path);
                    }
                }
                // The move runs after the using block has closed the output stream, and it
                // overwrites the existing file.
                File.Move(temp, path, true);
            } catch {
                // Any failure, cancellation included, removes the partial file and rethrows; files
                // already moved stay updated.
                File.Delete(temp);
                throw;
            }
        }
        progress?.Report(new UpdateProgress("Gra jest aktualna, wersja " + manifest.Version + ".", 100));
    }
    /// <summary>
    /// A Content-Length above max fails at once. Bodies without that header are still limited while
    /// reading.
    /// </summary>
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
            // Checked before writing, so the buffer never exceeds max bytes.
            if (buffer.Length + read > max) {
                throw new InvalidDataException("Odpowiedź serwera jest zbyt duża.");
            }
            buffer.Write(block, 0, read);
        }
        return buffer.ToArray();
    }
    public static void ValidateManifest(Manifest manifest) {
        // Needs schema 1, a non-blank version and 1 to 100000 entries.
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
            // Paths must be unique ignoring case, sizes between 0 and 32 GiB, and hashes exactly
            // 64 hex digits.
            if (!paths.Add(f.Path) || f.Size < 0 || f.Size > 32L * 1024 * 1024 * 1024 || f.Sha256 == null || !Regex.IsMatch(f.Sha256, "^[a-fA-F0-9]{64}$")) {
                throw new InvalidDataException("Błędny wpis manifestu: " + f.Path);
            }
            // Overflow of the running sum throws OverflowException instead of wrapping.
            total = checked(total + f.Size);
            // One object serves every entry with its hash, so all of them must agree on its size.
            if (objects.TryGetValue(f.Sha256, out long oldSize) && oldSize != f.Size) {
                throw new InvalidDataException("Sprzeczny rozmiar obiektu.");
            }
            objects[f.Sha256] = f.Size;
        }
        // The whole set must stay within 512 GiB and contain system/L2.exe.
        if (total > 512L * 1024 * 1024 * 1024 || !paths.Contains("system/L2.exe")) {
            throw new InvalidDataException("Manifest nie zawiera klienta lub jest zbyt duży.");
        }
        // For "a/b/c" the prefixes "a" and "a/b" are tested; if either is itself a file entry, it
        // can't also be a directory.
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
    /// <summary>
    /// A missing file or a length mismatch returns false without hashing; otherwise the whole file
    /// is SHA-256 hashed and compared ignoring case.
    /// </summary>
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
