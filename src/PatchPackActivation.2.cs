using System.Text.Json;

namespace BetterRTNW;

public sealed class PatchPackActivation(InstallState state, ReleaseClient releases, TransactionalInstaller installer, Action<string> report)
{
    public async Task<bool> ActivateAsync(string gameRoot, VerifiedRelease candidate, CancellationToken cancellationToken)
    {
        // Recovery runs before the active pack is read or any plan is made, so both start from the
        // files recovery leaves on disk.
        await installer.RecoverIfNeededAsync();
        var active = state.ReadActivePack(gameRoot);
        IReadOnlyList<VerifiedRelease> prior;
        if (active is not null)
        {
            var oldHash = Security.NormalizeSha256(active.ManifestSha256);
            var loaded = releases.LoadRetained(Path.Combine(state.ActivePackRoot, oldHash), oldHash);
            // Only a lower candidate version throws. An equal version passes, so activating the
            // same version again reconciles files without counting as a rollback.
            if (UpdateValidation.ParseStrictVersion(candidate.Manifest.ReleaseVersion) <
                UpdateValidation.ParseStrictVersion(loaded.Manifest.ReleaseVersion))
                throw new InvalidOperationException(
                    $"The published {candidate.Manifest.Client} patch pack is " +
                    $"v{candidate.Manifest.ReleaseVersion}, but v{loaded.Manifest.ReleaseVersion} " +
                    $"is already recorded as active for {gameRoot}.\n" +
                    "Patch packs are never rolled back automatically. Use Restore original files with the patcher that installed v" +
                    loaded.Manifest.ReleaseVersion + ", or delete " + state.Root + " to forget the recorded state and start clean.");
            // Only the build recorded as active is kept from the retained pack, so the planner
            // works from that one build rather than every build the pack lists.
            var build = loaded.Manifest.Builds.SingleOrDefault(build => build.Id == active.BuildId) ??
                throw new InvalidDataException("The active game build is missing from its signed pack.");
            prior = [loaded with { Manifest = loaded.Manifest with { Builds = [build] } }];
        }
        else
        {
            // With no recorded pack, every cached release counts as prior. The receipt check below
            // also accepts signed states from the candidate.
            prior = releases.ReadCachedReleases();
            CheckLegacyReceipts(gameRoot, [.. prior, candidate]);
        }
        var plan = PatchPackPlanner.Plan(gameRoot, candidate, prior, active is not null);
        cancellationToken.ThrowIfCancellationRequested();
        var retainedPack = releases.Retain(candidate, state.ActivePackRoot);
        var newPackHash = Security.Sha256File(Path.Combine(retainedPack.PatchRoot, "manifest.json"));
        // The stored hash is normalized before an ordinal comparison with the fresh file hash.
        var packWasChanged = active is not null && !Security.NormalizeSha256(active.ManifestSha256).Equals(newPackHash, StringComparison.Ordinal);
        if (plan.Files.Count > 0)
            report($"Updating installed patches before activating v{candidate.Manifest.ReleaseVersion}: {plan.Files.Count} file change(s). Unchanged patches will stay installed.");
        // Process names from prior packs and the candidate are merged and deduplicated
        // case-insensitively.
        var processes = (prior.Append(candidate))
            .SelectMany(pack => pack.Manifest.ProcessNames).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        await ApplyPlanAsync(installer, gameRoot, plan, processes, cancellationToken);
        // Written only after the transition and its post-check succeed. A throw above leaves the
        // previous record in place.
        state.WriteActivePack(gameRoot, new ActivePack(newPackHash, plan.Build.Id));
        // The pack is already recorded as active, so cleanup failures of the listed kinds are
        // reported instead of thrown.
        try
        {
            var referenced = state.ReferencedPackHashes();
            ReleaseClient.PruneRetained(state.ActivePackRoot, referenced);
            // Cached releases are pruned only when every recorded folder is tracked and every
            // referenced pack still loads. Otherwise they are kept.
            if (state.AllRecordedFoldersTracked())
            {
                foreach (var hash in referenced)
                    ReleaseClient.LoadRetainedAnyClient(Path.Combine(state.ActivePackRoot, hash), hash);
                releases.PruneCachedReleases(candidate.Manifest.ReleaseVersion);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidDataException)
        {
            report("Patch pack activated; old recovery cache kept because cleanup could not be verified.");
        }
        if (plan.Files.Count > 0)
            report("Installed patches reconciled. New patch pack activated.");
        // First activation with no file changes returns false, because packWasChanged needs an
        // existing record.
        return packWasChanged || plan.Files.Count > 0;
    }

    public static async Task ApplyPlanAsync(
        TransactionalInstaller installer, string gameRoot, PackTransition plan,
        IReadOnlyList<string> processNames, CancellationToken cancellationToken)
    {
        // Nothing is written unless every observed file still has its planned hash.
        PatchPackPlanner.VerifyObserved(gameRoot, plan, after: false);
        // Loader state is written before the transition, and only for loaders whose file will hold
        // its patched hash afterwards.
        foreach (var loader in LoaderFeatures.Loaders(plan.Build).Where(loader => InstalledAfter(plan, loader)))
            LoaderFeatures.WriteState(gameRoot, plan.Build, loader);
        await installer.ApplyTransitionAsync(gameRoot, plan.Files, processNames, cancellationToken);
        PatchPackPlanner.VerifyObserved(gameRoot, plan, after: true);
    }

    private static bool InstalledAfter(PackTransition plan, Modification loader)
    {
        // Single throws unless the loader has exactly one file.
        var patch = loader.Files.Single();
        var path = patch.Path.Replace('\\', '/');
        // A planned change's after-hash wins, then the observed hash. An unobserved path gives "",
        // which counts as not installed.
        var installed = plan.Files.FirstOrDefault(item => item.File.File.Path.Replace('\\', '/')
            .Equals(path, StringComparison.OrdinalIgnoreCase))?.File.AfterSha256 ??
            plan.ObservedHashes.GetValueOrDefault(path, "");
        return installed.Equals(patch.PatchedSha256, StringComparison.OrdinalIgnoreCase);
    }

    private void CheckLegacyReceipts(string root, IEnumerable<VerifiedRelease> knownPacks)
    {
        var signed = knownPacks.SelectMany(pack => pack.Manifest.Builds).SelectMany(build => build.Modifications)
            .SelectMany(mod => mod.Files).ToArray();
        foreach (var folder in Directory.EnumerateDirectories(state.BackupRoot))
        {
            var receiptPath = Path.Combine(folder, "receipt.json");
            if (!File.Exists(receiptPath)) continue;
            var receipt = JsonSerializer.Deserialize(File.ReadAllBytes(receiptPath), BetterRtnwJson.Default.TransactionJournal) ??
                throw new InvalidDataException("An old installation receipt is invalid.");
            if (InstallState.RootKey(receipt.GameRoot) != InstallState.RootKey(root)) continue;
            foreach (var entry in receipt.Entries)
            {
                var relative = Path.GetRelativePath(root, entry.Target).Replace('\\', '/');
                var target = SafePaths.ResolveGameFile(root, relative);
                // Missing files are skipped. Only a file still at its receipt's after-hash with no
                // matching signed state throws.
                if (!File.Exists(target)) continue;
                var hash = Security.Sha256File(target);
                if (hash.Equals(entry.AfterSha256, StringComparison.OrdinalIgnoreCase) &&
                    !signed.Any(file => SafePaths.ResolveGameFile(root, file.Path).Equals(target, StringComparison.OrdinalIgnoreCase) && PatchPackPlanner.IsKnown(file, hash)))
                    throw new System.Security.SecurityException("An installed patch is recorded but its signed recovery pack is missing. Keep the old patch cache or restore with the original signed pack before updating.");
            }
        }
    }
}
