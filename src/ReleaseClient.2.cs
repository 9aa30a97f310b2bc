using System.IO.Compression;
using System.Security;
using System.Text.Json;

namespace BetterRTNW;

public sealed class ReleaseClient : IDisposable
{
    private readonly WebsiteTransport _transport;
    private readonly string _archiveRoot;
    private readonly string _releaseRoot;
    private readonly Action<string>? _status;
    private readonly ClientProfile _profile;

    public ReleaseClient(
        string cacheRoot,
        HttpMessageHandler? handler = null,
        Action<string>? status = null,
        ClientProfile? profile = null)
    {
        _profile = profile ?? ClientProfiles.Sea;
        _archiveRoot = Path.Combine(cacheRoot, "archives", _profile.Id.ToLowerInvariant());
        _releaseRoot = Path.Combine(cacheRoot, "releases", _profile.Id.ToLowerInvariant());
        _status = status;
        _transport = new WebsiteTransport(handler);
    }

    public async Task<VerifiedRelease> GetLatestAsync(
        CancellationToken cancellationToken,
        Action<DownloadProgress>? downloadProgress = null)
    {
        try
        {
            ReportStatus($"Checking the latest {_profile.Id} patch release...");
            var channelBytes = await _transport.GetBytesAsync(
                _profile.ChannelPath,
                1024 * 1024,
                cancellationToken);
            var channel = Deserialize<PatchChannel>(channelBytes, "release index");
            ReleaseValidation.Validate(channel, _profile.Id);

            return await PrepareReleaseAsync(channel, cancellationToken, downloadProgress);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or TimeoutException)
        {
            ReportStatus("The update website is offline or unreachable. Checking the newest cached release...");

            VerifiedRelease cachedRelease;
            try
            {
                cachedRelease = ReadNewestCachedRelease();
            }
            catch (Exception cacheException) when (cacheException is DirectoryNotFoundException or FileNotFoundException
                or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                throw new PatchOfflineException(
                    "The active patch website is offline or unreachable, and no verified cached patch pack is available.",
                    cacheException);
            }

            ReportStatus($"Verifying the newest offline {_profile.Id} patch release v{cachedRelease.Manifest.ReleaseVersion}...");
            return cachedRelease;
        }
    }

    public VerifiedRelease LoadLocal(string patchRoot)
    {
        patchRoot = Path.GetFullPath(patchRoot);
        if (!Directory.Exists(patchRoot))
        {
            throw new DirectoryNotFoundException($"Local release pack was not found: {patchRoot}");
        }

        var manifestBytes = ReadFileLimited(Path.Combine(patchRoot, "manifest.json"), 8 * 1024 * 1024);
        var manifest = Deserialize<ReleaseManifest>(manifestBytes, "release manifest");
        ReportStatus($"Verifying local {_profile.Id} patch release v{manifest.ReleaseVersion}...");
        return VerifyPackDirectory(patchRoot, manifest.ReleaseVersion, _profile.Id);
    }

    public async Task<string> CopyPatchAsync(
        VerifiedRelease release,
        PatchAsset asset,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        ReleaseValidation.Validate(asset);
        var sourceRoot = Path.GetFullPath(Path.Combine(release.PatchRoot, "patches"))
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var source = Path.GetFullPath(Path.Combine(sourceRoot, asset.Name));
        if (!source.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
        {
            throw new SecurityException($"Verified patch asset is missing: {asset.Name}.");
        }

        VerifyPatchFile(source, asset);
        Directory.CreateDirectory(destinationDirectory);
        var destination = Path.Combine(destinationDirectory, asset.Name);
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await input.CopyToAsync(output, 128 * 1024, cancellationToken);
            await output.FlushAsync(cancellationToken);
            output.Flush(true);
        }

        VerifyPatchFile(destination, asset);
        return destination;
    }

    private void ReportStatus(string message) => _status?.Invoke(message);

    public IReadOnlyList<VerifiedRelease> ReadCachedReleases()
    {
        var releases = new List<VerifiedRelease>();
        if (!Directory.Exists(_releaseRoot))
        {
            return releases;
        }

        foreach (var directory in Directory.EnumerateDirectories(_releaseRoot))
        {
            var name = Path.GetFileName(directory);
            if (!name.StartsWith('v'))
            {
                continue;
            }
            try
            {
                UpdateValidation.ParseStrictVersion(name[1..]);
            }
            catch (InvalidDataException)
            {
                continue;
            }
            releases.Add(VerifyPackDirectory(directory, name[1..], _profile.Id));
        }
        return releases;
    }

