using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Autoupdater.Models;

public class GameInfo
{
    /// <summary>
    /// Empty defaults mean fields missing from the JSON come back as empty strings or lists, not
    /// null.
    /// </summary>
    public string Name { get; set; } = "";
    public List<string> Platforms { get; set; } = new();
    public string Image { get; set; } = "";
    public bool Installed { get; set; }
    public bool UpdateAvailable { get; set; }
}

public class AutoIndexEntry
{
    /// <summary>
    /// Explicit names pin the wire keys even if the context's naming policy changes. Under the Web
    /// defaults they match camelCase anyway.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
}

/// <summary>
/// Positional records are deserialized through their constructors, and ErrorMessage may be null.
/// </summary>
public record UpdateResult(string AppName, bool Success, string? ErrorMessage);
public record UninstallResult(string AppName, bool WasInstalled, bool Success, string? ErrorMessage);

// Progress / Log payloads
public record LogPayload(string Message, string Level);
public record UpdateProgressPayload(float Progress, int CompletedFiles, int TotalFiles);
public record OperationStatusPayload(string AppName, string Status, string? Message);

/// <summary>
/// Replaces runtime reflection with compile-time generated code.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(GameInfo))]
[JsonSerializable(typeof(List<GameInfo>))]
[JsonSerializable(typeof(AutoIndexEntry))]
[JsonSerializable(typeof(List<AutoIndexEntry>))]
[JsonSerializable(typeof(UpdateResult))]
[JsonSerializable(typeof(UninstallResult))]
[JsonSerializable(typeof(LogPayload))]
[JsonSerializable(typeof(UpdateProgressPayload))]
[JsonSerializable(typeof(OperationStatusPayload))]
[JsonSerializable(typeof(PatcherLib.ZSync.AppManifest))]
public partial class UpdaterJsonSerializerContext : JsonSerializerContext
{
}
