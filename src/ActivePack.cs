/*
 * Immutable value record pairing a manifest SHA-256 string with a build id.
 */
namespace BetterRTNW;

public sealed record ActivePack(string ManifestSha256, string BuildId);
