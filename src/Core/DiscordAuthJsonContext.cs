using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.Core;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LoginRequest))]
internal partial class DiscordAuthJsonContext : JsonSerializerContext
{
}
