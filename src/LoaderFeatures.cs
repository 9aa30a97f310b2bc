/*
 * Splits a build's modifications into selectable features and hidden loaders, and keeps each
 * loader's plain-text selection file in the game folder in step with what the player picked.
 * Effective adds to the picked features the loader that each one names. WriteStates uses that set
 * to rewrite the file of each loader that is in the set and to delete the others. ReadState parses
 * the same key=1 lines back, and StateFile resolves every path from the loader's StatePath.
 */
using System.Text;

namespace BetterRTNW;

/// <summary>Loaders are storage-only build rows.</summary>
public static class LoaderFeatures
{
    /// <summary>
    /// Hidden is compared with true, so a null Hidden counts as not hidden.
    /// </summary>
    public static bool IsHidden(this Modification modification) => modification.Hidden == true;

    /// <summary>A feature the player can apply.</summary>
    public static bool IsFeature(this Modification modification) => modification.Loader != null;

    public static IEnumerable<Modification> Selectable(this GameBuild build) =>
        build.Modifications.Where(modification => !modification.IsHidden());

    public static IEnumerable<Modification> Loaders(this GameBuild build) =>
        build.Modifications.Where(modification => modification.IsHidden());

    public static IEnumerable<Modification> FeaturesOf(this GameBuild build, Modification loader) =>
        build.Modifications.Where(modification => modification.Loader == loader.Id);

    /// <summary>The selected features plus, for any selected feature, its loader.</summary>
    public static HashSet<string> Effective(GameBuild build, IReadOnlySet<string> selected)
    {
        // Hidden ids in selected are dropped here, so a loader gets in only through the loop
        // below.
        var result = build.Selectable().Where(modification => selected.Contains(modification.Id))
            .Select(modification => modification.Id).ToHashSet(StringComparer.Ordinal);

        // Each kept feature adds the id it names in Loader; for example, selecting a feature whose
        // Loader is core yields the set of that feature and core.
        foreach (var feature in build.Modifications.Where(modification => modification.IsFeature() && result.Contains(modification.Id)))
        {
            result.Add(feature.Loader!);
        }

        return result;
    }

    /// <summary>Every download a feature needs: active diffs, legacy diffs for update repair and source diffs.</summary>
    public static IEnumerable<PatchAsset> Assets(this Modification modification) => modification.Files
        .SelectMany(file => ((IEnumerable<PatchAsset>)[file.Forward, file.Reverse])
            .Concat(file.LegacyPatchedStates
                .SelectMany(state => (IEnumerable<PatchAsset>)[state.ToCurrent, state.ToOriginal]))
            .Concat(file.SourceDiffs.Select(sourceDiff => sourceDiff.Diff)))
        .Concat((modification.SourceDiffs ?? Array.Empty<SourceDiff>()).Select(sourceDiff => sourceDiff.Diff));

    public static bool UsesStateFile(this Modification loader) => loader.StatePath != null;

    /// <summary>States the loader acted on last time; never a guess at what it should do.</summary>
    public static HashSet<string>? ReadState(string gameRoot, Modification loader)
    {
        // Null here means no known state, either because there is no state path or because no file
        // was ever written, and is distinct from an empty set.
        if (!loader.UsesStateFile()) return null;
        var path = StateFile(gameRoot, loader);
        if (!File.Exists(path)) return null;
        // The 64 KiB cap is checked before the whole file is read into memory.
        if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("The BetterRTNW feature selection file is too large: " + path);

        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in File.ReadAllText(path, Encoding.UTF8).Split('\n'))
        {
            var entry = raw.Trim();
            var separator = entry.IndexOf('=');
            // A line such as " fast = 1 " adds fast; lines without '=', with '=' first, or with
            // any value other than 1 are skipped, and Trim also strips the carriage return from
            // CRLF line endings.
            if (separator > 0 && entry[(separator + 1)..].Trim() == "1") result.Add(entry[..separator].Trim());
        }

        return result;
    }

    /// <summary>Every feature the player can select.</summary>
    public static HashSet<string> Everything(GameBuild build) =>
        build.Selectable().Select(modification => modification.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>Write each loader's selection file from the effective set; a loader with no selected
    /// feature removes its file, so the loader goes back to doing nothing.</summary>
    public static void WriteStates(string gameRoot, GameBuild build, IReadOnlySet<string> selected)
    {
        var effective = Effective(build, selected);
        foreach (var loader in build.Loaders().Where(loader => loader.UsesStateFile()))
        {
            // A loader whose features are all unselected is absent from effective, so its file is
            // deleted.
            if (effective.Contains(loader.Id)) WriteState(gameRoot, build, loader, effective);
            else DeleteState(gameRoot, loader);
        }
    }

    /// <summary>Lists the loader's features that are in selected; a null selection lists them all.</summary>
    public static void WriteState(string gameRoot, GameBuild build, Modification loader,
        IReadOnlySet<string>? selected = null)
    {
        if (!loader.UsesStateFile()) return;
        var path = StateFile(gameRoot, loader);
        var dataDir = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(dataDir)) throw new DirectoryNotFoundException("The game data folder is missing: " + dataDir);

        var body = new StringBuilder();
        // When selected is null, the fallback to true keeps every feature; ordinal sorting by id
        // makes the same selection produce the same file text.
        foreach (var feature in build.FeaturesOf(loader).Where(feature => selected?.Contains(feature.Id) ?? true)
                     .OrderBy(feature => feature.Id, StringComparer.Ordinal))
        {
            body.Append(feature.Id).Append("=1\n");
        }

        // The text is written to a sibling .tmp file, written through and flushed to disk, and
        // only then moved over the target.
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            // UTF8Encoding(false) writes no byte order mark, so the first key does not start with
            // one.
            stream.Write(new UTF8Encoding(false).GetBytes(body.ToString()));
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    public static void DeleteState(string gameRoot, Modification loader)
    {
        if (!loader.UsesStateFile()) return;
        var path = StateFile(gameRoot, loader);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// The throw repeats the UsesStateFile check so that ResolveGameFile never receives a null
    /// path.
    /// </summary>
    private static string StateFile(string gameRoot, Modification loader) =>
        SafePaths.ResolveGameFile(gameRoot, loader.StatePath ??
            throw new InvalidDataException("Loader " + loader.Id + " has no selection file path."));
}