    public VerifiedRelease Retain(VerifiedRelease release, string storeRoot)
    {
        var manifestHash = Security.Sha256File(Path.Combine(release.PatchRoot, "manifest.json"));
        Directory.CreateDirectory(storeRoot);
        var destination = Path.Combine(storeRoot, manifestHash);
        if (!Directory.Exists(destination))
        {
            var pending = Path.Combine(storeRoot, $"pending-{Guid.NewGuid():N}");
            Directory.CreateDirectory(Path.Combine(pending, "patches"));
            try
            {
                foreach (var name in new[] { "manifest.json", "manifest.sig" })
                {
                    File.Copy(Path.Combine(release.PatchRoot, name), Path.Combine(pending, name));
                }
                foreach (var asset in EnumerateAssets(release.Manifest))
                {
                    File.Copy(
                        Path.Combine(release.PatchRoot, "patches", asset.Name),
                        Path.Combine(pending, "patches", asset.Name));
                }
                LoadRetained(pending, manifestHash);
                Directory.Move(pending, destination);
            }
            finally
            {
                TryDeleteDirectory(pending);
            }
        }
        return LoadRetained(destination, manifestHash);
    }

    public VerifiedRelease LoadRetained(string path, string expectedManifestHash)
    {
        path = Path.GetFullPath(path);
        var manifestPath = Path.Combine(path, "manifest.json");
        var expected = Security.NormalizeSha256(expectedManifestHash);
        if (!Security.Sha256File(manifestPath).Equals(expected, StringComparison.Ordinal))
        {
            throw new SecurityException("The retained active patch pack changed. Update stopped.");
        }

        var manifest = Deserialize<ReleaseManifest>(
            ReadFileLimited(manifestPath, 8 * 1024 * 1024),
            "release manifest");
        return VerifyPackDirectory(path, manifest.ReleaseVersion, _profile.Id, true);
    }

    public static VerifiedRelease LoadRetainedAnyClient(string path, string expectedManifestHash)
    {
        path = Path.GetFullPath(path);
        var manifestPath = Path.Combine(path, "manifest.json");
        var manifest = Deserialize<ReleaseManifest>(
            ReadFileLimited(manifestPath, 8 * 1024 * 1024),
            "release manifest");
        var client = ClientProfiles.Get(manifest.Client).Id;
        if (!Security.Sha256File(manifestPath).Equals(
            Security.NormalizeSha256(expectedManifestHash), StringComparison.Ordinal))
        {
            throw new SecurityException("The retained active patch pack changed. Update stopped.");
        }
        return VerifyPackDirectory(path, manifest.ReleaseVersion, client, true);
    }

