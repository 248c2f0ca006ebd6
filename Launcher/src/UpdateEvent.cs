/*
 * Declares an immutable record pairing an update's type and event name with an untyped payload.
 */
namespace Launcher;

/// <summary>
/// The @ prefix lets the event parameter use the C# keyword as its name.
/// </summary>
public record UpdateEvent(string type, string @event, object payload);
