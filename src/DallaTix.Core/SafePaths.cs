/*
 * Checks paths taken from the manifest before they reach disk. Validate enforces forward-slash
 * syntax, an allowed top folder and Windows-legal segment names. Resolve then anchors the path
 * under the game root, confirms it stays inside, and calls RejectLinks, which walks up to the
 * drive root refusing reparse points.
 */
using System.Text.RegularExpressions;

namespace DallaTix.Core;

public static class SafePaths
{
    public static readonly HashSet<string> Roots = new(StringComparer.OrdinalIgnoreCase)
    {
        "system","system_en","system_ru","textures","systextures","animations","sounds","music",
        "staticmeshes","maps","voice","l2text","l2text_classic","video","screenshot"
    };

    public static void Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 220 || path.Contains('\\'))
            throw new InvalidDataException("Niebezpieczna ścieżka manifestu.");
        var parts = path.Split('/');
        // There must be at least a folder and a name: "maps/x.unr" passes, while "x.unr" and
        // "bin/x.unr" throw.
        if (parts.Length < 2 || !Roots.Contains(parts[0]))
            throw new InvalidDataException("Niedozwolony katalog: " + path);
        foreach (var part in parts)
        {
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ')
                || part.Any(c => c < 32 || "<>:\"|?*%".Contains(c))
                || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])($|\.)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Niebezpieczna nazwa: " + path);
        }
    }

    public static string Resolve(string root, string path)
    {
        Validate(path);
        // The single trailing separator makes the prefix check exact, so a root of C:\Game cannot
        // match C:\GameOld.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ścieżka poza folderem gry.");
        RejectLinks(full);
        return full;
    }

    public static void RejectLinks(string path)
    {
        for (string? part = Path.GetFullPath(path); part != null; part = Path.GetDirectoryName(part))
        {
            try
            {
                if ((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Dowiązania i junctions nie są dozwolone: " + part);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
