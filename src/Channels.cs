/*
 * Declares the artifact and channel records read from signed JSON, plus a decoder that checks a
 * signature before trusting the payload. DecodeAndVerify runs in a fixed order: parse the
 * envelope, require schema 1, base64-decode the payload, verify the signature over those exact
 * bytes, and only then deserialize them as the requested type. Parse and base64 failures are
 * rewrapped as InvalidDataException, while signature failures pass through unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Json;
using Spectre.Console;

namespace BetterRTNW;

public sealed record DownloadArtifact
{
    public required string Path { get; init; }

    public required string Sha256 { get; init; }

    public required long Size { get; init; }

    [SetsRequiredMembers]
    private DownloadArtifact(DownloadArtifact original) => (Path, Sha256, Size) = (original.Path, original.Sha256, original.Size);
}

public sealed record PatchChannel
{
    public int SchemaVersion { get; init; }

    public required string Client { get; init; }

    public required string ReleaseVersion { get; init; }

    public required DownloadArtifact Archive { get; init; }

    [SetsRequiredMembers]
    private PatchChannel(PatchChannel original) => (SchemaVersion, Client, ReleaseVersion, Archive) = (original.SchemaVersion, original.Client, original.ReleaseVersion, original.Archive);
}

public sealed record PatcherChannel
{
    public int SchemaVersion { get; init; }

    public required string ReleaseVersion { get; init; }

    public required string EntryPoint { get; init; }

    public required DownloadArtifact Archive { get; init; }

    [SetsRequiredMembers]
    private PatcherChannel(PatcherChannel original) => (SchemaVersion, ReleaseVersion, EntryPoint, Archive) = (original.SchemaVersion, original.ReleaseVersion, original.EntryPoint, original.Archive);
}

/// <summary>
/// Reads a signed channel: the envelope, its base64 payload, the signature over the payload
/// bytes, then the channel itself.
/// </summary>
public static class ChannelCodec
{
    /// <summary>
    /// Malformed JSON or base64 throws InvalidDataException; a bad signature, SecurityException.
    /// </summary>
    public static T DecodeAndVerify<T>(byte[] envelopeBytes)
    {
        SignedChannelEnvelope envelope;
        byte[] payload;
        try
        {
            // A literal JSON null deserializes to null and is turned into InvalidDataException
            // here. The catch filter below does not match it, so this message and the
            // schema-version message reach the caller unwrapped.
            envelope = JsonSerializer.Deserialize(envelopeBytes, JsonDefaults.TypeInfo<SignedChannelEnvelope>())
                ?? throw new InvalidDataException("The signed channel is empty.");
            if (envelope.SchemaVersion != 1)
                throw new InvalidDataException("The signed channel envelope is unsupported.");
            // Invalid base64 raises FormatException, which the catch below converts to the generic
            // malformed-envelope error.
            payload = Convert.FromBase64String(envelope.Payload);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new InvalidDataException("The signed channel envelope is malformed.", exception);
        }
        // This sits outside both try blocks, so a signature failure is never rewrapped as
        // InvalidDataException. It also runs before the payload is parsed, so unverified bytes
        // never reach the channel deserializer.
        Security.VerifySignature(payload, envelope.Signature);
        try
        {
            // Deserializes the same byte array that was just verified, not a re-encoding of it, so
            // the parsed channel matches the signed bytes.
            return JsonSerializer.Deserialize(payload, JsonDefaults.TypeInfo<T>())
                ?? throw new InvalidDataException("The signed channel is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The signed channel is malformed.", exception);
        }
    }
}

public sealed record SignedChannelEnvelope
{
    public int SchemaVersion { get; init; }

    public required string Payload { get; init; }

    public required string Signature { get; init; }

    [SetsRequiredMembers]
    private SignedChannelEnvelope(SignedChannelEnvelope original) => (SchemaVersion, Payload, Signature) = (original.SchemaVersion, original.Payload, original.Signature);
}
