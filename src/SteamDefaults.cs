/*
 * Collects the steamapps\common folders of every Steam library it can find. InstallRoots yields
 * candidate Steam install folders, from the registry on Windows and then the Program Files
 * folders. LibraryRoots expands each install into the install itself plus the paths listed in its
 * libraryfolders.vdf. CommonFolders keeps only existing common folders, in first-seen order
 * without case-insensitive duplicates. A missing or unreadable vdf file leaves just the install
 * folder.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BetterRTNW;

/// Steam "common" folders found through the registry and Program Files roots and the
/// libraryfolders.vdf paths.
public static class SteamDefaults
{
    public static IReadOnlyList<string> CommonFolders()
    {
        List<string> folders = [];
        foreach (string installRoot in InstallRoots())
        {
            if (string.IsNullOrWhiteSpace(installRoot)) continue;
            foreach (string library in LibraryRoots(installRoot))
            {
                string common = Path.Combine(library, "steamapps", "common");
                // Keeps first-seen order and stores each folder as a full path.
                if (Directory.Exists(common) && folders.All(existing =>
                        !existing.Equals(common, StringComparison.OrdinalIgnoreCase)))
                    folders.Add(Path.GetFullPath(common));
            }
        }
        return folders;
    }

    internal static IReadOnlyList<string> ParseLibraryFolderPaths(string text)
    {
        List<string> folders = [];
        // Every "path" key line, whatever its indentation, without duplicates.
        foreach (Match match in Regex.Matches(text, @"(?m)^\s*""path""\s+""((?:\\.|[^""\\])*)"""))
        {
            // For example, a captured D:\\Lib becomes D:\Lib, and C:/Steam becomes C:\Steam on
            // Windows; empty values are skipped.
            string path = UnescapeVdfString(match.Groups[1].Value)
                .Replace('/', Path.DirectorySeparatorChar);
            if (path.Length != 0 && !folders.Any(existing =>
                    existing.Equals(path, StringComparison.OrdinalIgnoreCase)))
                folders.Add(path);
        }
        return folders;
    }

    private static IEnumerable<string> LibraryRoots(string steam)
    {
        // The install folder is always yielded first, so it counts as a library even without a
        // libraryfolders.vdf.
        string firstLibrary = Path.GetFullPath(steam.Replace('/', Path.DirectorySeparatorChar));
        yield return firstLibrary;
        string vdf = Path.Combine(firstLibrary, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        string text;
        // A read error ends the sequence quietly after the install folder. Other exception types
        // propagate to whoever enumerates, because this iterator runs lazily.
        try { text = File.ReadAllText(vdf); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { yield break; }
        foreach (string library in ParseLibraryFolderPaths(text)) yield return library;
    }

    /// Undoes the \\ and \" escapes; any other backslash stays as written.
    private static string UnescapeVdfString(string value)
    {
        StringBuilder result = new(value.Length);
        for (int offset = 0; offset < value.Length; offset++)
        {
            // A doubled backslash becomes one and a backslash-quote becomes a quote, so C:\\Games
            // becomes C:\Games; a trailing lone backslash is kept.
            if (value[offset] == '\\' && offset + 1 < value.Length &&
                value[offset + 1] is '\\' or '"')
            {
                // Pre-increment skips the backslash and appends only the escaped character.
                result.Append(value[++offset]);
                continue;
            }
            result.Append(value[offset]);
        }
        return result.ToString();
    }

    private static IEnumerable<string> InstallRoots()
    {
        // A registry value can be null. CommonFolders skips null or blank roots.
        // The registry exists only on Windows.
        if (OperatingSystem.IsWindows())
        {
            // Current-user SteamPath is tried before the machine-wide InstallPath from the 32-bit
            // registry view.
            yield return ReadRegistry(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            yield return ReadRegistry(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        }
        // Program Files (x86) is tried before Program Files, and unset variables are skipped.
        foreach (string key in new[] { "ProgramFiles(x86)", "ProgramFiles" })
        {
            string root = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrWhiteSpace(root)) yield return Path.Combine(root, "Steam");
        }
    }

    private static string ReadRegistry(RegistryKey hive, string path, string name)
    {
        // A missing key or a non-string value gives null, and security, access or IO errors also
        // return null instead of throwing.
        try { using RegistryKey key = hive.OpenSubKey(path); return key?.GetValue(name) as string; }
        catch (Exception error) when (error is System.Security.SecurityException or
            UnauthorizedAccessException or IOException) { return null; }
    }
}
