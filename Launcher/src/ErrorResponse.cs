using System;

namespace Launcher;

/// <summary>
/// An ErrorResponse to be sent to the frontend
/// </summary>
/// <param name="id">Correlation ID of this error message. Paired with the UI call which caused this error</param>
/// <param name="type">Type of the error message</param>
/// <param name="error">Error message</param>
public record ErrorResponse(string id, string type, string error);
