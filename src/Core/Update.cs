using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvidex.Core;

/// <summary>
/// Versionsprüfung beim Lizenzserver und Austausch der laufenden Datei gegen die neue
/// Fassung: nur über HTTPS, mit Größe, MZ-Kopf und SHA-256 geprüft.
/// </summary>
public static class Update
{
    private const long MinBytes = 512 * 1024;
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(90);
    private const string LeftoverPrefix = "galtetro-update-";

    private static string AttemptFile => Path.Combine(Paths.DataDir, "update.attempt");

    /// <summary>Versionshinweis des Servers, verglichen mit der laufenden Fassung.</summary>
    public sealed record Info(string Version, string MinVersion, string DownloadUrl,
        string Sha256, long Size, string Notes)
    {
        /// <summary>Der Server bietet eine neuere Fassung an.</summary>
        public bool IsNewer => Compare(Version, License.AppVersion) > 0;
        /// <summary>Die Fassung des Servers ist nicht die laufende.</summary>
        public bool IsMismatch => Compare(Version, License.AppVersion) != 0;
        /// <summary>Die laufende Fassung liegt unter der Mindestfassung.</summary>
        public bool IsMandatory => MinVersion.Length > 0 && Compare(License.AppVersion, MinVersion) < 0;
        /// <summary>Ohne Aktualisierung keine Anmeldung.</summary>
        public bool BlocksSignIn => IsMandatory;
    }

    public sealed record Outcome(bool Updated, string Message);

    private static int Compare(string a, string b)
    {
        if (System.Version.TryParse(a.Trim().TrimStart('v'), out var x)
            && System.Version.TryParse(b.Trim().TrimStart('v'), out var y))
            return x.CompareTo(y);
        return string.Compare(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fragt den Lizenzserver nach der aktuellen Fassung; null, wenn es sich nicht feststellen lässt.</summary>
    public static async Task<Info?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await License.SendResilientAsync(
                () => new HttpRequestMessage(HttpMethod.Get, License.ServerUrl + "/v1/update"),
                retryOnGatewayError: true, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Write($"Versionsprüfung: HTTP {(int)response.StatusCode}");
                return null;
            }
            return License.ParseUpdateNotice(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Log.Write("Versionsprüfung: keine Antwort – " + ex.Message);
            return null;
        }
    }

    /// <summary>Lädt, prüft und setzt die neue Fassung ein; startet sie bei Erfolg.</summary>
    public static async Task<Outcome> InstallAsync(Info info, Action<string>? status, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(info.DownloadUrl)) return new Outcome(false, Loc.T("updNoUrl"));
        if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return new Outcome(false, Loc.T("updNoHttps"));
        if (string.IsNullOrWhiteSpace(info.Sha256))
            return new Outcome(false, Loc.F("updRejected", Loc.T("updNoHash")));

        var part = Path.Combine(Path.GetTempPath(), LeftoverPrefix + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            var failure = await DownloadAsync(uri, part, status, ct).ConfigureAwait(false);
            if (failure != null) return new Outcome(false, failure);

            status?.Invoke(Loc.T("updChecking"));
            var reason = Verify(part, info);
            if (reason != null)
            {
                Log.Write("Update verworfen: " + reason);
                return new Outcome(false, Loc.F("updRejected", reason));
            }
            if (!Platform.Win) return new Outcome(false, Loc.T("winOnly"));

            status?.Invoke(Loc.T("updApplying"));
            File.WriteAllText(AttemptFile, info.Version);
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("ProcessPath fehlt");
            var old = exe + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            try { File.Move(part, exe); }
            catch { File.Move(old, exe); throw; }
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            return new Outcome(true, Loc.F("updRestart", info.Version, Path.GetFileName(exe)));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new Outcome(false, Loc.T("updLoadStall"));
        }
        catch (Exception ex)
        {
            Log.Write("Update: " + ex);
            return new Outcome(false, Loc.F("updApplyFail", ex.Message));
        }
        finally
        {
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
    }

    /// <summary>Lädt nach <paramref name="target"/>; null bei Erfolg, sonst die Meldung.</summary>
    private static async Task<string?> DownloadAsync(Uri uri, string target, Action<string>? status, CancellationToken ct)
    {
        status?.Invoke(Loc.T("updateLoad"));
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(StallLimit);
        using var response = await License.SharedHttp.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return Loc.F("updLoadFail", "HTTP " + (int)response.StatusCode);
        long? total = response.Content.Headers.ContentLength;
        long got = 0;
        var clock = Stopwatch.StartNew();
        await using (var input = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
        await using (var output = File.Create(target))
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await input.ReadAsync(buffer, stall.Token).ConfigureAwait(false)) > 0)
            {
                stall.CancelAfter(StallLimit);
                await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                got += n;
                var mb = (got / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                var secs = clock.Elapsed.TotalSeconds;
                status?.Invoke(total is > 0
                    ? secs >= 1
                        ? Loc.F("updateLoadSpeed", got * 100 / total.Value, mb, (got / 1048576.0 / secs).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                        : Loc.F("updateLoadPercent", got * 100 / total.Value, mb)
                    : Loc.F("updateLoadBytes", mb));
            }
        }
        if (total is > 0 && got < total.Value)
            return Loc.F("updLoadShort", (got / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                (total.Value / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        return null;
    }

    /// <summary>Prüft Größe, MZ-Kopf und SHA-256; null, wenn die Datei passt, sonst der Grund.</summary>
    private static string? Verify(string file, Info info)
    {
        long length = new FileInfo(file).Length;
        if (info.Size > 0 && length != info.Size) return Loc.T("updSize");
        if (length < MinBytes) return Loc.T("updTooSmall");
        using (var s = File.OpenRead(file))
            if (s.ReadByte() != 'M' || s.ReadByte() != 'Z') return Loc.T("updNotExe");
        return HashOf(file).Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase) ? null : Loc.T("updHash");
    }

    private static string HashOf(string file)
    {
        using var s = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    /// <summary>Eine Fassung, deren Einsetzen schon einmal versucht wurde, wird nicht erneut
    /// automatisch eingesetzt (sonst eine Schleife aus Laden und Neustart).</summary>
    public static bool AllowAutoInstall(Info info)
    {
        try { return !File.Exists(AttemptFile) || File.ReadAllText(AttemptFile).Trim() != info.Version; }
        catch { return true; }
    }

    /// <summary>Hat die laufende Datei schon die Prüfsumme des Hinweises?</summary>
    public static bool AlreadyCurrent(Info info)
    {
        try
        {
            var exe = Environment.ProcessPath;
            return !string.IsNullOrEmpty(exe) && info.Sha256.Length > 0
                && HashOf(exe).Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Entfernt die beim letzten Tausch aufbewahrte alte Datei.</summary>
    public static void SweepOldCopy()
    {
        try
        {
            var old = Environment.ProcessPath + ".old";
            if (File.Exists(old)) { File.Delete(old); Log.Write("Update: alte Fassung entfernt"); }
        }
        catch (Exception ex) { Log.Write("Update.SweepOldCopy: " + ex.Message); }
    }

    /// <summary>Entfernt liegengebliebene Downloads.</summary>
    public static void SweepLeftovers()
    {
        try
        {
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), LeftoverPrefix + "*"))
                try { File.Delete(f); } catch { }
        }
        catch (Exception ex) { Log.Write("Update.SweepLeftovers: " + ex.Message); }
    }
}
