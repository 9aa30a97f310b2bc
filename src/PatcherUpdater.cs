/*
 * Checks a signed remote channel for a newer patcher version, then fetches and verifies its zip
 * archive into a cache directory and, when running as the published BetterRTNW.exe, swaps the
 * executable in place and starts the new copy. LaunchNewerVersionIfAvailableAsync drives the flow:
 * it decodes the envelope and compares versions, then either reuses a cached package through
 * FindCached or downloads one through PrepareAsync. PrepareAsync hashes the archive and extracts
 * it into a staging directory checked against its SHA256SUMS.txt manifest. ReplaceAndRestart
 * copies the verified entry point beside the executable, swaps it in with a ".old" rollback file,
 * launches it and then copies the remaining package files. The cache directory holding the archive
 * and channel.json is the state shared between runs, and FinalizeReplacement deletes the ".old"
 * file a swap leaves behind.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security;
using System.Text;

namespace BetterRTNW;

/// <summary>
/// Disposing the updater disposes the transport it creates in the constructor.
/// </summary>
public sealed class PatcherUpdater : IDisposable
{
    private readonly WebsiteTransport _transport;
    private readonly string _cacheRoot;
    private readonly bool _canSelfUpdate;
    private readonly Action<string> _log;
    private readonly Action<DownloadProgress>? _downloadProgress;
    private readonly bool _debug;

    public PatcherUpdater(
        InstallState state,
        Action<string> log,
        HttpMessageHandler? handler = null,
        bool debug = false,
        Action<DownloadProgress>? downloadProgress = null)
    {
        var processPath = Environment.ProcessPath;
        // Self-update is enabled only when the process file name is BetterRTNW.exe, compared
        // case-insensitively; any other host, such as a differently named build, uses the
        // side-by-side path instead.
        _canSelfUpdate = !string.IsNullOrWhiteSpace(processPath) &&
            Path.GetFileName(processPath).Equals("BetterRTNW.exe", StringComparison.OrdinalIgnoreCase);
        // For self-update the cache sits beside the executable in ".BetterRTNW-update", so staged
        // files and the executable are on the same volume; otherwise it lives under the install
        // state's cache root in "patcher-update".
        _cacheRoot = _canSelfUpdate
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(processPath!))!,
                ".BetterRTNW-update")
            : Path.Combine(state.CacheRoot, "patcher-update");
        _transport = new WebsiteTransport(handler);
        _log = log;
        _debug = debug;
        _downloadProgress = downloadProgress;
    }

    /// <summary>
    /// Returns true when there is nothing to clean (not the published executable) or the ".old"
    /// rollback file is gone. With waitForPreviousProcess it tries up to 50 deletes with a 100 ms
    /// sleep between failed attempts, about 4.9 s of waiting, because the previous process may
    /// still hold the file open; otherwise it tries once.
    /// </summary>
    public static bool FinalizeReplacement(bool waitForPreviousProcess = false)
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) ||
            !Path.GetFileName(processPath).Equals("BetterRTNW.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var rollbackPath = processPath + ".old";
        var attempts = waitForPreviousProcess ? 50 : 1;
        for (var attempt = 0; attempt < attempts && File.Exists(rollbackPath); attempt++)
        {
            TryDeleteFile(rollbackPath);
            // The sleep is skipped after the last attempt so a final failure returns at once.
            if (File.Exists(rollbackPath) && attempt + 1 < attempts)
            {
                Thread.Sleep(100);
            }
        }

        return !File.Exists(rollbackPath);
    }

    /// <summary>
    /// Returns true only when a new process has been started and the caller should stop; false
    /// means keep running this version. Download, signature and validation errors from the first
    /// steps propagate to the caller.
    /// </summary>
    public async Task<bool> LaunchNewerVersionIfAvailableAsync(CancellationToken cancellationToken)
    {
        var envelope = await _transport.DownloadSignedEnvelopeAsync(
            _transport.NamedChannelUri(StorageLayout.Patcher),
            Security.MaximumPatcherEnvelopeBytes,
            cancellationToken);
        var channel = ChannelCodec.DecodeAndVerify<PatcherChannel>(envelope);
        var remote = UpdateValidation.Validate(channel);
        // An equal version is not an update, so a remote channel matching this build ends here
        // without touching the cache.
        if (remote <= CurrentVersion())
        {
            return false;
        }

        // Compares the running executable with the SHA256SUMS.txt beside it before any cache work,
        // so a later repair decision reflects the files as found.
        var packageFilesAreStale = PackageFilesAreStale();
        // A channel cached by an earlier run can be installed without downloading, provided its
        // version is newer than this one and this is the published executable.
        var cached = _canSelfUpdate ? FindCached(CurrentVersion()) : null;
        if (cached is not null)
        {
            ReplaceAndRestart(cached);
            return true;
        }

        // allowDownload is true here, so a missing or invalid cached archive is fetched again
        // rather than failing.
        var prepared = await PrepareAsync(channel, remote, envelope, true, cancellationToken);
        if (_canSelfUpdate)
        {
            try
            {
                ReplaceAndRestart(prepared);
                return true;
            }
            catch (Exception exception) when (IsMechanicalUpdateFailure(exception))
            {
                _log("Patcher executable replacement failed; continuing with the side-by-side install: " + exception.Message);
            }
        }
        // In self-update mode only the staging directory is removed, keeping the verified archive
        // and channel.json for FindCached on a later run; side-by-side mode deletes the whole
        // cache.
        if (_canSelfUpdate)
        {
            TryDeleteDirectory(prepared.StagingRoot);
        }
        else
        {
            CleanupPatcherCache();
        }
        if (!_canSelfUpdate && packageFilesAreStale)
        {
            _log("This executable is older than its published package files. Re-run 'dotnet publish -c Release' to update them.");
        }
        else if (_canSelfUpdate && packageFilesAreStale)
        {
            // The repair calls PrepareAsync again, which finds the archive still cached and only
            // re-extracts it.
            await RepairPackageFilesAsync(channel, remote, envelope, cancellationToken);
        }
        return false;
    }

    /// <summary>
    /// Produces a verified, extracted package. A cached archive is kept only if its size and
    /// SHA-256 match the signed channel. Otherwise it is downloaded to a unique temp name and moved
    /// into place after verification. When allowDownload is false a missing archive throws
    /// FileNotFoundException, an IOException that FindCached treats as no cache. Each call extracts
    /// into a new "staging-&lt;guid&gt;" directory that the caller owns and must delete.
    /// </summary>
    private async Task<PreparedPatcher> PrepareAsync(
        PatcherChannel channel,
        Version version,
        byte[] envelopeBytes,
        bool allowDownload,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_cacheRoot);
        // Only the file name of the channel's archive path is used, so the cached archive cannot
        // land outside the cache directory.
        var archivePath = Path.Combine(_cacheRoot, Path.GetFileName(channel.Archive.Path));
        var expectedHash = Security.NormalizeSha256(channel.Archive.Sha256);
        if (File.Exists(archivePath) && !VerifyArchive(archivePath, channel.Archive, expectedHash))
        {
            _log($"Discarding invalid cached patcher archive v{version}.");
            TryDeleteFile(archivePath);
        }
        if (!File.Exists(archivePath))
        {
            if (!allowDownload)
            {
                throw new FileNotFoundException("The cached patcher archive is missing.", archivePath);
            }
            var temporary = archivePath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                _log($"Downloading patcher update v{version}...");
                await _transport.DownloadFileAsync(channel.Archive.Path, temporary, channel.Archive.Size,
                    256L * 1024 * 1024, cancellationToken, _downloadProgress);
                _log($"Verifying patcher update v{version}...");
                if (!VerifyArchive(temporary, channel.Archive, expectedHash))
                {
                    throw new SecurityException("The patcher archive failed signed verification.");
                }
                // Moving only after verification keeps a partial or wrong download from ever
                // taking the cached archive name.
                File.Move(temporary, archivePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temp name no longer exists, so this delete only
                // matters when the download or verification threw.
                TryDeleteFile(temporary);
            }
        }
        else
        {
            _log($"Using cached patcher update v{version}.");
        }
        // The envelope is written after the archive is verified, on both the downloaded and cached
        // paths, so channel.json describes the archive actually in the cache.
        WriteMetadata(_cacheRoot, envelopeBytes);
        var staging = Path.Combine(_cacheRoot, "staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            _log($"Preparing patcher update v{version}...");
            ExtractAndVerify(archivePath, staging, channel.EntryPoint);
            var entryPoint = Path.Combine(staging, channel.EntryPoint);
            // The entry point hash is taken from the staged file and later used to verify each
            // copy made of it.
            return new PreparedPatcher(version, staging, entryPoint, Security.Sha256File(entryPoint));
        }
        catch
        {
            TryDeleteDirectory(staging);
            throw;
        }
    }

    /// <summary>
    /// Rebuilds a prepared package from the cache alone, re-verifying the stored envelope's
    /// signature. It returns null when the cached version is not newer than current or when
    /// reading, decoding, verification or extraction fails with an I/O, data or security error.
    /// </summary>
    private PreparedPatcher? FindCached(Version current)
    {
        try
        {
            var envelope = ReadLimited(Path.Combine(_cacheRoot, "channel.json"), Security.MaximumPatcherEnvelopeBytes);
            var channel = ChannelCodec.DecodeAndVerify<PatcherChannel>(envelope);
            var version = UpdateValidation.Validate(channel);
            // Blocking on PrepareAsync does not wait on I/O here: with allowDownload false its
            // only await sits in the download branch, which throws instead, so the task completes
            // synchronously.
            return version <= current ? null : PrepareAsync(channel, version, envelope, false, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the verified entry point to a hidden ".&lt;name&gt;.new-&lt;guid&gt;" file in the
    /// executable's own directory so the swap is a same-volume rename, and keeps the old executable
    /// as "&lt;name&gt;.old". If the new process cannot be started, the original is restored and
    /// the exception rethrown. The replacement copy is deleted in every case.
    /// </summary>
    private void ReplaceAndRestart(PreparedPatcher candidate)
    {
        var current = GetPublishedExecutablePath();
        var directory = Path.GetDirectoryName(current)!;
        var replacementPath = Path.Combine(directory,
            "." + Path.GetFileName(current) + ".new-" + Guid.NewGuid().ToString("N"));
        var rollbackPath = current + ".old";
        try
        {
            CopyVerifiedFile(candidate.EntryPointPath, replacementPath, candidate.EntryPointSha256);
            // Outside Windows a file runs only with its execute bits, which the copy takes from
            // the running executable.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(replacementPath, File.GetUnixFileMode(current));
            }
            // The swap needs the rollback name to be free; a leftover ".old" that cannot be
            // deleted aborts before the live executable is touched.
            TryDeleteFile(rollbackPath);
            if (File.Exists(rollbackPath))
            {
                throw new IOException("The previous patcher rollback file could not be removed.");
            }
            try
            {
                // File.Replace swaps the files and leaves the previous executable at rollbackPath
                // as its backup.
                File.Replace(replacementPath, current, rollbackPath, ignoreMetadataErrors: true);
            }
            catch (PlatformNotSupportedException)
            {
                MoveWithRollback(current, replacementPath, rollbackPath);
            }
            catch (IOException exception)
            {
                if (!File.Exists(rollbackPath) || !HashMatches(current, candidate.EntryPointSha256))
                {
                    MoveWithRollback(current, replacementPath, rollbackPath);
                }
                else
                {
                    _log("Atomic replacement reported an ambiguous result ("
                        + exception.Message + "); keeping the verified replacement.");
                }
            }
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = current,
                    WorkingDirectory = directory,
                    UseShellExecute = false
                };
                if (_debug)
                {
                    startInfo.ArgumentList.Add("--debug");
                }
                startInfo.ArgumentList.Add("--skip-update");
                startInfo.ArgumentList.Add("--update-handoff");
                // Process.Start returns null when no process was started; that is turned into an
                // exception so the rollback below runs.
                if (Process.Start(startInfo) is null)
                {
                    throw new InvalidOperationException("The verified patcher update could not be started.");
                }
            }
            catch
            {
                RestoreOriginal(current, rollbackPath);
                throw;
            }
            // The remaining package files are copied only after the new process is running;
            // failures there are logged, not thrown.
            TryInstallPackageFiles(candidate, directory);
        }
        finally
        {
            TryDeleteFile(replacementPath);
        }
    }

    /// <summary>
    /// Returns true when SHA256SUMS.txt beside the executable has no BetterRTNW.exe line or lists a
    /// different hash. A missing checksum file, or any I/O, parse, access or path error, counts as
    /// not stale so it never blocks startup.
    /// </summary>
    private bool PackageFilesAreStale()
    {
        try
        {
            var executable = GetPublishedExecutablePath();
            var checksumPath = Path.Combine(Path.GetDirectoryName(executable)!, "SHA256SUMS.txt");
            if (!File.Exists(checksumPath))
            {
                return false;
            }

            // The 1 MiB limit bounds the checksum file read; ParseChecksums normalises each listed
            // hash so the ordinal comparison with Security.Sha256File is meaningful.
            var checksums = ParseChecksums(ReadLimited(checksumPath, 1024 * 1024));
            return !checksums.TryGetValue("BetterRTNW.exe", out var expected) ||
                !expected.Equals(Security.Sha256File(executable), StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SecurityException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reinstalls the non-executable package files for the given version, but only when the running
    /// executable's hash equals the package's entry point. The staging directory and the whole
    /// cache are removed afterwards, whether or not anything was installed.
    /// </summary>
    private async Task RepairPackageFilesAsync(
        PatcherChannel channel,
        Version version,
        byte[] envelopeBytes,
        CancellationToken cancellationToken)
    {
        _log($"Refreshing BetterRTNW {version} package files...");
        var prepared = await PrepareAsync(channel, version, envelopeBytes, true, cancellationToken);
        try
        {
            var executable = GetPublishedExecutablePath();
            if (!HashMatches(executable, prepared.EntryPointSha256))
            {
                _log("The published package does not match this executable; leaving its files unchanged.");
                return;
            }

            TryInstallPackageFiles(prepared, Path.GetDirectoryName(executable)!);
        }
        finally
        {
            TryDeleteDirectory(prepared.StagingRoot);
            CleanupPatcherCache();
        }
    }

    /// <summary>
    /// The entry point is expressed relative to the staging root with forward slashes, the same
    /// form InstallPackageFiles compares against. I/O, security and access failures are logged
    /// instead of thrown.
    /// </summary>
    private void TryInstallPackageFiles(PreparedPatcher prepared, string installDirectory)
    {
        try
        {
            var entryPoint = Path.GetRelativePath(prepared.StagingRoot, prepared.EntryPointPath).Replace('\\', '/');
            InstallPackageFiles(prepared.StagingRoot, installDirectory, entryPoint);
        }
        catch (Exception exception) when (exception is IOException or SecurityException or UnauthorizedAccessException)
        {
            _log("Updated package files could not be installed: " + exception.Message);
        }
    }

    /// <summary>
    /// Copies every staged file except the entry point into the install directory. Ordering by the
    /// boolean puts false before true, so SHA256SUMS.txt is written last, after the files it lists;
    /// the rest go in ordinal path order. ToArray lists the whole staging tree before any write.
    /// </summary>
    internal static void InstallPackageFiles(string stagingRoot, string installDirectory, string entryPoint)
    {
        var root = Path.GetFullPath(stagingRoot);
        // The trailing separator makes the prefix test below exact: for an install root "C:\app",
        // a destination under "C:\app2" does not pass.
        var destinationRoot = Path.GetFullPath(installDirectory)
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var (file, relative) in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Select(path => (File: path, Relative: Path.GetRelativePath(root, path).Replace('\\', '/')))
                     .Where(file => !file.Relative.Equals(entryPoint, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(file => file.Relative.Equals("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase))
                     .ThenBy(file => file.Relative, StringComparer.Ordinal)
                     .ToArray())
        {
            // Each relative path is validated before it is combined, so a ".." segment or rooted
            // path is refused before any directory is created.
            ValidatePackagePath(relative);
            var destination = Path.GetFullPath(Path.Combine(destinationRoot,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("The patcher package contains an unsafe path.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var input = new FileStream(file, FileMode.Open, FileAccess.Read,
                           FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
                using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write,
                           FileShare.None, 128 * 1024, FileOptions.WriteThrough))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                }
                // Writing to a temp name and then moving replaces each destination in one step, so
                // a failed copy never leaves a truncated file under the real name.
                File.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                TryDeleteFile(temporary);
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when not running as an existing BetterRTNW.exe;
    /// PackageFilesAreStale and IsMechanicalUpdateFailure both treat that type as a non-fatal
    /// outcome.
    /// </summary>
    private static string GetPublishedExecutablePath()
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.GetFileName(path).Equals("BetterRTNW.exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            throw new InvalidOperationException("Self-update is available only from the published BetterRTNW.exe.");
        }
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Write-through plus Flush(true) pushes the copy to disk before its hash is checked; a
    /// mismatch throws SecurityException, which LaunchNewerVersionIfAvailableAsync does not
    /// swallow.
    /// </summary>
    private static void CopyVerifiedFile(string source, string destination, string expectedHash)
    {
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                   128 * 1024, FileOptions.SequentialScan))
        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None,
                   128 * 1024, FileOptions.WriteThrough))
        {
            input.CopyTo(output);
            output.Flush(true);
        }
        if (!HashMatches(destination, expectedHash))
        {
            throw new SecurityException("The downloaded patcher executable failed verification.");
        }
    }

    /// <summary>
    /// Two-rename fallback: the current executable moves to the rollback name, then the replacement
    /// moves into place. If the second rename fails and the live path is empty, the original is
    /// moved back; the first failure is always rethrown.
    /// </summary>
    private static void MoveWithRollback(string currentPath, string replacementPath, string rollbackPath)
    {
        File.Move(currentPath, rollbackPath);
        try
        {
            File.Move(replacementPath, currentPath);
        }
        catch
        {
            try
            {
                if (!File.Exists(currentPath) && File.Exists(rollbackPath))
                {
                    File.Move(rollbackPath, currentPath);
                }
            }
            catch
            {
                // The rollback file is already in place for manual recovery.
            }

            throw;
        }
    }

    /// <summary>
    /// Moves the newly started executable aside to a ".failed-&lt;guid&gt;" name, then moves the
    /// rollback back to the live path. A missing rollback throws IOException, which replaces the
    /// launch error seen by the caller.
    /// </summary>
    private static void RestoreOriginal(string currentPath, string rollbackPath)
    {
        if (!File.Exists(rollbackPath))
        {
            throw new IOException("The patcher update failed and no rollback file is available.");
        }
        var faulted = currentPath + ".failed-" + Guid.NewGuid().ToString("N");
        try
        {
            if (File.Exists(currentPath))
            {
                File.Move(currentPath, faulted);
            }
            File.Move(rollbackPath, currentPath);
        }
        finally
        {
            // The faulted copy is deleted even if restoring threw; if the restore failed before
            // the move, the name does not exist and nothing happens.
            TryDeleteFile(faulted);
        }
    }

    /// <summary>
    /// A missing or unreadable file compares as not matching, which ReplaceAndRestart takes as a
    /// reason to retry the swap.
    /// </summary>
    private static bool HashMatches(string path, string expectedHash)
    {
        try
        {
            return File.Exists(path) && Security.Sha256File(path).Equals(expectedHash, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void CleanupPatcherCache()
    {
        TryDeleteDirectory(_cacheRoot);
    }

    private static bool VerifyArchive(string path, DownloadArtifact artifact, string expectedHash)
    {
        var file = new FileInfo(path);
        // The size test runs first, so a file of the wrong length is rejected without being
        // hashed.
        return file.Exists && file.Length == artifact.Size &&
            Security.Sha256File(path).Equals(expectedHash, StringComparison.Ordinal);
    }

    private static void ExtractAndVerify(string archivePath, string destinationRoot, string entryPoint)
    {
        // Stage adjacent to the destination (to use one filesystem for the final directory move)
        // and retain no directory that fails its complete manifest and entry point verification.
        var staging = destinationRoot + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            ExtractArchive(archivePath, staging);
            if (!VerifyAppDirectory(staging, entryPoint))
            {
                throw new SecurityException("The patcher package contents failed verification.");
            }
            // After a successful move the temp name is gone, so the finally delete only removes a
            // staging tree that failed.
            Directory.Move(staging, destinationRoot);
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Limits: at most 256 MiB compressed, 1 to 128 entries, and 512 MiB of declared uncompressed
    /// size in total, where the checked sum throws OverflowException instead of wrapping. Names
    /// must pass ValidatePackagePath and be unique ignoring case. An entry whose Unix file-type
    /// bits in the upper 16 bits of ExternalAttributes equal 0xA000 is rejected as a link.
    /// </summary>
    private static void ExtractArchive(string archivePath, string destinationRoot)
    {
        var maximumUncompressed = 512L * 1024L * 1024L;
        if (new FileInfo(archivePath).Length > 256L * 1024 * 1024)
        {
            throw new SecurityException("The patcher package is too large.");
        }
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count is 0 or > 128)
        {
            throw new SecurityException("The patcher package has an invalid number of entries.");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long declared = 0;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            ValidatePackagePath(name);
            if (!names.Add(name) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
            {
                throw new SecurityException("The patcher package contains a duplicate or link.");
            }
            // Directory entries end in "/" and are skipped; the directories are created from the
            // file paths instead.
            if (name.EndsWith('/'))
            {
                continue;
            }
            declared = checked(declared + entry.Length);
            if (entry.Length < 0 || declared > maximumUncompressed)
            {
                throw new SecurityException("The extracted patcher package is too large.");
            }
            var destinationPath = Path.Combine(destinationRoot, name.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            using var input = entry.Open();
            using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None,
                128 * 1024, FileOptions.WriteThrough);
            // The declared length is not trusted; CopyExactly fails on any stream that yields more
            // or fewer bytes.
            CopyExactly(input, output, entry.Length);
            output.Flush(true);
            if (new FileInfo(destinationPath).Length != entry.Length)
            {
                throw new SecurityException("A patcher package entry was not extracted completely.");
            }
        }
    }

    /// <summary>
    /// Each read asks for at most one byte beyond what remains, so an oversized stream is caught
    /// after a single extra byte. For example, with expectedLength 10 and 10 bytes copied, the next
    /// read requests 1 byte; any data makes copied 11 and throws, while 0 ends the loop.
    /// </summary>
    private static void CopyExactly(Stream input, Stream output, long expectedLength)
    {
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int count;
        while ((count = input.Read(buffer, 0, (int)Math.Min(buffer.LongLength,
            Math.Max(expectedLength - copied, 0L) + 1))) > 0)
        {
            copied += count;
            if (copied > expectedLength)
            {
                throw new SecurityException("A patcher package entry is larger than its declared size.");
            }
            output.Write(buffer, 0, count);
        }
        if (copied != expectedLength)
        {
            throw new SecurityException("A patcher package entry was not extracted completely.");
        }
    }

    /// <summary>
    /// The manifest must describe the tree exactly: the file count, excluding SHA256SUMS.txt
    /// itself, must equal the number of entries, and each file must be listed with a matching hash.
    /// Because keys are unique, this makes the match one-to-one. A missing manifest makes
    /// ReadLimited throw InvalidDataException, which returns false.
    /// </summary>
    private static bool VerifyAppDirectory(string root, string entryPoint)
    {
        try
        {
            if (!Directory.Exists(root) || !File.Exists(Path.Combine(root, entryPoint)))
            {
                return false;
            }
            var checksumPath = Path.Combine(root, "SHA256SUMS.txt");
            var checksums = ParseChecksums(ReadLimited(checksumPath, 1024 * 1024));
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                            .Where(path => !path.Equals(checksumPath, StringComparison.OrdinalIgnoreCase))
                            .ToArray();
            if (files.Length != checksums.Count)
            {
                return false;
            }
            foreach (var file in files)
            {
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (!checksums.TryGetValue(relative, out var expected) ||
                    !Security.Sha256File(file).Equals(expected, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            // The entry point must also be listed, not merely present on disk.
            return checksums.ContainsKey(entryPoint);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each line must be "&lt;64 hash chars&gt;&lt;two spaces&gt;&lt;path&gt;", so 67 characters is
    /// the shortest valid line (a one-character path). Empty lines are dropped, hashes are
    /// normalised, and paths are validated and must be unique ignoring case. Directory paths are
    /// refused.
    /// </summary>
    private static Dictionary<string, string> ParseChecksums(byte[] bytes)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in Encoding.UTF8.GetString(bytes).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length < 67 || line.Substring(64, 2) != "  ")
            {
                throw new InvalidDataException("The patcher checksum file is malformed.");
            }
            var hash = Security.NormalizeSha256(line[..64]);
            var path = line[66..];
            ValidatePackagePath(path);
            if (path.EndsWith('/') || !result.TryAdd(path, hash))
            {
                throw new InvalidDataException("The patcher checksum file is invalid.");
            }
        }
        return result;
    }

    /// <summary>
    /// Failures of the file swap or the restart itself, as opposed to a failed verification.
    /// </summary>
    private static bool IsMechanicalUpdateFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception;

    /// <summary>
    /// Accepts only relative paths that use "/" separators, with segments of ASCII letters, digits,
    /// '-', '.' or '_', and at most a single trailing "/". For example "lib/a.dll" and "lib/" pass,
    /// while "../a", "a//b", "/a" and "C:a" throw.
    /// </summary>
    private static void ValidatePackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith('/') || path.Contains('\\') || path.Contains(':') ||
            (path.EndsWith('/') ? path[..^1] : path).Split('/').Any(segment =>
                string.IsNullOrWhiteSpace(segment) || segment is "." or ".." ||
                segment.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_')))
        {
            throw new SecurityException("The patcher package contains an unsafe path.");
        }
    }

    /// <summary>
    /// Only three version components are read, and a missing or unparsable version becomes 0.0.0,
    /// so any published version compares as newer.
    /// </summary>
    private static Version CurrentVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        return Version.TryParse(version, out var parsed) ? parsed : new Version(0, 0, 0);
    }

    /// <summary>Writes the signed channel metadata after the exact signed archive has been
    /// cached, so a later process can install it without fresh network access.</summary>
    private static void WriteMetadata(string cacheDirectory, byte[] envelopeBytes)
    {
        var destination = Path.Combine(cacheDirectory, "channel.json");
        // The final move overwrites channel.json in one step, so a reader sees either the previous
        // or the new envelope in full.
        var temporary = destination + ".tmp";
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
                   16 * 1024, FileOptions.WriteThrough))
        {
            output.Write(envelopeBytes);
            output.Flush(true);
        }
        File.Move(temporary, destination, overwrite: true);
    }

    /// <summary>
    /// Empty files and files over maximumBytes are refused as InvalidDataException before anything
    /// is read.
    /// </summary>
    private static byte[] ReadLimited(string path, int maximumBytes)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length <= 0 || file.Length > maximumBytes)
        {
            throw new InvalidDataException("A patcher metadata file has an invalid size.");
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Deletion failures are swallowed so cleanup in finally blocks never hides the exception that
    /// triggered it.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // A stale temp later fails signature/size and is replaced without touching live data.
        }
        catch (UnauthorizedAccessException)
        {
            // A stale temp later fails signature/size and is replaced without touching live data.
        }
    }

    /// <summary>
    /// Like TryDeleteFile, a failed recursive delete is ignored so it cannot mask an earlier
    /// exception.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // A stale incomplete staging directory is never promoted.
        }
        catch (UnauthorizedAccessException)
        {
            // A stale incomplete staging directory is never promoted.
        }
    }

    public void Dispose() => _transport.Dispose();

    /// <summary>
    /// StagingRoot is owned by whoever receives the record and must be deleted by them;
    /// EntryPointSha256 is the staged entry point's hash used to verify copies.
    /// </summary>
    private sealed record PreparedPatcher(
        Version Version,
        string StagingRoot,
        string EntryPointPath,
        string EntryPointSha256);
}
