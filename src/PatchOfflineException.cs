namespace BetterRTNW;

/// <summary>The update website is unreachable and no verified cached patch pack can stand in.</summary>
public sealed class PatchOfflineException(string message, Exception inner) : Exception(message, inner);
