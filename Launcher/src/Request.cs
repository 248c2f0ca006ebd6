/*
 * Incoming request record: an identifier, method name, and optional raw JSON payload.
 */
using System.Text.Json;

namespace Launcher;

/// <summary>
/// Payload is a nullable JsonElement, so a request may carry no payload.
/// </summary>
public record Request(string Id, string Method, JsonElement? Payload);
