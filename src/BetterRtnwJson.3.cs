using System.Text.Json.Serialization;
namespace BetterRTNW;
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ReleaseManifest))] [JsonSerializable(typeof(PatchChannel))] [JsonSerializable(typeof(PatcherChannel))]
[JsonSerializable(typeof(SignedChannelEnvelope))] [JsonSerializable(typeof(TransactionJournal))] [JsonSerializable(typeof(InstallState.Settings))]
sealed partial class BetterRtnwJson : JsonSerializerContext;
