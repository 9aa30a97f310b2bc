/*
 * Pairs an asset name with the PatchAsset holding its diff. Internal records carry a diff's text
 * per asset and bundle path, grouped under a patch name.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Spectre.Console;

namespace BetterRTNW;

public sealed record SourceDiff
{
    public required string AssetName { get; init; }

    /// <summary>
    /// Diff is a full PatchAsset, so its hash and size come with it.
    /// </summary>
    public required PatchAsset Diff { get; init; }

    [SetsRequiredMembers]
    private SourceDiff(SourceDiff original) => (AssetName, Diff) = (original.AssetName, original.Diff);
}

internal sealed record SourceDiffPage
{
    public required string AssetName { get; init; }

    public required string BundlePath { get; init; }

    public required string Text { get; init; }
}

internal sealed record SourceDiffGroup
{
    public required string PatchName { get; init; }

    public required IReadOnlyList<SourceDiffPage> Pages { get; init; }
}
