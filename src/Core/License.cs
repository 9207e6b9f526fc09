using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Dalvidex.Core;

/// <summary>
/// License / authentication client for the license backend.
/// </summary>
public static class License
{
    /// <summary>
    /// License server. HTTPS only — callers reject any other scheme.
    /// </summary>
    public const string DefaultServerUrl = "https://license-server.example";

    // ---------------- Public mode ----------------

    /// <summary>
    /// Legacy flag kept for source compatibility.
    /// </summary>
    public const bool PublicFree = false;

    /// <summary>
    /// Client version sent with license requests and in the User-Agent.
    /// </summary>
    public const string AppVersion = "1.3.3";

    private const string Version = AppVersion;

    private static string? _serverUrl;

    /// <summary>
    /// The current license-server URL with the same guards license calls use:
    /// HTTPS only, stored value wins, otherwise the compile-time default.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            if (_serverUrl is { } u) return u;
            _serverUrl ??= DefaultServerUrl.TrimEnd('/');
            if (!_serverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // ServerUrl feeds the token requests — a cleartext value must not be used.
                Trace($"Ungültige Serveradresse abgewiesen: {_serverUrl}");
                _serverUrl = DefaultServerUrl.TrimEnd('/');
            }
            return _serverUrl;
        }
    }

    private const int MaxFileBytes = 4096;

    // Shared by every license/auth call: reusing the connection pool keeps
    // session checks off the per-request TCP + TLS handshake.
    /// <summary>Shared by license checks and the application update check.</summary>
    internal static HttpClient SharedHttp => Http;

    /// <summary>Base64 SPKI of the pinned session-signing public key (log forensics).</summary>
    internal static string SessionSpkiBase64 => Convert.ToBase64String(SessionPublicSpki);
    private static readonly HttpClient Http = CreateClient();

    private static readonly byte[] SessionPublicSpki = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEt96CIeVIDVTezTHmPsMYgqMAAvNGDFK8WImFBQf2ceZSfgwUa/no8sLdmEK0uQvDIGjQXx88wWiApm5j/sC1ZQ==");

    /// <summary>
    /// HttpClientHandler with cert validation pinned to the backend's own name (plus the
    /// default chain checks). Never a process-wide ServicePointManager callback.
    /// </summary>
    internal static HttpMessageHandler CreateSecureHandler() => new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = PinLicenseHost,
        AutomaticDecompression = DecompressionMethods.All,
        AllowAutoRedirect = false
    };

    /// <summary>
    /// SocketsHttpHandler for license calls: decompression, short connect timeout,
    /// pooled connections, IPv4-first connect and the pinned certificate check.
    /// </summary>
    internal static SocketsHttpHandler CreateFastSocketsHandler() => new()
    {
        AutomaticDecompression = DecompressionMethods.All,
        // Never follow a redirect off the pinned backend host.
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(4),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(90),
        EnableMultipleHttp2Connections = true,
        // Try IPv4 addresses first so a broken IPv6 route does not stall the sign-in.
        ConnectCallback = ConnectFastPreferIpv4Async,
        // SocketsHttpHandler puts the requested host in SslStream.TargetHostName,
        // so the pin always has a name.
        SslOptions = { RemoteCertificateValidationCallback = (sender, cert, _, errors) =>
        {
            var host = (sender as SslStream)?.TargetHostName ?? "";
            var cert2 = cert as X509Certificate2
                        ?? (cert is null ? null : new X509Certificate2(cert));
            return PinLicenseHostName(host, cert2, errors);
        } }
    };

    /// <summary>The handler's ConnectCallback: NoDelay sockets, IPv4 addresses tried first,
    /// each address with its own short timeout.</summary>
    private static async ValueTask<Stream> ConnectFastPreferIpv4Async(
        SocketsHttpConnectionContext context, CancellationToken ct)
    {
        // Literal IP hosts are used as they are; everything else goes through DNS.
        var dnsName = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;
        IPAddress[] addresses;
        if (IPAddress.TryParse(dnsName, out var literal))
        {
            addresses = new[] { literal };
        }
        else
        {
            addresses = await Dns.GetHostAddressesAsync(dnsName, ct).ConfigureAwait(false);
        }
        if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);

        // IPv4 addresses first.
        Array.Sort(addresses, (a, b) =>
            ((a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
                .CompareTo(b.AddressFamily == AddressFamily.InterNetwork ? 0 : 1));

        Exception? last = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                using var perAddress = CancellationTokenSource.CreateLinkedTokenSource(ct);
                perAddress.CancelAfter(TimeSpan.FromSeconds(3.5));
                await socket.ConnectAsync(new IPEndPoint(address, port), perAddress.Token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            // The caller's own cancellation is not a reason to try the next address.
            catch (Exception ex) { socket.Dispose(); last = ex; if (ct.IsCancellationRequested) throw; }
        }

        throw last ?? new SocketException((int)SocketError.HostUnreachable);
    }

    /// <summary>Cert validation callback logic, extracted so it is testable without
    /// constructing a real HttpRequestMessage or TLS handshake.</summary>
    internal static bool PinLicenseHostName(
        string? host, X509Certificate2? certificate, SslPolicyErrors errors)
    {
        if (errors != SslPolicyErrors.None) return false;
        if (certificate is null) return false;
        if (string.IsNullOrEmpty(host)) return false;
        return host.Equals("license-server.example", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool PinLicenseHost(HttpRequestMessage request, X509Certificate2? certificate,
        X509Chain? chain, SslPolicyErrors errors)
        => PinLicenseHostName(request.RequestUri?.Host, certificate, errors);

    private static HttpClient CreateClient()
    {
        var http = new HttpClient(CreateFastSocketsHandler(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"TwzeTweaks/{Version}");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    /// <summary>
    /// Sends one request, rebuilding it for a single retry after a transient
    /// transport error or (optionally) a 502/503/504 gateway answer on the first attempt.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendResilientAsync(
        Func<HttpRequestMessage> buildRequest,
        bool retryOnGatewayError,
        CancellationToken ct = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var req = buildRequest();
                var response = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                var code = (int)response.StatusCode;
                if (retryOnGatewayError && attempt == 1)
                {
                    if (code is 502 or 503 or 504 && !ct.IsCancellationRequested)
                    {
                        response.Dispose();
                        Trace($"Netz: HTTP {code} beim 1. Versuch – sofortiger Zweitversuch");
                        await Task.Delay(200, ct).ConfigureAwait(false);
                        continue;
                    }
                }
                return response;
            }
            catch (Exception ex) when (attempt == 1 && !ct.IsCancellationRequested
                                        && IsTransientNetworkError(ex))
            {
                Trace($"Netz: Verbindungsfehler beim 1. Versuch ({ex.GetType().Name}) – sofortiger Zweitversuch");
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
    }

    private static bool IsTransientNetworkError(Exception ex)
    {
        // TLS name/chain problems look like HttpRequestExceptions but will never
        // succeed on retry.
        var text = ex.ToString();
        if (text.Contains("SslPolicyErrors", StringComparison.OrdinalIgnoreCase)
            || text.Contains("RemoteCertificate", StringComparison.OrdinalIgnoreCase))
            return false;
        return ex is HttpRequestException or TaskCanceledException or TimeoutException or IOException;
    }

    private static void WarnIfInsecure()
    {
        var url = ServerUrl;
        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        // localhost dev server is expected to be plaintext
        if (url.Contains("//127.0.0.1", StringComparison.Ordinal)
            || url.Contains("//localhost", StringComparison.OrdinalIgnoreCase)) return;
        Trace($"Warnung: Lizenzserver ohne TLS konfiguriert ({url})");
    }

    /// <summary>Diagnostics sink; the app wires logging here. Never contains response bodies or secrets.</summary>
    public static Action<string>? Logger { get; set; }

    private static void Trace(string message)
    {
        try { Logger?.Invoke(message); } catch { }
    }

    /// <summary>
    /// PC identifier: sha256("dalvidex|" + MachineGuid), uppercase hex,
    /// first 4 bytes = 8 hex chars. Falls back to the machine name when
    /// the MachineGuid cannot be read.
    /// </summary>
    public static string MachineId
    {
        get
        {
            if (_machineId is { } id) return id;
            try
            {
                var guid = RegistryMachineGuid() ?? Environment.MachineName;
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("dalvidex|" + guid));
                _machineId = Convert.ToHexString(hash.AsSpan(0, 4));
            }
            catch
            {
                _machineId = "00000000";
            }
            return _machineId;
        }
    }

    private static string? RegistryMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Default })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (subKey?.GetValue("MachineGuid") is string s && !string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
            catch { /* next view */ }
        }
        return null;
    }

    /// <summary>PC identifier formatted "XXXX-XXXX" for display.</summary>
    public static string MachineIdDisplay
    {
        get
        {
            var id = MachineId;
            return id.Length == 8 ? $"{id[..4]}-{id[4..]}" : id;
        }
    }

    /// <summary>Same data directory the app already uses.</summary>
    private static string DataDir => Paths.DataDir;

    public static string LicenseFilePath => Path.Combine(DataDir, "license.dat");
    public static string SessionGrantPath => Path.Combine(DataDir, "session.grant");

    // Last verified signed session body.
    private static string? _lastSessionJson;

    private static string? _machineId;
    internal static string? DeviceToken => _deviceToken;

    /// <summary>
    /// True when a per-device token for this PC is stored locally (fast precheck; NOT authorization).
    /// Legacy license.dat without deviceId/token, or one stored for a different PC identifier,
    /// reads as false — that account must sign in again.
    /// </summary>
    public static bool HasStoredActivation
    {
        get
        {
            // Fast path: token already in memory.
            if (_deviceToken != null) return true;
            try
            {
                var data = ReadFile();
                if (!data.TryGetValue("deviceId", out var deviceId)) return false;
                if (!data.TryGetValue("token", out var token)) return false;
                if (!string.Equals(deviceId, MachineId, StringComparison.Ordinal)) return false;
                if (token.Length != 64 || !IsHex(token)) return false;
                _deviceToken = token.ToUpperInvariant();
                return true;
            }
            catch (Exception ex)
            {
                Trace($"License.HasStoredActivation: {ex.Message}");
                return false;
            }
        }
    }

    private static string? _deviceToken;
    internal static bool IsHex(string text)
    {
        foreach (var c in text)
            if (!(c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f'))
                return false;
        return true;
    }

    // Set true only after a fresh signed session answer. No offline unlock path.
    private static bool _activated;
    private const string ProtectedPrefix = "dpapi1:";
    internal const int GrantTtlSeconds = 1200;
    internal const int GrantBackdateToleranceSeconds = 86400;
    internal const int GrantForwardToleranceSeconds = 120;

    /// <summary>True only after a signed server session this run.</summary>
    public static bool IsActivated => _activated && GrantFresh() && CatalogUnlock.Ready;

    /// <summary>
    /// Same bar as <see cref="IsActivated"/>; drops the activation when the grant is
    /// no longer usable or the catalog is not unlocked.
    /// </summary>
    public static bool RequireActivated()
    {
        if (_activated && GrantFresh() && CatalogUnlock.Ready)
            return true;
        if (_activated)
        {
            // Grant is stale or the catalog is not unlocked.
            _activated = false;
            Trace("Aktion: Sitzung abgelaufen oder Signatur unbrauchbar");
        }
        else
        {
            Trace("Aktion ohne bestätigte Sitzung abgewiesen");
        }
        return false;
    }

    /// <summary>Drop in-memory unlock.</summary>
    public static void LockRuntime()
    {
        _activated = false;
        CatalogUnlock.Clear();
    }

    // ---------------- Secure local session ----------------

    /// <summary>Wipe the local token, cached session and tier for THIS PC.</summary>
    public static void Forget()
    {
        _activated = false;
        _deviceToken = null;
        _lastSessionJson = null;
        CatalogUnlock.Clear();
        Tier.Reset();
        try
        {
            if (File.Exists(LicenseFilePath))
                File.Delete(LicenseFilePath);
        }
        catch (Exception ex)
        {
            Trace($"License.Forget: {ex.Message}");
        }
        try
        {
            if (File.Exists(SessionGrantPath))
                File.Delete(SessionGrantPath);
        }
        catch (Exception ex)
        {
            Trace($"License.Forget grant: {ex.Message}");
        }
    }

    /// <summary>Drop in-memory cache only. Never calls the server.</summary>
    public static void ForgetCacheOnly()
    {
        _activated = false;
        _deviceToken = null;
        _lastSessionJson = null;
        CatalogUnlock.Clear();
    }

    private static Dictionary<string, string> ReadFile()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var fi = new FileInfo(LicenseFilePath);
            if (!fi.Exists || fi.Length == 0 || fi.Length > MaxFileBytes) return result;

            foreach (var line in LoadLines())
            {
                var eq = line.IndexOf('=');
                if (eq <= 0 || eq > 40) continue;
                var key = line[..eq].Trim();
                var value = line[(eq + 1)..].Trim();
                if (key.Length == 0 || key.Length > 32 || value.Length > 512) continue;
                result[key] = value;
            }
        }
        catch (Exception ex)
        {
            Trace($"License.Read: {ex.Message}");
        }
        return result;
    }

    private static void WriteFile(Dictionary<string, string> data)
    {
        try
        {
            var sb = new StringBuilder();
            foreach (var kv in data)
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');

            // Protected when possible; the reader takes both formats.
            var protectedText = ProtectForUser(sb.ToString());
            var tmp = LicenseFilePath + ".tmp";
            // Drop a leftover temp that is a reparse point first, then write a fresh regular temp.
            var tmpInfo = new FileInfo(tmp);
            if (tmpInfo.Exists && (tmpInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                File.Delete(tmp);
            File.WriteAllText(tmp, protectedText, Encoding.UTF8);
            File.Move(tmp, LicenseFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Trace($"License.Write: {ex.Message}");
        }
    }

    private static string[] LoadLines()
    {
        var raw = File.ReadAllText(LicenseFilePath, Encoding.UTF8);
        if (!raw.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            return raw.Split('\n');
        var json = UnprotectForUser(raw[ProtectedPrefix.Length..].Trim());
        return json is null ? Array.Empty<string>() : json.Split('\n');
    }

    // Fixed purpose entropy for DPAPI — never derived from MachineId.

    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

    private static string ProtectForUser(string text)
    {
        if (!CanProtect) return text;
        try
        {
            var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy,
                DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(blob);
        }
        catch (Exception ex)
        {
            Trace($"License.Protect: {ex.Message}");
            return text;
        }
    }

    private static string? UnprotectForUser(string base64)
    {
        try
        {
            var blob = ProtectedData.Unprotect(Convert.FromBase64String(base64), Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(blob);
        }
        catch (Exception ex)
        {
            Trace($"License.Unprotect: {ex.Message}");
            return null;
        }
    }

    private static bool CanProtect => OperatingSystem.IsWindows();

    public static void StoreSession(string deviceToken, string discordId, string userName)
    {
        var data = ReadFile();
        data["v"] = "4";
        data["deviceId"] = MachineId;
        data["token"] = deviceToken.ToUpperInvariant();
        data["discordId"] = discordId;
        data["userName"] = userName;
        data["createdAt"] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        WriteFile(data);
        _deviceToken = deviceToken.ToUpperInvariant();
        // Intentionally not setting _activated: only a freshly signed session
        // answer is allowed to unlock.
    }

    /// <summary>Signed-in account display name.</summary>
    public static string UserName
    {
        get
        {
            try { return ReadFile().TryGetValue("userName", out var n) ? n : ""; }
            catch (Exception ex) { Trace($"License.UserName: {ex.Message}"); return ""; }
        }
    }

    public static string DiscordId
    {
        get
        {
            try { return ReadFile().TryGetValue("discordId", out var id) ? id : ""; }
            catch (Exception ex) { Trace($"License.DiscordId: {ex.Message}"); return ""; }
        }
    }

    /// <summary>
    /// User-initiated sign-out: clear the local token and cached session first, then
    /// tell the server to end the session on a detached task the UI never waits on.
    /// </summary>

    public static Task SignOutAsync(CancellationToken ct = default)
    {
        string? token = _deviceToken;
        if (token is null)
        {
            try { token = ReadFile().TryGetValue("token", out var t) ? t : null; }
            catch (Exception ex) { Trace($"License.SignOut: {ex.Message}"); }
        }

        Forget();

        if (token is { Length: 64 })
        {
            var t64 = token;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(4));
                    await Http.PostAsJsonAsync($"{ServerUrl}/v1/session/end",
                        new SessionRequest(MachineId, t64, Version, false),
                        LicenseJsonContext.Default.SessionRequest, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) { Trace($"License.SignOut: Server nicht erreichbar – {ex.Message}"); }
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-validate the stored device session — authorization comes from the signed
    /// response body only.
    /// </summary>
    public static async Task<LicenseResult> CheckSessionAsync(CancellationToken ct = default)
    {
        if (!HasStoredActivation)
            return LicenseResult.Failure("Bitte mit Discord anmelden.", null);

        WarnIfInsecure();
        try
        {
            var req = new SessionRequest(MachineId, _deviceToken, Version, true);
            using var response = await SendResilientAsync(() => new HttpRequestMessage(
                    HttpMethod.Post, $"{ServerUrl}/v1/session")
                { Content = JsonContent.Create(req, LicenseJsonContext.Default.SessionRequest) },
                retryOnGatewayError: true, ct).ConfigureAwait(false);
            var responseJson = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return AcceptSignedSessionJson(responseJson);

            var msg = MapError(response.StatusCode, responseJson);
            // 426: the client is too old; pass the forced-update notice on.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                Log.Write("Sitzungsprüfung: Zwangsupdate verlangt");
                _activated = false;
                return LicenseResult.Failure(msg, ParseUpdateNotice(responseJson));
            }
            if (IsTemporary(response.StatusCode))
            {
                Log.Write($"Sitzungsprüfung: vorübergehend nicht verfügbar (HTTP {(int)response.StatusCode})");
                return LicenseResult.Later(msg);
            }
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                Forget();
            return LicenseResult.Failure(msg, null);
        }
        // Request never completed even after the retry: transport-level failure.
        catch (Exception ex)
        {
            Trace($"Sitzungsprüfung: keine Verbindung – {ex.Message}");
            return LicenseResult.Unreachable(DescribeConnectionError(ex));
        }
    }

    // ---------------- Helpers ----------------

    /// <summary>Generic no-connection message.</summary>
    public static string NoConnectionMessage => Loc.T("licNone");

    internal static string DescribeConnectionError(Exception ex)
    {
        var text = ex.ToString();
        if (text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            || text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AuthenticateAsClient", StringComparison.OrdinalIgnoreCase))
            return Loc.T("licSsl");
        if (ex is HttpRequestException && ex.InnerException is SocketException)
            return Loc.T("licUnreach");
        if (ex is TaskCanceledException || ex is TimeoutException)
            return Loc.T("licTimeout");
        return NoConnectionMessage;
    }

    /// <summary>Optional forced-update notice embedded in a rejection body.</summary>
    public static Update.Info? ParseUpdateNotice(string json)
    {
        try
        {
            var r = JsonSerializer.Deserialize(json,
                LicenseJsonContext.Default.UpdateNoticeResponse);
            if (r is null || string.IsNullOrWhiteSpace(r.Version)) return null;
            return new Update.Info(
                r.Version ?? "", r.MinVersion ?? "",
                r.DownloadUrl ?? "", r.Sha256 ?? "", r.Size, r.Notes ?? "");
        }
        catch (Exception ex)
        {
            Trace($"License.ParseUpdateNotice: {ex.Message}");
            return null;
        }
    }

    /// <summary>Temporary / transient classification for UI and logging.</summary>
    internal static bool IsTemporary(HttpStatusCode status)
        => status is HttpStatusCode.TooManyRequests
           || (int)status >= 500;

    /// <summary>
    /// User-facing message for a rejected signed session: either apparent PC clock
    /// skew, or an expired `expiresAt`.
    /// </summary>
    internal static string SessionRejectMessage(string json)
    {
        var skew = GrantClockSkew(json);
        if (!skew.HasValue) return Loc.T("licExpired");
        if (SessionExpired(json)) return Loc.T("licExpired");

        var d = Math.Abs(skew.Value.TotalMinutes);
        var minutes = Math.Max(1, (int)Math.Round(d)).ToString(CultureInfo.InvariantCulture);
        return skew.Value > TimeSpan.Zero
            ? Loc.F("licClockAhead", minutes)
            : Loc.F("licClockBehind", minutes);
    }

    public static string MapError(HttpStatusCode status, string json)
    {
        string? err = null, detail = null;
        try
        {
            var p = JsonSerializer.Deserialize(json, LicenseJsonContext.Default.ErrorResponse);
            err = p?.Error;
            detail = p?.Message;
        }
        catch (Exception ex)
        {
            Trace($"License.MapError: {ex.Message}");
        }

        if (status == HttpStatusCode.TooManyRequests)
            return Loc.T("licRate");

        // Branch on the stable code only. When English is not active and the
        // server sent a detail, show it.
        var translated = err switch
        {
            "not_whitelisted" => Loc.T("licWhite"),
            "revoked" => Loc.T("licRevoked"),
            "expired" => Loc.T("licExpired"),
            "not_logged_in" => Loc.T("licRelog"),
            "rate_limited" => Loc.T("licRate"),
            "update_required" => Loc.T("authUpdate"),
            "discord_failed" => Loc.T("authDenied"),
            "not_configured" => Loc.T("authNoServer"),
            _ => null,
        };
        if (translated is not null) return translated;
        if (!Loc.IsEn && !string.IsNullOrWhiteSpace(detail)) return detail;
        return Loc.T("licReject");
    }

    /// <summary>Verify a raw signed session body for the given device.</summary>
    public static bool VerifySignedSession(string json, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(deviceId))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return VerifySignedSession(doc.RootElement, deviceId);
        }
        catch (Exception ex)
        {
            Trace($"License.VerifySignedSession: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Accepts both the v2 (with tier) and the legacy v1 canonical string.
    /// </summary>
    internal static bool VerifySignedSession(JsonElement root, string deviceId)
        => VerifySignedSessionFormat(root, deviceId) != SigFormat.None;

    internal enum SigFormat
    {
        None = 0,
        V1 = 1,
        V2 = 2
    }

    internal static SigFormat VerifySignedSessionFormat(JsonElement root, string deviceId)
    {
        if (!root.TryGetProperty("sig", out var sigEl) || sigEl.ValueKind != JsonValueKind.String)
            return SigFormat.None;
        var sig = sigEl.GetString() ?? "";

        byte[] signature;
        try { signature = Convert.FromBase64String(sig); }
        catch { return SigFormat.None; }
        // Wide enough for ECDSA IEEE-P1363 (64) and DER (~70–72); reject absurd sizes early.
        if (signature.Length < 8 || signature.Length > 128) return SigFormat.None;

        var okVal = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True ? "1" : "0";
        if (okVal != "1") return SigFormat.None;
        var devIn = ReadCanonString(root, "deviceId");
        if (!devIn.Equals(deviceId, StringComparison.OrdinalIgnoreCase)) return SigFormat.None;
        var did = ReadCanonString(root, "discordId");
        var exp = ReadCanonExpires(root);
        var ts = ReadCanonServerTime(root);
        var tok = ReadCanonString(root, "deviceToken");

        // v2: canonical string includes the normalized `tier` right before deviceToken.
        var tier = Tier.Normalize(ReadCanonString(root, "tier"));
        var canonicals = new List<string>();
        canonicals.Add($"v2|{okVal}|{devIn}|{did}|{exp}|{ts}|{tier}|{tok}");
        canonicals.Add($"v1|{okVal}|{devIn}|{did}|{exp}|{ts}|{tok}");

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(SessionPublicSpki, out _);
            for (var i = 0; i < canonicals.Count; i++)
            {
                var payload = Encoding.UTF8.GetBytes(canonicals[i]);
                if (ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                        DSASignatureFormat.Rfc3279DerSequence))
                    return i == 0 ? SigFormat.V2 : SigFormat.V1;
                // Some Node versions emit IEEE-P1363 (r||s) instead of DER.
                if (signature.Length == 64 && ecdsa.VerifyData(payload, signature,
                        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return i == 0 ? SigFormat.V2 : SigFormat.V1;
            }
            return SigFormat.None;
        }
        catch (Exception ex)
        {
            Trace($"License.VerifySignedSession crypto: {ex.Message}");
            return SigFormat.None;
        }
    }

    /// <summary>
    /// Exactly the string(s) the backend signs. No trimming/case-folding here —
    /// normalizing would silently change the signed message.
    /// </summary>
    internal static string SessionCanonical(string deviceId, string discordId, string expiresAt, string serverTime, string deviceToken, bool ok = true, string? tier = null)
    {
        if (tier is not null)
            return $"v2|{(ok ? "1" : "0")}|{deviceId}|{discordId}|{expiresAt}|{serverTime}|{Tier.Normalize(tier)}|{deviceToken}";
        return $"v1|{(ok ? "1" : "0")}|{deviceId}|{discordId}|{expiresAt}|{serverTime}|{deviceToken}";
    }

    // Canonical string parts exactly like the server builds them:
    // strings verbatim, numbers as Int64 invariant, null/undefined or a
    // non-numeric value as "", and a missing serverTime as "0".

    private static string ReadCanonString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var p)) return "";
        return p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
    }

    private static string ReadCanonExpires(JsonElement root)
    {
        if (!root.TryGetProperty("expiresAt", out var p)) return "";
        if (p.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return "";
        if (p.ValueKind == JsonValueKind.Number)
        {
            if (p.TryGetInt64(out var n)) return n <= 0 ? "" : n.ToString(CultureInfo.InvariantCulture);
            return "";
        }
        if (p.ValueKind == JsonValueKind.String)
        {
            var text = (p.GetString() ?? "").Trim();
            if (text.Length == 0) return "";
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n <= 0 ? "" : n.ToString(CultureInfo.InvariantCulture);
            return "";
        }
        // Object/array/bool.
        return "";
    }

    private static string ReadCanonServerTime(JsonElement root)
    {
        // A missing serverTime signs as "0".
        if (!root.TryGetProperty("serverTime", out var p)) return "0";
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n))
            return n.ToString(CultureInfo.InvariantCulture);
        if (p.ValueKind == JsonValueKind.String)
        {
            var text = p.GetString() ?? "0";
            return text.Length == 0 ? "0" : text;
        }
        // null, object, array, bool → "0"
        return "0";
    }

    /// <summary>
    /// Apply entitlement from a signed sign-in response. Fail closed: no
    /// valid v2 signature → free tier.
    /// </summary>
    internal static void ApplyTierFromSession(JsonElement root, string? expectedDevice = null)
    {
        try
        {
            var fmt = VerifySignedSessionFormat(root, expectedDevice ?? MachineId);
            if (fmt == SigFormat.None)
            {
                Trace("License.ApplyTierFromSession: Antwort nicht signiert – Stufe bleibt Free");
                Tier.Apply("free", null, null);
                return;
            }
            // A v1 response has no signed `tier`, so it degrades to free
            // rather than trusting an unsigned string.
            if (fmt == SigFormat.V1)
            {
                Trace("License.ApplyTierFromSession: v1-Antwort ohne signierte Stufe – Free");
                Tier.Apply("free", null, null);
                return;
            }
            var tier = ReadCanonString(root, "tier");
            var pages = new List<string>();
            var locked = new List<string>();
            if (root.TryGetProperty("pages", out var pagesEl) && pagesEl.ValueKind == JsonValueKind.Array)
                foreach (var el in pagesEl.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String) pages.Add(el.GetString() ?? "");
            if (root.TryGetProperty("locked", out var lockedEl) && lockedEl.ValueKind == JsonValueKind.Array)
                foreach (var el in lockedEl.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String) locked.Add(el.GetString() ?? "");
            Tier.Apply(tier, pages.Count > 0 ? pages : null, locked.Count > 0 ? locked : null);
        }
        catch (Exception ex)
        {
            Trace($"License.ApplyTierFromSession: {ex.Message}");
        }
    }

    internal static void ApplyTierFromSession(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            ApplyTierFromSession(doc.RootElement);
        }
        catch (Exception ex)
        {
            Trace($"License.ApplyTierFromSession(json): {ex.Message}");
        }
    }

    /// <summary>Startup: applies the tier of a stored verified session; does not unlock.</summary>
    public static void RestoreTierOnStartup()
    {
        ApplyStoredTier();
    }

    /// <summary>
    /// True when the in-memory/stored signed session is still inside its valid window.
    /// </summary>
    internal static bool GrantFresh()
    {
        var json = _lastSessionJson;
        if (json is null || !GrantUsable(json))
            json = LoadVerifiedSessionJson();
        return json is not null && GrantUsable(json);
    }

    private static bool GrantUsable(string json)
        => VerifySignedSession(json, MachineId)
           && !SessionExpired(json)
           && !SessionStale(json)
           && TokenMatchesGrant(json);

    private static bool TokenMatchesGrant(string json)
    {
        if (string.IsNullOrEmpty(_deviceToken)) return true;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var tok = ReadCanonString(doc.RootElement, "deviceToken");
            if (tok.Length == 0) return true;
            return tok.Equals(_deviceToken, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    internal static bool SessionExpired(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var exp = ReadCanonExpires(doc.RootElement);
            if (exp.Length == 0 || exp == "0") return false;
            if (!long.TryParse(exp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var secs) || secs <= 0)
                return true;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return secs < now - 60;
        }
        catch { return true; }
    }

    internal static void LogClockSkew(string anlass, string json)
    {
        try
        {
            var skew = GrantClockSkew(json);
            var appNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var doc = JsonDocument.Parse(json);
            var serverTime = ReadCanonServerTime(doc.RootElement);
            Trace($"Uhr: {anlass} – serverTime={serverTime} appUhr={appNow}"
                + (skew.HasValue ? $" Abweichung={(int)skew.Value.TotalSeconds} s"
                                 : " Abweichung nicht messbar"));
        }
        catch (Exception ex)
        {
            Trace($"License.LogClockSkew: {ex.Message}");
        }
    }

    /// <summary>Δ vs this machine's UTC clock; null if the body has no parseable epoch.</summary>
    internal static TimeSpan? GrantClockSkew(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var serverTime = ReadCanonServerTime(doc.RootElement);
            if (!long.TryParse(serverTime, NumberStyles.Integer, CultureInfo.InvariantCulture, out var serverUnix)
                || serverUnix <= 0)
                return null;
            return TimeSpan.FromSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - serverUnix);
        }
        catch { return null; }
    }

    // serverTime is part of the signed canonical string. A missing/unreadable time
    // counts as stale; a server time more than 2 min ahead of this clock or older
    // than 24 h is not accepted as a live answer.
    internal static bool SessionStale(string json)
    {
        var skew = GrantClockSkew(json);
        if (!skew.HasValue) return true;
        var secs = (long)skew.Value.TotalSeconds;
        if (-secs > GrantForwardToleranceSeconds) return true;
        return secs > GrantBackdateToleranceSeconds;
    }

    /// <summary>Verify a signed session answer, apply its tier and unlock on success.</summary>
    public static LicenseResult AcceptSignedSessionJson(string json)
    {
        if (!VerifySignedSession(json, MachineId))
        {
            Trace("Sitzungsantwort: Signatur ungültig oder fehlt");
            Forget();
            return LicenseResult.Failure(Loc.T("licReject"), null);
        }

        if (SessionExpired(json) || SessionStale(json))
        {
            var clockSkew = GrantClockSkew(json);
            LogClockSkew("Sitzungsantwort abgelehnt", json);
            Trace("Sitzungsantwort: abgelehnt – "
                  + (clockSkew is null
                     ? "Zeitstempel fehlt oder unlesbar"
                     : $"Uhr weicht {(int)clockSkew.Value.TotalMinutes} min ab"));
            _activated = false;
            return LicenseResult.Failure(SessionRejectMessage(json), null);
        }

        ApplyTierFromSession(json);
        // Cached copy without embedded catalog material.
        RememberVerifiedSession(StripEmbeddedCatalog(json));
        _activated = true;
        if (!string.IsNullOrEmpty(_deviceToken) && _deviceToken.Length == 64)
            CatalogUnlock.TryOpenEmbedded(json, _deviceToken);
        return LicenseResult.Success(Loc.T("licOk"));
    }

    /// <summary>
    /// Copy of the JSON object without the embedded "catalog" property.
    /// </summary>
    private static string StripEmbeddedCatalog(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || !json.Contains("\"catalog\"", StringComparison.Ordinal))
            return json;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("catalog", out _))
                return json;
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.NameEquals("catalog")) continue;
                    p.WriteTo(w);
                }
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch { return json; }
    }

    /// <summary>Persist the verified session JSON so startup can re-verify without logging in again.</summary>
    internal static void RememberVerifiedSession(string json)
    {
        var clean = StripEmbeddedCatalog(json);
        if (string.IsNullOrWhiteSpace(clean) || clean.Length > MaxFileBytes)
            return;
        _lastSessionJson = clean;
        try
        {
            File.WriteAllText(SessionGrantPath, ProtectForUser(clean), Encoding.UTF8);
        }
        catch (Exception ex) { Trace($"License.RememberVerifiedSession: {ex.Message}"); }
    }

    internal static void ApplyStoredTier()
    {
        try
        {
            var json = LoadVerifiedSessionJson();
            if (!string.IsNullOrWhiteSpace(json))
                ApplyTierFromSession(json);
        }
        catch (Exception ex) { Trace($"License.ApplyStoredTier: {ex.Message}"); }
    }

    internal static string? LoadVerifiedSessionJson()
    {
        if (_lastSessionJson is not null && VerifySignedSession(_lastSessionJson, MachineId))
            return _lastSessionJson;
        try
        {
            if (!File.Exists(SessionGrantPath)) return null;
            var raw = File.ReadAllText(SessionGrantPath, Encoding.UTF8);
            if (raw.Length == 0 || raw.Length > 8192) return null;
            string json;
            if (raw.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                var plain = UnprotectForUser(raw[ProtectedPrefix.Length..].Trim());
                if (plain is null) return null;
                json = plain;
            }
            else
            {
                json = raw;
            }
            if (!VerifySignedSession(json, MachineId)) return null;
            _lastSessionJson = json;
            return json;
        }
        catch (Exception ex) { Trace($"License.LoadVerifiedSessionJson: {ex.Message}"); return null; }
    }
}
