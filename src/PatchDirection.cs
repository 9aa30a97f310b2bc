/*
 * The direction of one planned file change, serialized to JSON by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BetterRTNW;

[JsonConverter(typeof(JsonStringEnumConverter<PatchDirection>))]
public enum PatchDirection
{
    Forward,
    Reverse,
    Migration,
}
