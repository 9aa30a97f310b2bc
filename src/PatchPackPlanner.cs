/*
 * Decides why a candidate pack fails to fit the game, and checks disk hashes around an activation.
 * Classify scores each build by how many of its files exist. VerifyObserved compares the hashes a
 * PackTransition observed or planned against the files on disk. The private helpers find the prior
 * signed state a file is in and build the hash-normalized PatchStep and FileTransition records.
 * Paths compare with forward slashes, ignoring case.
 */
namespace BetterRTNW;

/// <summary>Builds one reversible transition from the loaded per-file state to the candidate pack.</summary>
public static class PatchPackPlanner
{
    /// <summary>
    /// Ties one file entry to its modification and signed release, so a reverse step can use that
    /// release.
    /// </summary>
    private sealed record PriorFile(VerifiedRelease Release, Modification Modification, FilePatch File);

    /// <summary>
    /// Picks the first candidate build (the recorded one first) whose files all exist and hold a
    /// candidate state or a prior patched state of the same original, then plans each file: a legacy
    /// state migrates to the patched hash, a prior patched state is reversed and patched again, and
    /// a prior file the build no longer lists goes back to its original.
    /// </summary>
    public static PackTransition Plan(string gameRoot,
                                      VerifiedRelease candidate,
                                      IReadOnlyList<VerifiedRelease> prior,
                                      bool recordedActive)
    {
        var priorFiles = prior.SelectMany(release => release.Manifest.Builds
                                  .SelectMany(build => build.Modifications)
                                  .SelectMany(mod => mod.Files.Select(file => new PriorFile(release, mod, file))))
                              .ToArray();
        var observed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Observe(string path)
        {
            if (!observed.TryGetValue(Key(path), out var hash))
            {
                var target = SafePaths.ResolveGameFile(gameRoot, Key(path));
                observed[Key(path)] = hash = File.Exists(target) ? Security.Sha256File(target) : "";
            }
            return hash;
        }
        bool Fits(FilePatch file)
        {
            var hash = Observe(file.Path);
            return hash.Length > 0
                   && (IsKnown(file, hash)
                       || FindPrior(priorFiles, file.Path, hash) is { } old
                          && Equal(old.File.OriginalSha256, file.OriginalSha256));
        }

        var recordedId = recordedActive ? prior.SelectMany(release => release.Manifest.Builds).FirstOrDefault()?.Id : null;
        var build = candidate.Manifest.Builds.Where(item => item.Id == recordedId)
                             .Concat(candidate.Manifest.Builds.Where(item => item.Id != recordedId))
                             .FirstOrDefault(item => item.Modifications.SelectMany(mod => mod.Files).All(Fits))
            ?? throw new InvalidDataException("The game files in " + gameRoot + " match no game build of patch pack v"
                                              + candidate.Manifest.ReleaseVersion + ".");

        var changes = new List<FileTransition>();
        foreach (var mod in build.Modifications)
        {
            foreach (var file in mod.Files)
            {
                var hash = Observe(file.Path);
                if (Equal(hash, file.OriginalSha256) || Equal(hash, file.PatchedSha256)) continue;
                var legacy = file.LegacyPatchedStates.FirstOrDefault(state => Equal(hash, state.SourceSha256));
                changes.Add(legacy is not null
                    ? Change(mod, file, PatchDirection.Migration,
                             [Step(candidate, legacy.ToCurrent, hash, file.PatchedSha256)])
                    // An installed prior patch stays installed: back to the original, then forward.
                    : Change(mod, file, PatchDirection.Migration,
                             [Reverse(FindPrior(priorFiles, file.Path, hash)!, hash),
                              Step(candidate, file.Forward, file.OriginalSha256, file.PatchedSha256)]));
            }
        }

        var buildPaths = build.Modifications.SelectMany(mod => mod.Files)
                              .Select(file => Key(file.Path))
                              .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in priorFiles.Select(item => Key(item.File.Path))
                                       .Where(path => !buildPaths.Contains(path))
                                       .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var hash = Observe(path);
            if (hash.Length > 0 && FindPrior(priorFiles, path, hash) is { } old)
                changes.Add(Change(old.Modification, old.File, PatchDirection.Reverse, [Reverse(old, hash)]));
        }

