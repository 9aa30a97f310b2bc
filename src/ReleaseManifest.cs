/*
 * Immutable records describe one release. The manifest holds the schema and release versions,
 * client, generation time, minimum installer version, process names and game builds. Each build
 * lists modifications, each modification lists file patches, and each patch pairs original and
 * patched SHA-256 hashes and sizes with forward and reverse patch assets. Members marked required
 * must be set in the object initializer.
 */
namespace BetterRTNW;

public sealed record ReleaseManifest
{
    public int SchemaVersion { get; init; }
    public required string ReleaseVersion { get; init; }
    public required string Client { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    public required string MinimumInstallerVersion { get; init; }
    public required IReadOnlyList<string> ProcessNames { get; init; }
    public required IReadOnlyList<GameBuild> Builds { get; init; }
}

public sealed record GameBuild
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required IReadOnlyList<Modification> Modifications { get; init; }
}

public sealed record Modification
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public bool DefaultEnabled { get; init; }
    public required IReadOnlyList<FilePatch> Files { get; init; }
    /// <summary>
    /// Nullable, so a manifest can leave this flag unset as well as true or false.
    /// </summary>
    public bool? Hidden { get; init; }
    public string? Loader { get; init; }
    public string? StatePath { get; init; }
    public IReadOnlyList<SourceDiff> SourceDiffs { get; init; }
}

public sealed record FilePatch
{
    public required string Path { get; init; }
    public required string OriginalSha256 { get; init; }
    public required long OriginalSize { get; init; }
    public required string PatchedSha256 { get; init; }
    public required long PatchedSize { get; init; }
    public required PatchAsset Forward { get; init; }
    public required PatchAsset Reverse { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a patch built without this member reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<LegacyPatchedState> LegacyPatchedStates { get; init; } = [];
    public IReadOnlyList<SourceDiff> SourceDiffs { get; init; } = [];
}

public sealed record LegacyPatchedState
{
    public required string SourceSha256 { get; init; }
    public required long SourceSize { get; init; }
    public required PatchAsset ToCurrent { get; init; }
    public required PatchAsset ToOriginal { get; init; }
}
