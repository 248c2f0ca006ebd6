/*
 * Outgoing response record holding an id, a type string, and an untyped result.
 */
namespace Launcher;

public record Response(string id, string type, object result);
