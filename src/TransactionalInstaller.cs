/*
 * Applies binary-patch changes to a game folder as one all-or-nothing transaction, and undoes
 * transactions that were cut off. ApplyAsync turns each planned file into a one-step transition
 * and hands off to ApplyTransitionAsync. That method builds verified patched copies beside each
 * target and makes a verified backup of each original. It then writes a journal before swapping
 * the copies in one by one. A journal left over from a failed or interrupted commit is rolled back
 * by RecoverIfNeededAsync, which runs at the start of every non-empty apply. After success a
 * receipt stays in the backup folder, and PruneCompletedBackups deletes older restore points,
 * keeping one per game root.
 */
using System.Security;
using System.Text.Json;

namespace BetterRTNW;

/// <summary>
/// Keeps no per-transaction fields; each transaction lives in locals, in the journal stored through
/// InstallState, and in its download and backup folders.
/// </summary>
public sealed class TransactionalInstaller
{
    /// <summary>
    /// Supplies DownloadRoot and BackupRoot and reads, writes and clears the recovery journal.
    /// </summary>
    private readonly InstallState _state;
    private readonly ReleaseClient _releaseClient;
    private readonly HPatchRunner _patchRunner;
    private readonly Action<string> _log;

    public TransactionalInstaller(
        InstallState state,
        ReleaseClient releaseClient,
        HPatchRunner patchRunner,
        Action<string> log)
    {
        _state = state;
        _releaseClient = releaseClient;
        _patchRunner = patchRunner;
        _log = log;
    }

    /// <summary>
    /// Each planned file becomes a transition with exactly one PatchStep from its before hash to
    /// its after hash, using the release's asset. The process names come from the release manifest.
    /// </summary>
    public Task ApplyAsync(
        string gameRoot,
        VerifiedRelease release,
        IReadOnlyList<PlannedFile> plan,
        CancellationToken cancellationToken,
        Action<InstallProgress>? progress = null)
        => ApplyTransitionAsync(
            gameRoot,
            plan.Select(file => new FileTransition(
                file,
                [new PatchStep(release, file.Asset, file.BeforeSha256, file.AfterSha256)])).ToArray(),
            release.Manifest.ProcessNames,
            cancellationToken,
            progress);

