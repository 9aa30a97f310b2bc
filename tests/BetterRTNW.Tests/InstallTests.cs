using static BetterRTNW.Tests.TestSupport;

namespace BetterRTNW.Tests;

public class InstallTests
{
    static readonly TestFile Loader = new("game_Data/Managed/Code.dll", "original code\n", "patched code\n", "old patched code\n");
    static readonly TestFile Extra = new("game_Data/globalgamemanagers", "camera = 10\n", "camera = 60\n");

    static (string Game, InstallState State, ReleaseClient Releases, VerifiedRelease Release) Setup(
        params (string Path, string Content)[] game)
    {
        var root = TempFolder();
        var state = new InstallState(Path.Combine(root, "state"));
        var releases = new ReleaseClient(state.CacheRoot, null, null, ClientProfiles.Sea);
        var pack = WritePack(Path.Combine(root, "pack"), "1.0.0", DateTimeOffset.UtcNow, ("b", [Loader, Extra]));
        return (WriteGame(Path.Combine(root, "game"), game), state, releases, releases.LoadLocal(pack));
    }

    /// <summary>The menu's Install (all features) or Restore (none), as Program runs it.</summary>
    static async Task Apply(string game, InstallState state, ReleaseClient releases, VerifiedRelease release,
        HashSet<string> enabled)
    {
        var detected = GameDetector.CheckRoot(game, release.Manifest, null).Detected!;
        var plan = GameDetector.Plan(detected, enabled);
        LoaderFeatures.WriteStates(game, detected.Build, enabled);
        await new TransactionalInstaller(state, releases, new HPatchRunner(Engine), _ => { })
            .ApplyAsync(game, release, plan, CancellationToken.None);
    }

    [Fact]
    public async Task InstallPatchesEveryFileAndWritesTheSelection()
    {
        var (game, state, releases, release) = Setup((Loader.Path, Loader.Original), (Extra.Path, Extra.Original));
        var check = GameDetector.CheckRoot(game, release.Manifest, null);
        Assert.Equal(GameFolderStatus.Supported, check.Status);

        await Apply(game, state, releases, release, LoaderFeatures.Everything(check.Detected!.Build));

        Assert.Equal(Loader.Patched, Read(game, Loader.Path));
        Assert.Equal(Extra.Patched, Read(game, Extra.Path));
        Assert.Equal("feature=1\nother=1\n", Read(game, StatePath));
        Assert.Null(state.ReadJournal());
    }

    [Fact]
    public async Task RestorePutsTheOriginalsBack()
    {
        var (game, state, releases, release) = Setup((Loader.Path, Loader.Patched), (Extra.Path, Extra.Patched));
        File.WriteAllText(Path.Combine(game, StatePath), "feature=1\n");

        await Apply(game, state, releases, release, []);

        Assert.Equal(Loader.Original, Read(game, Loader.Path));
        Assert.Equal(Extra.Original, Read(game, Extra.Path));
        Assert.False(File.Exists(Path.Combine(game, StatePath)));
    }

    [Fact]
    public void LegacyStateIsPlannedAsMigrationOrReturnedToTheOriginal()
    {
        var (game, _, _, release) = Setup((Loader.Path, Loader.Legacy[0]), (Extra.Path, Extra.Original));
        var detected = GameDetector.CheckRoot(game, release.Manifest, null).Detected!;
        var legacy = detected.Build.Modifications[0].Files[0].LegacyPatchedStates[0];

        var install = GameDetector.Plan(detected, LoaderFeatures.Everything(detected.Build));
        var migration = Assert.Single(install, file => file.File.Path == Loader.Path);
        Assert.Equal((PatchDirection.Migration, legacy.ToCurrent, Hash(Loader.Patched)),
            (migration.Direction, migration.Asset, migration.AfterSha256));

        var restore = Assert.Single(GameDetector.Plan(detected, new HashSet<string>()));
        Assert.Equal((PatchDirection.Reverse, legacy.ToOriginal, Hash(Loader.Original)),
            (restore.Direction, restore.Asset, restore.AfterSha256));
    }

    [Fact]
    public void CheckRootTellsWhatTheFolderHolds()
    {
        var (game, _, _, release) = Setup((Loader.Path, Loader.Original));
        Assert.Equal(GameFolderStatus.FolderMissing, GameDetector.CheckRoot(game + "-gone", release.Manifest, null).Status);
        Assert.Equal(GameFolderStatus.FilesMissing, GameDetector.CheckRoot(game, release.Manifest, null).Status);
        // A release path with one leading folder falls back to the data folder right under the root.
        Assert.Equal(Path.Combine(game, Loader.Path), SafePaths.ResolveGameFile(game, "Outer/" + Loader.Path));
        File.Delete(Path.Combine(game, Loader.Path));
        Assert.Equal(GameFolderStatus.FilesNotFound, GameDetector.CheckRoot(game, release.Manifest, null).Status);

        WriteGame(game, (Loader.Path, "changed by hand\n"), (Extra.Path, Extra.Original));
        Assert.Equal(GameFolderStatus.UnsupportedContents, GameDetector.CheckRoot(game, release.Manifest, null).Status);

        var twice = release.Manifest with { Builds = [.. release.Manifest.Builds, release.Manifest.Builds[0] with { Id = "c" }] };
        WriteGame(game, (Loader.Path, Loader.Original));
        Assert.Equal(GameFolderStatus.Ambiguous, GameDetector.CheckRoot(game, twice, null).Status);
    }

    [Fact]
    public void SteamCommonFolderResolvesToItsProductFolder()
    {
        var common = TempFolder();
        var product = Path.Combine(common, ClientProfiles.Sea.ProductDirectory);
        var (_, _, _, release) = Setup();
        WriteGame(product, (Loader.Path, Loader.Original), (Extra.Path, Extra.Original));

        Assert.True(GameDetector.LooksInstalled(common, ClientProfiles.Sea));
        Assert.False(GameDetector.LooksInstalled(common, ClientProfiles.Hmt));
        var check = GameDetector.CheckSelectedFolder(common, release.Manifest, persist: false);
        Assert.Equal((GameFolderStatus.Supported, product), (check.Status, check.Root));
    }

    [Fact]
    public void MismatchComparesTheGameUpdateWithThePack()
    {
        var (game, _, _, release) = Setup((Loader.Path, Loader.Original));
        foreach (var file in Directory.GetFiles(Path.Combine(game, "game_Data"), "*", SearchOption.AllDirectories))
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-30));
        Assert.Equal(PackMismatch.GameOlderThanPack, PatchPackPlanner.Classify(game, release, ClientProfiles.Sea));

        var older = release with { Manifest = release.Manifest with { GeneratedAtUtc = DateTimeOffset.UtcNow.AddDays(-60) } };
        Assert.Equal(PackMismatch.PackOlderThanGame, PatchPackPlanner.Classify(game, older, ClientProfiles.Sea));
        Assert.StartsWith("Patches aren't updated",
            Program.UnsupportedGameMessage(game, ClientProfiles.Sea, older, PackMismatch.PackOlderThanGame));
    }
}
