/*
 * Immutable record carrying the name of the application to launch.
 */
namespace Launcher;

public record LaunchPayload(string AppName);
