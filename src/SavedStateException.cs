using System.Security;
using System.Text.Json;

namespace BetterRTNW;

/// <summary>
/// Signals that a file or folder BetterRTNW saved earlier (settings, a retained pack, a receipt)
/// cannot be read back, so nothing is changed until it is moved aside.
/// </summary>
public sealed class SavedStateException(string path, Exception inner)
    : Exception($"BetterRTNW's saved state is damaged and cannot be read: {path}\n" +
                "Move it aside to start from a clean state.", inner)
{
    /// <summary>The failures that reading saved state can raise.</summary>
    public static bool IsReadFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException
            or SecurityException;
}
