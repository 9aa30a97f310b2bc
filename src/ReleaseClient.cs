/*
 * Downloads the signed patch channel of the active client profile (ReleaseClient.GetLatest.cs), and
 * gets that version's archive from cache or from the network. An archive is extracted into a
 * per-version folder only after every entry passes path, type and size checks. Every pack
 * directory goes through VerifyPackDirectory, whether freshly extracted, cached, loaded locally or
 * retained. That check covers the root layout, the manifest signature, the manifest's version and
 * client, and each asset's size and SHA-256. Retained packs are copied into a store keyed by the
 * manifest's SHA-256 and reloaded by that hash, so they survive pruning of the versioned cache.
 * Cache and store folders are built under temporary names and moved into place only after they
 * verify.
 */
using System.IO.Compression;
using System.Security;

namespace BetterRTNW;

/// <summary>
/// Owns a transport that must be released through Dispose; the profile defaults to
/// ClientProfiles.Sea when null, and every cache path and client check uses that one profile.
/// </summary>
public sealed partial class ReleaseClient(
    string cacheRoot,
    HttpMessageHandler? handler = null,
    Action<string>? status = null,
    ClientProfile? profile = null)
    : IDisposable
{
    /// <summary>
    /// One transport is shared by the index, signature and archive downloads of every call on this
    /// instance.
    /// </summary>
    private readonly WebsiteTransport _transport = new(handler);
    /// <summary>
    /// Archives are cached under cacheRoot/archives/&lt;lowercased profile id&gt;, so each client
    /// profile gets its own cache; a profile id "Abc" gives the folder "archives/abc".
    /// </summary>
    private readonly string _archiveRoot = Path.Combine(cacheRoot, "archives",
        (profile ?? ClientProfiles.Sea).Id.ToLowerInvariant());
    /// <summary>
    /// Extracted packs live beside the archives under releases/&lt;lowercased profile id&gt;, one
    /// "v&lt;version&gt;" folder per release.
    /// </summary>
    private readonly string _releaseRoot = Path.Combine(cacheRoot, "releases",
        (profile ?? ClientProfiles.Sea).Id.ToLowerInvariant());
    private readonly Action<string>? _status = status;
    private readonly ClientProfile _profile = profile ?? ClientProfiles.Sea;

    /// <summary>
    /// Verifies an unpacked pack already on disk without copying it into the cache.
    /// </summary>
    public VerifiedRelease LoadLocal(string patchRoot)
    {
        patchRoot = Path.GetFullPath(patchRoot);
        if (!Directory.Exists(patchRoot))
        {
            throw new DirectoryNotFoundException("Local release pack was not found: " + patchRoot);
        }

        // The manifest is read here only to learn its version; the full signature and asset checks
        // happen in VerifyPackDirectory.
        var manifestBytes = ReadFileLimited(Path.Combine(patchRoot, "manifest.json"),
            8 * 1024 * 1024);
        ReleaseManifest manifest = Deserialize<ReleaseManifest>(manifestBytes, "release manifest");
        ReportStatus($"Verifying local {_profile.Id} patch release v{manifest.ReleaseVersion}...");
        // The version passed is the manifest's own, so the version comparison cannot reject it;
        // the client, signature and asset checks still apply.
        return VerifyPackDirectory(patchRoot, manifest.ReleaseVersion, _profile.Id);
    }

    /// <summary>
    /// Copies one verified asset into destinationDirectory and returns the new path; the file is
    /// checked before and after the copy, so a change to the source or a bad write is caught.
    /// </summary>
    public async Task<string> CopyPatchAsync(VerifiedRelease release, PatchAsset asset,
        string destinationDirectory, CancellationToken cancellationToken)
    {
        ReleaseValidation.Validate(asset);
        // The trailing separator makes the prefix test exact: with packRoot "/p/patches/", a
        // resolved "/p/patchesX/a" does not start with it.
        string packRoot = Path.GetFullPath(Path.Combine(release.PatchRoot, "patches"))
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string source = Path.GetFullPath(Path.Combine(packRoot, asset.Name));
        // Rejects a name that resolves outside the pack folder, or an asset that is absent.
        if (!source.StartsWith(packRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
        {
            throw new SecurityException("Verified patch asset is missing: " + asset.Name + ".");
        }

        VerifyPatchFile(source, asset);
        Directory.CreateDirectory(destinationDirectory);
        // The output keeps the asset's own name, which it takes only once the copy has verified,
        // so a partial or unverified copy never replaces a file with that name.
        string destination = Path.Combine(destinationDirectory, asset.Name);
        string temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        await using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        await using (FileStream output = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await input.CopyToAsync(output, 128 * 1024, cancellationToken);
            await output.FlushAsync(cancellationToken);
            // FlushAsync only empties the stream buffer; Flush(true) also asks the OS to commit
            // the data to disk before the file is checked again.
            output.Flush(flushToDisk: true);
        }

        VerifyPatchFile(temporary, asset);
        File.Move(temporary, destination, overwrite: true);
        return destination;
    }

    private void ReportStatus(string message) => _status?.Invoke(message);

    /// <summary>
    /// Returns every pack under the release root that verifies; folders whose name is not "v" plus
    /// a parseable version are skipped.
    /// </summary>
    public IReadOnlyList<VerifiedRelease> ReadCachedReleases()
    {
        var releases = new List<VerifiedRelease>();
        if (!Directory.Exists(_releaseRoot))
        {
            return releases;
        }

        foreach (string directory in Directory.EnumerateDirectories(_releaseRoot))
        {
            string name = Path.GetFileName(directory);
            if (!name.StartsWith('v')) continue;
            try { UpdateValidation.ParseStrictVersion(name[1..]); }
            catch (InvalidDataException) { continue; }
            try
            {
                // Never prune here: retained recovery packs are the only rollback path.
                releases.Add(VerifyPackDirectory(directory, name[1..], _profile.Id));
            }
            catch (Exception ex) when (SavedStateException.IsReadFailure(ex))
            {
                // A pack that cannot be read is reported as SavedStateException naming its folder,
                // instead of being dropped from the list.
                throw new SavedStateException(directory, ex);
            }
        }

        return releases;
    }

    /// <summary>
    /// Copies a verified pack into storeRoot/&lt;manifest SHA-256&gt; and returns it loaded from
    /// there, so identical manifests always share one folder.
    /// </summary>
    public VerifiedRelease Retain(VerifiedRelease release, string storeRoot)
    {
        string key = Security.Sha256File(Path.Combine(release.PatchRoot, "manifest.json"));
        Directory.CreateDirectory(storeRoot);
        string target = Path.Combine(storeRoot, key);
        if (Directory.Exists(target))
        {
            // An existing folder for the key is reused if it still loads; if it fails to read, it
            // is deleted and rebuilt from the release.
            try { return LoadRetained(target, key); }
            catch (Exception ex) when (SavedStateException.IsReadFailure(ex))
            {
                Directory.Delete(target, recursive: true);
            }
        }

        // A unique pending folder keeps a partial copy from ever appearing under the hash name.
        string pending = Path.Combine(storeRoot, "pending-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(pending, "patches"));
        try
        {
            foreach (string name in new[] { "manifest.json", "manifest.sig" })
            {
                CopyDurable(Path.Combine(release.PatchRoot, name), Path.Combine(pending, name));
            }

            // Only the assets the manifest lists are copied, which is the set LoadRetained will
            // require.
            foreach (PatchAsset asset in EnumerateAssets(release.Manifest))
            {
                CopyDurable(Path.Combine(release.PatchRoot, "patches", asset.Name),
                    Path.Combine(pending, "patches", asset.Name));
            }

            // The pending copy is verified before the move, so the target folder only receives a
            // pack that passed verification.
            LoadRetained(pending, key);
            Directory.Move(pending, target);
        }
        finally
        {
            // After a successful move the pending path is gone; on failure this removes the
            // partial copy.
            TryDeleteDirectory(pending);
        }

        // Loading from the target gives a record whose PatchRoot points at the store, not at the
        // release's original folder.
        return LoadRetained(target, key);
    }

    /// <summary>
    /// Finds a pack whose manifest hashes to manifestHash, trying the candidate first and then each
    /// "v" folder in the release cache; returns null if none matches and verifies.
    /// </summary>
    public VerifiedRelease? FindIdenticalPack(string manifestHash, VerifiedRelease candidate)
    {
        string expected = Security.NormalizeSha256(manifestHash);
        bool Matches(string root)
        {
            try
            {
                // Read errors while hashing count as no match, so one unreadable folder does not
                // stop the search.
                return Security.Sha256File(Path.Combine(root, "manifest.json"))
                    .Equals(expected, StringComparison.Ordinal);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        if (Matches(candidate.PatchRoot))
        {
            return candidate;
        }

        if (!Directory.Exists(_releaseRoot))
        {
            return null;
        }

        foreach (string directory in Directory.EnumerateDirectories(_releaseRoot))
        {
            string name = Path.GetFileName(directory);
            if (!name.StartsWith('v') || !Matches(directory)) continue;
            // A folder whose hash matches but which fails to load is skipped and the search goes
            // on.
            try { return VerifyPackDirectory(directory, name[1..], _profile.Id, retainedRecoveryPack: true); }
            catch (Exception ex) when (SavedStateException.IsReadFailure(ex)) { }
        }

        return null;
    }

    /// <summary>
    /// CreateNew makes the copy fail if the destination exists, which Retain relies on since its
    /// pending folder is always new.
    /// </summary>
    private static void CopyDurable(string source, string destination)
    {
        using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.SequentialScan);
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.WriteThrough);
        input.CopyTo(output);
        output.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Loads a retained pack only if its manifest bytes still hash to the expected value, then runs
    /// the retained-pack checks for this profile.
    /// </summary>
    public VerifiedRelease LoadRetained(string path, string expectedManifestHash)
    {
        path = Path.GetFullPath(path);
        string manifestPath = Path.Combine(path, "manifest.json");
        string expected = Security.NormalizeSha256(expectedManifestHash);

        // Raw bytes are the canonical identity. Never re-serialize into a retained signed record.
        if (!Security.Sha256File(manifestPath).Equals(expected, StringComparison.Ordinal))
        {
            throw new SecurityException("The retained active patch pack changed. Update stopped.");
        }

        ReleaseManifest manifest = Deserialize<ReleaseManifest>(
            ReadFileLimited(manifestPath, 8 * 1024 * 1024), "release manifest");
        // The version passed is read from the same manifest, so verification mainly checks
        // signature, client and assets here.
        return VerifyPackDirectory(path, manifest.ReleaseVersion, _profile.Id,
            retainedRecoveryPack: true);
    }

    /// <summary>
    /// Static variant for a pack of any client: the client id is taken from the manifest through
    /// ClientProfiles.Get instead of from an instance profile.
    /// </summary>
    public static VerifiedRelease LoadRetainedAnyClient(string path, string expectedManifestHash)
    {
        path = Path.GetFullPath(path);
        string manifestPath = Path.Combine(path, "manifest.json");
        ReleaseManifest manifest = Deserialize<ReleaseManifest>(
            ReadFileLimited(manifestPath, 8 * 1024 * 1024), "release manifest");
        string client = ClientProfiles.Get(manifest.Client).Id;
        if (!Security.Sha256File(manifestPath).Equals(Security.NormalizeSha256(expectedManifestHash),
            StringComparison.Ordinal))
        {
            throw new SecurityException(
                "The retained active patch pack changed. Update stopped.");
        }
        return VerifyPackDirectory(path, manifest.ReleaseVersion, client, retainedRecoveryPack: true);
    }

    /// <summary>
    /// Deletes every folder of storeRoot whose name is not a referenced manifest hash, leftover
    /// "pending-" copies included; deletion is best effort, as in TryDeleteDirectory.
    /// </summary>
    public static void PruneRetained(string storeRoot, IReadOnlySet<string> referenced)
    {
        if (!Directory.Exists(storeRoot))
        {
            return;
        }

        foreach (string directory in Directory.EnumerateDirectories(storeRoot))
        {
            if (!referenced.Contains(Path.GetFileName(directory))) TryDeleteDirectory(directory);
        }
    }

    /// <summary>
    /// Deletes every "v&lt;version&gt;" folder in both the release and archive roots except "v" +
    /// keepVersion; for keepVersion "1.2.3", only "v1.2.3" stays in each root.
    /// </summary>
    public void PruneCachedReleases(string keepVersion)
    {
        foreach (string root in new[] { _releaseRoot, _archiveRoot })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                string name = Path.GetFileName(directory);
                if (name == "v" + keepVersion || !name.StartsWith('v')) continue;
                // Folder names whose suffix does not parse as a strict version are left alone.
                try { UpdateValidation.ParseStrictVersion(name[1..]); }
                catch (InvalidDataException) { continue; }
                // Deletion errors are swallowed, so a locked folder survives until a later prune.
                TryDeleteDirectory(directory);
            }
        }
    }

    /// <summary>
    /// Tries the extracted cache, then the cached archive, then a fresh download; each tier that
    /// fails verification is deleted before the next tier is tried.
    /// </summary>
    private async Task<VerifiedRelease> PrepareReleaseAsync(PatchChannel channel,
        CancellationToken cancellationToken, Action<DownloadProgress>? downloadProgress)
    {
        // The signed archive manifest is the source of truth; if its version was rolled
        // or its immutable ZIP is missing/corrupt, extraction rejects the mismatch.
        string storageKey = "v" + channel.ReleaseVersion;
        // For channel version "1.2.3", the storage key is "v1.2.3" and the pack is extracted to
        // releases/<profile>/v1.2.3.
        string extractedRoot = Path.Combine(_releaseRoot, storageKey);
        if (Directory.Exists(extractedRoot))
        {
            try
            {
                ReportStatus($"Using cached {_profile.Id} patch release v{channel.ReleaseVersion}.");
                return VerifyPackDirectory(extractedRoot, channel.ReleaseVersion, _profile.Id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or SecurityException)
            {
                // A cached folder that fails verification is removed, so extraction below starts
                // from an empty destination.
                TryDeleteDirectory(extractedRoot);
            }
        }

        string archiveDirectory = Path.Combine(_archiveRoot, storageKey);
        Directory.CreateDirectory(archiveDirectory);
        // Only the file name of the archive path is kept, so the server path's directories never
        // shape the cache layout.
        string archivePath = Path.Combine(archiveDirectory, Path.GetFileName(channel.Archive.Path));
        string expectedHash = Security.NormalizeSha256(channel.Archive.Sha256);
        if (File.Exists(archivePath))
        {
            // The cheap size check runs before the SHA-256; a file that mismatches either way is
            // deleted and downloaded again.
            bool archiveMatches = new FileInfo(archivePath).Length == channel.Archive.Size &&
                Security.Sha256File(archivePath).Equals(expectedHash, StringComparison.Ordinal);
            if (!archiveMatches)
            {
                File.Delete(archivePath);
            }
        }

        if (File.Exists(archivePath))
        {
            try
            {
                ReportStatus($"Preparing cached {_profile.Id} patch release v{channel.ReleaseVersion}...");
                return ExtractAndVerify(archivePath, extractedRoot, channel.ReleaseVersion, _profile.Id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or SecurityException)
            {
                // If extraction of a hash-matching archive still fails, both the folder and the
                // archive are dropped so the download path runs.
                TryDeleteDirectory(extractedRoot);
                File.Delete(archivePath);
            }
        }

        // A unique temporary name keeps a partial download from being mistaken for a cached
        // archive.
        string temporaryArchive = archivePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            ReportStatus($"Downloading {_profile.Id} patch release v{channel.ReleaseVersion}...");
            // The transport is given the signed size and a 512 MiB hard limit.
            await _transport.DownloadFileAsync(channel.Archive.Path, temporaryArchive,
                channel.Archive.Size, 512L * 1024 * 1024, cancellationToken, downloadProgress);
            ReportStatus($"Verifying {_profile.Id} patch release v{channel.ReleaseVersion}...");
            if (!Security.Sha256File(temporaryArchive).Equals(expectedHash, StringComparison.Ordinal))
            {
                throw new SecurityException("The patch pack failed signed SHA-256 verification.");
            }

            // The archive takes its final name only after its hash matches the signed value.
            File.Move(temporaryArchive, archivePath, overwrite: true);
            ReportStatus($"Preparing {_profile.Id} patch release v{channel.ReleaseVersion}...");
            return ExtractAndVerify(archivePath, extractedRoot, channel.ReleaseVersion, _profile.Id);
        }
        finally
        {
            // After the move this finds nothing; after any failure it removes the partial
            // download.
            TryDeleteFile(temporaryArchive);
        }
    }

    /// <summary>
    /// Extracts into a sibling temporary folder, verifies it, then swaps it in as destinationRoot.
    /// </summary>
    private VerifiedRelease ExtractAndVerify(string archivePath, string destinationRoot, string version,
        string client)
    {
        string temporaryRoot = destinationRoot + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(temporaryRoot);
        try
        {
            ExtractArchive(archivePath, temporaryRoot);
            VerifiedRelease verified = VerifyPackDirectory(temporaryRoot, version, client);
            if (Directory.Exists(destinationRoot))
            {
                TryDeleteDirectory(destinationRoot);
            }

            Directory.Move(temporaryRoot, destinationRoot);
            // Verification ran on the temporary path, so the returned record's PatchRoot is
            // rewritten to the final folder.
            return verified with { PatchRoot = destinationRoot };
        }
        finally
        {
            TryDeleteDirectory(temporaryRoot);
        }
    }

    /// <summary>
    /// Extracts an archive whose entries must form exactly manifest.json, manifest.sig, an optional
    /// "patches/" entry and flat files under patches; anything else aborts extraction.
    /// </summary>
    private static void ExtractArchive(string archivePath, string destinationRoot)
    {
        // This cap matches the 512 MiB download limit in PrepareReleaseAsync.
        if (new FileInfo(archivePath).Length > 512L * 1024 * 1024)
        {
            throw new SecurityException("The patch pack is too large.");
        }

        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        // An archive must hold between 1 and 4096 entries.
        if (archive.Entries.Count is > 4_096 or 0)
        {
            throw new SecurityException("The patch pack contains an invalid number of entries.");
        }

        long declaredTotal = 0;
        // Names are compared ignoring case, so "patches/A.bin" and "patches/a.bin" cannot both be
        // written and collide on a case-insensitive file system.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName;
            // Rejects backslashes, absolute paths, drive or stream colons, and "." or ".."
            // segments, so "../x" or "patches/../manifest.json" never reaches the file system.
            if (name.Contains('\\') || name.StartsWith('/') || name.Contains(':') ||
                name.Split('/').Any(segment => segment is "." or ".."))
            {
                throw new SecurityException("The patch pack contains an unsafe path.");
            }

            if (!names.Add(name))
            {
                throw new SecurityException("The patch pack contains duplicate paths.");
            }

            // The upper 16 bits of the external attributes hold a Unix file mode; for attributes
            // 0xA1FF0000, shifting gives 0xA1FF and masking gives 0xA000, the symbolic-link type.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (mode == 0xA000)
            {
                throw new SecurityException("The patch pack contains a symbolic link.");
            }

            if (name.EndsWith('/'))
            {
                // The only directory entry allowed is "patches/" itself; ExtractEntry creates the
                // folder for files either way.
                if (name.Equals("patches/", StringComparison.Ordinal)) continue;
                throw new SecurityException("The patch pack contains an unexpected directory.");
            }

            bool root = name is "manifest.json" or "manifest.sig";
            // Exactly one slash means a file directly under patches: "patches/a.bin" passes,
            // "patches/x/a.bin" does not.
            bool asset = name.StartsWith("patches/", StringComparison.Ordinal) &&
                name.Count(character => character == '/') == 1;
            if (!root && !asset)
            {
                throw new SecurityException("The patch pack contains an unexpected file.");
            }
            if (asset)
            {
                SafePaths.ValidateAssetName(name["patches/".Length..]);
            }

            // Sizes from the entry headers are summed with overflow checking and capped at 1 GiB
            // before anything is written.
            declaredTotal = checked(declaredTotal + entry.Length);
            if (entry.Length < 0 || declaredTotal > 1024L * 1024 * 1024)
            {
                throw new SecurityException("The extracted patch pack is too large.");
            }

            ExtractEntry(entry, destinationRoot, name);
        }
    }

    /// <summary>
    /// Writes one entry, counting the bytes actually decompressed instead of trusting the declared
    /// length.
    /// </summary>
    private static void ExtractEntry(ZipArchiveEntry entry, string destinationRoot, string name)
    {
        string destination = Path.Combine(destinationRoot,
            name.Replace('/', Path.DirectorySeparatorChar));
        // Creates the patches folder on first use; CreateNew below fails if the file already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using Stream input = entry.Open();
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.WriteThrough);
        byte[] buffer = new byte[128 * 1024];
        long written = 0;
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            written += count;
            // Stops as soon as the output passes the declared length, so extraction never writes
            // more than that header promised.
            if (written > entry.Length)
            {
                throw new SecurityException("A patch-pack entry exceeded its declared size.");
            }

            output.Write(buffer, 0, count);
        }

        output.Flush(flushToDisk: true);
        // A stream that ends early is rejected as well, so an extracted file's size always equals
        // its declared length.
        if (written != entry.Length)
        {
            throw new SecurityException("A patch-pack entry was not extracted completely.");
        }
    }

    /// <summary>
    /// Central check for any pack folder: layout, signed manifest, version and client match, and an
    /// exact one-to-one match between listed assets and files.
    /// </summary>
    private static VerifiedRelease VerifyPackDirectory(string root, string version, string client,
        bool retainedRecoveryPack = false)
    {
        root = Path.GetFullPath(root);
        HashSet<string> rootFiles = Directory.EnumerateFiles(root).Select(Path.GetFileName!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The root must hold manifest.json and manifest.sig and no other file, compared ignoring
        // case.
        if (!rootFiles.Contains("manifest.json") || !rootFiles.Contains("manifest.sig") ||
            rootFiles.Any(name => name is not null && !name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) &&
                                  !name.Equals("manifest.sig", StringComparison.OrdinalIgnoreCase)))
        {
            throw new SecurityException("The patch pack has invalid root contents.");
        }

        string[] directories = Directory.EnumerateDirectories(root).ToArray();
        // The only subfolder allowed is "patches".
        if (directories.Length != 1 || !Path.GetFileName(directories[0])
                .Equals("patches", StringComparison.OrdinalIgnoreCase))
        {
            throw new SecurityException("The patch pack has an invalid directory layout.");
        }

        // Caps: 8 MiB for the manifest and 64 KiB for the signature, both read through
        // ReadFileLimited.
        byte[] manifestBytes = ReadFileLimited(Path.Combine(root, "manifest.json"), 8 * 1024 * 1024);
        byte[] signatureBytes = ReadFileLimited(Path.Combine(root, "manifest.sig"), 64 * 1024);
        // The signature is verified on the raw bytes before the manifest is parsed or trusted.
        Security.VerifySignature(manifestBytes, System.Text.Encoding.ASCII.GetString(signatureBytes));
        ReleaseManifest manifest = Deserialize<ReleaseManifest>(manifestBytes, "release manifest");
        // Retained recovery packs use ValidateRetained, whose result replaces the manifest;
        // current packs use the normal validation and keep the parsed manifest.
        manifest = retainedRecoveryPack ? ReleaseValidation.ValidateRetained(manifest, client) : ValidateCurrentManifest(manifest, client);
        // Ordinal comparison, so a version or client that differs only by case is rejected.
        if (!manifest.ReleaseVersion.Equals(version, StringComparison.Ordinal) ||
            !manifest.Client.Equals(client, StringComparison.Ordinal))
        {
            throw new SecurityException("The signed manifest does not match its patch channel.");
        }

        var expected = new Dictionary<string, PatchAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (PatchAsset asset in EnumerateAssets(manifest))
        {
            // Asset names must be unique ignoring case, matching how files are looked up below.
            if (!expected.TryAdd(asset.Name, asset))
            {
                throw new InvalidDataException("The signed manifest reuses a patch asset name.");
            }
        }

        string assetDirectory = directories[0];
        if (Directory.EnumerateDirectories(assetDirectory).Any())
        {
            throw new SecurityException("The patch directory contains nested directories.");
        }

        string[] files = Directory.EnumerateFiles(assetDirectory).ToArray();
        // Equal counts combined with a name lookup for every file means no file is extra and none
        // is missing.
        if (files.Length != expected.Count)
        {
            throw new SecurityException("The patch pack does not contain the expected assets.");
        }

        foreach (string file in files)
        {
            string name = Path.GetFileName(file);
            if (!expected.TryGetValue(name, out PatchAsset? asset))
            {
                throw new SecurityException("The patch pack contains an unknown asset: " + name + ".");
            }

            // Each file's size and SHA-256 must match its manifest entry.
            VerifyPatchFile(file, asset);
        }

        // The id joins the lowercased client and version; client "Abc" and version "1.2.3" give
        // "abc-v1.2.3".
        return new VerifiedRelease(client.ToLowerInvariant() + "-v" + version, manifest, root);
    }

    private static ReleaseManifest ValidateCurrentManifest(ReleaseManifest manifest, string client)
    {
        ReleaseValidation.Validate(manifest, client);
        return manifest;
    }

    /// <summary>
    /// Returns the highest cached version that verifies, falling back to lower versions one by one;
    /// throws InvalidDataException when none does.
    /// </summary>
    private VerifiedRelease ReadNewestCachedRelease()
    {
        if (!Directory.Exists(_releaseRoot))
        {
            throw new InvalidDataException("No cached patch data is available.");
        }

        var ordered = new List<(Version Version, string Name, string Path)>();
        foreach (string directory in Directory.EnumerateDirectories(_releaseRoot))
        {
            string name = Path.GetFileName(directory);
            if (!name.StartsWith('v')) continue;
            try
            {
                string version = name[1..];
                // Versions are parsed so ordering is numeric: v1.10.0 sorts above v1.9.0, which
                // plain string order would reverse.
                ordered.Add((UpdateValidation.ParseStrictVersion(version), version, directory));
            }
            catch (InvalidDataException) { /* A malformed, non-release cache entry cannot win over real data. */ }
        }

        foreach ((Version _, string version, string directory) in ordered.OrderByDescending(item => item.Version))
        {
            try
            {
                return VerifyPackDirectory(directory, version, _profile.Id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or SecurityException)
            {
                // Try the next authenticated entry; never fabricate trust from an invalid cache.
            }
        }

        throw new InvalidDataException("No cached patch data is available.");
    }

    /// <summary>
    /// Flattens every asset of every modification of every build, in manifest order.
    /// </summary>
    private static IEnumerable<PatchAsset> EnumerateAssets(ReleaseManifest manifest) =>
        manifest.Builds.SelectMany(build => build.Modifications)
            .SelectMany(LoaderFeatures.Assets);

    private static void VerifyPatchFile(string path, PatchAsset asset)
    {
        var info = new FileInfo(path);
        // The size check runs first, so a file of the wrong length is rejected without hashing.
        if (info.Length != asset.Size ||
            !Security.Sha256File(path).Equals(Security.NormalizeSha256(asset.Sha256), StringComparison.Ordinal))
        {
            throw new SecurityException("Patch asset failed verification: " + asset.Name + ".");
        }
    }

    /// <summary>
    /// Reads a whole metadata file after checking its size on disk; a missing, empty or oversized
    /// file throws InvalidDataException before any bytes are read.
    /// </summary>
    private static byte[] ReadFileLimited(string path, int maximumBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > maximumBytes)
        {
            throw new InvalidDataException("A release metadata file has an invalid size.");
        }

        return File.ReadAllBytes(path);
    }

    private static T Deserialize<T>(ReadOnlySpan<byte> bytes, string label)
    {
        // Uses the type metadata from JsonDefaults; a JSON "null" document yields null and is
        // rejected below.
        T? value = System.Text.Json.JsonSerializer.Deserialize(bytes, JsonDefaults.TypeInfo<T>());
        if (value is null)
        {
            throw new InvalidDataException("The " + label + " is empty.");
        }

        return value;
    }

    /// <summary>
    /// Best-effort delete: IOException and UnauthorizedAccessException are swallowed so cleanup
    /// never hides the original outcome.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // Temporary artifacts are unreferenced and can be reclaimed by a later prune.
        }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Same best-effort rule for folders, deleted recursively.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
            // A failed stale-cache cleanup must never prevent the verified active release from
            // being prepared.
        }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Releases the shared transport; the instance should not be used to download afterwards.
    /// </summary>
    public void Dispose() => _transport.Dispose();
}
