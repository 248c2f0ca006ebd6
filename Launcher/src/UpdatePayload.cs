/*
 * Carries an update's app name, platform and install folder as strings.
 */
namespace Launcher;

public record UpdatePayload(string AppName, string Platform, string Directory);
