namespace BetterRTNW;

public static partial class PatchPackPlanner
{
    public static PackMismatch Classify(string gameRoot, VerifiedRelease pack, ClientProfile profile)
    {
        try
        {
            var matching = -1;
            var contentsIdentified = false;
            foreach (var build in pack.Manifest.Builds)
            {
                var files = build.Modifications.SelectMany(item => item.Files).ToArray();
                if (files.Length == 0) continue;
                var count = files.Count(file => File.Exists(SafePaths.ResolveGameFile(gameRoot, Key(file.Path))));
                // Strict > keeps the first build on ties. contentsIdentified is true only when the
                // best build has every file present.
                if (count > matching)
                {
                    matching = count;
                    contentsIdentified = count == files.Length;
                }
            }
            // Also reached when every build has no files, since matching then stays -1.
            if (matching <= 0) return PackMismatch.NoGameFiles;
            if (contentsIdentified) return PackMismatch.UnknownContents;
            // An unknown update time yields NewerContent.
            var updated = GameDetector.LastContentUpdate(gameRoot, profile);
            return updated is { } time && time < pack.Manifest.GeneratedAtUtc
                ? PackMismatch.OlderContent : PackMismatch.NewerContent;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return PackMismatch.UnknownContents;
        }
    }

    public static void VerifyObserved(string root, PackTransition plan, bool after)
    {
        var afterHashes = plan.Files.ToDictionary(
            change => Key(change.File.File.Path), change => change.File.AfterSha256,
            StringComparer.OrdinalIgnoreCase);
        foreach (var (path, beforeHash) in plan.ObservedHashes)
        {
            // Before the transition, every observed path must keep its observed hash. Afterwards,
            // planned paths must have their after-hash. A missing file hashes as "".
            var expected = after && afterHashes.TryGetValue(path, out var value) ? value : beforeHash;
            var target = SafePaths.ResolveGameFile(root, path);
            var actual = File.Exists(target) ? Security.Sha256File(target) : "";
            if (!Equal(actual, expected))
                throw new System.Security.SecurityException(
                    "Game contents changed during patch-pack activation: " + path + ".");
        }
    }

    sealed record PriorFile(VerifiedRelease Release, Modification Modification, FilePatch File);
    static PriorFile? FindPrior(IEnumerable<PriorFile> prior, string path, string hash)
    {
        var matches = prior.Where(item => Key(item.File.Path).Equals(Key(path), StringComparison.OrdinalIgnoreCase) &&
            IsPatched(item.File, hash)).ToArray();
        // Several matches are allowed only if they share an original hash and a modification id.
        // The first is returned, or null when none match.
        if (matches.Select(item => (Security.NormalizeSha256(item.File.OriginalSha256), item.Modification.Id))
            .Distinct().Count() > 1)
            throw new System.Security.SecurityException("Conflicting signed restoration states exist for " + path + ".");
        return matches.FirstOrDefault();
    }

    /// <summary>
    /// A hash equal to PatchedSha256 uses Reverse. Otherwise Single requires exactly one legacy
    /// state with that source hash.
    /// </summary>
    static PatchStep Reverse(PriorFile old, string hash) => Step(old.Release,
        Equal(hash, old.File.PatchedSha256) ? old.File.Reverse :
        old.File.LegacyPatchedStates.Single(state => Equal(hash, state.SourceSha256)).ToOriginal,
        hash, old.File.OriginalSha256);
    /// <summary>
    /// Steps must be non-empty. The before-hash comes from the first step, and the after-hash and
    /// asset come from the last.
    /// </summary>
    static FileTransition Change(Modification mod, FilePatch file, PatchDirection direction, IReadOnlyList<PatchStep> steps) =>
        new(new PlannedFile(mod, file, direction, steps[0].BeforeSha256, steps[^1].AfterSha256, steps[^1].Asset), steps);

    static PatchStep Step(VerifiedRelease release, PatchAsset asset, string before, string after) =>
        new(release, asset, Security.NormalizeSha256(before), Security.NormalizeSha256(after));

    public static bool IsKnown(FilePatch file, string hash) =>
        Equal(hash, file.OriginalSha256) || IsPatched(file, hash);
    static bool IsPatched(FilePatch file, string hash) =>
        Equal(hash, file.PatchedSha256) || file.LegacyPatchedStates.Any(state => Equal(hash, state.SourceSha256));
    static bool Equal(string left, string right) => left.Equals(right, StringComparison.OrdinalIgnoreCase);
    static string Key(string path) => path.Replace('\\', '/');
}
