/*
 * Keeps the patcher's on-disk state under one root folder: a recovery journal, a settings file
 * that maps client profiles to game folders and game folders to active packs, and backup folders
 * holding receipts. Settings are read from disk on every query, and each write reads, changes and
 * rewrites the whole file, so nothing is cached between calls. Both JSON files are written in full
 * to a ".tmp" sibling with write-through and then moved over the target, not edited in place.
 */
using System.Linq;
using System.Text.Json;

namespace BetterRTNW;

public sealed class InstallState
{
    public string Root { get; }
    public string CacheRoot => Path.Combine(Root, "cache");
    public string DownloadRoot => Path.Combine(Root, "downloads");
    public string BackupRoot => Path.Combine(Root, "backups");
    public string LogRoot => Path.Combine(Root, "logs");
    public string EngineRoot => Path.Combine(Root, "engine");
    public string JournalPath => Path.Combine(Root, "transaction.json");
    public string SettingsPath => Path.Combine(Root, "settings.json");
    public string ActivePackRoot => Path.Combine(Root, "active-packs");

    public InstallState(string? root = null)
    {
        // Without a root, the default is a folder under local application data. Only the cache,
        // download and backup folders are created here.
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BetterRTNW");
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(CacheRoot);
        Directory.CreateDirectory(DownloadRoot);
        Directory.CreateDirectory(BackupRoot);
    }

    public void WriteJournal(TransactionJournal journal)
    {
        var temp = JournalPath + ".tmp";
        WriteDurable(temp, JsonSerializer.Serialize(journal, BetterRtnwJson.Default.TransactionJournal));
        File.Move(temp, JournalPath, overwrite: true);
    }
    /// <summary>
    /// A missing file yields null. A file whose JSON is the literal null throws
    /// InvalidDataException.
    /// </summary>
    public TransactionJournal? ReadJournal() => File.Exists(JournalPath) ? JsonSerializer.Deserialize(File.ReadAllBytes(JournalPath), BetterRtnwJson.Default.TransactionJournal) ?? throw new InvalidDataException("Recovery journal is invalid.") : null;
    public void ClearJournal() { if (File.Exists(JournalPath)) File.Delete(JournalPath); }

    public string? ReadSelectedGameRoot(ClientProfile profile) => ReadSettings().GameRoots.GetValueOrDefault(profile.Id);
    public void WriteSelectedGameRoot(ClientProfile profile, string root)
    {
        var settings = ReadSettings();
        // Stored as a full path, so a relative root is resolved against the current directory at
        // write time.
        settings.GameRoots[profile.Id] = Path.GetFullPath(root);
        WriteSettings(settings);
    }
    /// <summary>
    /// Keyed by RootKey, so "C:\Game\" and "c:\game" find the same entry.
    /// </summary>
    public ActivePack? ReadActivePack(string gameRoot) => ReadSettings().ActivePacks.GetValueOrDefault(RootKey(gameRoot));
    public void WriteActivePack(string gameRoot, ActivePack pack)
    {
        var settings = ReadSettings();
        settings.ActivePacks[RootKey(gameRoot)] = pack;
        WriteSettings(settings);
    }

    /// <summary>
    /// Hashes are normalized first, so packs whose hashes differ only in formatting collapse to one
    /// entry.
    /// </summary>
    public IReadOnlySet<string> ReferencedPackHashes() =>
        ReadSettings().ActivePacks.Values.Select(pack => Security.NormalizeSha256(pack.ManifestSha256)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Backup folders without a receipt.json are skipped. Any receipt that cannot be read or
    /// parsed, or whose game root has no active pack, makes the result false.
    /// </summary>
    public bool AllRecordedFoldersTracked()
    {
        var settings = ReadSettings();
        foreach (var folder in Directory.EnumerateDirectories(BackupRoot))
        {
            var path = Path.Combine(folder, "receipt.json");
            if (!File.Exists(path)) continue;
            try
            {
                var receipt = JsonSerializer.Deserialize(File.ReadAllBytes(path), BetterRtnwJson.Default.TransactionJournal);
                if (receipt == null || !settings.ActivePacks.ContainsKey(RootKey(receipt.GameRoot))) return false;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or ArgumentException) { return false; }
        }
        // With no active packs this is false, even when no receipts exist.
        return settings.ActivePacks.Count > 0;
    }

    /// <summary>
    /// For example, "c:\games\rtnw\" becomes "C:\GAMES\RTNW", so case and a trailing separator
    /// don't create separate keys.
    /// </summary>
    public static string RootKey(string root) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();

    internal sealed record Settings
    {
        public Dictionary<string, string> GameRoots { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ActivePack> ActivePacks { get; init; } = new(StringComparer.Ordinal);
    }
    private Settings ReadSettings()
    {
        if (!File.Exists(SettingsPath)) return new();
        // A null result is turned into a JsonException so the catch below wraps it like any other
        // damaged file. A missing file gives empty settings instead.
        try { return JsonSerializer.Deserialize(File.ReadAllBytes(SettingsPath), BetterRtnwJson.Default.Settings) ?? throw new JsonException("Patcher settings are empty."); }
        catch (JsonException ex) { throw new InvalidDataException($"Patcher settings are damaged and cannot be read: {SettingsPath}\nRestore your game files with the previous patcher, or move that file aside to start from a clean state.", ex); }
    }
    private void WriteSettings(Settings settings)
    {
        var json = JsonSerializer.Serialize(settings, BetterRtnwJson.Default.Settings);
        var temp = SettingsPath + ".tmp";
        WriteDurable(temp, json);
        File.Move(temp, SettingsPath, overwrite: true);
    }
    private static void WriteDurable(string path, string contents)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 16384, FileOptions.WriteThrough);
        // Flush(true) also pushes the operating system's buffers to disk before the file is moved
        // into place.
        using var writer = new StreamWriter(stream); writer.Write(contents); writer.Flush(); stream.Flush(true);
    }
}
