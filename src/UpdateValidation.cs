/*
 * Checks the fields of a signed channel record before anything is downloaded from it. That covers
 * the schema number, the client, a strict version, and the artifact's exact path, size and hash
 * text. Both overloads return the parsed version. Any failure throws InvalidDataException.
 */
namespace BetterRTNW;

public static class UpdateValidation
{
    public static Version Validate(PatchChannel channel, string expectedClient)
    {
        if (channel.SchemaVersion != 1
            || !channel.Client.Equals(expectedClient, StringComparison.Ordinal)
            || !TryStrictVersion(channel.ReleaseVersion, out var version))
        {
            throw new InvalidDataException("The signed patch channel is invalid.");
        }

        // Example: for client "Foo" with release "1.2.3", the only accepted path is
        // "foo/v1.2.3/BetterRTNWPatches-v1.2.3.zip".
        var clientDirectory = expectedClient.ToLowerInvariant();
        ValidateArtifact(
            channel.Archive,
            $"{clientDirectory}/v{channel.ReleaseVersion}/BetterRTNWPatches-v{channel.ReleaseVersion}.zip",
            512L * 1024 * 1024);
        return version;
    }

    public static Version Validate(PatcherChannel channel)
    {
        if (channel.SchemaVersion != 1
            || !TryStrictVersion(channel.ReleaseVersion, out var version)
            || !channel.EntryPoint.Equals("BetterRTNW.exe", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The signed patcher channel is invalid.");
        }

        ValidateArtifact(
            channel.Archive,
            $"patcher/v{channel.ReleaseVersion}/BetterRTNW-win-x64.zip",
            256L * 1024 * 1024);
        return version;
    }

    public static Version ParseStrictVersion(string value)
    {
        if (!TryStrictVersion(value, out var version))
        {
            throw new InvalidDataException("An update version is invalid.");
        }
        return version;
    }

    private static void ValidateArtifact(
        DownloadArtifact artifact,
        string expectedPath,
        long maximumBytes)
    {
        // The size must lie between 1 and the limit: 512 MiB for a patch pack, 256 MiB for the
        // patcher.
        if (!artifact.Path.Equals(expectedPath, StringComparison.Ordinal)
            || artifact.Size is <= 0 || artifact.Size > maximumBytes)
        {
            throw new InvalidDataException("A signed update artifact is invalid.");
        }
        WebsiteTransport.ValidateRelativePath(artifact.Path);
        // The normalized result is discarded here.
        Security.NormalizeSha256(artifact.Sha256);
    }

    private static bool TryStrictVersion(string value, out Version version)
    {
        // A negative Revision allows only two or three parts. The round-trip test rejects other
        // spellings: "1.02.3" parses to 1.2.3, which prints differently, so it fails.
        if (Version.TryParse(value, out var parsed)
            && parsed.Revision < 0
            && value == parsed.ToString())
        {
            version = parsed;
            return true;
        }
        // The out parameter needs a value even on failure.
        version = new Version(0, 0);
        return false;
    }
}
