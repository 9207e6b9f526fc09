using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvidex.Core
{
    /// <summary>
    /// Freischaltung des gesamten Katalogs. Die IDs kommen verschlüsselt vom Server (AES-256-GCM,
    /// Schlüssel aus Geräte-Token + IV).
    /// </summary>
    public static class CatalogUnlock
    {
        public enum FetchState { Ok, Denied, Temporary, UpdateRequired }

        private static readonly HashSet<string> Allowed =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Katalog-Antwort empfangen und geprüft.</summary>
        public static bool Ready => Allowed.Count > 0;

        public static bool Allows(string id) =>
            !string.IsNullOrEmpty(id) && Ready && Allowed.Contains(id);

        public static void Clear() => Allowed.Clear();

        /// <summary>Katalog vom Server abrufen und öffnen.</summary>
        public static async Task<bool> FetchAsync(CancellationToken ct = default)
        {
            return await FetchDetailedAsync(ct).ConfigureAwait(false)
                == FetchState.Ok;
        }

        public static async Task<FetchState> FetchDetailedAsync(
            CancellationToken ct = default)
        {
            Clear();
            var token = License.DeviceToken;
            if (string.IsNullOrEmpty(token) || token.Length != 64)
            {
                Log.Write("CatalogUnlock: kein Geräte-Token – Anmeldung nötig");
                return FetchState.Denied;
            }
            if (!License.GrantFresh())
            {
                Log.Write("CatalogUnlock: Sitzung nicht mehr frisch – Anmeldung nötig");
                return FetchState.Denied;
            }
            try
            {
                var reqPayload = new SessionRequest(
                    License.MachineId, token, "1.3.3", IncludeCatalog: false);

                using var response = await License.SendResilientAsync(
                    () => new HttpRequestMessage(
                        HttpMethod.Post, License.ServerUrl + "/v1/catalog")
                    {
                        Content = System.Net.Http.Json.JsonContent.Create(
                            reqPayload, LicenseJsonContext.Default.SessionRequest),
                    },
                    retryOnGatewayError: true,
                    ct).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync(ct)
                        .ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        int code = (int)response.StatusCode;
                        if (code == 429 || code >= 500)
                        {
                            Log.Write($"CatalogUnlock: vorübergehend nicht verfügbar (HTTP {code})");
                            return FetchState.Temporary;
                        }
                        if (code == 426)
                        {
                            Log.Write("CatalogUnlock: Fassung nicht freigegeben (HTTP 426) – "
                                + Trim(body));
                            return FetchState.UpdateRequired;
                        }
                        Log.Write($"CatalogUnlock: abgelehnt (HTTP {code}) – {Trim(body)}");
                        return FetchState.Denied;
                    }
                    if (!License.VerifySignedSession(body, License.MachineId))
                    {
                        Log.Write("CatalogUnlock: Signatur ungültig");
                        return FetchState.Denied;
                    }
                    if (License.SessionExpired(body) || License.SessionStale(body))
                    {
                        License.LogClockSkew("Katalogaufruf abgelehnt", body);
                        Log.Write("CatalogUnlock: Grant abgelehnt – "
                            + License.SessionRejectMessage(body));
                        return FetchState.Denied;
                    }
                    License.ApplyTierFromSession(body);
                    bool ok = Open(body, token);
                    return ok ? FetchState.Ok : FetchState.Denied;
            }
            catch (Exception ex)
            {
                Log.Write("CatalogUnlock: keine Verbindung – " + ex.Message);
                Clear();
                return FetchState.Temporary;
            }
        }

        /// <summary>
        /// Fehlermeldung kürzen und Geheimfelder ausblenden. Server-Rückmeldungen können
        /// Tokenteile enthalten; auf der Oberflächenzeile und dem gemeinsamen Protokoll
        /// landen sie sonst ungeschützt.
        /// </summary>
        internal static string Trim(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var redacted = System.Text.RegularExpressions.Regex.Replace(
                text, "\"deviceToken\"\\s*:\\s*\"[^\"]*\"", "\"deviceToken\":\"(geheim)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return redacted.Length <= 200 ? redacted : redacted[..200];
        }

        /// <summary>Gruppe eines Katalogeintrags – für die Oberstufe-Prüfung.</summary>
        internal static string? IdGroup(string id)
        {
            foreach (var tweak in TweakCatalog.All)
            {
                if (string.Equals(tweak.Id, id, StringComparison.OrdinalIgnoreCase))
                    return tweak.Group;
            }
            return null;
        }

        /// <summary>Nur den eingebetteten Katalog aus einer bereits signierten Sitzung öffnen.</summary>
        internal static bool TryOpenEmbedded(string json, string deviceToken)
        {
            if (string.IsNullOrWhiteSpace(json)
                || !json.Contains("\"catalog\"", StringComparison.Ordinal)) return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("catalog", out var cat)
                    || cat.ValueKind != JsonValueKind.Object) return false;
                return OpenElement(cat, deviceToken);
            }
            catch (Exception ex)
            {
                Log.Write("CatalogUnlock.TryOpenEmbedded: " + ex.Message);
                return false;
            }
        }

        internal static bool Open(string json, string deviceToken)
        {
            Clear();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                JsonElement catalog =
                    root.TryGetProperty("catalog", out var c)
                    && c.ValueKind == JsonValueKind.Object
                        ? c : root;
                return OpenElement(catalog, deviceToken);
            }
            catch (Exception ex)
            {
                Log.Write("CatalogUnlock.Open: " + ex.Message);
                Clear();
                return false;
            }
        }

        private static bool OpenElement(JsonElement root, string deviceToken)
        {
            Clear();
            try
            {
                var ivHex  = Read(root, "iv");
                var tagHex = Read(root, "tag");
                var blob   = Read(root, "blob");
                if (ivHex.Length != 24 || tagHex.Length != 32 || blob.Length < 16)
                    return false;

                var iv  = Convert.FromHexString(ivHex);
                var tag = Convert.FromHexString(tagHex);
                var sealed_ = Convert.FromBase64String(blob);
                if (sealed_.Length > 512 * 1024) return false;

                var key = DeriveCek(deviceToken, ivHex);
                var plain = new byte[sealed_.Length];
                var aad   = Encoding.ASCII.GetBytes(License.MachineId);
                try
                {
                    using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
                    aes.Decrypt(iv, sealed_, tag, plain, aad);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(key);
                }

                using var payload = JsonDocument.Parse(Encoding.UTF8.GetString(plain));
                if (!payload.RootElement.TryGetProperty("ids", out var arr)
                    || arr.ValueKind != JsonValueKind.Array)
                {
                    Clear();
                    return false;
                }
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.String) continue;
                    var id = el.GetString();
                    if (!string.IsNullOrEmpty(id) && id.Length <= 64)
                        Allowed.Add(id);
                }
                if (!Tier.IsPro)
                {
                    // Zugriff auf die Oberstufe wird dem Gerät hier verweigert, nicht in der
                    // Oberfläche: wo die Freischaltung gesetzt wird, ist der einzige überprüfbare
                    // Ort – die Seite auszublenden wäre Augenwischerei.
                    var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var id in Allowed)
                    {
                        var g = IdGroup(id);
                        if (g != null && Tier.AllowsPage(Tier.PageOfGroup(g))) keep.Add(id);
                    }
                    if (keep.Count > 0) { Allowed.Clear(); foreach (var i in keep) Allowed.Add(i); }
                }
                if (Allowed.Count == 0)
                {
                    Clear();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("CatalogUnlock.Open: " + ex.Message);
                Clear();
                return false;
            }
        }

        internal static byte[] DeriveCek(string deviceToken, string ivHex)
        {
            var input = Encoding.UTF8.GetBytes(
                "tweakcore-cat1|" + deviceToken.ToLowerInvariant() + "|"
                + ivHex.ToLowerInvariant());
            return SHA256.HashData(input);
        }

        private static string Read(JsonElement el, string name)
        {
            return !el.TryGetProperty(name, out var p)
                || p.ValueKind != JsonValueKind.String
                    ? ""
                    : p.GetString() ?? "";
        }

    }
}