    public void PruneCachedReleases(string keepVersion)
    {
        foreach (var root in new[] { _releaseRoot, _archiveRoot })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(directory);
                if (name != $"v{keepVersion}" && name.StartsWith('v'))
                {
                    try
                    {
                        UpdateValidation.ParseStrictVersion(name[1..]);
                    }
                    catch (InvalidDataException)
                    {
                        continue;
                    }
                    TryDeleteDirectory(directory);
                }
            }
        }
    }

    private async Task<VerifiedRelease> PrepareReleaseAsync(
        PatchChannel channel,
        CancellationToken cancellationToken,
        Action<DownloadProgress>? downloadProgress)
    {
        var versionDirectory = $"v{channel.ReleaseVersion}";
        var extractedRoot = Path.Combine(_releaseRoot, versionDirectory);
        if (Directory.Exists(extractedRoot))
        {
            try
            {
                ReportStatus($"Using cached {_profile.Id} patch release v{channel.ReleaseVersion}.");
                return VerifyPackDirectory(extractedRoot, channel.ReleaseVersion, _profile.Id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or SecurityException)
            {
                TryDeleteDirectory(extractedRoot);
            }
        }

        var archiveDirectory = Path.Combine(_archiveRoot, versionDirectory);
        Directory.CreateDirectory(archiveDirectory);
        var archivePath = Path.Combine(archiveDirectory, Path.GetFileName(channel.Archive.Path));
        var expectedHash = Security.NormalizeSha256(channel.Archive.Sha256);

        if (File.Exists(archivePath))
        {
            var length = new FileInfo(archivePath).Length;
            if (length != channel.Archive.Size || !Security.Sha256File(archivePath).Equals(
                expectedHash, StringComparison.Ordinal))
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
                TryDeleteDirectory(extractedRoot);
                File.Delete(archivePath);
            }
        }

        var temporaryArchive = archivePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            ReportStatus($"Downloading {_profile.Id} patch release v{channel.ReleaseVersion}...");
            await _transport.DownloadFileAsync(
                channel.Archive.Path,
                temporaryArchive,
                channel.Archive.Size,
                512 * 1024 * 1024,
                cancellationToken,
                downloadProgress);

            ReportStatus($"Verifying {_profile.Id} patch release v{channel.ReleaseVersion}...");
            var actualHash = Security.Sha256File(temporaryArchive);
            if (!actualHash.Equals(expectedHash, StringComparison.Ordinal))
            {
                throw new SecurityException("The patch pack failed signed SHA-256 verification.");
            }

            File.Move(temporaryArchive, archivePath, true);
            ReportStatus($"Preparing {_profile.Id} patch release v{channel.ReleaseVersion}...");
            return ExtractAndVerify(archivePath, extractedRoot, channel.ReleaseVersion, _profile.Id);
        }
        finally
        {
            TryDeleteFile(temporaryArchive);
        }
    }

    private VerifiedRelease ExtractAndVerify(string archivePath, string destinationRoot, string version, string client)
    {
        var staging = destinationRoot + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            ExtractArchive(archivePath, staging);
            var verified = VerifyPackDirectory(staging, version, client);
            if (Directory.Exists(destinationRoot))
            {
                TryDeleteDirectory(destinationRoot);
            }
            Directory.Move(staging, destinationRoot);
            return verified with { PatchRoot = destinationRoot };
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    private static void ExtractArchive(string archivePath, string destinationRoot)
    {
        if (new FileInfo(archivePath).Length > 512L * 1024 * 1024)
        {
            throw new SecurityException("The patch pack is too large.");
        }

        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > 4096 || archive.Entries.Count == 0)
        {
            throw new SecurityException("The patch pack contains an invalid number of entries.");
        }

        long total = 0;
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            if (name.Contains('\\') || name.StartsWith('/') || name.Contains(':')
                || name.Split('/').Any(segment => segment == "." || segment == ".."))
            {
                throw new SecurityException("The patch pack contains an unsafe path.");
            }
            if (!paths.Add(name))
            {
                throw new SecurityException("The patch pack contains duplicate paths.");
            }
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (mode == 0xA000)
            {
                throw new SecurityException("The patch pack contains a symbolic link.");
            }
            if (name.EndsWith('/'))
            {
                if (!name.Equals("patches/", StringComparison.Ordinal))
                {
                    throw new SecurityException("The patch pack contains an unexpected directory.");
                }
                continue;
            }

            var isRootFile = name is "manifest.json" or "manifest.sig";
            var isPatch = name.StartsWith("patches/", StringComparison.Ordinal)
                && name.Count(character => character == '/') == 1;
            if (!isRootFile && !isPatch)
            {
                throw new SecurityException("The patch pack contains an unexpected file.");
            }
            if (isPatch)
            {
                SafePaths.ValidateAssetName(name[8..]);
            }

            total = checked(total + entry.Length);
            if (entry.Length < 0 || total > 1024L * 1024 * 1024)
            {
                throw new SecurityException("The extracted patch pack is too large.");
            }

            ExtractEntry(entry, destinationRoot, name);
        }
    }

    private static void ExtractEntry(ZipArchiveEntry entry, string destinationRoot, string name)
    {
        var destination = Path.Combine(destinationRoot, name.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        using var source = entry.Open();
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.WriteThrough);
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            if (copied > entry.Length)
            {
                throw new SecurityException("A patch-pack entry exceeded its declared size.");
            }
            output.Write(buffer, 0, read);
        }
        output.Flush(true);
        if (copied != entry.Length)
        {
            throw new SecurityException("A patch-pack entry was not extracted completely.");
        }
    }

    private static VerifiedRelease VerifyPackDirectory(
        string root,
        string version,
        string client,
        bool retainedRecoveryPack = false)
    {
        root = Path.GetFullPath(root);
        var rootFiles = Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!rootFiles.Contains("manifest.json") || !rootFiles.Contains("manifest.sig")
            || rootFiles.Any(name => name != null
                && !name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("manifest.sig", StringComparison.OrdinalIgnoreCase)))
        {
            throw new SecurityException("The patch pack has invalid root contents.");
        }

        var directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly).ToArray();
        if (directories.Length != 1 || !Path.GetFileName(directories[0]).Equals("patches", StringComparison.OrdinalIgnoreCase))
        {
            throw new SecurityException("The patch pack has an invalid directory layout.");
        }

        var manifestBytes = ReadFileLimited(Path.Combine(root, "manifest.json"), 8 * 1024 * 1024);
        var signature = ReadFileLimited(Path.Combine(root, "manifest.sig"), 64 * 1024);
        Security.VerifySignature(manifestBytes, System.Text.Encoding.ASCII.GetString(signature));

        var manifest = Deserialize<ReleaseManifest>(manifestBytes, "release manifest");
        manifest = retainedRecoveryPack
            ? ReleaseValidation.ValidateRetained(manifest, client)
            : ValidateCurrentManifest(manifest, client);
        if (!manifest.ReleaseVersion.Equals(version, StringComparison.Ordinal)
            || !manifest.Client.Equals(client, StringComparison.Ordinal))
        {
            throw new SecurityException("The signed manifest does not match its patch channel.");
        }

        var assets = new Dictionary<string, PatchAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in EnumerateAssets(manifest))
        {
            if (!assets.TryAdd(asset.Name, asset))
            {
                throw new InvalidDataException("The signed manifest reuses a patch asset name.");
            }
        }

        var patchDirectory = directories[0];
        if (Directory.EnumerateDirectories(patchDirectory).Any())
        {
            throw new SecurityException("The patch directory contains nested directories.");
        }
        var files = Directory.EnumerateFiles(patchDirectory, "*", SearchOption.TopDirectoryOnly).ToArray();
        if (files.Length != assets.Count)
        {
            throw new SecurityException("The patch pack does not contain the expected assets.");
        }

        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            if (!assets.TryGetValue(name, out var asset))
            {
                throw new SecurityException($"The patch pack contains an unknown asset: {name}.");
            }
            VerifyPatchFile(file, asset);
        }

        return new VerifiedRelease($"{client.ToLowerInvariant()}-v{version}", manifest, root);
    }

    private static ReleaseManifest ValidateCurrentManifest(ReleaseManifest manifest, string client)
    {
        ReleaseValidation.Validate(manifest, client);
        return manifest;
    }

    private VerifiedRelease ReadNewestCachedRelease()
    {
        if (!Directory.Exists(_releaseRoot))
        {
            throw new InvalidDataException("No cached patch data is available.");
        }

        var cachedReleases = new List<(Version Version, string Text, string Path)>();
        foreach (var directory in Directory.EnumerateDirectories(_releaseRoot))
        {
            var name = Path.GetFileName(directory);
            if (!name.StartsWith('v'))
            {
                continue;
            }

            try
            {
                var versionText = name[1..];
                cachedReleases.Add((UpdateValidation.ParseStrictVersion(versionText), versionText, directory));
            }
            catch (InvalidDataException)
            {
                // Ignore unknown cache folders.
            }
        }

        foreach (var candidate in cachedReleases.OrderByDescending(item => item.Version))
        {
            try
            {
                return VerifyPackDirectory(candidate.Path, candidate.Text, _profile.Id);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or SecurityException)
            {
                // Try the next newest cached release.
            }
        }

        throw new InvalidDataException("No cached patch data is available.");
    }

    private static IEnumerable<PatchAsset> EnumerateAssets(ReleaseManifest manifest) =>
        manifest.Builds.SelectMany(build => build.Modifications).SelectMany(LoaderFeatures.Assets);

    private static void VerifyPatchFile(string path, PatchAsset asset)
    {
        var expectedHash = Security.NormalizeSha256(asset.Sha256);
        if (new FileInfo(path).Length != asset.Size
            || !Security.Sha256File(path).Equals(expectedHash, StringComparison.Ordinal))
        {
            throw new SecurityException($"Patch asset failed verification: {asset.Name}.");
        }
    }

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
        var result = JsonSerializer.Deserialize<T>(bytes, JsonDefaults.TypeInfo<T>());
        return result ?? throw new InvalidDataException($"The {label} is empty.");
    }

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
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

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
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Dispose() => _transport.Dispose();
}
