/*
 * Activates a verified candidate pack for one game root after recovering any interrupted
 * transaction. With a recorded active pack, that pack, narrowed to its recorded build, is the only
 * prior state, and downgrades are refused. Without one, cached releases serve as prior state and
 * old receipts are checked first. The plan is verified, applied, verified again, and only then
 * recorded as active. Retained and cached packs that are no longer referenced are then pruned.
 */
using System.Text.Json;

namespace BetterRTNW;

/// <summary>
/// Activates a newly loaded patch pack only after the currently installed pack and any recorded
/// old-pack transaction are recovered or reconciled.
/// </summary>
public sealed class PatchPackActivation(InstallState state,
                                        ReleaseClient releases,
                                        TransactionalInstaller installer,
                                        Action<string> report)
{
    /// <summary>
    /// Returns true when an earlier active pack had a different manifest hash or the plan moved any
    /// file. A first activation with no file changes returns false.
    /// </summary>
    public async Task<bool> ActivateAsync(string gameRoot,
                                          VerifiedRelease candidate,
                                          CancellationToken cancellationToken)
    {
        await installer.RecoverIfNeededAsync();
        var active = state.ReadActivePack(gameRoot);
        IReadOnlyList<VerifiedRelease> prior;
        if (active is not null)
        {
            var loaded = LoadActivePack(active, candidate);
            // Versions are compared after ParseStrictVersion. A lower candidate stops with
            // guidance instead of planning a rollback; equal versions pass.
            if (UpdateValidation.ParseStrictVersion(candidate.Manifest.ReleaseVersion)
                < UpdateValidation.ParseStrictVersion(loaded.Manifest.ReleaseVersion))
                throw new InvalidOperationException(
                    $"The published {candidate.Manifest.Client} patch pack is " +
                    $"v{candidate.Manifest.ReleaseVersion}, but v{loaded.Manifest.ReleaseVersion} " +
                    $"is already recorded as active for {gameRoot}.\n" +
                    "Patch packs are never rolled back automatically. Use Restore original files " +
                    "with the patcher that installed v" + loaded.Manifest.ReleaseVersion +
                    ", or delete " + state.Root + " to forget the recorded state and start clean.");
            var build = loaded.Manifest.Builds.SingleOrDefault(build => build.Id == active.BuildId)
                ?? throw new SavedStateException(state.SettingsPath,
                       new InvalidDataException("The active game build is missing from its signed pack."));
            // Narrowed to the recorded build, so planning only considers the files that build
            // installed.
            prior = [loaded with { Manifest = loaded.Manifest with { Builds = [build] } }];
        }
        else
        {
            // With no recorded pack, any cached release may describe the files on disk. Old
            // receipts are checked against those releases and the candidate.
            prior = releases.ReadCachedReleases();
            CheckLegacyReceipts(gameRoot, prior.Append(candidate));
        }
        var plan = PatchPackPlanner.Plan(gameRoot, candidate, prior, active is not null);
        cancellationToken.ThrowIfCancellationRequested();
        VerifiedRelease retained;
        try
        {
            // Retained under ActivePackRoot before any game file changes, so the pack the new
            // record names is already stored.
            retained = releases.Retain(candidate, state.ActivePackRoot);
        }
        catch (Exception exception) when (SavedStateException.IsReadFailure(exception))
        {
            throw new SavedStateException(state.ActivePackRoot, exception);
        }
        // The record is keyed by this manifest hash, which also names the pack's folder under
        // ActivePackRoot (see LoadActivePack).
        var hash = Security.Sha256File(Path.Combine(retained.PatchRoot, "manifest.json"));
        var changedPack = active is not null
            && !Security.NormalizeSha256(active.ManifestSha256).Equals(hash, StringComparison.Ordinal);
        if (plan.Files.Count > 0)
            report($"Updating installed patches before activating v{candidate.Manifest.ReleaseVersion}: {plan.Files.Count} file change(s). Unchanged patches will stay installed.");
        // Merged case-insensitively from every prior pack and the candidate.
        var processNames = prior.Append(candidate)
                                .SelectMany(pack => pack.Manifest.ProcessNames)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
        await ApplyPlanAsync(installer, gameRoot, plan, processNames, cancellationToken);
        // Written only after the plan has been applied and verified. An exception earlier leaves
        // the old record in place.
        state.WriteActivePack(gameRoot, new ActivePack(hash, plan.Build.Id));
        try
        {
            // Cleanup is best effort. Its failures are reported, and the activation still stands.
            var referenced = state.ReferencedPackHashes();
            ReleaseClient.PruneRetained(state.ActivePackRoot, referenced);
            // Cached releases are pruned only when all recorded folders are tracked and every
            // referenced retained pack loads. A failed load falls into the catch, and the cache is
            // kept.
            if (state.AllRecordedFoldersTracked())
            {
                foreach (var patchHash in referenced)
                    ReleaseClient.LoadRetainedAnyClient(Path.Combine(state.ActivePackRoot, patchHash),
                                                        patchHash);
                releases.PruneCachedReleases(candidate.Manifest.ReleaseVersion);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or System.Security.SecurityException or InvalidDataException)
        {
            report("Patch pack activated; old recovery cache kept because cleanup could not be verified.");
        }
        if (plan.Files.Count > 0)
            report("Installed patches reconciled. New patch pack activated.");
        return changedPack || plan.Files.Count > 0;
    }

    /// <summary>
    /// Checks observed hashes, then writes loader state, with the selection each loader recorded
    /// before, for loaders whose file will be patched once the plan applies. It then applies the
    /// files and checks the planned results.
    /// </summary>
    public static async Task ApplyPlanAsync(TransactionalInstaller installer,
                                            string gameRoot,
                                            PackTransition plan,
                                            IReadOnlyList<string> processNames,
                                            CancellationToken cancellationToken)
    {
        PatchPackPlanner.VerifyObserved(gameRoot, plan, after: false);
        foreach (var loader in LoaderFeatures.Loaders(plan.Build)
                                             .Where(loader => InstalledAfter(plan, loader)))
            LoaderFeatures.WriteState(gameRoot, plan.Build, loader, plan.LoaderStates.GetValueOrDefault(loader.Id));
        await installer.ApplyTransitionAsync(gameRoot, plan.Files, processNames, cancellationToken);
        PatchPackPlanner.VerifyObserved(gameRoot, plan, after: true);
    }

    /// <summary>
    /// The resulting hash is the planned after hash for the loader's file, or else its observed
    /// hash. Single throws unless the loader has exactly one file.
    /// </summary>
    private static bool InstalledAfter(PackTransition plan, Modification loader)
    {
        var file = loader.Files.Single();
        var path = file.Path.Replace('\\', '/');
        var hash = plan.Files.FirstOrDefault(item => item.File.File.Path.Replace('\\', '/')
                                             .Equals(path, StringComparison.OrdinalIgnoreCase))?.File.AfterSha256
             ?? plan.ObservedHashes.GetValueOrDefault(path, "");
        return hash.Equals(file.PatchedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the retained copy named by the recorded manifest hash. If that copy can't be read, an
    /// identical pack from FindIdenticalPack is retained again. If there is none, or retaining
    /// fails, the error names the folder.
    /// </summary>
    private VerifiedRelease LoadActivePack(ActivePack active, VerifiedRelease candidate)
    {
        string hash;
        // A malformed recorded hash is reported as broken saved settings.
        try { hash = Security.NormalizeSha256(active.ManifestSha256); }
        catch (InvalidDataException exception) { throw new SavedStateException(state.SettingsPath, exception); }
        var folder = Path.Combine(state.ActivePackRoot, hash);
        try { return releases.LoadRetained(folder, hash); }
        catch (Exception exception) when (SavedStateException.IsReadFailure(exception))
        {
            var identical = releases.FindIdenticalPack(hash, candidate)
                ?? throw new SavedStateException(folder, exception);
            try
            {
                var repaired = releases.Retain(identical, state.ActivePackRoot);
                report("Repaired BetterRTNW's saved copy of patch pack v"
                       + repaired.Manifest.ReleaseVersion + ".");
                return repaired;
            }
            catch (Exception repair) when (SavedStateException.IsReadFailure(repair))
            {
                throw new SavedStateException(folder, repair);
            }
        }
    }

    /// <summary>
    /// Throws when a file an old receipt for this root left at its patched hash isn't a known state
    /// of any file in the given packs.
    /// </summary>
    private void CheckLegacyReceipts(string root, IEnumerable<VerifiedRelease> knownPacks)
    {
        var known = knownPacks.SelectMany(pack => pack.Manifest.Builds)
                              .SelectMany(build => build.Modifications)
                              .SelectMany(mod => mod.Files)
                              .ToArray();
        foreach (var backup in Directory.EnumerateDirectories(state.BackupRoot))
        {
            var receipt = Path.Combine(backup, "receipt.json");
            if (!File.Exists(receipt)) continue;
            TransactionJournal old;
            try
            {
                old = JsonSerializer.Deserialize(File.ReadAllBytes(receipt), BetterRtnwJson.Default.TransactionJournal)
                      ?? throw new InvalidDataException("An old installation receipt is invalid.");
            }
            catch (Exception exception) when (SavedStateException.IsReadFailure(exception))
            { throw new SavedStateException(receipt, exception); }
            // Receipts for other game roots are skipped; roots are compared through RootKey.
            if (InstallState.RootKey(old.GameRoot) != InstallState.RootKey(root)) continue;
            foreach (var entry in old.Entries)
            {
                // Receipt targets are made relative to this root and resolved again through
                // SafePaths. Missing files are skipped.
                var relative = Path.GetRelativePath(root, entry.Target).Replace('\\', '/');
                var current = SafePaths.ResolveGameFile(root, relative);
                if (!File.Exists(current)) continue;
                var hash = Security.Sha256File(current);
                if (hash.Equals(entry.AfterSha256, StringComparison.OrdinalIgnoreCase)
                    && !known.Any(file => SafePaths.ResolveGameFile(root, file.Path)
                                              .Equals(current, StringComparison.OrdinalIgnoreCase)
                                          && PatchPackPlanner.IsKnown(file, hash)))
                    throw new SavedStateException(receipt,
                        new System.Security.SecurityException(current + " is still at the patched hash "
                            + hash + " this receipt recorded, and no saved or cached pack knows that hash."));
            }
        }
    }
}
