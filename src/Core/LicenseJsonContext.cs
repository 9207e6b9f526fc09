using System.Text.Json.Serialization;

namespace Dalvidex.Core
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(SessionRequest))]
    [JsonSerializable(typeof(SessionResponse))]
    [JsonSerializable(typeof(ErrorResponse))]
    [JsonSerializable(typeof(UpdateNoticeResponse))]
    internal partial class LicenseJsonContext : JsonSerializerContext
    {
    }
}
