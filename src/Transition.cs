/*
 * Immutable records describing a patch plan and its progress. A PlannedFile ties one modification
 * file to a patch direction and its before/after hashes, FileTransition adds the ordered release
 * PatchSteps for that file, and PackTransition groups these for a build alongside the observed
 * hashes.
 */
using System.Collections.Frozen;

namespace BetterRTNW;

public sealed record PlannedFile(
    Modification Modification,
    FilePatch File,
    PatchDirection Direction,
    string BeforeSha256,
    string AfterSha256,
    PatchAsset Asset);

public sealed record InstallProgress(
    string ModificationId,
    string Name,
    int CompletedUnits,
    int TotalUnits,
    string Stage);

public sealed record DownloadProgress(
    long BytesReceived,
    long TotalBytes);

public sealed record DetectedBuild(
    GameBuild Build,
    IReadOnlyDictionary<string, string> FileHashes)
{
    /// <summary>
    /// Defaults to an empty ordinal (case-sensitive) dictionary, so readers get an empty map rather
    /// than null when no init value is given.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> LoaderStates { get; init; } =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
}

public sealed record VerifiedRelease(
    string TagName,
    ReleaseManifest Manifest,
    string PatchRoot)
{
    /// <summary>
    /// Redeclared get-only, so TagName has no init accessor and cannot be changed with a `with`
    /// expression.
    /// </summary>
    public string TagName { get; } = TagName;
}

public sealed record PatchStep(
    VerifiedRelease Release,
    PatchAsset Asset,
    string BeforeSha256,
    string AfterSha256);

public sealed record FileTransition(
    PlannedFile File,
    IReadOnlyList<PatchStep> Steps);

public sealed record PackTransition(
    GameBuild Build,
    IReadOnlyList<FileTransition> Files,
    IReadOnlyDictionary<string, string> ObservedHashes)
{
    /// <summary>
    /// Same empty ordinal default as DetectedBuild.LoaderStates.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> LoaderStates { get; init; } =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
}
