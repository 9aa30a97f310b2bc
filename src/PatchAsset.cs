/*
 * Describes one patch asset by its name, a SHA-256 string and its size, with a copy constructor
 * behind with-expressions.
 */
using System.Diagnostics.CodeAnalysis;

namespace BetterRTNW;

public sealed record PatchAsset
{
    public required string Name { get; init; }

    public required string Sha256 { get; init; }

    public required long Size { get; init; }

    [SetsRequiredMembersAttribute]
    private PatchAsset(PatchAsset original) => (Name, Sha256, Size) = (original.Name, original.Sha256, original.Size);
}
