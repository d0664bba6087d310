using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuareFen.Notifications.Notifications.Status;

namespace QuareFen.Notifications.Serialization;

[JsonSerializable(typeof(Dictionary<string, ActionNotificationStatusData>), GenerationMode = JsonSourceGenerationMode.Default)]
public partial class JsonSourceGenerationContext : JsonSerializerContext
{
}