        return new PackTransition(build, changes, observed)
        {
            LoaderStates = GameDetector.ReadLoaderStates(gameRoot, build)
        };
    }

    /// <summary>
    /// The build with the most existing files wins, and the first one wins a tie. Example: builds
    /// with 3 of 5 and 5 of 5 files present pick the second; all its files exist, so the result is
    /// UnknownContents. If 3 of 5 were the best, the game's last content update time would decide.
    /// </summary>
    public static PackMismatch Classify(string gameRoot, VerifiedRelease pack, ClientProfile profile)
    {
        try
        {
            int mostPresent = -1;
            var mostComplete = false;
            foreach (var build in pack.Manifest.Builds)
            {
                var files = build.Modifications.SelectMany(item => item.Files).ToArray();
                if (files.Length == 0)
                    continue;
                var recognized = files.Count(file => File.Exists(SafePaths.ResolveGameFile(gameRoot, Key(file.Path))));
                if (recognized > mostPresent)
                {
                    mostPresent = recognized;
                    mostComplete = recognized == files.Length;
                }
            }

            if (mostPresent <= 0)
                return PackMismatch.NoGameFiles;
            if (mostComplete)
                return PackMismatch.UnknownContents;

            var lastUpdate = GameDetector.LastContentUpdate(gameRoot, profile);
            return lastUpdate is { } value && value < pack.Manifest.GeneratedAtUtc
                ? PackMismatch.GameOlderThanPack
                : PackMismatch.PackOlderThanGame;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Path or access errors while probing files count as unknown contents.
            return PackMismatch.UnknownContents;
        }
    }

    /// <summary>
    /// With after false, every file must still hash as it did at planning. With after true, changed
    /// files must hold their planned after hash and the rest their observed one.
    /// </summary>
    public static void VerifyObserved(string root, PackTransition plan, bool after)
    {
        // Throws if two changes share a path, ignoring case.
        var expected = plan.Files.ToDictionary(change => Key(change.File.File.Path),
                                               change => change.File.AfterSha256,
                                               StringComparer.OrdinalIgnoreCase);
        foreach (var (path, observed) in plan.ObservedHashes)
        {
            var wanted = after && expected.TryGetValue(path, out var next) ? next : observed;
            var target = SafePaths.ResolveGameFile(root, path);
            if (!Equal(File.Exists(target) ? Security.Sha256File(target) : "", wanted))
                throw new System.Security.SecurityException("Game contents changed during patch-pack activation: " + path + ".");
        }
    }

    /// <summary>
    /// Several matches must agree on original hash and modification id. Otherwise the state to undo
    /// is ambiguous, and this throws.
    /// </summary>
    private static PriorFile? FindPrior(IEnumerable<PriorFile> prior,
                                        string path,
                                        string hash)
    {
        var matches = prior.Where(item => Key(item.File.Path).Equals(Key(path), StringComparison.OrdinalIgnoreCase)
                                          && IsPatched(item.File, hash))
                           .ToArray();
        if (matches.Select(item => (Hash: Security.NormalizeSha256(item.File.OriginalSha256),
                                    item.Modification.Id))
                   .Distinct()
                   .Count() > 1)
            throw new System.Security.SecurityException("Conflicting signed restoration states exist for " + path + ".");
        return matches.FirstOrDefault();
    }

    /// <summary>
    /// A current patched hash uses Reverse, and a legacy hash uses its state's ToOriginal. The step
    /// always ends at the original hash.
    /// </summary>
    private static PatchStep Reverse(PriorFile old, string hash)
        => Step(old.Release,
                Equal(hash, old.File.PatchedSha256)
                    ? old.File.Reverse
                    : old.File.LegacyPatchedStates.Single(state => Equal(hash, state.SourceSha256)).ToOriginal,
                hash,
                old.File.OriginalSha256);
    /// <summary>
    /// Before comes from the first step, and after and asset from the last. An empty steps list
    /// throws.
    /// </summary>
    private static FileTransition Change(Modification mod,
                                         FilePatch file,
                                         PatchDirection direction,
                                         IReadOnlyList<PatchStep> steps)
        => new(new PlannedFile(mod, file, direction,
                               steps[0].BeforeSha256,
                               steps[^1].AfterSha256,
                               steps[^1].Asset),
               steps);

    private static PatchStep Step(VerifiedRelease release,
                                  PatchAsset asset,
                                  string before,
                                  string after)
        => new(release, asset,
               Security.NormalizeSha256(before),
               Security.NormalizeSha256(after));

    /// <summary>
    /// A hash is known if it is the original, the current patched hash or any legacy patched hash.
    /// </summary>
    public static bool IsKnown(FilePatch file, string hash)
        => Equal(hash, file.OriginalSha256) || IsPatched(file, hash);

    private static bool IsPatched(FilePatch file, string hash)
        => Equal(hash, file.PatchedSha256)
           || file.LegacyPatchedStates.Any(state => Equal(hash, state.SourceSha256));

    private static bool Equal(string left, string right)
        => left.Equals(right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only separators are normalized; callers compare ignoring case.
    /// </summary>
    private static string Key(string path) => path.Replace('\\', '/');
}
