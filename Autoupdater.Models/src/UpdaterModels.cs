using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Autoupdater.Models;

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

public enum Platform { Win64, Linux, macOSUniversal }

// Progress / Log payloads
public record LogPayload(string Message, string Level);
public record UpdateProgressPayload(float Progress, int CompletedFiles, int TotalFiles);

/// <summary>
/// One progress event: Event is "status", "progress" or "log", with its OperationStatusPayload,
/// UpdateProgressPayload or LogPayload.
/// </summary>
public record AutoupdaterEvent(string Event, object Payload);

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
