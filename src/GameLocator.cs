/*
 * Finds the game folder, works out which build of a release manifest its files match, and plans
 * the per-file patch steps for that build. CheckSelectedFolder resolves the folder and then runs
 * CheckRoot, which hashes each file and returns a GameFolderCheck. When exactly one build matches,
 * that check carries a DetectedBuild with file hashes and loader states. Plan turns that
 * DetectedBuild and a feature selection into PlannedFile entries. LastContentUpdate and
 * DescribeVersion build a date label from the data folder. The COM interface shapes for a file
 * dialog and a shell item are declared here too.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.Win32;

namespace BetterRTNW;

/// <summary>
/// Outcome of CheckRoot. The checks run in this order: a missing folder first, then the number of
/// supported builds, then whether any build was complete, then whether any file was present.
/// </summary>
public enum GameFolderStatus
{
    Supported,
    FolderMissing,
    FilesNotFound,
    FilesMissing,
    UnsupportedContents,
    Ambiguous,
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
internal partial interface IFileDialog
{
    /// <summary>
    /// PreserveSig makes Show return its HRESULT as an int instead of raising an exception.
    /// </summary>
    [PreserveSig]
    int Show(IntPtr parent);

    /// <summary>
    /// For a generated COM interface, declaration order sets the vtable slot order. These
    /// parameterless entries hold the slots in front of the typed methods that follow, so entries
    /// must not be reordered or removed.
    /// </summary>
    void SetFileTypes();
    void SetFileTypeIndex();
    void GetFileTypeIndex();
    void Advise();
    void Unadvise();
    void SetOptions(uint options);
    void GetOptions(out uint options);
    void SetDefaultFolder(IShellItem folder);
    void SetFolder(IShellItem folder);
    void GetFolder(out IShellItem folder);
    void GetCurrentSelection(out IShellItem item);
    void SetFileName(string name);
    void GetFileName(out string name);
    void SetTitle(string title);
    void SetOkButtonLabel(string text);
    void SetFileNameLabel(string label);
    void GetResult(out IShellItem item);
    void AddPlace(IShellItem item, int alignment);
    void SetDefaultExtension(string extension);
    void Close(int result);
    void SetClientGuid(in Guid client);
    void ClearClientData();
    void SetFilter(IntPtr filter);
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
internal partial interface IShellItem
{
    /// <summary>
    /// These entries fix slot positions in the same way. GetDisplayName has to stay in the third
    /// slot.
    /// </summary>
    void BindToHandler();
    void GetParent();
    void GetDisplayName(uint kind, out string name);
    void GetAttributes();
    void Compare();
}

public enum PackMismatch
{
    NoGameFiles,
    GameOlderThanPack,
    PackOlderThanGame,
    UnknownContents,
}

/// <summary>
/// CheckRoot sets Detected only on the Supported result; every other status carries null. Root is
/// the full path that was actually checked.
/// </summary>
public sealed record GameFolderCheck(GameFolderStatus Status, string Root, string Message, DetectedBuild? Detected);

public static class MismatchText
{
    /// <summary>
    /// Used for both FolderMissing and FilesNotFound, so both cases show the user the same text.
    /// </summary>
    public static string NoGame(string root) =>
        "No game files were found in " + root + ".\nChoose the game folder with Change game folder.";
}

/// <summary>
/// Finds and checks a game folder. The game is a Unity program: its data folder is game_Data, and
/// game_Data/app.info holds the company name on its first line and the product name on its second.
/// </summary>
public static class GameDetector
{
    /// <summary>
    /// Accepts either the folder itself or its ProductDirectory child.
    /// </summary>
    public static bool LooksInstalled(string root, ClientProfile profile) =>
        HoldsGame(root, profile) || HoldsGame(Path.Combine(root, profile.ProductDirectory), profile);

    /// <summary>True when root/game_Data/app.info names the profile's company and product.</summary>
    private static bool HoldsGame(string root, ClientProfile profile)
    {
        try
        {
            var appInfo = Path.Combine(root, "game_Data", "app.info");
            if (!File.Exists(appInfo)) return false;
            // Only the first two lines are read, and each is trimmed. A file with fewer than two
            // lines fails the length check. Both names are compared exactly and case-sensitively.
            var lines = File.ReadLines(appInfo).Take(2).Select(line => line.Trim()).ToArray();
            return lines.Length == 2 && lines[0] == profile.CompanyName && lines[1] == profile.ProductDirectory;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Read failures and invalid path characters count as "no game" instead of propagating.
            return false;
        }
    }

    /// <summary>
    /// A Steam "common" folder, or any folder, whose product child holds the game resolves to that
    /// child.
    /// </summary>
    private static string ResolveRoot(string folder, ClientProfile profile)
    {
        // Example: for a folder X whose child X/<ProductDirectory> has a matching app.info, the
        // result is that child. Any other folder is returned unchanged, as a full path.
        var child = Path.Combine(folder, profile.ProductDirectory);
        return Path.GetFullPath(HoldsGame(child, profile) ? child : folder);
    }

    public static GameFolderCheck CheckSelectedFolder(string folder, ReleaseManifest manifest, bool persist)
    {
        var profile = ClientProfiles.Get(manifest.Client);
        // A null report means no progress text is produced.
        var check = CheckRoot(ResolveRoot(folder, profile), manifest, null);
        // Only a root the start would accept is remembered.
        if (persist && (check.Detected != null || check.Status == GameFolderStatus.UnsupportedContents))
            new InstallState().WriteSelectedGameRoot(profile, check.Root);
        return check;
    }

    /// <summary>
    /// Hashes each file of each build whose files are all present, once per file, and reports the
    /// one build whose files all hold a known state.
    /// </summary>
    public static GameFolderCheck CheckRoot(string root, ReleaseManifest manifest, Action<string>? report)
    {
        // The full path keeps messages and the resolved file paths in a single form.
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root))
            return new(GameFolderStatus.FolderMissing, root, MismatchText.NoGame(root), null);
        // Keyed by resolved path, case-insensitively. A file that several builds share is hashed
        // only once across the loop.
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var supported = new List<DetectedBuild>();
        bool anyPresent = false, complete = false;
        foreach (var build in manifest.Builds)
        {
            var files = build.Modifications.SelectMany(modification => modification.Files).ToArray();
            var paths = files.Select(file => SafePaths.ResolveGameFile(root, file.Path)).ToArray();
            var present = paths.Count(File.Exists);
            anyPresent |= present > 0;
            // A build with any missing file is skipped whole. Its present files still set
            // anyPresent, so a partial install gives FilesMissing rather than FilesNotFound.
            if (present != files.Length) continue;
            complete = true;
            var buildHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < files.Length; index++)
            {
                if (!hashes.TryGetValue(paths[index], out var hash))
                {
                    report?.Invoke("Checking " + files[index].Path + "...");
                    hashes[paths[index]] = hash = Security.Sha256File(paths[index]);
                }
                // Keyed by the manifest path, not the resolved path, because Plan looks hashes up
                // through FileHashes[file.Path].
                buildHashes[files[index].Path] = hash;
            }
            // Each file's hash must be a state PatchPackPlanner.IsKnown accepts. Loader states are
            // read only for builds that pass.
            if (files.All(file => PatchPackPlanner.IsKnown(file, buildHashes[file.Path])))
                supported.Add(new DetectedBuild(build, buildHashes) { LoaderStates = ReadLoaderStates(root, build) });
        }
        if (supported.Count == 1)
            return new(GameFolderStatus.Supported, root,
                "Found " + supported[0].Build.DisplayName + " in " + root + ".", supported[0]);
        // Example: two builds that are both fully present and both known give Ambiguous, not a
        // guess.
        if (supported.Count > 1)
            return new(GameFolderStatus.Ambiguous, root,
                "The game files in " + root + " match more than one game build of this pack.", null);
        // At least one build had all its files, but none had all-known hashes.
        if (complete)
            return new(GameFolderStatus.UnsupportedContents, root,
                "The game files in " + root + " are a version this pack does not know.", null);
        return anyPresent
            ? new(GameFolderStatus.FilesMissing, root, "Some game files are missing in " + root + ".", null)
            : new(GameFolderStatus.FilesNotFound, root, MismatchText.NoGame(root), null);
    }

    /// <summary>The selection each loader with a selection file acted on last time.</summary>
    internal static IReadOnlyDictionary<string, IReadOnlySet<string>> ReadLoaderStates(string root, GameBuild build)
    {
        var states = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        foreach (var loader in build.Loaders())
            if (LoaderFeatures.ReadState(root, loader) is { } selected) states[loader.Id] = selected;
        return states;
    }

    /// <summary>
    /// Takes every file of the detected build to the state the effective selection asks for; a
    /// file already there is left out.
    /// </summary>
    public static IReadOnlyList<PlannedFile> Plan(DetectedBuild detected, IReadOnlySet<string> enabled)
    {
        // The set of modification ids that should end up installed.
        var wanted = LoaderFeatures.Effective(detected.Build, enabled);
        var plan = new List<PlannedFile>();
        foreach (var modification in detected.Build.Modifications)
        {
            foreach (var file in modification.Files)
            {
                // Both sides are normalized, so differences in hash formatting never decide
                // equality.
                var hash = Security.NormalizeSha256(detected.FileHashes[file.Path]);
                // A match means the file currently sits in an older patched state.
                var legacy = file.LegacyPatchedStates.FirstOrDefault(state =>
                    Security.NormalizeSha256(state.SourceSha256) == hash);
                var install = wanted.Contains(modification.Id);
                var target = Security.NormalizeSha256(install ? file.PatchedSha256 : file.OriginalSha256);
                // Files already at their target are dropped, so an empty plan means no changes.
                if (hash == target) continue;
                // Example: a legacy state with install on gives Migration using ToCurrent. A
                // legacy state with install off gives Reverse using ToOriginal. Otherwise the
                // result is Forward or Reverse with the file's own assets.
                var (direction, asset) = legacy != null
                    ? install ? (PatchDirection.Migration, legacy.ToCurrent) : (PatchDirection.Reverse, legacy.ToOriginal)
                    : install ? (PatchDirection.Forward, file.Forward) : (PatchDirection.Reverse, file.Reverse);
                plan.Add(new PlannedFile(modification, file, direction, hash, target, asset));
            }
        }
        return plan;
    }

    /// <summary>The newest write time of the files under the game data folder; null when none.</summary>
    public static DateTimeOffset? LastContentUpdate(string gameRoot, ClientProfile profile)
    {
        // ResolveRoot lets a parent folder of the product folder work here too.
        var data = Path.Combine(ResolveRoot(gameRoot, profile), "game_Data");
        try
        {
            // Max over nullable values returns null for an empty sequence, so an empty data folder
            // also gives null. The times are UTC.
            return Directory.Exists(data)
                ? Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories)
                    .Select(file => (DateTimeOffset?)File.GetLastWriteTimeUtc(file)).Max()
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An enumeration or access error gives "unknown" instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Formats the UTC date with the invariant culture, and returns an empty string when no time is
    /// known.
    /// </summary>
    public static string DescribeVersion(string gameRoot, ClientProfile profile) =>
        LastContentUpdate(gameRoot, profile) is { } time
            ? "updated " + time.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : "";
}
