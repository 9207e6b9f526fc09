using System.Net;
using Dalvidex.Core;
using Xunit;

namespace TweakCore.Tests;

public class LicenseTests
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string Session(string tier = "pro", long? serverTime = null, long? expiresAt = null, string sig = "MEUCIQDfakefakefakefakefakefakefakefakefakefakeAiAfakefakefakefakefakefakefakefakefake=")
        => "{\"ok\":true,\"deviceId\":\"" + License.MachineId + "\",\"discordId\":\"1\",\"tier\":\"" + tier + "\""
           + (serverTime is { } t ? ",\"serverTime\":" + t : "")
           + (expiresAt is { } e ? ",\"expiresAt\":" + e : "")
           + ",\"deviceToken\":\"" + new string('A', 64) + "\",\"sig\":\"" + sig + "\"}";

    [Fact]
    public void Unsigned_or_tampered_session_is_refused_and_nothing_unlocks()
    {
        Assert.False(License.VerifySignedSession(Session(sig: ""), License.MachineId));
        Assert.False(License.VerifySignedSession(Session(), License.MachineId));
        var result = License.AcceptSignedSessionJson(Session(serverTime: Now));
        Assert.False(result.Ok);
        Assert.Equal(Loc.T("licReject"), result.Message);
        Assert.False(License.IsActivated);
        Assert.False(License.RequireActivated());
    }

    [Fact]
    public void Tier_fails_closed_to_free_without_a_valid_signature()
    {
        License.ApplyTierFromSession(Session("pro", Now));
        Assert.Equal(Tier.Free, Tier.Current);
        Assert.False(Tier.AllowsPage("services"));
        Assert.True(Tier.AllowsPage("general"));
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "{\"ok\":false,\"error\":\"not_whitelisted\"}", "licWhite")]
    [InlineData(HttpStatusCode.Forbidden, "{\"ok\":false,\"error\":\"revoked\"}", "licRevoked")]
    [InlineData(HttpStatusCode.TooManyRequests, "{\"ok\":false,\"error\":\"whatever\"}", "licRate")]
    [InlineData(HttpStatusCode.UpgradeRequired, "{\"ok\":false,\"error\":\"update_required\"}", "authUpdate")]
    [InlineData(HttpStatusCode.BadRequest, "kein json", "licReject")]
    public void MapError_maps_the_server_codes(HttpStatusCode status, string body, string key)
        => Assert.Equal(Loc.T(key), License.MapError(status, body));

    [Fact]
    public void MapError_shows_an_unknown_codes_detail_only_in_german()
    {
        const string body = "{\"ok\":false,\"error\":\"neu\",\"message\":\"Wartung bis 18 Uhr\"}";
        Assert.False(Loc.IsEn);
        Assert.Equal("Wartung bis 18 Uhr", License.MapError(HttpStatusCode.Forbidden, body));
    }

    [Fact]
    public void Stale_and_expired_sessions_are_recognised()
    {
        Assert.False(License.SessionStale(Session(serverTime: Now)));
        Assert.True(License.SessionStale(Session()));                        // ohne serverTime
        Assert.True(License.SessionStale(Session(serverTime: Now - 2 * 86400)));
        Assert.True(License.SessionStale(Session(serverTime: Now + 600)));   // Server „in der Zukunft“
        Assert.False(License.SessionExpired(Session(serverTime: Now)));       // ohne Ablauf
        Assert.False(License.SessionExpired(Session(expiresAt: Now + 3600)));
        Assert.True(License.SessionExpired(Session(expiresAt: Now - 3600)));
    }
}
