using System.Security;
using static BetterRTNW.Tests.TestSupport;

namespace BetterRTNW.Tests;

public class ActivationTests
{
    const string CodePath = "game_Data/Managed/Code.dll";
    const string Original = "original code\n";
    static readonly TestFile V1 = new(CodePath, Original, "code patched by v1\n");
    static readonly TestFile V2 = new(CodePath, Original, "code patched by v2\n");

    readonly string _root = TempFolder();
    readonly InstallState _state;
    readonly ReleaseClient _releases;
    readonly TransactionalInstaller _installer;
    readonly PatchPackActivation _activation;

    public ActivationTests()
    {
        _state = new InstallState(Path.Combine(_root, "state"));
        _releases = new ReleaseClient(_state.CacheRoot, null, null, ClientProfiles.Sea);
        _installer = new TransactionalInstaller(_state, _releases, new HPatchRunner(Engine), _ => { });
        _activation = new PatchPackActivation(_state, _releases, _installer, _ => { });
    }

    VerifiedRelease Pack(string version, params (string Id, TestFile[] Files)[] builds) =>
        _releases.LoadLocal(WritePack(Path.Combine(_root, "pack-" + version), version, DateTimeOffset.UtcNow, builds));

    string Game(string content) => WriteGame(Path.Combine(_root, "game"), (CodePath, content));

    Task<bool> Activate(string game, VerifiedRelease release) =>
        _activation.ActivateAsync(game, release, CancellationToken.None);

    [Fact]
    public async Task InstalledPatchesMoveToTheNewPack()
    {
        var game = Game(Original);
        var v1 = Pack("1.0.0", ("b", [V1]));
        Assert.False(await Activate(game, v1));
        var v1Hash = _state.ReadActivePack(game)!.ManifestSha256;
        var detected = GameDetector.CheckRoot(game, v1.Manifest, null).Detected!;
        var everything = LoaderFeatures.Everything(detected.Build);
        LoaderFeatures.WriteStates(game, detected.Build, everything);
        await _installer.ApplyAsync(game, v1, GameDetector.Plan(detected, everything), CancellationToken.None);
        // The player switched "other" off in game; the new pack keeps that choice.
        File.WriteAllText(Path.Combine(game, StatePath), "feature=1\n");

        var v2 = Pack("2.0.0", ("b", [V2]));
        Assert.True(await Activate(game, v2));

        Assert.Equal(V2.Patched, Read(game, CodePath));
        Assert.Equal("feature=1\n", Read(game, StatePath));
        Assert.Equal(new ActivePack(Security.Sha256File(Path.Combine(v2.PatchRoot, "manifest.json")), "b"),
            _state.ReadActivePack(game));
        Assert.False(Directory.Exists(Path.Combine(_state.ActivePackRoot, v1Hash)));
    }

    [Fact]
    public async Task AnOlderPackIsRefusedWithGuidance()
    {
        var game = Game(Original);
        await Activate(game, Pack("2.0.0", ("b", [V2])));
        var recorded = _state.ReadActivePack(game);

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => Activate(game, Pack("1.0.0", ("b", [V1]))));
        Assert.Contains("never rolled back", refusal.Message);
        Assert.Equal(recorded, _state.ReadActivePack(game));
        Assert.Equal(Original, Read(game, CodePath));
    }

    [Fact]
    public async Task FilesChangedOutsideBothPacksStopThePlanBeforeAnyWrite()
    {
        var game = Game("changed by hand\n");

        await Assert.ThrowsAsync<InvalidDataException>(() => Activate(game, Pack("1.0.0", ("b", [V1]))));
        Assert.Equal("changed by hand\n", Read(game, CodePath));
        Assert.Null(_state.ReadActivePack(game));
    }

    [Fact]
    public void ABuildThatDoesNotFitIsSkipped()
    {
        var game = Game(V1.Patched);
        var release = Pack("1.0.0", ("a", [V1 with { Path = "game_Data/Managed/Other.dll" }]), ("b", [V1]));

        var plan = PatchPackPlanner.Plan(game, release, [], recordedActive: false);
        Assert.Equal("b", plan.Build.Id);
        Assert.Empty(plan.Files);
        Assert.Equal(Hash(V1.Patched), plan.ObservedHashes[CodePath]);
    }

    /// <summary>A journal an interrupted install left with its one entry committed.</summary>
    string Interrupted(string current)
    {
        var game = Game(current);
        var backup = Path.Combine(_state.BackupRoot, "interrupted", "000-Code.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.WriteAllText(backup, Original);
        _state.WriteJournal(new TransactionJournal
        {
            Id = "interrupted", GameRoot = game, State = "committing", CommittedCount = 1, ProcessNames = ["game.exe"],
            Entries =
            [
                new TransactionEntry
                {
                    Target = Path.Combine(game, CodePath), Backup = backup, Stage = Path.Combine(game, "stage.tmp"),
                    BeforeSha256 = Hash(Original), AfterSha256 = Hash(V1.Patched)
                }
            ]
        });
        return game;
    }

    [Fact]
    public async Task InterruptedInstallIsRolledBackFirst()
    {
        var game = Interrupted(V1.Patched);

        await Activate(game, Pack("1.0.0", ("b", [V1])));

        Assert.Equal(Original, Read(game, CodePath));
        Assert.Null(_state.ReadJournal());
    }

    [Fact]
    public async Task RecoveryStopsWhenTheFileChangedOutsideTheTransaction()
    {
        var game = Interrupted("changed by hand\n");

        await Assert.ThrowsAsync<SecurityException>(() => Activate(game, Pack("1.0.0", ("b", [V1]))));
        Assert.Equal("changed by hand\n", Read(game, CodePath));
        Assert.NotNull(_state.ReadJournal());
    }
}
