/*
 * Immutable records for the update manifest and its file entries, download progress reports and
 * reported server status.
 */
namespace DallaTix.Core;

public sealed record Manifest(int SchemaVersion, string Version, List<GameFile> Files);
public sealed record GameFile(string Path, long Size, string Sha256);
public sealed record UpdateProgress(string Message, double Percent, long Downloaded = 0, long Total = 0, double BytesPerSecond = 0);
public sealed record ServerStatus(bool? Online, int? Players, DateTimeOffset? UpdatedAt);
