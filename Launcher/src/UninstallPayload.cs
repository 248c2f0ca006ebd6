namespace Launcher;

/// <summary>
/// Immutable record naming an application and the directory to uninstall it from.
/// </summary>
public record UninstallPayload(string AppName, string Directory);