    public async Task ApplyTransitionAsync(
        string gameRoot,
        IReadOnlyList<FileTransition> transitions,
        IReadOnlyList<string> processNames,
        CancellationToken cancellationToken,
        Action<InstallProgress>? progress = null)
    {
        // Entries are appended once per transition in this same order, so plan[i] later lines up
        // with entries[i] in the commit loop.
        var plan = transitions.Select(item => item.File).ToArray();
        // Empty input returns before any process check, recovery or folder creation.
        if (plan.Length == 0)
        {
            _log("No file changes are required.");
            return;
        }

        // Paths are resolved before comparing, and the comparison ignores case, so two entries
        // that spell the same file differently are caught. For example, three transitions where
        // two resolve to one path give 2 distinct values against a length of 3, and the method
        // throws.
        if (plan.Select(item => SafePaths.ResolveGameFile(gameRoot, item.File.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() != plan.Length)
        {
            throw new InvalidDataException("A transaction cannot write the same file twice.");
        }

        EnsureGameClosed(processNames);
        // Runs before any new before hash is checked, so files left half-committed by an earlier
        // run are restored and its journal cleared first.
        await RecoverIfNeededAsync();

        // The id is a UTC timestamp plus the first 8 hex digits of a new GUID. It names the
        // download folder, the backup folder and the staged temp files, and it becomes the receipt
        // Id that pruning matches against the folder name.
        var transactionId = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")
            + "-" + Guid.NewGuid().ToString("N")[..8];
        var downloadRoot = Path.Combine(_state.DownloadRoot, transactionId);
        var backupRoot = Path.Combine(_state.BackupRoot, transactionId);
        Directory.CreateDirectory(downloadRoot);
        Directory.CreateDirectory(backupRoot);

        var entries = new List<TransactionEntry>();
        var stages = new List<string>();
        var completedUnits = plan.Select(item => item.Modification.Id)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        // Each transition counts one unit per patch step plus two: one after its backup and one
        // after its commit. A modification with a 1-step file and a 3-step file totals
        // (1+2)+(3+2)=8 units.
        var totalUnits = transitions.GroupBy(item => item.File.Modification.Id, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(item => item.Steps.Count + 2),
                StringComparer.Ordinal);

        // Advances the modification's counter and reports the new value; checked makes an overflow
        // throw instead of wrapping.
        void ReportFile(PlannedFile planned, string stage, int units)
        {
            var completed = checked(completedUnits[planned.Modification.Id] + units);
            completedUnits[planned.Modification.Id] = completed;
            progress?.Invoke(new InstallProgress(
                planned.Modification.Id,
                planned.Modification.Name,
                completed,
                totalUnits[planned.Modification.Id],
                stage));
        }

        // Reports a stage name without advancing the counter.
        void ReportCurrent(PlannedFile planned, string stage)
            => progress?.Invoke(new InstallProgress(
                planned.Modification.Id,
                planned.Modification.Name,
                completedUnits[planned.Modification.Id],
                totalUnits[planned.Modification.Id],
                stage));

        // The finally block removes staged temp files and downloads on every exit. Backups under
        // backupRoot are not touched here.
        try
        {
            _log($"Preparing {plan.Length} file change(s)...");
            foreach (var transition in transitions)
            {
                var planned = transition.File;
                cancellationToken.ThrowIfCancellationRequested();
                EnsureGameClosed(processNames);
                var target = SafePaths.ResolveGameFile(gameRoot, planned.File.Path);
                // The live file must still match the hash seen at version detection, or nothing
                // further is prepared.
                if (!Security.Sha256File(target).Equals(planned.BeforeSha256, StringComparison.Ordinal))
                {
                    throw new SecurityException(Path.GetFileName(target)
                        + " changed after version detection; installation stopped.");
                }

                _log($"Preparing: {planned.Modification.Name}");
                // Without this check the loop would be skipped, and the stage would be the game
                // file itself.
                if (transition.Steps.Count == 0)
                {
                    throw new InvalidDataException("A file transition has no patch steps.");
                }

                // The live game file feeds the first step, and each later step reads the previous
                // step's output.
                var input = target;
                var inputHash = planned.BeforeSha256;
                for (var stepIndex = 0; stepIndex < transition.Steps.Count; stepIndex++)
                {
                    var step = transition.Steps[stepIndex];
                    // Each step must start where the previous one ended. Steps A→B then B→C pass;
                    // A→B then C→D throws before anything is downloaded.
                    if (!inputHash.Equals(step.BeforeSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("A patch transition has a broken hash chain.");
                    }

                    ReportCurrent(planned, "Patching");
                    // Each patch goes to downloadRoot/<entry index>/<step index>, so no two files
                    // or steps share a download folder.
                    var patch = await _releaseClient.CopyPatchAsync(
                        step.Release,
                        step.Asset,
                        Path.Combine(downloadRoot, entries.Count.ToString(), stepIndex.ToString()),
                        cancellationToken);
                    // The output sits in the target's own folder under a dot-prefixed name
                    // carrying the transaction id and step index. That keeps it on the game
                    // volume, which Replace requires.
                    var output = Path.Combine(
                        Path.GetDirectoryName(target)!,
                        $".{Path.GetFileName(target)}.rowpatch-{transactionId}-{stepIndex}.tmp");
                    // The path is recorded before patching, so the finally block also removes a
                    // partial output.
                    stages.Add(output);
                    EnsureGameClosed(processNames);
                    await _patchRunner.ApplyAsync(input, patch, output, cancellationToken);
                    if (!Security.Sha256File(output).Equals(step.AfterSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SecurityException("Generated file failed verification: "
                            + planned.Modification.Name + ".");
                    }

                    input = output;
                    inputHash = step.AfterSha256;
                    ReportFile(planned, "Prepared", 1);
                }
                var stage = input;
                // Compares the end of the chain with the planned after hash, which also catches a
                // chain whose last step ends somewhere else.
                if (!Security.Sha256File(stage).Equals(planned.AfterSha256, StringComparison.Ordinal))
                {
                    throw new SecurityException("Generated file failed verification: " + planned.Modification.Name + ".");
                }

                ReportCurrent(planned, "Backing up");
                // The three-digit entry index keeps backups of same-named files from different
                // folders apart. For example, entry 2 for a target named a.dat becomes 002-a.dat.
                var backup = Path.Combine(backupRoot, $"{entries.Count:D3}-{Path.GetFileName(target)}");
                // CopyDurable opens the destination with CreateNew, so a name clash would throw
                // rather than overwrite.
                CopyDurable(target, backup);
                if (!Security.Sha256File(backup).Equals(planned.BeforeSha256, StringComparison.Ordinal))
                {
                    throw new SecurityException("A safety backup failed verification.");
                }

                entries.Add(new TransactionEntry
                {
                    Target = target,
                    Backup = backup,
                    Stage = stage,
                    BeforeSha256 = planned.BeforeSha256,
                    AfterSha256 = planned.AfterSha256
                });
                ReportFile(planned, "Prepared", 1);
            }

            // Last cancellation point; the commit loop below does not check the token.
            cancellationToken.ThrowIfCancellationRequested();
            EnsureGameClosed(processNames);
            // The journal is stored in the "committing" state before the first game file is
            // replaced, so a crash at any later point leaves a record that RecoverIfNeededAsync
            // can roll back.
            var journal = new TransactionJournal
            {
                Id = transactionId,
                GameRoot = Path.GetFullPath(gameRoot),
                State = "committing",
                CommittedCount = 0,
                ProcessNames = [.. processNames],
                Entries = entries
            };
            _state.WriteJournal(journal);

            _log("Installing patches. Do not close BetterRTNW...");
            try
            {
                for (var index = 0; index < entries.Count; index++)
                {
                    EnsureGameClosed(processNames);
                    var planned = plan[index];
                    // A file counts as restoring when its result equals the original hash; this
                    // only picks the progress labels.
                    var restoring = planned.AfterSha256.Equals(
                        Security.NormalizeSha256(planned.File.OriginalSha256),
                        StringComparison.Ordinal);
                    var stage = restoring ? "Restoring"
                        : planned.Direction == PatchDirection.Migration ? "Updating" : "Installing";
                    ReportCurrent(planned, stage);
                    // The target is checked again right before the swap, since time has passed
                    // since preparation.
                    if (!Security.Sha256File(entries[index].Target).Equals(
                        entries[index].BeforeSha256, StringComparison.Ordinal))
                    {
                        throw new SecurityException("A game file changed before commit; update stopped.");
                    }

                    // The staged file is moved, not copied, so the later TryDelete for this path
                    // finds nothing.
                    Replace(entries[index].Stage, entries[index].Target);
                    if (!Security.Sha256File(entries[index].Target).Equals(
                        entries[index].AfterSha256, StringComparison.Ordinal))
                    {
                        throw new SecurityException("Installed file failed final verification.");
                    }

                    // Updated only after the swapped file verifies. RollBackAsync does not read
                    // this count; it decides per entry from the target's current hash.
                    journal.CommittedCount = index + 1;
                    _state.WriteJournal(journal);
                    ReportFile(planned, restoring ? "Restored" : planned.Direction == PatchDirection.Migration
                        ? "Updated" : "Installed", 1);
                }
            }
            catch
            {
                // Restores every entry in reverse, then rethrows. The journal stays stored in the
                // "committing" state, so the next RecoverIfNeededAsync rolls back again, finds
                // every target at its before hash, and clears it.
                await RollBackAsync(journal);
                throw;
            }

            // Marked complete before the receipt is written and the journal cleared. If the run
            // stops in between, RecoverIfNeededAsync sees "complete" and only clears and prunes.
            journal.State = "complete";
            _state.WriteJournal(journal);
            // This receipt in the backup folder is how PruneCompletedBackups recognises a finished
            // restore point.
            File.WriteAllText(Path.Combine(backupRoot, "receipt.json"),
                JsonSerializer.Serialize(journal, BetterRtnwJson.Default.TransactionJournal));
            _state.ClearJournal();
            // Passing the id makes this transaction the one kept for its game root.
            PruneCompletedBackups(transactionId);
            _log("Installation complete.");
        }
        finally
        {
            foreach (var stage in stages) TryDelete(stage);
            TryDeleteDirectory(downloadRoot);
        }
    }

    public async Task RecoverIfNeededAsync()
    {
        var journal = _state.ReadJournal();
        if (journal is null)
        {
            return;
        }

        // A complete journal means every file was committed, so nothing is undone.
        if (journal.State is "complete")
        {
            _state.ClearJournal();
            PruneCompletedBackups();
            return;
        }

        // The journal is checked before any file is read or moved, and EnsureGameClosed uses the
        // process names stored in it.
        ValidateJournal(journal);
        EnsureGameClosed(journal.ProcessNames);
        _log("Finishing recovery from an interrupted installation...");
        // If this throws, the journal stays stored, so the next call tries again.
        await RollBackAsync(journal);
        _state.ClearJournal();
        PruneCompletedBackups();
        _log("Interrupted installation was safely restored.");
    }

    /// <summary>
    /// Scans backup folders that have a valid receipt, groups them by game root, keeps one per
    /// group, and deletes the payloads of the rest.
    /// </summary>
    private void PruneCompletedBackups(string? preferredTransactionId = null)
    {
        var completed = new List<CompletedBackup>();
        foreach (var directory in Directory.EnumerateDirectories(_state.BackupRoot))
        {
            try
            {
                var receiptPath = Path.Combine(directory, "receipt.json");
                // Folders without a receipt, such as those from failed or rolled-back
                // transactions, are never considered.
                if (!File.Exists(receiptPath)) continue;
                var receipt = JsonSerializer.Deserialize(
                    File.ReadAllBytes(receiptPath), BetterRtnwJson.Default.TransactionJournal);
                // A receipt must be complete, list at least one entry, and carry the same id as
                // its folder name.
                if (receipt is not { State: "complete", Entries.Count: > 0 }
                    || !receipt.Id.Equals(Path.GetFileName(directory), StringComparison.Ordinal))
                {
                    continue;
                }

                // The trailing separator stops a folder like backups/tx1 from matching payloads
                // under backups/tx10.
                var directoryRoot = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                var payloads = receipt.Entries.Select(entry => Path.GetFullPath(entry.Backup))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // One payload outside its own folder excludes the whole receipt, so deletions stay
                // inside receipt folders.
                if (payloads.Any(path => !path.StartsWith(directoryRoot, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                completed.Add(new(
                    receipt.Id,
                    InstallState.RootKey(receipt.GameRoot),
                    directory,
                    Directory.GetLastWriteTimeUtc(directory),
                    payloads));
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
            }
        }

        // Keep the newest complete restore point for every game folder. Prefer
        // the transaction that has just been verified, otherwise the newest set
        // whose payload files are all still present.
        long reclaimedBytes = 0;
        var removedBackups = 0;
        var removedTransactions = 0;
        foreach (var group in completed.GroupBy(item => item.GameRoot, StringComparer.Ordinal))
        {
            // If the preferred id is not in the group and no member still has all its payloads,
            // keep is null and the group is left untouched.
            var keep = group.FirstOrDefault(item => item.Id == preferredTransactionId)
                ?? group.Where(item => item.Payloads.All(File.Exists))
                    .OrderByDescending(item => item.LastWriteTimeUtc).FirstOrDefault();
            if (keep is null) continue;

            // Each failed delete is skipped on its own, and the rest continue.
            foreach (var older in group.Where(item => item.Id != keep.Id))
            {
                foreach (var backup in older.Payloads)
                {
                    try
                    {
                        if (!File.Exists(backup)) continue;
                        reclaimedBytes += new FileInfo(backup).Length;
                        File.Delete(backup);
                        removedBackups++;
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }

                try
                {
                    var receipt = Path.Combine(older.Directory, "receipt.json");
                    var leftovers = Directory.EnumerateFileSystemEntries(older.Directory).ToArray();
                    // A folder is removed only when its receipt is the last thing in it. Otherwise
                    // the folder and receipt remain and are found again on the next scan.
                    if (leftovers.Length == 1
                        && leftovers[0].Equals(receipt, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(receipt);
                        Directory.Delete(older.Directory);
                        removedTransactions++;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        // Logs only when something was removed.
        if (removedTransactions > 0 || removedBackups > 0)
        {
            _log($"Pruned {removedTransactions} old completed backup transaction(s) and {removedBackups} backup file(s) "
                + $"({FormatBytes(reclaimedBytes)}); kept one backup per game folder.");
        }
    }

    /// <summary>
    /// Below 1 MiB the size is shown in KiB with one decimal, so 1536 becomes "1.5 KiB". From 1 MiB
    /// up it is shown in MiB, so 3145728 becomes "3.0 MiB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KiB";
        return $"{bytes / (1024.0 * 1024):0.0} MiB";
    }

    /// <summary>
    /// The GameRoot here holds the value returned by InstallState.RootKey, which is used as the
    /// grouping key.
    /// </summary>
    private sealed record CompletedBackup(
        string Id,
        string GameRoot,
        string Directory,
        DateTime LastWriteTimeUtc,
        IReadOnlyList<string> Payloads);

    /// <summary>
    /// Works from the last entry to the first, deciding each entry from the target's current hash,
    /// so running it again after a partial restore is harmless.
    /// </summary>
    private async Task RollBackAsync(TransactionJournal journal)
    {
        // Returns control to the caller before any file work starts.
        await Task.Yield();
        for (var index = journal.Entries.Count - 1; index >= 0; index--)
        {
            EnsureGameClosed(journal.ProcessNames);
            var entry = journal.Entries[index];
            // Stops before writing anything if either the target or the backup is gone.
            if (!File.Exists(entry.Target) || !File.Exists(entry.Backup))
            {
                throw new IOException("Automatic recovery is missing a required file. No overwrite was attempted.");
            }

            var actual = Security.Sha256File(entry.Target);
            // A target already at its before hash was never committed or is already restored.
            if (actual.Equals(entry.BeforeSha256, StringComparison.Ordinal))
            {
                continue;
            }

            // A hash matching neither side means something outside this transaction changed the
            // file, so recovery stops instead of overwriting it.
            if (!actual.Equals(entry.AfterSha256, StringComparison.Ordinal))
            {
                throw new SecurityException("A game file changed outside the interrupted transaction. Automatic recovery stopped.");
            }

            if (!Security.Sha256File(entry.Backup).Equals(entry.BeforeSha256, StringComparison.Ordinal))
            {
                throw new SecurityException("A recovery backup failed verification.");
            }

            // The backup is copied to a temp file beside the target and then moved over it, so the
            // target is replaced in one move rather than rewritten in place. TryDelete first
            // clears a leftover temp file, because CopyDurable uses CreateNew.
            var temp = entry.Target + ".rowpatch-restore.tmp";
            TryDelete(temp);
            CopyDurable(entry.Backup, temp);
            Replace(temp, entry.Target);
            if (!Security.Sha256File(entry.Target).Equals(entry.BeforeSha256, StringComparison.Ordinal))
            {
                throw new SecurityException("Recovery verification failed.");
            }
        }
    }

    private void ValidateJournal(TransactionJournal journal)
    {
        // Rejects a journal with no id, no process names or no entries before any path is
        // examined.
        if (string.IsNullOrWhiteSpace(journal.Id) || journal.ProcessNames.Count == 0 || journal.Entries.Count == 0)
        {
            throw new InvalidDataException("Recovery journal is incomplete.");
        }

        // Both prefixes end in a separator so a sibling folder sharing the same leading characters
        // does not pass the check.
        var gameRoot = Path.GetFullPath(journal.GameRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var backupRoot = Path.GetFullPath(_state.BackupRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        foreach (var entry in journal.Entries)
        {
            var target = Path.GetFullPath(entry.Target);
            var backup = Path.GetFullPath(entry.Backup);
            var stage = Path.GetFullPath(entry.Stage);
            if (!target.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase)
                || !stage.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase)
                || !backup.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Recovery journal contains an unsafe path.");
            }

            // The return values are discarded, so these calls matter only if NormalizeSha256
            // throws on a malformed hash.
            Security.NormalizeSha256(entry.BeforeSha256);
            Security.NormalizeSha256(entry.AfterSha256);
        }
    }

    /// <summary>
    /// Refuses sources on another path root, then moves the file over the destination.
    /// Access-denied errors are rethrown as WriteAccessDeniedException naming the destination
    /// folder.
    /// </summary>
    private static void Replace(string source, string destination)
    {
        if (!Path.GetPathRoot(source)!.Equals(Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Staged file is not on the game volume.");
        }
        try
        {
            File.Move(source, destination, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new WriteAccessDeniedException(Path.GetDirectoryName(destination) ?? destination, ex);
        }
    }

    /// <summary>
    /// CreateNew fails if the destination already exists. WriteThrough and Flush(flushToDisk: true)
    /// push the copy to disk before the method returns, and both streams use 128 KiB buffers.
    /// </summary>
    private static void CopyDurable(string source, string destination)
    {
        using var input = new FileStream(
            source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.SequentialScan);
        FileStream output;
        try
        {
            output = new FileStream(
                destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new WriteAccessDeniedException(Path.GetDirectoryName(destination) ?? destination, ex);
        }
        using (output)
        {
            input.CopyTo(output);
            output.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// The extension is stripped because GetProcessesByName takes a bare name, so "Game.exe" is
    /// looked up as "Game". Any running instance of any listed name throws.
    /// </summary>
    private static void EnsureGameClosed(IReadOnlyList<string> processNames)
    {
        foreach (var processName in processNames)
        {
            if (System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Length > 0)
            {
                throw new InvalidOperationException("The game is running. Close it completely before applying or restoring modifications.");
            }
        }
    }

    /// <summary>
    /// Best effort: I/O and access errors are swallowed, and other exceptions still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes the whole tree; like TryDelete, it ignores only I/O and access errors.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
