namespace Autoupdater.Models;

/// <summary>
/// Immutable record with value equality; two payloads with identical fields compare equal.
/// </summary>
public sealed record OperationStatusPayload(
    string AppName,      // The app being operated on
    string Status,
    string Message);     // Human-readable status message
