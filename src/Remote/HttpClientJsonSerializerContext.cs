using System.Text.Json;
using System.Text.Json.Serialization;

namespace Remote;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
[JsonSerializable(typeof(AuthenticatedHttpSender.HeartbeatDto))]
[JsonSerializable(typeof(RemoteConfiguration))]
[JsonSerializable(typeof(List<TransportService.CheckResultDto>))]
[JsonSerializable(typeof(TransportService.CheckErrorDto))]
public partial class HttpClientJsonSerializerContext : JsonSerializerContext;
