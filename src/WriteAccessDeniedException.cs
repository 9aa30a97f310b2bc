namespace BetterRTNW;

/// <summary>
/// Signals that the game folder cannot be written as the current user — almost always because the game
/// is installed under Program Files and BetterRTNW was started without administrator rights.
/// </summary>
public sealed class WriteAccessDeniedException : Exception
{
    /// <summary>
    /// Set only here; the path also appears in the message text.
    /// </summary>
    private readonly string _directory;

    /// <summary>
    /// inner carries the original access error, so its details survive alongside the friendly
    /// message.
    /// </summary>
    public WriteAccessDeniedException(string directory, Exception? inner = null)
        : base(
            $"BetterRTNW could not write to:\n  {directory}\n\n" +
            "The folder needs administrator rights. This is usual when the game is installed under " +
            "C:\\Program Files.\n\n" +
            "Close BetterRTNW, right-click BetterRTNW.exe, choose \"Run as administrator\", and run the patch again.",
            inner)
    {
        _directory = directory;
    }
}
