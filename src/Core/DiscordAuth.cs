using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvidex.Core;

/// <summary>
/// Anmeldung mit dem eigenen Discord-Konto – nach verbreitetem Muster: im Browser,
/// bestätigt, zurück in die App. Die Sitzung kommt vom Lizenzserver, der den Code
/// mit Discord tauscht.
///
/// Absichtlich klein und ohne neue Pakete: System.Net.Sockets für den eng
/// begrenzten Rückkanal, System.Security.Cryptography für PKCE, der den
/// Code-Austausch absichert.
/// </summary>
public static class DiscordAuth
{
    /// <summary>
    /// Settings as read from /v1/auth/config: Scope falls back to "identify", an empty SessionSpki
    /// skips the key check in LoginAsync, and an empty AuthorizeUrl makes BuildAuthorizeUrl use the
    /// fixed Discord address.
    /// </summary>
    public sealed record AuthConfig(
        string ClientId,
        string RedirectUri,
        string Scope,
        string AuthorizeUrl,
        string SessionSpki = "");

    /// <summary>
    /// Optionaler Ausgabe-Weg – ohne Wert öffnet der Standard-Browser.
    /// </summary>
    internal static Func<string, Task>? BrowserOverride { get; set; }

    /// <summary>
    /// Only a result with Ok true fills the account fields. SignedSessionJson then holds the raw
    /// server response body; a failure sets only Error.
    /// </summary>
    public sealed record LoginResult(
        bool Ok,
        string DeviceToken = "",
        string DiscordId = "",
        string UserName = "",
        long? ExpiresAt = null,
        string Error = "",
        string SignedSessionJson = "");

    // Kurzzeitvorrat der Einstellungen (zehn Minuten), damit die Anmeldung
    // sie nicht jedes Mal neu abrufen muss.
    private static readonly object WarmGate = new();
    /// <summary>
    /// Holds only non-null configs; a failed fetch never replaces or clears it.
    /// </summary>
    private static AuthConfig? _warm;
    /// <summary>
    /// UTC time of the last successful fetch; it is compared against the ten-minute lifetime.
    /// </summary>
    private static DateTime _warmAt;
    /// <summary>
    /// Only WarmUp assigns this task; GetConfigAsync joins it while it is still running.
    /// </summary>
    private static Task<AuthConfig?>? _warmInflight;

