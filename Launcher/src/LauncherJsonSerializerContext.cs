using System.Text.Json;
using System.Text.Json.Serialization;
using Autoupdater.Models;

namespace Launcher;

#region Custom classes

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(Request))]
[JsonSerializable(typeof(ListPayload))]
[JsonSerializable(typeof(UpdatePayload))]
[JsonSerializable(typeof(UninstallPayload))]
[JsonSerializable(typeof(LaunchPayload))]
[JsonSerializable(typeof(ErrorResponse))]
[JsonSerializable(typeof(Response))]
[JsonSerializable(typeof(List<GameInfo>))]
[JsonSerializable(typeof(GameInfo))]
[JsonSerializable(typeof(UpdateResult))]
[JsonSerializable(typeof(UninstallResult))]
[JsonSerializable(typeof(UpdateEvent))]
[JsonSerializable(typeof(LogPayload))]
[JsonSerializable(typeof(UpdateProgressPayload))]
[JsonSerializable(typeof(OperationStatusPayload))]
public partial class LauncherJsonSerializerContext : JsonSerializerContext
{
}
#endregion
