using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallanex.Devices.Agent;

/// <summary>O JSON da conversa com o Rallanex, em camelCase como o contrato publicado.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ClaimRequest))]
[JsonSerializable(typeof(ClaimedPairing))]
[JsonSerializable(typeof(Refusal))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatReply))]
internal sealed partial class WireJson : JsonSerializerContext;
