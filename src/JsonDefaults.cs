/*
 * Declares a source-generated System.Text.Json context for the release, channel, journal and
 * settings types, with camel-case names, case-insensitive reading, indented output and nulls left
 * out when writing, plus a helper that fetches typed metadata from that context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BetterRTNW;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true, WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ReleaseManifest))]
[JsonSerializable(typeof(PatchChannel))]
[JsonSerializable(typeof(PatcherChannel))]
[JsonSerializable(typeof(SignedChannelEnvelope))]
[JsonSerializable(typeof(TransactionJournal))]
[JsonSerializable(typeof(InstallState.Settings))]
internal sealed partial class BetterRtnwJson : JsonSerializerContext;

public static class JsonDefaults
{
    /// <summary>
    /// Throws InvalidOperationException instead of returning null when T has no JsonSerializable
    /// attribute on the context above.
    /// </summary>
    internal static JsonTypeInfo<T> TypeInfo<T>() =>
        BetterRtnwJson.Default.GetTypeInfo(typeof(T)) as JsonTypeInfo<T> ??
        throw new InvalidOperationException(
            $"No generated JSON metadata for {typeof(T).Name}. Add it to {nameof(BetterRtnwJson)}.");
}
