using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BetterRTNW.Tests;

/// <summary>A patched game file: its path, original and patched contents and older patched contents.</summary>
sealed record TestFile(string Path, string Original, string Patched, params string[] Legacy);

/// <summary>Signed packs, channels and game folders made the way the update website makes them.</summary>
static class TestSupport
{
    public const string StatePath = "game_Data/BetterRTNW_features.txt";

    public static readonly string RepositoryRoot = FindRoot();

    public static string Engine => Path.Combine(RepositoryRoot, "stubs", "hpatchz.exe");

    static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "release-private-key.pem"))) folder = folder.Parent!;
        return folder.FullName;
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "betterrtnw-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Hash(string content) => Security.Sha256Bytes(Encoding.UTF8.GetBytes(content));

    public static string Sign(byte[] data)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "release-private-key.pem")));
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    public static byte[] Envelope<T>(T channel)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(channel, JsonDefaults.TypeInfo<T>());
        return JsonSerializer.SerializeToUtf8Bytes(new SignedChannelEnvelope
        {
            SchemaVersion = 1, Payload = Convert.ToBase64String(payload), Signature = Sign(payload)
        }, JsonDefaults.TypeInfo<SignedChannelEnvelope>());
    }

    public static DownloadArtifact Artifact(string path, byte[] bytes) =>
        new() { Path = path, Sha256 = Security.Sha256Bytes(bytes), Size = bytes.Length };

    /// <summary>
    /// An unpacked SEA pack, one build per entry: a hidden loader patching the first file, with
    /// two features, and a plain modification "extra" patching the others.
    /// </summary>
    public static string WritePack(string folder, string version, DateTimeOffset generated,
        params (string Id, TestFile[] Files)[] builds)
    {
        var patches = Path.Combine(folder, "patches");
        Directory.CreateDirectory(patches);
        var inputs = Path.Combine(folder, "..", Path.GetFileName(folder) + "-inputs");
        Directory.CreateDirectory(inputs);
        string Input(string content)
        {
            var path = Path.Combine(inputs, Hash(content));
            File.WriteAllText(path, content);
            return path;
        }
        PatchAsset Diff(string name, string from, string to)
        {
            var target = Path.Combine(patches, name);
            using (var process = Process.Start("bsdiff", [Input(from), Input(to), target])) process.WaitForExit();
            return new PatchAsset { Name = name, Sha256 = Security.Sha256File(target), Size = new FileInfo(target).Length };
        }
        FilePatch Patch(string prefix, TestFile file) => new()
        {
            Path = file.Path,
            OriginalSha256 = Hash(file.Original), OriginalSize = Encoding.UTF8.GetByteCount(file.Original),
            PatchedSha256 = Hash(file.Patched), PatchedSize = Encoding.UTF8.GetByteCount(file.Patched),
            Forward = Diff(prefix + ".forward", file.Original, file.Patched),
            Reverse = Diff(prefix + ".reverse", file.Patched, file.Original),
            LegacyPatchedStates = file.Legacy.Select((legacy, index) => new LegacyPatchedState
            {
                SourceSha256 = Hash(legacy), SourceSize = Encoding.UTF8.GetByteCount(legacy),
                ToCurrent = Diff($"{prefix}.legacy{index}.current", legacy, file.Patched),
                ToOriginal = Diff($"{prefix}.legacy{index}.original", legacy, file.Original)
            }).ToArray()
        };
        var manifest = new ReleaseManifest
        {
            SchemaVersion = 3, ReleaseVersion = version, Client = "SEA", GeneratedAtUtc = generated,
            MinimumInstallerVersion = "1.0.0", ProcessNames = ["game.exe"],
            Builds = builds.Select(build => new GameBuild
            {
                Id = build.Id, DisplayName = "Build " + build.Id,
                Modifications =
                [
                    new Modification
                    {
                        Id = "loader", Name = "Loader", Description = "", Hidden = true, StatePath = StatePath,
                        Files = [Patch(build.Id + ".loader", build.Files[0])]
                    },
                    new Modification { Id = "feature", Name = "Feature", Description = "", Loader = "loader", Files = [] },
                    new Modification { Id = "other", Name = "Other", Description = "", Loader = "loader", Files = [] },
                    .. build.Files.Length > 1
                        ? [new Modification
                        {
                            Id = "extra", Name = "Extra", Description = "",
                            Files = build.Files[1..].Select((file, index) => Patch($"{build.Id}.extra{index}", file)).ToArray()
                        }]
                        : Array.Empty<Modification>()
                ]
            }).ToArray()
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonDefaults.TypeInfo<ReleaseManifest>());
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), bytes);
        File.WriteAllText(Path.Combine(folder, "manifest.sig"), Sign(bytes));
        return folder;
    }

    public static byte[] Zip(string folder)
    {
        var path = folder + ".zip";
        ZipFile.CreateFromDirectory(folder, path);
        return File.ReadAllBytes(path);
    }

    /// <summary>A game folder of the SEA client holding the given contents.</summary>
    public static string WriteGame(string folder, params (string Path, string Content)[] files)
    {
        Directory.CreateDirectory(Path.Combine(folder, "game_Data"));
        File.WriteAllText(Path.Combine(folder, "game_Data", "app.info"),
            ClientProfiles.Sea.CompanyName + "\n" + ClientProfiles.Sea.ProductDirectory);
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), content);
        }
        return folder;
    }

    public static string Read(string game, string path) => File.ReadAllText(Path.Combine(game, path));
}

/// <summary>Serves files under /downloads/ the way the update website does, or fails as offline.</summary>
sealed class SiteHandler : HttpMessageHandler
{
    public readonly Dictionary<string, byte[]> Files = [];
    public readonly List<string> Requests = [];
    public bool Offline;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Offline) throw new HttpRequestException("The update website is unreachable.");
        var path = request.RequestUri!.AbsolutePath["/downloads/".Length..];
        Requests.Add(path);
        var response = Files.TryGetValue(path, out var bytes)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
        response.RequestMessage = request;
        return Task.FromResult(response);
    }
}
