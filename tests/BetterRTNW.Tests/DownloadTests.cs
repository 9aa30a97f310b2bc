using System.IO.Compression;
using System.Security;
using System.Text;
using static BetterRTNW.Tests.TestSupport;

namespace BetterRTNW.Tests;

public class DownloadTests
{
    static readonly TestFile Loader = new("game_Data/Managed/Code.dll", "original code\n", "patched code\n");

    /// <summary>A site publishing a signed SEA channel and the zipped pack of the given version.</summary>
    static SiteHandler PackSite(string root, string version)
    {
        var zip = Zip(WritePack(Path.Combine(root, "v" + version), version, DateTimeOffset.UtcNow, ("b", [Loader])));
        var path = $"sea/v{version}/BetterRTNWPatches-v{version}.zip";
        var site = new SiteHandler();
        site.Files[path] = zip;
        site.Files["sea/channel.json"] = Envelope(new PatchChannel
        {
            SchemaVersion = 1, Client = "SEA", ReleaseVersion = version, Archive = Artifact(path, zip)
        });
        return site;
    }

    [Fact]
    public async Task PatchPackIsDownloadedCachedAndUsedOffline()
    {
        var root = TempFolder();
        var cache = Path.Combine(root, "cache");
        var site = PackSite(root, "1.0.0");
        using var releases = new ReleaseClient(cache, site, null, ClientProfiles.Sea);

        var release = await releases.GetLatestAsync(CancellationToken.None);
        Assert.Equal("1.0.0", release.Manifest.ReleaseVersion);
        Assert.True(File.Exists(Path.Combine(release.PatchRoot, "manifest.json")));
        Assert.Contains("sea/v1.0.0/BetterRTNWPatches-v1.0.0.zip", site.Requests);

        site.Requests.Clear();
        var cached = await releases.GetLatestAsync(CancellationToken.None);
        Assert.Equal(["sea/channel.json"], site.Requests);
        Assert.Equal(release.PatchRoot, cached.PatchRoot);

        site.Offline = true;
        var offline = await releases.GetLatestAsync(CancellationToken.None);
        Assert.Equal("1.0.0", offline.Manifest.ReleaseVersion);
        // A cancelled check stops rather than falling back to the cached pack.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => releases.GetLatestAsync(new CancellationToken(true)));

        using var empty = new ReleaseClient(Path.Combine(root, "empty"), site, null, ClientProfiles.Sea);
        await Assert.ThrowsAsync<PatchOfflineException>(() => empty.GetLatestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ChannelChangedAfterSigningIsRefused()
    {
        var root = TempFolder();
        var site = PackSite(root, "1.0.0");
        var envelope = Encoding.UTF8.GetString(site.Files["sea/channel.json"]);
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(
            System.Text.Json.JsonDocument.Parse(envelope).RootElement.GetProperty("payload").GetString()!));
        var changed = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.0.0", "1.0.1")));
        site.Files["sea/channel.json"] = Encoding.UTF8.GetBytes(
            System.Text.RegularExpressions.Regex.Replace(envelope, "\"payload\": \"[^\"]*\"", $"\"payload\": \"{changed}\""));
        using var releases = new ReleaseClient(Path.Combine(root, "cache"), site, null, ClientProfiles.Sea);

        await Assert.ThrowsAsync<SecurityException>(() => releases.GetLatestAsync(CancellationToken.None));
        Assert.Equal(["sea/channel.json"], site.Requests);
    }

    [Fact]
    public void LocalPackIsVerifiedAndAChangedAssetRefused()
    {
        var root = TempFolder();
        var pack = WritePack(Path.Combine(root, "pack"), "1.2.0", DateTimeOffset.UtcNow, ("b", [Loader]));
        using var releases = new ReleaseClient(Path.Combine(root, "cache"), null, null, ClientProfiles.Sea);

        Assert.Equal("sea-v1.2.0", releases.LoadLocal(pack).TagName);

        File.AppendAllText(Directory.GetFiles(Path.Combine(pack, "patches"))[0], "x");
        Assert.Throws<SecurityException>(() => releases.LoadLocal(pack));
    }

    /// <summary>A site publishing a signed patcher channel of the given version and its package.</summary>
    static SiteHandler PatcherSite(string root, string version, bool changeArchive = false)
    {
        var folder = Path.Combine(root, "patcher");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "BetterRTNW.exe"), "new patcher " + version);
        File.WriteAllText(Path.Combine(folder, "SHA256SUMS.txt"),
            Security.Sha256File(Path.Combine(folder, "BetterRTNW.exe")) + "  BetterRTNW.exe\n");
        var zip = Zip(folder);
        var path = $"patcher/v{version}/BetterRTNW-win-x64.zip";
        var site = new SiteHandler();
        site.Files["patcher/channel.json"] = Envelope(new PatcherChannel
        {
            SchemaVersion = 1, ReleaseVersion = version, EntryPoint = "BetterRTNW.exe", Archive = Artifact(path, zip)
        });
        if (changeArchive) zip[^30] ^= 0x55;
        site.Files[path] = zip;
        return site;
    }

    static Task<bool> CheckForUpdate(string root, SiteHandler site)
    {
        var updater = new PatcherUpdater(new InstallState(Path.Combine(root, "state")), _ => { }, site);
        return updater.LaunchNewerVersionIfAvailableAsync(CancellationToken.None);
    }

    [Fact]
    public async Task NewerPatcherIsDownloadedAndVerified()
    {
        var root = TempFolder();
        var site = PatcherSite(root, "9.0.0");

        // The test host is not BetterRTNW.exe, so the verified package is not swapped in.
        Assert.False(await CheckForUpdate(root, site));
        Assert.Contains("patcher/v9.0.0/BetterRTNW-win-x64.zip", site.Requests);

        await Assert.ThrowsAsync<SecurityException>(() => CheckForUpdate(TempFolder(), PatcherSite(TempFolder(), "9.0.0", true)));
    }

    [Fact]
    public async Task PatcherUpdateCheckRefusesWhatIsNotNewerOrNotSigned()
    {
        var root = TempFolder();
        var same = PatcherSite(root, "1.0.0");
        Assert.False(await CheckForUpdate(root, same));
        Assert.Equal(["patcher/channel.json"], same.Requests);

        var forged = PatcherSite(TempFolder(), "9.0.0");
        var other = PatcherSite(TempFolder(), "9.0.1");
        var envelope = System.Text.Json.JsonDocument.Parse(forged.Files["patcher/channel.json"]).RootElement;
        var signature = System.Text.Json.JsonDocument.Parse(other.Files["patcher/channel.json"]).RootElement
            .GetProperty("signature").GetString();
        forged.Files["patcher/channel.json"] = Encoding.UTF8.GetBytes(
            $"{{\"schemaVersion\":1,\"payload\":\"{envelope.GetProperty("payload").GetString()}\",\"signature\":\"{signature}\"}}");
        await Assert.ThrowsAsync<SecurityException>(() => CheckForUpdate(TempFolder(), forged));
    }
}
