/*
 * Holds the login request fields, which DiscordAuthJsonContext serializes with camelCase property
 * names.
 */
using System.Text.Json.Serialization;

namespace Dalvidex.Core;

internal sealed record LoginRequest(string Code, string CodeVerifier, string RedirectUri, string DeviceId, string Version, bool IncludeCatalog = true);
