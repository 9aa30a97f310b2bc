/*
 * Maps relative game paths from a release to absolute paths under a chosen root. It rejects rooted
 * paths, dot segments and any result outside the root. Segments splits and checks the input,
 * ResolveGameFile chooses the written layout or one without its first folder, and Contained makes
 * the final prefix check. ResolveGameDataFolder reuses that resolution to find an existing
 * game_Data folder.
 */
namespace BetterRTNW;

public static class SafePaths
{
    public static string ResolveGameFile(string gameRoot, string relativePath)
    {
        var segments = Segments(relativePath);
        var root = RootPrefix(gameRoot);
        var dataIndex = DataIndex(segments);
        // For X/game_Data/a.assets, if root/X/game_Data is missing but root/game_Data exists, X is
        // dropped, treating the root as already being X.
        if (dataIndex >= 1 && !Directory.Exists(Combine(root, segments[..(dataIndex + 1)])) &&
            Directory.Exists(Combine(root, segments[1..(dataIndex + 1)])))
        {
            return Contained(root, segments[1..]);
        }
        return Contained(root, segments);
    }

    public static string? ResolveGameDataFolder(string gameRoot, string relativePath)
    {
        var segments = Segments(relativePath);
        var dataIndex = DataIndex(segments);
        if (dataIndex < 0) { return null; }
        var path = ResolveGameFile(gameRoot, relativePath);
        // For a/game_Data/b/c.assets, the loop climbs two levels from the resolved file to reach
        // the game_Data folder.
        for (var index = segments.Length - 1; index > dataIndex; index--) { path = Path.GetDirectoryName(path)!; }
        return Directory.Exists(path) ? path : null;
    }

    private static string[] Segments(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) { throw new InvalidDataException("A release contains an invalid game path."); }
        // Empty entries are dropped, so a//b equals a/b; dot segments are refused rather than
        // normalized.
        var segments = relativePath.Replace('/', Path.DirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or "..")) { throw new InvalidDataException("A release contains an unsafe game path."); }
        return segments;
    }

    private static int DataIndex(string[] segments) => Array.FindIndex(segments, segment => segment.Equals("game_Data", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The trailing separator keeps a root such as /games/rt from prefix-matching /games/rt2.
    /// </summary>
    private static string RootPrefix(string gameRoot) => Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    private static string Combine(string root, string[] segments) => Path.Combine(root, Path.Combine(segments));

    private static string Contained(string root, string[] segments)
    {
        var candidate = Path.GetFullPath(Combine(root, segments));
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("A release path escapes the selected game folder."); }
        return candidate;
    }

    public static void ValidateAssetName(string name)
    {
        // Comparing with GetFileName rejects any name that carries a directory part.
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { throw new InvalidDataException("A release contains an invalid asset name."); }
    }
}
