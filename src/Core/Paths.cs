using System;
using System.IO;

namespace Dalvidex.Core
{
    /// <summary>
    /// Verwaltet alle schreibbaren Speicherorte im Benutzerprofil.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Datenordner im benutzerspezifischen „Roaming“-Profil: „%APPDATA%\GaltetroTweaks“.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string d;
                try
                {
                    string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (string.IsNullOrWhiteSpace(roaming))
                        roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrWhiteSpace(roaming)) throw new IOException();
                    d = Path.Combine(roaming, "GaltetroTweaks");
                    TakeOverLegacy(d, Path.Combine(roaming, "TweakCore"));
                    TakeOverLegacy(d, Path.Combine(roaming, "Dalvidex"));
                }
                catch { d = Path.Combine(Path.GetTempPath(), "GaltetroTweaks"); }
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// Bringt beim ersten Start nach einer Umbenennung vorhandene Profildaten
        /// aus dem früheren Ordner mit. Neue Zieldateien werden nie überschrieben.
        /// </summary>
        private static void TakeOverLegacy(string neu, string alt)
        {
            try
            {
                if (Directory.Exists(neu) || !Directory.Exists(alt)) return;
                Directory.CreateDirectory(neu);
                foreach (string name in new[] { "license.dat", "session.grant", "state.json",
                    "services.json", "nvidia3d.flag" })
                {
                    string src = Path.Combine(alt, name), dst = Path.Combine(neu, name);
                    if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst);
                }
                string oldBackups = Path.Combine(alt, "backups"), newBackups = Path.Combine(neu, "backups");
                if (Directory.Exists(oldBackups) && !Directory.Exists(newBackups))
                {
                    Directory.CreateDirectory(newBackups);
                    foreach (string f in Directory.GetFiles(oldBackups))
                        File.Copy(f, Path.Combine(newBackups, Path.GetFileName(f)));
                }
            }
            catch { }
        }

        /// <summary>
        /// Protokolldatei.
        /// </summary>
        public static string LogFile => Path.Combine(DataDir, "tweakcore.log");
        /// <summary>
        /// Zustandsdatei für erkannte Optimierungen.
        /// </summary>
        public static string StateFile => Path.Combine(DataDir, "state.json");
        /// <summary>
        /// Dienstdatei.
        /// </summary>
        public static string ServiceFile => Path.Combine(DataDir, "services.json");
        public static string BackupDir
        {
            get { string d = Path.Combine(DataDir, "backups"); Directory.CreateDirectory(d); return d; }
        }
    }
}
