/*
 * Declares immutable record types for a session request and its replies, an error reply, and an
 * update notice.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.Core
{
    /// <summary>
    /// IncludeCatalog is false unless the caller passes it explicitly.
    /// </summary>
    internal sealed record SessionRequest(
        string DeviceId,
        string DeviceToken,
        string Version,
        bool IncludeCatalog = false);

    internal sealed record SessionResponse(bool Ok, long? ServerTime);
    internal sealed record ErrorResponse(bool Ok, string? Error, string? Message);

    internal sealed record UpdateNoticeResponse(
        string Version, string MinVersion, string DownloadUrl,
        string Sha256, long Size, string? Notes);
}
