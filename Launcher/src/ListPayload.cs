namespace Launcher;

/// <summary>
/// Immutable record pairing a platform name with a directory to list.
/// </summary>
public record ListPayload(string Platform, string Directory);