    /// <summary>
    /// Holt sich die Einstellungen im Voraus, damit die Anmeldung selbst sie schon
    /// aus dem Vorrat nimmt. Merkt fehlgeschlagene Abrufe nicht vor – folgt kurz
    /// darauf die Anmeldung, holt sie die Einstellungen noch einmal.
    /// </summary>
    internal static void WarmUp()
    {
        // The lock makes check and start one step, so two concurrent WarmUp calls start only one
        // fetch.
        lock (WarmGate)
        {
            // For example, a config cached nine minutes ago returns here, while one cached eleven
            // minutes ago falls through to a new fetch.
            if (_warm != null && DateTime.UtcNow - _warmAt < TimeSpan.FromMinutes(10)) return;
            // A running fetch is not duplicated; a finished one, whether it succeeded or failed,
            // lets a new one start.
            if (_warmInflight is { IsCompleted: false }) return;
            // The task is started but not awaited, with CancellationToken.None so that no single
            // caller can cancel the shared fetch; its result reaches the cache through
            // FetchAndCacheConfigAsync.
            _warmInflight = FetchAndCacheConfigAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Holt die Einstellungen und schreibt einen gelungenen Abruf in den Vorrat –
    /// gemeinsam zu benutzen von <see cref="WarmUp"/> und dem echten Abruf.
    /// </summary>
    private static async Task<AuthConfig?> FetchAndCacheConfigAsync(CancellationToken ct)
    {
        // A null here means the fetch failed, because FetchConfigCoreAsync turns every error into
        // null.
        var config = await FetchConfigCoreAsync(ct).ConfigureAwait(false);
        if (config != null)
        {
            // The same lock as the readers, so _warm and _warmAt always change together.
            lock (WarmGate) { _warm = config; _warmAt = DateTime.UtcNow; }
        }
        return config;
    }

    /// <summary>
    /// Einstellungen vom Server. Ein gescheiterter Abruf liefert <c>null</c>
    /// und bekommt keinen Vorratsplatz.
    /// </summary>
    public static async Task<AuthConfig?> GetConfigAsync(CancellationToken ct = default)
    {
        // Captured under the lock and awaited outside it, because an await cannot happen inside a
        // lock block.
        Task<AuthConfig?>? inflight;
        lock (WarmGate)
        {
            // A fresh cache entry answers without any network access.
            if (_warm != null && DateTime.UtcNow - _warmAt < TimeSpan.FromMinutes(10))
                return _warm;
            // Only a WarmUp fetch that is still running is joined; a finished one has already
            // written its result to the cache or failed.
            inflight = _warmInflight is { IsCompleted: false } ? _warmInflight : null;
        }
        // Läuft schon ein Abruf, wird auf dessen Ergebnis gewartet; scheitert
        // er, folgt ein eigener Abruf.
        if (inflight != null)
        {
            // WaitAsync(ct) lets this caller give up its own wait without cancelling the shared
            // fetch, which runs with CancellationToken.None.
            var fetched = await inflight.WaitAsync(ct).ConfigureAwait(false);
            // A null from the shared fetch is not trusted as final, so the method falls through to
            // its own fetch.
            if (fetched != null) return fetched;
        }
        // Its own fetch uses the caller's token and is cached when it succeeds, just like a WarmUp
        // fetch.
        return await FetchAndCacheConfigAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every exception and every non-success status become null, so callers only have to test for
    /// null.
    /// </summary>
    private static async Task<AuthConfig?> FetchConfigCoreAsync(CancellationToken ct = default)
    {
        try
        {
            // The factory builds a fresh HttpRequestMessage for each send, because one request
            // message cannot be sent twice.
            using var response = await License.SendResilientAsync(
                () => new HttpRequestMessage(HttpMethod.Get,
                        License.ServerUrl + "/v1/auth/config"),
                retryOnGatewayError: true, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // A missing clientId makes the whole config null. A clientId that is JSON null becomes
            // "", which LoginAsync rejects with authNoClient; a non-string value throws and is
            // caught as null.
            if (!root.TryGetProperty("clientId", out var ci)) return null;
            // A missing redirectUri becomes "", which IsAllowedRedirectUri later rejects, so only
            // clientId is strictly required at this stage.
            return new AuthConfig(
                ci.GetString() ?? "",
                root.TryGetProperty("redirectUri", out var ru) ? ru.GetString() ?? "" : "",
                root.TryGetProperty("scope", out var sc) ? sc.GetString() ?? "identify" : "identify",
                root.TryGetProperty("authorizeUrl", out var au) ? au.GetString() ?? "" : "",
                root.TryGetProperty("sessionSpki", out var spki) ? spki.GetString() ?? "" : "");
        }
        catch (Exception ex)
        {
            // Only the message is logged; the caller just sees null.
            Log.Write("DiscordAuth.GetConfig: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Der ganze Ablauf: öffnen → Rückkanal hören → Code abholen → Bestätigung.
    /// </summary>
    public static async Task<LoginResult> LoginAsync(
        string deviceId,
        Action<string>? status = null,
        CancellationToken ct = default)
    {
        // Cancellation while joining a running prefetch surfaces as an exception here, outside the
        // try block further down.
        var config = await GetConfigAsync(ct).ConfigureAwait(false);
        if (config == null)
            return new LoginResult(false, Error: Loc.T("authNoServer"));
        // An empty client id would give an authorize URL that cannot work, so the login stops
        // before any listener or browser is started.
        if (string.IsNullOrWhiteSpace(config.ClientId))
            return new LoginResult(false, Error: Loc.T("authNoClient"));

        // Der Rückkanal muss auf die feste lokale Anschrift zeigen, sonst
        // landete der Rücksprungcode an einem fremden Ort.
        if (!IsAllowedRedirectUri(config.RedirectUri))
            return new LoginResult(false, Error: Loc.T("authLocal"));

        // Der Sitzungsschlüssel des Servers muss zu dem der App passen.
        if (!string.IsNullOrWhiteSpace(config.SessionSpki)
            && !FixedEqual(config.SessionSpki.Trim(), License.SessionSpkiBase64))
        {
            // Checked only when the server sends a key; the trimmed value must match
            // License.SessionSpkiBase64 byte for byte.
            Log.Write("DiscordAuth.Login: sessionSpki passt nicht zur App");
            return new LoginResult(false, Error: Loc.T("authKeyMismatch"));
        }

        // PKCE: nur wer den Verifier kennt, kann den Code einlösen.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The verifier is 32 random bytes, which gives 43 Base64Url characters; the S256 challenge
        // is the Base64Url of SHA-256 over those ASCII characters, so only the verifier, sent
        // later, can redeem the code.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state is 16 random bytes, which gives 22 characters; the listener accepts a callback
        // only when it carries this exact value, tying the redirect to this attempt.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Built before the listener starts, so a failure to bind the port never reaches the
        // browser step.
        var authorizeUrl = BuildAuthorizeUrl(config, challenge, state);

        // Exceptions from the wait, the HTTP exchange and JSON parsing end up in the catch at the
        // bottom and are mapped by DescribeLoginFailure.
        try
        {
            LoopbackListener listener;
            try
            {
                // Binding fails when the fixed port is taken; that SocketException becomes the
                // authPort message through DescribeCallbackProblem.
                listener = new LoopbackListener(config.RedirectUri);
            }
            catch (Exception ex)
            {
                Log.Write("DiscordAuth.Login: Rückkanal nicht verfügbar – " + ex);
                return new LoginResult(false, Error: DescribeCallbackProblem(config.RedirectUri, ex));
            }

            // Disposal stops the TCP listener on every return path below, which frees the fixed
            // port for the next attempt.
            using (listener)
            {
                // Der Rückkanal lauscht schon, bevor der Browser geöffnet wird.
                var waitTask = listener.WaitForCodeAsync(
                    state,
                    TimeSpan.FromMinutes(3),
                    ct);
                // Only logs when the wait task faults; the await further down still sees the same
                // outcome.
                waitTask.ContinueWith(
                    t => Log.Write("DiscordAuth.Login: Rückkanal abgebrochen – "
                        + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
                try
                {
                    // An override replaces the browser entirely; its exceptions are caught below
                    // like those of TryOpenBrowser.
                    if (BrowserOverride != null)
                    {
                        await BrowserOverride(authorizeUrl).ConfigureAwait(false);
                    }
                    else if (!await Task.Run(() => TryOpenBrowser(authorizeUrl)).ConfigureAwait(false))
                    {
                        // Ließ sich kein Browser öffnen, wird die Anschrift angezeigt.
                        status?.Invoke(Loc.F("authBrowser", authorizeUrl));
                    }
                }
                catch (Exception ex)
                {
                    // A browser failure does not end the login: the address goes to the status
                    // callback, and the listener keeps waiting for a callback that can come from a
                    // browser opened by hand.
                    Log.Write("DiscordAuth.Login: Browser ließ sich nicht öffnen – " + ex);
                    status?.Invoke(Loc.F("authBrowser", authorizeUrl));
                }

                // Returns after a callback, after three minutes, or when ct is cancelled.
                var callback = await waitTask.ConfigureAwait(false);
                // The callback error text is passed through unchanged as the login error.
                if (!callback.Ok) return new LoginResult(false, Error: callback.Error);

                // From here the code is exchanged with the server.
                status?.Invoke(Loc.T("authCheck"));

                // The redirect URI is sent again because the OAuth code exchange requires the same
                // value that was used in the authorization request.
                var payload = new LoginRequest(callback.Code, verifier, config.RedirectUri,
                    deviceId, "1.3.3", true);

                // retryOnGatewayError is false here, unlike the config fetch; an OAuth
                // authorization code can be redeemed only once.
                using var response = await License.SendResilientAsync(() => new HttpRequestMessage(
                        HttpMethod.Post, License.ServerUrl + "/v1/auth/discord")
                    { Content = JsonContent.Create(payload,
                        DiscordAuthJsonContext.Default.LoginRequest) },
                    retryOnGatewayError: false, ct).ConfigureAwait(false);

                // The body is read before the status check so that ReadError can use it for
                // non-success responses as well.
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Only the status and body length are logged, never the body, which carries the
                // device token.
                Log.Write($"DiscordAuth.Login: Serverantwort {(int)response.StatusCode} ({body.Length} Zeichen)");
                if (!response.IsSuccessStatusCode)
                    return new LoginResult(false, Error: ReadError(body, response.StatusCode));

                // A body that is not JSON throws here and reaches the outer catch, where
                // DescribeLoginFailure maps it to authJson.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // An explicit "ok": false counts as failure even with a 2xx status; a missing "ok"
                // property is allowed.
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                    return new LoginResult(false, Error: ReadError(body, response.StatusCode));

                // Die Sitzung muss mit dem Schlüssel der App signiert sein und
                // zur Geräteskennung passen.
                if (!License.VerifySignedSession(root, deviceId))
                {
                    // A failed check returns before ApplyTierFromSession, so an unverified session
                    // never sets the tier.
                    Log.Write("DiscordAuth.Login: Sitzungssignatur ungültig oder Schlüssel passt nicht");
                    return new LoginResult(false, Error: Loc.T("authBadSig"));
                }

                // Die Sitzung trägt die Lizenzstufe.
                License.ApplyTierFromSession(root);

                // A deviceToken that is not a JSON string becomes "", which the length check then
                // rejects.
                var deviceToken = root.TryGetProperty("deviceToken", out var dt)
                    && dt.ValueKind == JsonValueKind.String
                    ? (dt.GetString() ?? "").Trim() : "";
                // Exactly 64 hex characters are required; for example, a 63-character token or one
                // containing "g" fails.
                if (deviceToken.Length != 64 || !License.IsHex(deviceToken))
                    return new LoginResult(false, Error: Loc.T("authBadToken"));

                // Name and id default to "" when missing, expiresAt is read only when it is a
                // number, and the whole body is kept as SignedSessionJson.
                return new LoginResult(true,
                    deviceToken,
                    root.TryGetProperty("discordId", out var did) ? did.GetString() ?? "" : "",
                    root.TryGetProperty("username", out var un) ? un.GetString() ?? "" : "",
                    root.TryGetProperty("expiresAt", out var expires) && expires.ValueKind == JsonValueKind.Number
                        ? expires.GetInt64() : null,
                    "",
                    body);
            }
        }
        catch (Exception ex)
        {
            // The full exception, including its stack trace, goes to the log, while the user gets
            // the short text.
            Log.Write("DiscordAuth.Login: " + ex);
            return new LoginResult(false, Error: DescribeLoginFailure(ex));
        }
    }

    /// <summary>
    /// Übersetzt eine Anmeldeausnahme in einen verständlichen Hinweis.
    /// </summary>
    public static string DescribeLoginFailurePublic(Exception ex) => DescribeLoginFailure(ex);

    /// <summary>
    /// The checks run in order and the first match wins. Because ex.ToString() also covers inner
    /// exceptions and stack frames, a failure whose text mentions JSON anywhere maps to authJson
    /// before the SSL or socket checks are reached.
    /// </summary>
    private static string DescribeLoginFailure(Exception ex)
    {
        var text = ex.ToString();
        if (text.Contains("JSON", StringComparison.OrdinalIgnoreCase)
            || ex is System.Text.Json.JsonException
            || text.Contains("'<' is an invalid start", StringComparison.OrdinalIgnoreCase))
            return Loc.T("authJson");

        if (text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            || text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AuthenticateAsClient", StringComparison.OrdinalIgnoreCase))
            return Loc.T("authSsl");

        // Only a SocketException directly inside the HttpRequestException counts as unreachable.
        if (ex is HttpRequestException && ex.InnerException is SocketException)
            return Loc.T("licUnreach");

        // Both HttpClient timeouts and cancellation through ct arrive as TaskCanceledException; a
        // plain OperationCanceledException falls through to authAbort.
        if (ex is TaskCanceledException || ex is TimeoutException)
            return Loc.T("licTimeout");

        // Fallback: the text shows only the exception type name.
        return Loc.F("authAbort", ex.GetType().Name);
    }

    /// <summary>
    /// Port stays 0 when the URI cannot be parsed; after the check in LoginAsync it is always
    /// CallbackPort.
    /// </summary>
    private static string DescribeCallbackProblem(string redirectUri, Exception ex)
    {
        var port = 0;
        try { port = new Uri(redirectUri).Port; }
        catch { /* Anschluss unbekannt */ }
        // A SocketException here comes from binding the listener, typically because another
        // process holds the port.
        if (ex is SocketException)
            return Loc.F("authPort", port);
        return Loc.F("authRedirect", ex.GetType().Name);
    }

    /// <summary>
    /// Ort der Anmeldung aus dem Server: nur https und nur Discord. Die Anmeldung
    /// darf den Browser nicht auf Seiten jedweden Absenders führen.
    /// </summary>
    public static bool IsAllowedAuthorizeUrl(string url)
    {
        // Empty counts as allowed because BuildAuthorizeUrl then uses its fixed Discord address
        // instead.
        if (string.IsNullOrWhiteSpace(url)) return true; // Fehlwert = der feste Discord-Ort
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Plain http is rejected, so only an encrypted connection is opened in the browser.
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        var host = uri.Host;
        // Exact host match on four names: "sub.discord.com" is rejected, and port and path are not
        // checked.
        return host.Equals("discord.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("www.discord.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("discordapp.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("www.discordapp.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ort des Rückkanals – Einstellungen sind nicht unantastbar. Ein Server,
    /// der die Anmeldung starten kann, soll nicht auch den Ort bestimmen,
    /// an dem der Rücksprungcode landet.
    /// </summary>
    public static bool IsAllowedRedirectUri(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp) return false;
        if (!uri.Host.Equals("127.0.0.1", StringComparison.Ordinal)) return false;
        if (uri.Port != CallbackPort) return false;
        // The path comparison is case-sensitive, and the query string is not checked.
        return uri.AbsolutePath.TrimEnd('/') == "/dalvidex";
    }

    private static string BuildAuthorizeUrl(AuthConfig config, string challenge, string state)
    {
        // Both conditions are needed: an empty URL passes IsAllowedAuthorizeUrl but must still
        // fall back to the default.
        var baseUrl = IsAllowedAuthorizeUrl(config.AuthorizeUrl) && !string.IsNullOrWhiteSpace(config.AuthorizeUrl)
            ? config.AuthorizeUrl
            : "https://discord.com/oauth2/authorize";
        // Every value from the server or from random data is escaped before it goes into the query
        // string.
        return baseUrl +
            "?client_id=" + Uri.EscapeDataString(config.ClientId) +
            "&response_type=code" +
            "&scope=" + Uri.EscapeDataString(config.Scope) +
            "&redirect_uri=" + Uri.EscapeDataString(config.RedirectUri) +
            "&code_challenge=" + Uri.EscapeDataString(challenge) +
            "&code_challenge_method=S256" +
            "&state=" + Uri.EscapeDataString(state);
    }

    /// <summary>
    /// URL-safe alphabet without '=' padding, the form PKCE uses for the verifier and the
    /// challenge; for example, 32 bytes give 44 Base64 characters, of which one '=' is dropped.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// The mapping of status and body to text is left entirely to License.MapError.
    /// </summary>
    private static string ReadError(string body, HttpStatusCode status) =>
        License.MapError(status, body);

    // ───────── konstantzeitiger Vergleich ─────────

    /// <summary>
    /// Längenvergleich, dann konstantzeitig über die UTF-8-Bytes.
    /// </summary>
    internal static bool FixedEqual(string a, string b)
    {
        // Null is treated as "", so null and "" compare equal.
        a ??= ""; b ??= "";
        var x = Encoding.UTF8.GetBytes(a);
        var y = Encoding.UTF8.GetBytes(b);
        // Different lengths return false at once; for equal lengths the time does not depend on
        // where the bytes differ.
        return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
    }

    /// <summary>
    /// Öffnet die Anschrift im Browser und probiert dabei nacheinander mehrere Wege.
    /// </summary>
    internal static bool TryOpenBrowser(string url, int settleMs = 120)
    {
        // Nur https und der lokale Rückkanal werden geöffnet.
        if (!(url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)))
            return false;
        // Tried in order: shell execute, explorer.exe, and the rundll32 URL handler; the first one
        // that does not fail wins. The URL is quoted for the two command-line forms.
        var candidates = new List<(string Name, ProcessStartInfo Info)>
        {
            ("Shell", new ProcessStartInfo(url) { UseShellExecute = true }),
            ("explorer", new ProcessStartInfo("explorer.exe", "\"" + url + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
            }),
            ("rundll32",  new ProcessStartInfo("rundll32.exe",
                                "url.dll,FileProtocolHandler \"" + url + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
            }),
        };
        // Alle Versuche zusammen bleiben unter 1200 ms.
        var budget = Stopwatch.StartNew();
        // The budget is checked before each attempt, so no new attempt starts once 1200 ms have
        // passed, although a slow attempt can still finish after that.
        foreach (var (name, info) in candidates)
        {
            if (budget.ElapsedMilliseconds > 1200)
            {
                Log.Write("DiscordAuth.Browser: Zeitbudget erschöpft");
                break;
            }
            try
            {
                using var started = Process.Start(info);
                if (started == null)
                {
                    // Über die Shell übernimmt ein laufender Browser die Anschrift: geöffnet, nur ohne neuen Prozess.
                    if (info.UseShellExecute)
                    {
                        Log.Write($"DiscordAuth.Browser: über {name} angestoßen");
                        return true;
                    }
                    // Without shell execute, a null process means nothing started, so the next way
                    // is tried.
                    Log.Write($"DiscordAuth.Browser [{name}]: kein Prozess gestartet");
                    continue;
                }
                try
                {
                    // The settle window counts from the start of all attempts. For example, with
                    // settleMs 120 and 30 ms already used it waits 90 ms; after 120 ms it waits 0
                    // and the exit code is not checked.
                    var wait = (int)Math.Max(0, settleMs - budget.ElapsedMilliseconds);
                    // Only a non-zero exit within the window rejects a way; a process still
                    // running or exiting with 0 counts as opened.
                    if (wait > 0 && started.WaitForExit(wait) && started.ExitCode != 0)
                    {
                        Log.Write($"DiscordAuth.Browser [{name}]: Fehlercode {started.ExitCode}");
                        continue;
                    }
                }
                catch (Exception ex) { Log.Write($"DiscordAuth.Browser [{name}]: Prüfung – {ex.Message}"); }
                Log.Write($"DiscordAuth.Browser: über {name} angestoßen");
                return true;
            }
            catch (Exception ex)
            {
                // An exception from Process.Start moves on to the next way.
                Log.Write($"DiscordAuth.Browser [{name}]: {ex.Message}");
            }
        }
        // All three ways failed or the budget ran out; LoginAsync then shows the address instead.
        Log.Write("DiscordAuth.Browser: kein Weg hat gegriffen");
        return false;
    }

    // ───────── Rückkanal: nur 127.0.0.1, nur der Einbahnpfad ─────────

    /// <summary>
    /// Fester Anschluss des Rückkanals.
    /// </summary>
    private const int CallbackPort = 53134;

    /// <summary>
    /// Serves one connection at a time on the loopback address, reads only the first chunk of each
    /// request, answers it, and closes it before accepting the next.
    /// </summary>
    private sealed class LoopbackListener : IDisposable
    {
        private readonly TcpListener _tcp;

        public LoopbackListener(string redirectUri)
        {
            // redirectUri ist vorher auf eine feste Form geprüft.
            var uri = new Uri(redirectUri);
            // Binds to IPAddress.Loopback with the port from the URI, not its host; Start throws
            // if the port is taken, which the constructor call in LoginAsync catches.
            _tcp = new TcpListener(IPAddress.Loopback, uri.Port);
            _tcp.Start();
        }

        public sealed record Callback(bool Ok, string Code, string Error);

        public async Task<Callback> WaitForCodeAsync(
            string expectedState, TimeSpan timeout, CancellationToken ct)
        {
            // Cancelled by the caller's token or after the timeout, three minutes when called from
            // LoginAsync.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cancel.CancelAfter(timeout);
            try
            {
                // Keeps serving connections until one of them looks like the redirect.
                while (!cancel.IsCancellationRequested)
                {
                    // Disposing the client at the end of each pass closes that connection after
                    // its response.
                    using var client = await _tcp.AcceptTcpClientAsync(cancel.Token).ConfigureAwait(false);
                    using var stream = client.GetStream();
                    // The request line must fit in the first read of at most 4096 bytes; the rest
                    // of the request is never read.
                    var buffer = new byte[4096];
                    int read;
                    try
                    {
                        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                        // A two-second limit per read keeps one silent connection from blocking
                        // the serial loop.
                        readCts.CancelAfter(TimeSpan.FromSeconds(2));
                        read = await stream.ReadAsync(buffer, readCts.Token).ConfigureAwait(false);
                    }
                    // Eine stumme oder abgebrochene Verbindung beendet die Anmeldung nicht.
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // Only the per-read limit fired; when the outer token has fired, the
                        // filter is false and the exception reaches the outer catch as a timeout.
                        continue;
                    }
                    catch (Exception) when (!cancel.IsCancellationRequested)
                    {
                        // A broken connection is skipped the same way, as long as the overall wait
                        // is not over.
                        continue;
                    }
                    // A connection closed without data is skipped.
                    if (read <= 0) continue;

                    // For example, "GET /dalvidex?code=abc&state=xyz HTTP/1.1" splits into three
                    // parts, and the target is "/dalvidex?code=abc&state=xyz".
                    var requestLine = Encoding.ASCII.GetString(buffer, 0, read)
                        .Split('\n')[0].Trim();
                    // GET /dalvidex?code=…&state=… HTTP/1.1
                    var parts = requestLine.Split(' ');
                    // A malformed line gives an empty target, which the check below treats as a
                    // foreign request.
                    var target = parts.Length >= 2 ? parts[1] : "";

                    // Fremde Zugriffe (etwa nach einem Symbolbild) bekommen eine
                    // leere Antwort; danach wird weiter auf den Rücksprung gewartet.
                    if (!target.Split('?')[0].TrimEnd('/')
                            .Equals("/dalvidex", StringComparison.OrdinalIgnoreCase)
                        && !target.Contains("code=", StringComparison.Ordinal)
                        && !target.Contains("error=", StringComparison.Ordinal))
                    {
                        // The 204 goes only to a target whose path is not /dalvidex
                        // (case-insensitive, trailing slash ignored) and that contains neither
                        // "code=" nor "error="; "/favicon.ico" gets it, but any path containing
                        // "code=" is handled as the redirect.
                        var empty = Encoding.ASCII.GetBytes(
                            "HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n");
                        // A failed write is ignored because the loop moves on anyway.
                        try { await stream.WriteAsync(empty, cancel.Token).ConfigureAwait(false); }
                        catch { /* nicht wichtig */ }
                        continue;
                    }

                    var parsed = requestLine.Split('?')[0];
                    // Only the part before '?' is logged, cut to 60 characters, so code and state
                    // never reach the log.
                    Log.Write("DiscordAuth: Rücksprung erhalten (" + (parsed.Length > 60 ? parsed[..60] : parsed) + ")");

                    var query = ParseQuery(target);
                    query.TryGetValue("code", out var code);
                    query.TryGetValue("state", out var state);
                    query.TryGetValue("error", out var error);

                    // This only picks the page shown in the browser; the returned result comes
                    // from the checks after the response.
                    var ok = string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(code)
                        && !string.IsNullOrEmpty(state) && FixedEqual(state, expectedState);

                    var html = ok
                        ? Page(Loc.T("authPageOk"), Loc.T("authPageOkBody"), true)
                        : Page(Loc.T("authPageFail"), Loc.T("authPageFailBody"), false);

                    // Content-Length counts UTF-8 bytes, not characters, which matters for the
                    // umlauts in the German texts.
                    var bytes = Encoding.UTF8.GetBytes(html);
                    var header = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                        "Content-Length: " + bytes.Length + "\r\n" +
                        "Connection: close\r\nCache-Control: no-store\r\n\r\n");
                    // The page is written and flushed before returning, so the browser shows it
                    // before the connection closes.
                    await stream.WriteAsync(header, cancel.Token).ConfigureAwait(false);
                    await stream.WriteAsync(bytes, cancel.Token).ConfigureAwait(false);
                    await stream.FlushAsync(cancel.Token).ConfigureAwait(false);

                    // Checked in order error, code, state: "error=access_denied" gives
                    // authDiscordCancel even when the state is also wrong.
                    if (!string.IsNullOrEmpty(error))
                        return new Callback(false, "", Loc.T("authDiscordCancel"));
                    if (string.IsNullOrEmpty(code))
                        return new Callback(false, "", Loc.T("authNoCode"));
                    // A missing state arrives as null and compares as "", so it fails against the
                    // non-empty expected value.
                    if (!FixedEqual(state, expectedState))
                        return new Callback(false, "", Loc.T("authState"));
                    return new Callback(true, code, "");
                }
                // Reached when cancellation lands between two connections.
                return new Callback(false, "", Loc.T("authTimeout"));
            }
            catch (OperationCanceledException)
            {
                // Cancellation during accept or read, whether from the timeout or from the caller,
                // both end as authTimeout.
                return new Callback(false, "", Loc.T("authTimeout"));
            }
            catch (Exception ex)
            {
                Log.Write("DiscordAuth.Listener: " + ex.Message);
                // Any other failure, for example a write to a closed connection, ends the wait
                // with authLocal.
                return new Callback(false, "", Loc.T("authLocal"));
            }
        }

        /// <summary>
        /// Same comparison as the outer FixedEqual, with nullable parameters for the TryGetValue
        /// results.
        /// </summary>
        private static bool FixedEqual(string? a, string? b)
        {
            a ??= ""; b ??= "";
            var x = Encoding.UTF8.GetBytes(a);
            var y = Encoding.UTF8.GetBytes(b);
            return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
        }

        /// <summary>
        /// Keys and values are URL-decoded, and '+' becomes a space only in values; a later
        /// duplicate key overwrites an earlier one, a pair without '=' gets "", and an undecodable
        /// pair is dropped. For example, "?code=a%2Bb&amp;state=x+y" gives code "a+b" and state "x
        /// y".
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string target)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var qIndex = target.IndexOf('?');
            // No '?' or a trailing '?' gives an empty dictionary, so code and state end up null.
            if (qIndex < 0 || qIndex == target.Length - 1) return result;
            var query = target[(qIndex + 1)..];
            foreach (var pair in query.Split('&'))
            {
                var kv = pair.Split('=', 2);
                // Empty pieces, such as from "&&" or a leading "=", are skipped.
                if (kv.Length == 0 || kv[0].Length == 0) continue;
                try
                {
                    result[Uri.UnescapeDataString(kv[0])] =
                        kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
                catch (UriFormatException) { /* wegwerfen */ }
            }
            return result;
        }

        /// <summary>
        /// The title and text go into the markup as given; only the heading color depends on ok.
        /// </summary>
        private static string Page(string title, string text, bool ok)
        {
            var accent = ok ? "#3BA3FF" : "#E4636B";
            // The lang attribute is "en" or "de", depending on Loc.IsEn.
            var lang = Loc.IsEn ? "en" : "de";
            return "<!DOCTYPE html><html lang=\"" + lang + "\"><head><meta charset=\"utf-8\">"
                + "<title>" + title + "</title><style>"
                + "body{margin:0;min-height:100vh;display:flex;align-items:center;"
                + "justify-content:center;background:#030A16;color:#C7D1DC;"
                + "font:15px/1.6 'Segoe UI',system-ui,sans-serif}"
                + "div{max-width:420px;padding:28px 32px;background:#0C1828;"
                + "border:1px solid #1A3048;border-radius:14px;text-align:center}"
                + "h1{margin:0 0 10px;font-size:17px;color:" + accent + "}"
                + "</style></head><body><div><h1>" + title + "</h1><p>" + text
                + "</p></div></body></html>";
        }

        /// <summary>
        /// Stopping the listener frees the port; errors are swallowed so that the using block in
        /// LoginAsync never throws on exit.
        /// </summary>
        public void Dispose()
        {
            try { _tcp.Stop(); }
            catch (Exception) { /* ohne Wirkung */ }
        }
    }
}
